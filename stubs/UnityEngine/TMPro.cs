// Stand-in for TextMeshPro as the IL2CPP game exposes it (namespace Il2CppTMPro): text components holding their values.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public Color faceColor { get; set; } = Color.white;
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        /// <summary>
        /// A rough estimate of half the font size per character on one line, ignoring wrapping and
        /// font metrics, unlike TextMeshPro, which lays out the glyphs.
        /// </summary>
        public float preferredWidth => (text?.Length ?? 0) * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f * (1 + (text?.Split('\n').Length - 1 ?? 0));
        public void SetText(string value) => text = value;
        /// <summary>
        /// Does nothing here, whereas TextMeshPro rebuilds the text mesh.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
        public Vector2 GetPreferredValues(string t) => new((t?.Length ?? 0) * fontSize * 0.5f, fontSize * 1.2f);
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }
}
