// Stand-in for UnityEngine IMGUI: GUI, GUIStyle and the clipboard (GUIUtility), recording the texts each OnGUI drew in the last frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        static List<string> drawing = new(), last = new();
        public static IReadOnlyList<string> HostLastFrame => last;
        internal static void BeginFrame() => drawing = new();
        internal static void EndFrame() => last = drawing;
        static void Record(string text) { if (!string.IsNullOrEmpty(text)) drawing.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Box(Rect position, string text) => Record(text);
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class GUIStyleState { public Color textColor; }
    public class GUIStyle
    {
        public GUIStyleState normal = new();
        public int fontSize;
        public bool richText, wordWrap;
    }

    // Text size from length and font size, for the text stand-ins (nothing is rendered).
    internal static class TextMetrics
    {
        static string Strip(string s) => s == null ? "" : System.Text.RegularExpressions.Regex.Replace(s, "<[^<>]+>", "");
        internal static float Width(string s, float fontSize)
        {
            float w = 0, line = 0;
            foreach (var ch in Strip(s)) { if (ch == '\n') { w = System.Math.Max(w, line); line = 0; } else line += fontSize * 0.55f; }
            return System.Math.Max(w, line);
        }
        internal static int Lines(string s) => Strip(s).Split('\n').Length;
    }
}
