// Stand-in for the host (TextMeshPro): a text component that keeps its text and settings; nothing
// is rendered.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516,
        MidlineLeft = 4097,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_SpriteAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// text is a plain field here; in TextMesh Pro it is a property whose setter marks the text
        /// for regeneration.
        /// </summary>
        public string text = string.Empty;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle = FontStyles.Normal;
        public bool enableWordWrapping = true;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public TMP_FontAsset font;
        public TMP_SpriteAsset spriteAsset;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
