// Stands in for TextMeshPro (TMPro): TMP_Text and its UI component TextMeshProUGUI, the font asset and
// the style enums. Plain data holders: the text and its settings are stored, nothing is laid out or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Bold = 1 }

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Bottom = 1026 }

    public enum TextOverflowModes { Overflow = 0 }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool extraPadding { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }

        public float alpha
        {
            get => color.a;
            set { var c = color; color = new Color(c.r, c.g, c.b, value); }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
