// Stand-in for TextMeshPro (namespace TMPro): text components and font assets as data; no glyphs
// are laid out or drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    public partial class TMP_FontAsset : ScriptableObject
    {
    }

    public partial class TMP_Settings : ScriptableObject
    {
        /// <summary>The host may set the default font (none by default).</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public bool richText { get; set; } = true;
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
