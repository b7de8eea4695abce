// Plain stand-in for Unity's IMGUI (GUI, GUILayout, GUILayoutUtility, GUIStyle, GUISkin, GUIContent,
// Event): not Unity's code. Nothing is drawn: one Repaint pass a frame records the labels, buttons
// and sliders as lines of text, and answers buttons and sliders from the host (StandIn.Click/Slide).
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum EventType { MouseDown, MouseUp, Repaint, Layout }

    public class Event
    {
        /// <summary>
        /// One shared event whose type stays Repaint unless the host sets it; in Unity each OnGUI
        /// call gets the event being handled, with a Layout pass coming before Repaint.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get; internal set; } = EventType.Repaint;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public int fontSize;
        public FontStyle fontStyle;
        public bool richText, wordWrap;
        public Font font;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();

        public GUIStyle() { }

        /// <summary>
        /// Copies only size, style, rich-text, wrap, font and alignment; Unity's copy also takes
        /// the states, border, padding and margin, which stay fresh here.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
            font = other.font; alignment = other.alignment;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), verticalScrollbar = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly float m_height;
        internal GUILayoutOption(float height) { m_height = height; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;

        internal static string s_click, s_slideLabel;
        internal static float s_slideValue;
        private static string s_lastLabel;
        private static bool s_used;
        private static readonly List<string> s_lines = new List<string>();
        private static readonly List<Group> s_groups = new List<Group>();

        // A layout group: horizontal ones keep their items on one line.
        private sealed class Group
        {
            public bool Horizontal, Open;
            public int Items, StartLines;
        }

        internal static void BeginPass()
        {
            s_lines.Clear();
            s_groups.Clear();
            s_lastLabel = null;
            s_used = false;
        }

        internal static void EndPass()
        {
            StandIn.ScreenText = string.Join("\n", s_lines);
            StandIn.LastInputUsed = s_used || (s_click == null && s_slideLabel == null);
            s_click = null;
            s_slideLabel = null;
        }

        private static string Plain(string text) { return Regex.Replace(text ?? "", "<[^>]+>", "").Trim(); }

        // An item joins the open line of its horizontal group (a vertical group's first item joins the
        // line of the horizontal group around it); anything else starts a new line.
        internal static void Record(string item)
        {
            Group g = s_groups.Count > 0 ? s_groups[s_groups.Count - 1] : null;
            Group parent = s_groups.Count > 1 ? s_groups[s_groups.Count - 2] : null;
            bool join = g != null && (g.Horizontal ? g.Open : g.Items == 0 && parent != null && parent.Horizontal && parent.Open);
            if (join && s_lines.Count > 0) s_lines[s_lines.Count - 1] += "  " + item;
            else s_lines.Add(item);
            if (g == null) return;
            g.Items++;
            g.Open |= g.Horizontal;
        }

        internal static void BeginGroup(bool horizontal)
        {
            s_groups.Add(new Group { Horizontal = horizontal, StartLines = s_lines.Count });
        }

        internal static void EndGroup()
        {
            if (s_groups.Count == 0) return;
            Group child = s_groups[s_groups.Count - 1];
            s_groups.RemoveAt(s_groups.Count - 1);
            if (s_groups.Count > 0 && s_lines.Count > child.StartLines) s_groups[s_groups.Count - 1].Open = false;
        }

        internal static void Label(string text)
        {
            s_lastLabel = Plain(text);
            if (s_lastLabel.Length > 0) Record(s_lastLabel.Replace("\n", " - "));
        }

        internal static bool Button(string text)
        {
            string plain = Plain(text);
            Record("[" + plain.Replace("\n", " - ") + "]");
            if (s_click == null || (s_click != plain && s_click != plain.Replace("\n", " - ") && s_click != plain.Split('\n')[0].Trim())) return false;
            s_click = null;
            s_used = true;
            return true;
        }

        internal static float Slider(float value)
        {
            if (s_slideLabel != null && s_slideLabel == s_lastLabel)
            {
                value = s_slideValue;
                s_slideLabel = null;
                s_used = true;
            }
            Record("(slider " + value.ToString("0.00", CultureInfo.InvariantCulture) + ")");
            return value;
        }

        public static bool Button(Rect position, string text, GUIStyle style) { return Button(text); }

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Width, ExpandWidth and ExpandHeight give options with no effect; in Unity they size the
        /// laid-out item.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(0f); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(0f); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(text); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return Mathf.Clamp(GUI.Slider(value), leftValue, rightValue);
        }

        public static void BeginArea(Rect screenRect) { GUI.BeginGroup(false); }
        public static void EndArea() { GUI.EndGroup(); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.BeginGroup(true); }
        public static void EndHorizontal() { GUI.EndGroup(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUI.BeginGroup(false); }
        public static void EndVertical() { GUI.EndGroup(); }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        /// <summary>
        /// Gives the position back unchanged, so nothing ever scrolls; Unity returns it moved by
        /// the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            GUI.BeginGroup(false);
            return scrollPosition;
        }

        public static void EndScrollView() { GUI.EndGroup(); }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Places the rectangle at 0,0 and reserves no space; Unity places it at the next free spot
        /// in the layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0f, 0f, width, height); }

        /// <summary>
        /// Height is the sum of the Height options, e.g. 20 and 5 give 25, and width is 0; Unity
        /// measures the content with the style.
        /// </summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            float h = 0f;
            foreach (GUILayoutOption o in options) h += o.m_height;
            return new Rect(0f, 0f, 0f, h);
        }
    }
}
