/*
 * Builds an on-screen text label. Create makes one shared overlay canvas that persists across
 * scene loads. For each label it adds a root rect holding a shadow copy, offset 2 px right and
 * down, placed beneath the main text. Create returns null until the game's HUD exists, because the
 * font is borrowed from it. Callers then drive the label through SetText, SetStyle, Place and
 * Show, which update the text and the shadow together so they stay identical.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxraRio.Addons
{
    /// <summary>
    /// A TextMeshProUGUI with a drop shadow on its own screen-space-overlay canvas that survives scene
    /// loads. The font is taken from the game's HUD.
    /// </summary>
    internal sealed class HudText
    {
        /// <summary>
        /// Created on the first Create call and shared by every label.
        /// </summary>
        private static Canvas s_canvas;
        private readonly TextMeshProUGUI _text;
        private readonly TextMeshProUGUI _shadow;
        private readonly RectTransform _root;

        private HudText(string name, RectTransform root, TextMeshProUGUI text, TextMeshProUGUI shadow)
        {
            _root = root;
            _text = text;
            _shadow = shadow;
        }

        public static HudText Create(string name)
        {
            var font = GameFont();
            if (font == null) return null;

            if (s_canvas == null)
            {
                var canvasGo = new GameObject("NCH_HudCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                Object.DontDestroyOnLoad(canvasGo);
                s_canvas = canvasGo.GetComponent<Canvas>();
                s_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order 1 draws this canvas above overlay canvases left at the default
                // order of 0.
                s_canvas.sortingOrder = 1;
                var scaler = canvasGo.GetComponent<CanvasScaler>();
                // Constant pixel size with a factor of 1 makes the values passed to Place screen
                // pixels, whatever the resolution.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.scaleFactor = 1f;
            }

            var root = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            root.SetParent(s_canvas.transform, false);
            // Anchored to the top-left corner with the pivot at top centre; Place() sets position and size.
            root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            // The shadow is created first, so it is the earlier sibling and draws behind the text.
            // Its (2,-2) offset shifts it right and down.
            var shadow = MakeText(root, "shadow", font, new Vector2(2f, -2f));
            var text = MakeText(root, "text", font, Vector2.zero);
            return new HudText(name, root, text, shadow);
        }

        private static TextMeshProUGUI MakeText(RectTransform parent, string name, TMP_FontAsset font, Vector2 offset)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            var rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            // Stretched anchors with equal offsets make each text fill the root rect, moved by the
            // offset.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = offset;
            rt.offsetMax = offset;
            var t = go.GetComponent<TextMeshProUGUI>();
            t.font = font;
            t.richText = true;
            t.alignment = TextAlignmentOptions.Top;
            // Without wrapping and with overflow allowed, long text runs past the rect instead of
            // being cut. Turning raycastTarget off keeps the label from catching pointer input.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            return t;
        }

        private static TMP_FontAsset GameFont()
        {
            var hud = Hud.instance;
            if (hud == null) return null;
            // Prefers the font of the HUD's m_gpName text. Otherwise it takes the first TMP_Text
            // under the HUD, including inactive ones.
            if (hud.m_gpName != null && hud.m_gpName.font != null) return hud.m_gpName.font;
            var any = hud.GetComponentInChildren<TMP_Text>(true);
            return any != null ? any.font : null;
        }

        public bool Alive
        {
            // Uses Unity's overloaded null check, so this becomes false once the root object is
            // destroyed.
            get { return _root != null; }
        }

        public void Show(bool on)
        {
            if (_root != null && _root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
        }

        public void SetText(string value)
        {
            // An unchanged value is skipped, so calling this every frame does not reassign both
            // texts.
            if (_text.text == value) return;
            _text.text = value;
            _shadow.text = value;
        }

        public void SetStyle(float size, Color color, bool shadow)
        {
            _text.fontSize = size;
            _shadow.fontSize = size;
            _text.color = color;
            // The shadow is always translucent black, whatever colour the text is given.
            _shadow.color = new Color(0f, 0f, 0f, 0.75f);
            if (_shadow.gameObject.activeSelf != shadow) _shadow.gameObject.SetActive(shadow);
        }

        public void Place(float x, float y, float width, float height)
        {
            // y is negated because the anchor is the screen's top-left corner and UI y grows
            // upward, so y counts pixels down from the top. x positions the top-centre pivot.
            _root.anchoredPosition = new Vector2(x, -y);
            _root.sizeDelta = new Vector2(width, height);
        }
    }
}
