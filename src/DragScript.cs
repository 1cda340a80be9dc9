/*
 * Pans a UI object along X to follow pointer drags, keeping it within maxOffsetPosX of normalPosX.
 * OnDrag combines the pointer X saved when the drag began with the resting X saved at Start or at
 * the last drag end, so each drag continues from where the previous one stopped.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class DragScript: MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    //背景图
    public Image img;
    // 正常状态的位置点，从这个位置来到左边或者右边来拖动
    public float normalPosX;
    public float normalPosY;
    // 静止的最后X位置
    private float lastStaticPosX;
    //静止Y点
    private float lastStaticPosY;
    //点击的位置
    private float pressedPosX;

    //最大的拖动偏移量
    private float maxOffsetPosX;

    /// <summary>
    /// Example: an img 1250 wide gives (1250 - 750) / 2 = 250. A width of exactly 750 gives 0,
    /// which pins X to normalPosX.
    /// </summary>
    void Start()
    {
        //记录当前静止相对于正常位置（相机方向）的相对偏移
        lastStaticPosX = this.gameObject.transform.localPosition.x;
        lastStaticPosY = this.gameObject.transform.localPosition.y;

        //最大的偏移量，这个是根据UI的大小做调整的
        //背景图移动最大距离
        maxOffsetPosX = (img.rectTransform.rect.width - 750) / 2;   //750参考值，这里是根据精灵大小设置

    }

    /******************实现这个接口可以用来接收拖拽事件***********************/
    public void OnDrag(PointerEventData eventData)
    {
        //用点击的位置和拖拽的位置判断偏移量
        float offsetPosX = pressedPosX - eventData.position.x;
        //获取拖动的偏移，本次点击背景图静止位置+偏移offsetPosX
        float x = lastStaticPosX - offsetPosX; //x为lastStaticPosX - offsetPosX
        // Example: press at screen X 500 and drag to 420, so offsetPosX = 80 and x =
        // lastStaticPosX - 80. With normalPosX 0 and a max offset of 250, an x of -300 becomes
        // -250. Y and Z are kept unchanged.
        float y = this.gameObject.transform.localPosition.y;
        float z = this.gameObject.transform.localPosition.z;
        //拖动超出左边
        x = x - normalPosX > maxOffsetPosX ? normalPosX + maxOffsetPosX : x;
        //拖动超出右边
        x = normalPosX - x > maxOffsetPosX ? normalPosX - maxOffsetPosX : x;
        //设置UI拖动后的位置，向左为负，向右为正值
        this.gameObject.transform.localPosition = new Vector3(x, y, z);
    }
    /***********用来接收当按下的时候会触发事件**********/
    public void OnBeginDrag(PointerEventData eventData)
    {
        //按下的坐标设置为拖到的位置
        pressedPosX = eventData.position.x;
    }
    /****用来接收当拖拽结束的时候的时间，如果没有这个话，下一次拖拽的时候会从正常位置开始拖****/
    public void OnEndDrag(PointerEventData eventData)
    {
        //设置最后的位置是拖到的X点
        lastStaticPosX = this.gameObject.transform.localPosition.x;
        lastStaticPosY = this.gameObject.transform.localPosition.y;
    }

}
