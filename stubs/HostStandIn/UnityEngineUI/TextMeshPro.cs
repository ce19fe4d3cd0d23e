// Stands in for TextMeshPro (TMPro): TMP_Text and its UI component TextMeshProUGUI, the font asset and
// the style enums. Plain data holders: the text and its settings are stored, nothing is laid out or drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Bottom = 1026 }

    public enum TextOverflowModes { Overflow = 0 }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private Material _fontMaterial;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool extraPadding { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        public float alpha
        {
            get => color.a;
            set { var c = color; color = new Color(c.r, c.g, c.b, value); }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }

        // The instance material: the shared one until one of its own is set.
        public Material fontMaterial
        {
            get => _fontMaterial != null ? _fontMaterial : fontSharedMaterial;
            set => _fontMaterial = value;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
