// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent,
// GUISkin): data and no-op drawing. Controls return their input value unchanged (no pointer here).
using System;

namespace UnityEngine
{
    public enum FontStyle
    {
        Bold = 1
    }

    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public static GUIContent none => new GUIContent("");
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;

        public static GUIStyle none => new GUIStyle();
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly object Value;
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
    }

    public partial class GUI
    {
        private static GUISkin s_Skin;
        private static string s_NextControlName = "";
        private static string s_FocusedControl = "";

        public static GUISkin skin
        {
            get => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => s_Skin = value;
        }

        public static Color color { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static bool enabled { get; set; } = true;

        public static void Label(Rect position, string text, GUIStyle style) { }

        /// <summary>
        /// Only stores the name: nothing in this stub reads it, so no control is ever tied to that
        /// name as in Unity, and GetNameOfFocusedControl just returns whatever FocusControl last
        /// set.
        /// </summary>
        public static void SetNextControlName(string name) => s_NextControlName = name ?? "";
        public static string GetNameOfFocusedControl() => s_FocusedControl;
        public static void FocusControl(string name) => s_FocusedControl = name ?? "";
    }

    public partial class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand);

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }

        /// <summary>
        /// Always false here, whereas Unity returns true for the frame in which the button is
        /// clicked.
        /// </summary>
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => false;

        public static string TextField(string text, params GUILayoutOption[] options) => text;

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
    }
}
