// Stand-in for TextMeshPro (TMPro): a plain replacement written from what src/ calls. A text keeps
// its string and settings; nothing is rendered, and its preferred width is estimated from the
// text's length and font size.
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        BottomLeft,
        BottomRight,
        Center,
    }

    public enum TextWrappingModes
    {
        NoWrap,
    }

    public enum TextOverflowModes
    {
        Overflow,
    }

    public enum FontStyles
    {
        Normal,
        Bold,
    }

    public class TMP_FontAsset : Object
    {
        public Material? material { get; set; }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset? defaultFontAsset { get; set; }
    }

    public static class ShaderUtilities
    {
        public static int ID_FaceColor;
        public static int ID_OutlineColor;
        public static int ID_OutlineWidth;

        /// <summary>Gives the shader property IDs their values; they are 0 until this is called.</summary>
        public static void GetShaderPropertyIDs()
        {
            ID_FaceColor = 1;
            ID_OutlineColor = 2;
            ID_OutlineWidth = 3;
        }
    }

    public class TextMeshProUGUI : Graphic
    {
        /// <summary>Average glyph width as a share of the font size, for preferredWidth.</summary>
        private const float GlyphWidthRatio = 0.6f;

        public string text { get; set; } = string.Empty;
        public TMP_FontAsset? font { get; set; }
        public Material? fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float preferredWidth => text.Length * fontSize * GlyphWidthRatio;

        public void SetText(string format, float arg0) => text = string.Format(CultureInfo.InvariantCulture, format, arg0);

        /// <summary>Pads the glyph mesh for the material's outline; there is no mesh here.</summary>
        public void UpdateMeshPadding()
        {
        }
    }
}
