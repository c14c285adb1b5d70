// Stand-in for the engine's UI components (UnityEngine.UI, TMPro): components that hold what they
// would draw, so a host or a test can read it.
namespace UnityEngine
{
    /// <summary>A UI element's rectangle: a size around its position.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>Bottom left, top left, top right and bottom right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            Vector3 c = position;
            float w = sizeDelta.x / 2, h = sizeDelta.y / 2;
            fourCorners[0] = c + new Vector3(-w, -h, 0);
            fourCorners[1] = c + new Vector3(-w, h, 0);
            fourCorners[2] = c + new Vector3(w, h, 0);
            fourCorners[3] = c + new Vector3(w, -h, 0);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 18f;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public float alpha { get => color.a; set => color = new UnityEngine.Color(color.r, color.g, color.b, value); }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        /// <summary>The laid-out text's box: half a font size wide per visible character, one font size high.</summary>
        public UnityEngine.Bounds textBounds => new UnityEngine.Bounds(UnityEngine.Vector3.zero, new UnityEngine.Vector3(textInfo.characterCount * fontSize / 2, fontSize, 0));

        /// <summary>Lays out the text: counts the characters shown, rich-text tags left out.</summary>
        public void ForceMeshUpdate() =>
            textInfo.characterCount = System.Text.RegularExpressions.Regex.Replace(text ?? "", richText ? "<[^>]*>" : "$^", "").Length;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
