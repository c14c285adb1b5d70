// Stand-in for the engine's UI components (UnityEngine.UI, TMPro): components that hold what they
// would draw, so a host or a test can read it.
namespace UnityEngine
{
    /// <summary>A UI element's rectangle: a size around its position.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The size comes from sizeDelta alone, and anchors, offsetMin and offsetMax are ignored.
        /// In Unity, when the anchors are apart, sizeDelta is only the difference from the anchored
        /// span.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);

        public enum Axis { Horizontal, Vertical }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        public Vector2 anchoredPosition
        {
            // This is read straight from localPosition. In Unity it is measured from the anchor
            // reference point instead.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>Bottom left, top left, top right and bottom right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            Rect r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>The drawn state of a UI element: its tint.</summary>
    public class CanvasRenderer : Component
    {
        private Color _color = Color.white;
        public void SetColor(Color color) => _color = color;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>The screen's size in pixels, set by whoever hosts the game.</summary>
    public static class Screen
    {
        /// <summary>
        /// Unity's Screen size is read-only and comes from the display, while here it is a fixed
        /// value that can be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Shader
    {
        private static readonly System.Collections.Generic.List<string> Names = new System.Collections.Generic.List<string>();
        public static int PropertyToID(string name)
        {
            int i = Names.IndexOf(name);
            if (i < 0) { Names.Add(name); i = Names.Count - 1; }
            return i;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly System.Collections.Generic.List<UnityAction> _listeners = new System.Collections.Generic.List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly System.Collections.Generic.List<UnityAction<T0>> _listeners = new System.Collections.Generic.List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : UnityEngine.Object { }

    /// <summary>A one-line text field: setting text (as typing does) raises onValueChanged.</summary>
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class TextEvent : UnityEngine.Events.UnityEvent<string> { }

        private string _text = "";
        public string text
        {
            get => _text;
            set
            {
                value = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value ?? "";
                if (_text == value) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }
        public bool isFocused { get; private set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public UnityEngine.UI.Graphic placeholder { get; set; }
        public TextEvent onValueChanged { get; set; } = new TextEvent();
        public TextEvent onSubmit { get; set; } = new TextEvent();
        public TextEvent onEndEdit { get; set; } = new TextEvent();
        public TextEvent onSelect { get; set; } = new TextEvent();
        public TextEvent onDeselect { get; set; } = new TextEvent();

        public void ActivateInputField()
        {
            isFocused = true;
            onSelect.Invoke(_text);
        }
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
            onDeselect.Invoke(_text);
        }
        public void SetTextWithoutNotify(string value) => _text = value ?? "";
    }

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
        public TMP_FontAsset font { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float alpha { get => color.a; set => color = new UnityEngine.Color(color.r, color.g, color.b, value); }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        /// <summary>The laid-out text's box: half a font size wide per visible character, one font size high.</summary>
        public UnityEngine.Bounds textBounds => new UnityEngine.Bounds(UnityEngine.Vector3.zero, new UnityEngine.Vector3(textInfo.characterCount * fontSize / 2, fontSize, 0));

        /// <summary>The size the text needs: half a font size wide per character, one font size high.</summary>
        public UnityEngine.Vector2 GetPreferredValues(string value) =>
            new UnityEngine.Vector2((value ?? "").Length * fontSize / 2, fontSize);

        /// <summary>Lays out the text: counts the characters shown, rich-text tags left out.</summary>
        public void ForceMeshUpdate() =>
            textInfo.characterCount = System.Text.RegularExpressions.Regex.Replace(text ?? "", richText ? "<[^>]*>" : "$^", "").Length;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only the font size, font style, alignment and normal text color are copied, while
        /// Unity's copy constructor copies every setting of the other style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 14 };
    }

    /// <summary>Immediate-mode drawing: what OnGUI draws in a frame is kept until the next frame's OnGUI.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>The labels drawn by the last OnGUI pass.</summary>
        public static readonly System.Collections.Generic.List<string> Drawn = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Only the text is recorded and the position and style are ignored, while Unity draws the
        /// label in that rectangle.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void Label(Rect position, string text) => Drawn.Add(text);
    }
}
