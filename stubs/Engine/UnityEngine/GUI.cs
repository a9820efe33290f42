// Stand-in for UnityEngine IMGUI: GUI, GUISkin, GUIStyle, GUIStyleState, GUIContent (values kept, nothing drawn).
namespace UnityEngine
{
    /// <summary>Immediate-mode GUI; a control "clicks" when its text equals ClickNext.</summary>
    public class GUI
    {
        /// <summary>Text of the control that the next OnGUI pass clicks (test hook); cleared once used.</summary>
        public static string ClickNext;

        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, GUIContent content) { }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            if (ClickNext == null || ClickNext != text) return value;
            ClickNext = null;
            return !value;
        }
    }

    /// <summary>The styles of the GUI controls.</summary>
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle toggle { get; set; } = new GUIStyle();
    }

    /// <summary>Look of a GUI control.</summary>
    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
            onNormal.textColor = other.onNormal.textColor;
            hover.textColor = other.hover.textColor;
            onHover.textColor = other.onHover.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState onHover { get; } = new GUIStyleState();
    }

    /// <summary>Colours of a GUI style in one state.</summary>
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    /// <summary>Text or image content of a GUI control.</summary>
    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public static GUIContent none => new GUIContent("");

        public string text { get; set; }
    }
}
