// Stand-in for Unity's UI module (namespace UnityEngine.UI): the called members only.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }

    public class Image : MonoBehaviour
    {
        public float fillAmount { get; set; } = 1;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }
}
