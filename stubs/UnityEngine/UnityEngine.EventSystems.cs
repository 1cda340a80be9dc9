// Stand-in for Unity's event system (namespace UnityEngine.EventSystems): the handlers the scripts
// use, and a raycast that, as nothing is drawn, finds every active object under the pointer.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        void Awake() { current = this; }

        // 场景里激活的物体，后创建的在上面
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // The pointer position is ignored, and activeSelf alone decides, so objects under an
            // inactive parent are still hit. Unity uses raycasters and the object's active state
            // in the hierarchy.
            raycastResults.AddRange(Enumerable.Reverse(FrameLoop.scene).Where(g => g.activeSelf)
                .Select(g => new RaycastResult { gameObject = g }));
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : IEventSystemHandler
        {
            // Handlers on disabled components and inactive objects are called too. Unity sends
            // events only to active, enabled ones.
            List<T> handlers = target.components.OfType<T>().ToList();
            foreach (T handler in handlers) functor(handler, eventData);
            return handlers.Count > 0;
        }
    }
}
