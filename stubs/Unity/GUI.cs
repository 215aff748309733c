// Stand-in for UnityEngine IMGUI: GUI, GUILayout, GUIStyle, GUIContent, recording what each OnGUI drew in the last frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        static List<string> drawing = new(), last = new();
        public static IReadOnlyList<string> HostLastFrame => last;
        internal static void BeginFrame() => drawing = new();
        internal static void EndFrame() => last = drawing;
        internal static void Record(string text) { if (!string.IsNullOrEmpty(text)) drawing.Add(text); }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(content?.text);
        public static void Box(Rect position, string text) => Record(text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(text);
        public static bool Button(Rect position, string text) { Record(text); return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { Record(text); return false; }
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Record(text); return false; }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();
    }
    public sealed class GUILayoutOption { }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }
    public class GUIStyleState { public Color textColor; public Texture2D background; }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
    public class GUIStyle
    {
        public GUIStyleState normal = new();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public RectOffset padding = new(), margin = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other == null) return; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background }; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; richText = other.richText; wordWrap = other.wordWrap; padding = other.padding; margin = other.margin; }
        public Vector2 CalcSize(GUIContent content) => new Vector2(TextMetrics.Width(content?.text, fontSize == 0 ? 13 : fontSize) + padding.horizontal, (fontSize == 0 ? 13 : fontSize) * 1.2f + padding.vertical);
    }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    // Text size from length and font size, for the text stand-ins (nothing is rendered).
    internal static class TextMetrics
    {
        internal static string Strip(string s) => s == null ? "" : System.Text.RegularExpressions.Regex.Replace(s, "<[^<>]+>", "");
        internal static float Width(string s, float fontSize)
        {
            float w = 0, line = 0;
            foreach (var ch in Strip(s)) { if (ch == '\n') { w = System.Math.Max(w, line); line = 0; } else line += fontSize * 0.55f; }
            return System.Math.Max(w, line);
        }
        internal static int Lines(string s) => Strip(s).Split('\n').Length;
    }
}
