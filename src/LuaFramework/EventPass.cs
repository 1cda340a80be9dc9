/*
 * Forwards pointer down, up and click events to another UI object under the pointer, chosen by its
 * GameObject name. This lets an object that catches those events pass them on to one beneath it. A
 * click is sent first as a submit event and then as a click.
 */
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace LuaFramework
{
    public class EventPass : View, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        public string targetObjectName;

        public void SetTargetName(string name)
        {
            targetObjectName = name;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            PassEvent(eventData, ExecuteEvents.pointerDownHandler);
        }
        public void OnPointerUp(PointerEventData eventData)
        {

            PassEvent(eventData, ExecuteEvents.pointerUpHandler);
        }


        public void OnPointerClick(PointerEventData eventData)
        {
            //判断不了Button组件之间点击的事件传递，比如两个Toggle进行切换，当点击一个Toggle时另一个Toggle会处于Highlighted状态，
            //这里对ISubmit进行单独处理。
            PassEvent(eventData, ExecuteEvents.submitHandler);
            PassEvent(eventData, ExecuteEvents.pointerClickHandler);

        }

        /// <summary>
        /// Raycasts every UI object at the event position and skips the one the pointer's own
        /// raycast hit. The handler then runs on the first remaining object named targetObjectName,
        /// in raycast order. If no object matches, nothing happens.
        /// </summary>
        public void PassEvent<T>(PointerEventData data, ExecuteEvents.EventFunction<T> function)
            where T : IEventSystemHandler
        {
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            UnityEngine.GameObject current = data.pointerCurrentRaycast.gameObject;
            for (int i = 0; i < results.Count; i++)
            {
                if (current != results[i].gameObject)
                {
                    if (targetObjectName == results[i].gameObject.name)
                    {
                        ExecuteEvents.Execute(results[i].gameObject, data, function);
                        break;
                    }
                }
            }
        }
    }
}
