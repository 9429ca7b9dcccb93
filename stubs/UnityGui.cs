// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIStyle, GUIContent, GUISkin,
// Event, Screen). Nothing is drawn: each frame the labels, buttons and window titles are kept in draw order
// for the host to read, and the host can click one control by its text (and tooltip where texts repeat),
// which then returns true once. Sliders return the value given; layout rectangles are only sized.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            focused = Copy(other.focused); onNormal = Copy(other.onNormal); onHover = Copy(other.onHover);
            onActive = Copy(other.onActive);
            border = other.border; margin = other.margin; padding = other.padding;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap;
        }

        private static GUIStyleState Copy(GUIStyleState s) =>
            new GUIStyleState { background = s.background, textColor = s.textColor };

        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
    }

    public class GUIContent
    {
        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;

        internal GUILayoutOption(string kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public class Event
    {
        /// <summary>
        /// This always holds an instance, and its mousePosition stays wherever the host last set
        /// it. In Unity, Event.current is null outside GUI callbacks and changes with each event.
        /// </summary>
        public static Event current { get; set; } = new Event();

        public Vector2 mousePosition { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// These stay at 1920 by 1080 until the host sets them. Unity's Screen.width and
        /// Screen.height are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>One control or text the GUI showed this frame.</summary>
    public struct GUIItem
    {
        public string kind;
        public string text;
        public string tooltip;
        public bool enabled;

        public override string ToString() => kind + ": " + text + (string.IsNullOrEmpty(tooltip) ? "" : " [" + tooltip + "]");
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<GUIItem> _items = new List<GUIItem>();
        private static string _clickText, _clickTooltip;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// No control writes this here, so it keeps whatever the code or BeginFrame last set. Unity
        /// fills it with the tooltip of the control under the mouse.
        /// </summary>
        public static string tooltip { get; set; } = "";

        /// <summary>What the GUI showed since the host began the frame, in draw order.</summary>
        public static IReadOnlyList<GUIItem> Items => _items;

        /// <summary>All texts shown this frame, one a line.</summary>
        public static string Text => string.Join("\n", _items.Select(i => i.text));

        /// <summary>Host side: starts a new GUI frame.</summary>
        public static void BeginFrame()
        {
            _items.Clear();
            enabled = true;
            tooltip = "";
        }

        /// <summary>Host side: the next enabled button with this text (and tooltip, when given) returns true once.</summary>
        public static void Click(string text, string tooltip = null)
        {
            _clickText = text;
            _clickTooltip = tooltip;
        }

        /// <summary>True while a click is waiting for its control.</summary>
        public static bool ClickPending => _clickText != null;

        internal static void Record(string kind, string text, string tip = null) =>
            _items.Add(new GUIItem { kind = kind, text = text ?? "", tooltip = tip ?? "", enabled = enabled });

        internal static bool Pressed(string text, string tip)
        {
            Record("button", text, tip);
            if (_clickText == null || !enabled || _clickText != (text ?? "")) return false;
            if (_clickTooltip != null && _clickTooltip != (tip ?? "")) return false;
            _clickText = _clickTooltip = null;
            return true;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Pressed(content.text, content.tooltip);

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DragWindow() { }

        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand ? 1f : 0f);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style,
            params GUILayoutOption[] options)
        {
            GUI.Record("window", text);
            // The window function runs at once, inside this call, and the rect comes back
            // unchanged, so DragWindow has no effect. Unity runs window functions after the rest
            // of the OnGUI pass and returns the moved or resized rect.
            func(id);
            return screenRect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Record("label", content.text, content.tooltip);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(text, null);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Pressed(content.text, content.tooltip);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider,
            GUIStyle thumb, params GUILayoutOption[] options) => value;

        /// <summary>
        /// This returns the position it was given, so the view never scrolls. Unity returns the
        /// position as changed by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options)
            {
                if (o.kind == "width") width = o.value;
                else if (o.kind == "height") height = o.value;
            }
            return new Rect(0f, 0f, width, height);
        }
    }
}
