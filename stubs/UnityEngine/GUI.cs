// Stand-in for part of UnityEngine (the immediate-mode GUI), written for this project.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter = 4 }
    public enum TextClipping { Clip = 1 }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; font = other.font;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();

        static readonly Regex Tags = new Regex("<[^>]*>");

        // A deterministic estimate instead of real font metrics: lines are 1.25 x the font size
        // high (size 0 counts as 14), and a character is half the font size wide.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 14;
            string text = Tags.Replace(content?.text ?? "", "");
            int perLine = Math.Max(1, (int)Math.Floor(width / (0.5f * size)));
            int lines = 0;
            foreach (var para in text.Split('\n')) lines += wordWrap ? WrappedLines(para, perLine) : 1;
            return lines * 1.25f * size;
        }

        // Greedy wrap at spaces; a word longer than a line is broken over several.
        static int WrappedLines(string para, int perLine)
        {
            int lines = 1, cur = 0;
            foreach (var word in para.Split(' '))
            {
                int len = word.Length;
                int need = cur == 0 ? len : cur + 1 + len;
                if (need <= perLine) { cur = need; continue; }
                if (cur > 0) lines++;
                while (len > perLine) { lines++; len -= perLine; }
                cur = len;
            }
            return lines;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true, richText = true };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true };
        public GUISkin()
        {
            label.normal.textColor = button.normal.textColor = box.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
        }
    }

    public static class GUI
    {
        // One thing drawn in an OnGUI pass; Screen is its rectangle after GUI.matrix.
        public sealed class DrawnItem
        {
            public string Kind;        // "label", "button", "box" or "texture"
            public string Text;        // null for a texture
            public Texture Texture;
            public Rect Screen;
            public bool IsButton;
        }

        static GUISkin s_skin;
        static List<DrawnItem> s_drawn = new List<DrawnItem>();
        static Vector2? s_click;

        public static GUISkin skin
        {
            get { if (!s_skin) s_skin = ScriptableObject.CreateInstance<GUISkin>(); return s_skin; }
        }
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // Host side: what the last finished OnGUI pass drew (or the one in progress).
        public static IReadOnlyList<DrawnItem> Drawn => s_drawn;

        // Host side: a click at a screen point, taken by the first button under it in the next
        // OnGUI pass and dropped at the end of that pass if none is.
        public static void Click(Vector2 screenPoint) => s_click = screenPoint;

        internal static void BeginPass() { s_drawn = new List<DrawnItem>(); depth = 0; }
        internal static void ResetState() { matrix = Matrix4x4.identity; color = Color.white; }
        internal static void EndPass() => s_click = null;

        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f));
            Vector3 b = matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        static DrawnItem Add(string kind, Rect position, string text, Texture image)
        {
            var d = new DrawnItem { Kind = kind, Text = text, Texture = image, Screen = ToScreen(position), IsButton = kind == "button" };
            s_drawn.Add(d);
            return d;
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content?.text, style);
        public static void Label(Rect position, string text, GUIStyle style) => Add("label", position, text ?? "", null);

        public static void Box(Rect position, string text, GUIStyle style) => Add("box", position, text ?? "", null);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            var d = Add("button", position, text ?? "", null);
            if (!s_click.HasValue || !d.Screen.Contains(s_click.Value)) return false;
            s_click = null;   // a click is used up by the button that takes it
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            if (image) Add("texture", position, null, image);
        }
    }
}
