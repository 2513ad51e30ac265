// Stand-in for part of UnityEngine.UI (Graphic, Image, GraphicRaycaster, Slider, InputField), written for this project.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class GraphicRaycaster : MonoBehaviour { }

    public class Slider : MonoBehaviour
    {
        float m_Value, m_MinValue, m_MaxValue = 1f;
        // The value is kept between the minimum and the maximum (0 and 1), as in Unity.
        public float value { get => m_Value; set => m_Value = Mathf.Clamp(value, m_MinValue, m_MaxValue); }
    }

    public class InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
