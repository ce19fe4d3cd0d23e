/*
 * Restyles existing Unity UI objects with a dark framed look: it recolors their Image, adds or
 * updates one Outline, and parents thin Image strips and Text labels beneath them. Every added
 * child is named "GrimoireSkin." plus a suffix, anchored and pivoted at the parent's top-left, so
 * positions are offsets right and down (negative y). The selection methods look up their marker
 * child by that name and create it only when missing, so they can run on every selection change.
 * Background textures are generated on first use and cached statically, and a failure flag makes
 * callers fall back to flat colors.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

/// <summary>
/// Owns Grimoire's whole-surface Ornate presentation. Functional UI paths keep their
/// structure and state logic; this adapter adds the dark frames, tiles and rules.
/// </summary>
internal static class GrimoireSkin
{
    /// <summary>
    /// Palette as used below: Shell fills windows, Surface fills cards, Raised fills trays, and
    /// Inactive fills resting buttons and unselected tabs. Text and Muted are the selected and
    /// unselected label colors.
    /// </summary>
    internal static readonly Color Shell = new(0.022f, 0.026f, 0.029f, 0.98f);
    internal static readonly Color Surface = new(0.042f, 0.047f, 0.05f, 0.99f);
    internal static readonly Color Raised = new(0.066f, 0.067f, 0.064f, 0.99f);
    internal static readonly Color Inactive = new(0.078f, 0.08f, 0.079f, 0.98f);
    internal static readonly Color Text = new(0.94f, 0.91f, 0.95f, 1f);
    internal static readonly Color Muted = new(0.65f, 0.62f, 0.69f, 1f);
    /// <summary>
    /// Accent colors. Reliquary drives the reliquary notch, the dialog mark and selected gallery
    /// tiles, and PerkShop tints the ledger row marks.
    /// </summary>
    internal static readonly Color Reliquary = new(0.70f, 0.48f, 0.82f, 1f);
    internal static readonly Color Zalsavio = new(0.65f, 0.51f, 0.76f, 1f);
    internal static readonly Color PerkShop = new(0.93f, 0.68f, 0.36f, 1f);
    /// <summary>
    /// Each sprite cache has a matching flag. The sprite is built on the first request, and the
    /// flag is set only when building throws, after which the getter returns null without retrying.
    /// All panels share these statics.
    /// </summary>
    private static Sprite _ornateSprite;
    private static bool _ornateSpriteUnavailable;
    private static Sprite _actionSprite;
    private static bool _actionSpriteUnavailable;
    private static Sprite _zalsavioStoneSprite;
    private static bool _zalsavioStoneSpriteUnavailable;
    private static Sprite _perkShopSurfaceSprite;
    private static bool _perkShopSurfaceSpriteUnavailable;

    /// <summary>
    /// Decorates a window of the given pixel size. frameColor and headerColor fall back to accent.
    /// Every call adds new frame children, so it expects a panel that has not been decorated yet.
    /// </summary>
    internal static void Window(GameObject panel, float width, float height, Color accent, Color? frameColor = null, Color? headerColor = null)
    {
        var frame = frameColor ?? accent;
        var header = headerColor ?? accent;
        var background = panel.GetComponent<Image>();
        // Only an existing Image is recolored; a panel without one still gets the border and the
        // strips.
        if (background != null) background.color = Shell;
        // Border turns off useGraphicAlpha, so the outline alpha is this 0.82 and not the frame
        // color's own alpha.
        Border(panel, new(frame.r, frame.g, frame.b, 0.82f));
        // Continuous frame edges merge with its corners so no rail appears as a
        // separate floating or nested object.
        Rule(panel.transform, "FrameTop", new(5, -5), new(width - 10, 2), new(frame.r, frame.g, frame.b, 0.72f));
        // For height 300 the bottom rail sits at y -293. The side rails start at -5 and are 288
        // tall, so they also end at -293 and meet it.
        Rule(panel.transform, "FrameBottom", new(5, -height + 7), new(width - 10, 2), new(frame.r, frame.g, frame.b, 0.61f));
        Rule(panel.transform, "FrameLeft", new(5, -5), new(2, height - 12), new(frame.r, frame.g, frame.b, 0.61f));
        Rule(panel.transform, "FrameRight", new(width - 7, -5), new(2, height - 12), new(frame.r, frame.g, frame.b, 0.61f));
        // Corner pieces are 4px thick at a 3px inset, so they cover the ends of the 2px rails at
        // 5px. Each horizontal piece pairs with a 24px vertical piece to form an L.
        Rule(panel.transform, "CornerTL", new(3, -3), new(25, 4), frame);
        Rule(panel.transform, "CornerTR", new(width - 28, -3), new(25, 4), frame);
        Rule(panel.transform, "CornerBL", new(3, -height + 7), new(25, 4), frame);
        Rule(panel.transform, "CornerBR", new(width - 28, -height + 7), new(25, 4), frame);
        Rule(panel.transform, "CornerTLDown", new(3, -7), new(4, 24), frame);
        Rule(panel.transform, "CornerTRDown", new(width - 7, -7), new(4, 24), frame);
        // For height 300 the bottom vertical pieces start at y -269 and end at -293, meeting
        // CornerBL and CornerBR.
        Rule(panel.transform, "CornerBLUp", new(3, -height + 31), new(4, 24), frame);
        Rule(panel.transform, "CornerBRUp", new(width - 7, -height + 31), new(4, 24), frame);
        // The header rule sits 60px below the top, inset 20px on each side. The accent mark is a
        // 30px bar starting 18px down, beside the title area.
        Rule(panel.transform, "HeaderRule", new(20, -60), new(width - 40, 2), new(header.r, header.g, header.b, 0.84f));
        Rule(panel.transform, "HeaderMark", new(20, -18), new(4, 30), accent);
    }

    /// <summary>
    /// Adds a rail child inset 12px from the top-left; 24 is taken from the height to leave 12px at
    /// the bottom. It returns the rail so the caller can fill it. product must not be null, because
    /// ToUpperInvariant is called on it.
    /// </summary>
    internal static GameObject SideRail(GameObject window, float width, float height, Color accent, string product)
    {
        var rail = new GameObject("GrimoireSkin.SideRail");
        rail.transform.SetParent(window.transform, false);
        var rect = rail.AddComponent<RectTransform>();
        rect.pivot = rect.anchorMax = rect.anchorMin = new(0f, 1f);
        rect.anchoredPosition = new(12, -12);
        rect.sizeDelta = new(width, height - 24);
        rail.AddComponent<Image>().color = new(0.027f, 0.03f, 0.032f, 0.99f);
        Border(rail, new(accent.r, accent.g, accent.b, 0.42f));
        // A vertical accent rule and a restrained divider mark the rail's header.
        Rule(rail.transform, "RailMark", new(14, -18), new(4, 32), accent);
        Rule(rail.transform, "RailDivider", new(12, -82), new(width - 24, 1), new(accent.r, accent.g, accent.b, 0.35f));
        Label(rail.transform, "GRIMOIRE", new(28, -18), new(width - 40, 24), 20, accent);
        Label(rail.transform, product.ToUpperInvariant(), new(28, -43), new(width - 40, 20), 11, Muted);
        return rail;
    }

    /// <summary>
    /// Recolors a rail that SideRail already built, without adding anything. Strips are matched by
    /// the names Rule gave them, and the title is matched by its text, since every Label child has
    /// the same name. Inactive children are included.
    /// </summary>
    internal static void RailAccent(GameObject rail, Color accent)
    {
        var border = rail.GetComponent<Outline>();
        // The outline goes to a neutral gray, not the accent. Only the mark, divider and title
        // carry the accent.
        if (border != null) border.effectColor = new(0.50f, 0.50f, 0.56f, 0.68f);
        foreach (var image in rail.GetComponentsInChildren<Image>(true))
            if (image.gameObject.name == "GrimoireSkin.RailMark") image.color = accent;
            else if (image.gameObject.name == "GrimoireSkin.RailDivider") image.color = new(accent.r, accent.g, accent.b, 0.35f);
        foreach (var text in rail.GetComponentsInChildren<Text>(true))
            if (text.text == "GRIMOIRE") text.color = accent;
    }

    /// <summary>
    /// Returns an empty top-aligned container placed x pixels from the window's left. It has no
    /// Image, so it draws nothing and catches no clicks.
    /// </summary>
    internal static GameObject ContentRoot(GameObject window, float x, float width, float height)
    {
        var content = new GameObject("GrimoireSkin.ContentRoot");
        content.transform.SetParent(window.transform, false);
        var rect = content.AddComponent<RectTransform>();
        rect.pivot = rect.anchorMax = rect.anchorMin = new(0f, 1f);
        rect.anchoredPosition = new(x, 0);
        rect.sizeDelta = new(width, height);
        return content;
    }

    /// <summary>
    /// Safe to call on every selection change: the mark is created once and then reused. The
    /// selected fill is the accent darkened per channel; for example, (0.70, 0.48, 0.82) becomes
    /// about (0.14, 0.082, 0.189).
    /// </summary>
    internal static void SidebarNavigation(GameObject panel, bool selected, Color accent)
    {
        var background = panel.GetComponent<Image>();
        if (background != null) background.color = selected ? new(accent.r * 0.20f, accent.g * 0.17f, accent.b * 0.23f, 0.99f) : new(0.055f, 0.044f, 0.069f, 0.97f);
        var mark = panel.transform.Find("GrimoireSkin.SideMark");
        // The lookup must use the full "GrimoireSkin." name that Rule assigns, or a new mark would
        // be added on each call.
        if (mark == null) { Rule(panel.transform, "SideMark", new(0, -1), new(3, 32), accent); mark = panel.transform.Find("GrimoireSkin.SideMark"); }
        // On deselection the mark is hidden rather than removed, so the next selection only
        // reactivates it.
        mark.gameObject.SetActive(selected);
        mark.GetComponent<Image>().color = accent;
        foreach (var text in panel.GetComponentsInChildren<Text>(true))
        {
            text.color = selected ? Text : Muted;
            text.alignment = TextAnchor.MiddleLeft;
            var rect = text.rectTransform;
            // Only the left offset changes, to 16px, which keeps labels clear of the 3px mark. The
            // bottom offset is preserved.
            rect.offsetMin = new(16f, rect.offsetMin.y);
        }
    }

    /// <summary>
    /// Rule sizes come from sizeDelta, which equals the panel's real size only when its anchors
    /// meet at a point. The Max keeps the top rule's width from going negative on panels under 2px
    /// wide.
    /// </summary>
    internal static void Card(GameObject panel, Color accent)
    {
        var background = panel.GetComponent<Image>();
        if (background != null) background.color = Surface;
        Border(panel, new(accent.r, accent.g, accent.b, 0.32f));
        var size = panel.GetComponent<RectTransform>().sizeDelta;
        Rule(panel.transform, "CardRule", new(1f, -1f), new(Math.Max(0f, size.x - 2f), 2f), new(accent.r, accent.g, accent.b, 0.54f));
    }

    /// <summary>
    /// Fill and border only, with no strips, so repeated calls add nothing.
    /// </summary>
    internal static void Tray(GameObject panel, Color accent)
    {
        var background = panel.GetComponent<Image>();
        if (background != null) background.color = Raised;
        Border(panel, new(accent.r, accent.g, accent.b, 0.36f));
    }

    /// <summary>
    /// Builds on Card, then overrides Card's accent outline and top rule with neutral grays. The
    /// Reliquary accent remains only in the notch. ResizeReliquaryCard relies on the "CardFoot"
    /// name used here.
    /// </summary>
    internal static void ReliquaryCard(GameObject panel)
    {
        Card(panel, Reliquary);
        var border = panel.GetComponent<Outline>(); if (border != null) border.effectColor = new(0.53f, 0.54f, 0.6f, 0.59f);
        var rule = panel.transform.Find("GrimoireSkin.CardRule"); if (rule != null) rule.GetComponent<Image>().color = new(0.62f, 0.62f, 0.67f, 0.64f);
        var height = panel.GetComponent<RectTransform>().sizeDelta.y;
        // For a 300x120 card the foot line sits at y -115 and is 292px wide, inset 4px on each
        // side.
        Rule(panel.transform, "CardFoot", new(4f, -height + 5f), new(panel.GetComponent<RectTransform>().sizeDelta.x - 8f, 1f), new(0.43f, 0.44f, 0.49f, 0.42f));
        Rule(panel.transform, "CardNotch", new(10f, -3f), new(42f, 2f), new(Reliquary.r, Reliquary.g, Reliquary.b, 0.75f));
    }

    /// <summary>
    /// Uses a fixed teal palette with no accent parameter, and adds new strips on every call.
    /// </summary>
    internal static void RiftPanel(GameObject panel)
    {
        var image = panel.GetComponent<Image>();
        if (image != null) image.color = new(0.025f, 0.041f, 0.051f, 0.99f);
        Border(panel, new(0.29f, 0.63f, 0.69f, 0.72f));
        var size = panel.GetComponent<RectTransform>().sizeDelta;
        Rule(panel.transform, "RiftTop", new(8f, -7f), new(size.x - 16f, 2f), new(0.34f, 0.75f, 0.82f, 0.72f));
        // The left bar starts 10px down and is size.y-20 tall, so it stops 10px above the bottom.
        Rule(panel.transform, "RiftLeft", new(8f, -10f), new(3f, size.y - 20f), new(0.22f, 0.52f, 0.64f, 0.52f));
        // The corner bar starts 40px from the right and is 32px wide, so it ends 8px from the
        // edge, matching the top strip's inset.
        Rule(panel.transform, "RiftCorner", new(size.x - 40f, -7f), new(32f, 3f), new(0.65f, 0.39f, 0.88f, 0.85f));
    }

    internal static void ZalsavioPanel(GameObject panel)
    {
        var image = panel.GetComponent<Image>();
        // UI Image color multiplies the sprite, so this dark tint darkens the pale stone texture.
        // When the sprite is unavailable, the panel stays this flat color.
        if (image != null) { image.color = new(0.083f, 0.084f, 0.096f, 0.99f); ZalsavioTexture(image); }
        Border(panel, new(0.48f, 0.50f, 0.56f, 0.78f));
        var size = panel.GetComponent<RectTransform>().sizeDelta;
        Rule(panel.transform, "ZalsavioTopGlow", new(12f, -7f), new(size.x - 24f, 1f), new(0.60f, 0.62f, 0.68f, 0.58f));
        // The core bar is capped at 38px and starts at x 22, so on wide panels it is a short
        // brighter segment over the full-width glow line.
        Rule(panel.transform, "ZalsavioTopCore", new(22f, -8f), new(Math.Min(38f, size.x - 44f), 2f), new(0.68f, 0.52f, 0.77f, 0.78f));
        Rule(panel.transform, "ZalsavioFoot", new(12f, -size.y + 8f), new(size.x - 24f, 1f), new(0.50f, 0.52f, 0.58f, 0.55f));
    }

    /// <summary>
    /// Applies only the tiled stone sprite; color, border and children are left alone.
    /// </summary>
    internal static void ZalsavioTexture(GameObject panel)
    {
        var image = panel.GetComponent<Image>();
        if (image != null) ZalsavioTexture(image);
    }

    /// <summary>
    /// Has the same effect as ZalsavioTexture(GameObject): the sprite only, with no border or
    /// strips.
    /// </summary>
    internal static void ZalsavioInset(GameObject panel)
    {
        var image = panel.GetComponent<Image>();
        if (image != null) ZalsavioTexture(image);
    }

    /// <summary>
    /// When the sprite could not be built, the Image is left untouched, so it keeps its current
    /// look.
    /// </summary>
    private static void ZalsavioTexture(Image image)
    {
        var texture = ZalsavioStoneSprite();
        if (texture == null) return;
        image.sprite = texture;
        image.type = Image.Type.Tiled;
    }

    private static Sprite ZalsavioStoneSprite()
    {
        // Returns the cached sprite, or null once a build has failed, without rebuilding.
        if (_zalsavioStoneSprite != null || _zalsavioStoneSpriteUnavailable) return _zalsavioStoneSprite;
        try
        {
            // 96x96 RGBA texture with no mipmaps. Repeat wrapping is set because the sprite is
            // drawn tiled.
            const int size = 96; var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++) for (var x = 0; x < size; x++)
            {
                // A per-pixel hash of (x, y); the same coordinates always give the same texture.
                // The cast to uint makes the shift logical.
                uint hash = (uint)(x * 374761393 + y * 668265263); hash = (hash ^ (hash >> 13)) * 1274126177u;
                // noise uses the hash's low 4 bits minus 8, giving -8..7. vein sums three sines of
                // -1..1 each, times 4 and truncated, giving -12..12.
                var noise = ((int)hash & 15) - 8; var vein = (int)((Mathf.Sin(x * 0.065f) + Mathf.Sin(y * 0.088f) + Mathf.Sin((x + y) * 0.044f)) * 4f);
                // Where the warped sine passes 0.978, the pixel drops by 36, which draws thin dark
                // streaks.
                var crack = Mathf.Sin(x * 0.12f + Mathf.Sin(y * 0.075f) * 2.1f) > 0.978f ? -36 : 0;
                // Rare pixels (hash divisible by 317) gain 13. The total is clamped to 175..255;
                // for example, 239-8-12-36 = 183, and 239+7+12+13 = 271 clamps to 255.
                var spark = hash % 317 == 0 ? 13 : 0; var value = (byte)Mathf.Clamp(239 + noise + vein + crack + spark, 175, 255);
                // Only blue gets the extra 12, on pixels whose hash is divisible by 241, giving a
                // few faintly bluish flecks.
                var tint = (byte)Mathf.Clamp(value + (hash % 241u == 0u ? 12 : 0), 175, 255);
                pixels[y * size + x] = new(value, value, tint, 255);
            }
            // Apply(false, false) uploads the pixels without mipmaps and keeps the CPU copy
            // readable.
            texture.SetPixels32(pixels); texture.Apply(false, false);
            // Whole-texture rect, center pivot, 100 pixels per unit and no slice border, since it
            // is tiled rather than sliced.
            _zalsavioStoneSprite = Sprite.Create(texture, new(0, 0, size, size), new(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
        catch (Exception exception) { _zalsavioStoneSpriteUnavailable = true; Debug.LogWarning("Zalsavio stone texture unavailable; using solid panels: " + exception.Message); }
        return _zalsavioStoneSprite;
    }

    /// <summary>
    /// Does nothing without an Image or when the texture failed, leaving the panel a solid color.
    /// </summary>
    internal static void PerkShopTexture(GameObject panel)
    {
        var image = panel.GetComponent<Image>();
        if (image == null) return;
        var texture = PerkShopSurfaceSprite();
        if (texture == null) return;
        image.sprite = texture;
        image.type = Image.Type.Tiled;
    }

    private static Sprite PerkShopSurfaceSprite()
    {
        if (_perkShopSurfaceSprite != null || _perkShopSurfaceSpriteUnavailable) return _perkShopSurfaceSprite;
        try
        {
            const int size = 96;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Repeat;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++) for (var x = 0; x < size; x++)
            {
                // unchecked makes the integer wraparound in the hash explicit.
                unchecked
                {
                    // raw is shifted as uint so the shift brings in zeros. The hash can be
                    // negative, which is why it is cast to uint before each modulo below.
                    int raw = x * 374761393 + y * 668265263, hash = (raw ^ (int)((uint)raw >> 13)) * 1274126177;
                    // Low amplitude hammered-metal structure.
                    int grain = (int)((uint)hash % 19u) - 9;
                    // 18π/96 per row gives 9 full cycles over the 96 rows, and 6π/96 gives 3, so
                    // the horizontal banding runs a whole number of cycles down the tile. Its
                    // range is about -7..7.
                    int brush = (int)(Mathf.Sin(y * Mathf.PI * 18f / size) * 4 + Mathf.Sin(y * Mathf.PI * 6f / size) * 3);
                    // One cosine cycle on each axis: +10 at the tile corners (x=y=0) and -10 at
                    // the center (48,48).
                    int vault = (int)((Mathf.Cos(x * Mathf.PI * 2f / size) + Mathf.Cos(y * Mathf.PI * 2f / size)) * 5);
                    // Darkens pixels on the diagonal lines where x+2y is a multiple of 71.
                    int brass = (x + 2 * y) % 71 == 0 ? -18 : 0;
                    int spark = (uint)hash % 431u == 0u ? 18 : 0;
                    // Base 225 plus every term, clamped to 172..255.
                    int value = Mathf.Clamp(225 + grain + brush + vault + brass + spark, 172, 255);
                    // Green is 4 lower and blue 11 lower, which warms the gray; 225 becomes (225,
                    // 221, 214).
                    pixels[y * size + x] = new((byte)value, (byte)Mathf.Max(0, value - 4), (byte)Mathf.Max(0, value - 11), 255);
                }
            }
            texture.SetPixels32(pixels); texture.Apply(false, false);
            _perkShopSurfaceSprite = Sprite.Create(texture, new(0, 0, size, size), new(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
        catch (Exception exception)
        {
            _perkShopSurfaceSpriteUnavailable = true;
            Debug.LogWarning("PerkShop surface texture unavailable; using solid panels: " + exception.Message);
        }
        return _perkShopSurfaceSprite;
    }

    /// <summary>
    /// Fixed brown and gold palette. Each call adds new top, foot and mark strips.
    /// </summary>
    internal static void LedgerPanel(GameObject panel)
    {
        var image = panel.GetComponent<Image>();
        if (image != null) image.color = new(0.063f, 0.052f, 0.039f, 0.99f);
        Border(panel, new(0.67f, 0.51f, 0.28f, 0.74f));
        var size = panel.GetComponent<RectTransform>().sizeDelta;
        Rule(panel.transform, "LedgerTop", new(8f, -7f), new(size.x - 16f, 2f), new(0.86f, 0.67f, 0.35f, 0.72f));
        Rule(panel.transform, "LedgerFoot", new(8f, -size.y + 9f), new(size.x - 16f, 1f), new(0.58f, 0.42f, 0.25f, 0.58f));
        Rule(panel.transform, "LedgerMark", new(10f, -15f), new(3f, 32f), new(0.89f, 0.67f, 0.34f, 0.87f));
    }

    /// <summary>
    /// Safe to call on selection changes: the row mark is created once at 3px wide, inset 5px top
    /// and bottom, with a minimum height of 1. Later calls only change its alpha (0.95 selected,
    /// 0.36 otherwise).
    /// </summary>
    internal static void LedgerEntry(GameObject panel, bool selected)
    {
        var image = panel.GetComponent<Image>(); if (image != null) image.color = selected ? new(0.19f, 0.13f, 0.073f, 0.99f) : new(0.085f, 0.077f, 0.068f, 0.99f);
        Border(panel, selected ? new(0.94f, 0.74f, 0.4f, 0.9f) : new(0.52f, 0.43f, 0.31f, 0.5f));
        var mark = panel.transform.Find("GrimoireSkin.LedgerRowMark"); if (mark == null) { Rule(panel.transform, "LedgerRowMark", new(2f, -5f), new(3f, Math.Max(1f, panel.GetComponent<RectTransform>().sizeDelta.y - 10f)), PerkShop); mark = panel.transform.Find("GrimoireSkin.LedgerRowMark"); }
        mark.GetComponent<Image>().color = new(PerkShop.r, PerkShop.g, PerkShop.b, selected ? 0.95f : 0.36f);
    }

    /// <summary>
    /// Changes below 0.1px are ignored. Only CardFoot is moved, using the same formula as
    /// ReliquaryCard; the other strips hang from the top, so they stay in place.
    /// </summary>
    internal static void ResizeReliquaryCard(GameObject panel, float height)
    {
        var rect = panel.GetComponent<RectTransform>();
        if (Math.Abs(rect.sizeDelta.y - height) < 0.1f) return;
        rect.sizeDelta = new(rect.sizeDelta.x, height);
        var foot = panel.transform.Find("GrimoireSkin.CardFoot"); if (foot != null) foot.GetComponent<RectTransform>().anchoredPosition = new(4f, -height + 5f);
    }

    /// <summary>
    /// Adds a border and four thin strips but leaves the fill unchanged. Each call adds new strips.
    /// </summary>
    internal static void ReliquaryInset(GameObject panel)
    {
        Border(panel, new(0.6f, 0.61f, 0.66f, 0.65f));
        var size = panel.GetComponent<RectTransform>().sizeDelta;
        Rule(panel.transform, "InsetTop", new(3f, -3f), new(size.x - 6f, 1f), new(0.65f, 0.65f, 0.7f, 0.55f));
        Rule(panel.transform, "InsetBottom", new(3f, -size.y + 5f), new(size.x - 6f, 1f), new(0.39f, 0.40f, 0.45f, 0.5f));
        Rule(panel.transform, "InsetCornerTL", new(3f, -3f), new(20f, 3f), new(0.67f, 0.67f, 0.72f, 0.8f));
        // The bottom-right corner bar is 20px wide starting at size.x-23, so it ends 3px from the
        // right edge, mirroring the top-left bar.
        Rule(panel.transform, "InsetCornerBR", new(size.x - 23f, -size.y + 5f), new(20f, 3f), new(0.67f, 0.67f, 0.72f, 0.8f));
    }

    /// <summary>
    /// Extends ReliquaryInset with a framed surface behind the content, a title plate and header
    /// rules.
    /// </summary>
    internal static void ReliquaryDialog(GameObject panel)
    {
        ReliquaryInset(panel);
        var size = panel.GetComponent<RectTransform>().sizeDelta;
        var background = new GameObject("GrimoireSkin.DialogSurface");
        background.transform.SetParent(panel.transform, false);
        var rect = background.AddComponent<RectTransform>();
        rect.pivot = rect.anchorMax = rect.anchorMin = new(0f, 1f);
        rect.anchoredPosition = new(13, -62);
        // The surface is inset 13px on each side and starts 62px down, below the 55px header line.
        // It ends size.y-15 from the top; for 400x300 it is 374x223, spanning y -62 to -285.
        rect.sizeDelta = new(size.x - 26, size.y - 77);
        var image = background.AddComponent<Image>();
        image.sprite = OrnateSprite();
        // When the ornate sprite is unavailable, a Simple image with no sprite draws a flat tinted
        // rectangle.
        image.type = image.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        image.color = new(0.82f, 0.82f, 0.85f, 0.96f);
        // raycastTarget is off so clicks pass through the surface to the dialog's controls.
        image.raycastTarget = false;
        // UI draws in sibling order, so moving the surface first puts it behind existing content.
        // Strips added after this still draw above everything.
        background.transform.SetAsFirstSibling();
        // The title plate spans y -12 to -55, ending where DialogHeader begins.
        Rule(panel.transform, "DialogTitlePlate", new(13, -12), new(size.x - 26, 43), new(0.09f, 0.08f, 0.11f, 0.98f));
        Rule(panel.transform, "DialogLeft", new(5, -8), new(1, size.y - 16), new(0.53f, 0.54f, 0.59f, 0.44f));
        Rule(panel.transform, "DialogRight", new(size.x - 6, -8), new(1, size.y - 16), new(0.53f, 0.54f, 0.59f, 0.44f));
        Rule(panel.transform, "DialogHeader", new(20, -55), new(size.x - 40, 2), new(0.48f, 0.14f, 0.21f, 0.85f));
        Rule(panel.transform, "DialogMark", new(20, -18), new(3, 28), Reliquary);
        // A brighter 48px segment laid over the right end of DialogHeader; both end 20px from the
        // right.
        Rule(panel.transform, "DialogHeaderEnd", new(size.x - 68, -55), new(48, 2), new(0.68f, 0.46f, 0.78f, 0.92f));
    }

    /// <summary>
    /// The border, wash and mark are reused on later calls, so this can run on every selection
    /// change. Non-gallery tiles keep a white tint, so the sprite shows at its own colors.
    /// </summary>
    internal static void CollectionTile(GameObject panel, Color accent, bool selected, bool gallery = false)
    {
        const string SelectionWashName = "GrimoireSkin.SelectionWash";
        var image = panel.GetComponent<Image>();
        if (image != null)
        {
            image.sprite = OrnateSprite();
            image.type = image.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
            // Unselected gallery tiles are dimmed to about 0.73 of the sprite's brightness.
            image.color = gallery && !selected ? new(0.73f, 0.74f, 0.78f, 1f) : Color.white;
            image.raycastTarget = true;
        }
        var unselected = new Color(0.44f, 0.45f, 0.5f, 0.32f);
        // Selected gallery tiles always use Reliquary, whatever the accent. Unselected gallery
        // frames move only 20% from gray toward the accent: for accent (0.93, 0.68, 0.36), red =
        // 0.44 + 0.2×0.49 ≈ 0.54, and alpha ≈ 0.326.
        var frame = gallery
            ? (selected
                ? new Color(Reliquary.r, Reliquary.g, Reliquary.b, 0.94f)
                : Color.Lerp(unselected, new Color(accent.r, accent.g, accent.b, 0.35f), 0.2f))
            : (selected ? new Color(accent.r, accent.g, accent.b, 0.86f) : new Color(accent.r, accent.g, accent.b, 0.18f));
        Border(panel, frame);
        var border = panel.GetComponent<Outline>();
        // This comes after Border because Border resets the distance to 1px; selected tiles get a
        // 2px outline.
        if (border != null) border.effectDistance = selected ? new(2f, -2f) : new(1f, -1f);
        if (gallery)
        {
            // The wash is created only the first time a tile is selected, so a tile that was never
            // selected has none, hence the null check below.
            var wash = panel.transform.Find(SelectionWashName);
            if (wash == null && selected)
            {
                var size = panel.GetComponent<RectTransform>().sizeDelta;
                Rule(panel.transform, "SelectionWash", new(4, -4), new(size.x - 8, size.y - 8), new(0.22f, 0.12f, 0.30f, 0.46f));
                wash = panel.transform.Find(SelectionWashName);
                // Moved first so it lies behind the tile's content rather than over it.
                wash.SetAsFirstSibling();
            }
            if (wash != null) wash.gameObject.SetActive(selected);
        }
        var mark = panel.transform.Find("GrimoireSkin.TileMark");
        if (mark == null)
        {
            // The mark is inset 7px top and bottom with a minimum of 1px. Its height is fixed when
            // it is created and is not updated by later calls.
            Rule(panel.transform, "TileMark", new(2f, -7f), new(3f, Math.Max(1f, panel.GetComponent<RectTransform>().sizeDelta.y - 14f)), accent);
            mark = panel.transform.Find("GrimoireSkin.TileMark");
        }
        var markColor = gallery && selected ? Reliquary : accent;
        // Alpha is 0.96 when selected, 0.30 for unselected gallery tiles and 0.48 for other
        // unselected tiles. The color is reapplied on every call, so a new accent takes effect.
        mark.GetComponent<Image>().color = new(markColor.r, markColor.g, markColor.b, selected ? 0.96f : gallery ? 0.30f : 0.48f);
    }

    /// <summary>
    /// Gives the panel the sliced ornate frame with a white tint, a centered 52px crest and foot,
    /// and a star label in each top corner. Each call adds these children again.
    /// </summary>
    internal static void OrnatePanel(GameObject panel, Color accent)
    {
        var image = panel.GetComponent<Image>();
        if (image != null) { image.sprite = OrnateSprite(); image.type = image.sprite != null ? Image.Type.Sliced : Image.Type.Simple; image.color = Color.white; }
        Border(panel, new(accent.r, accent.g, accent.b, 0.78f));
        var size = panel.GetComponent<RectTransform>().sizeDelta;
        var width = size.x;
        // width/2-26 centers the 52px bar; for width 200 it spans x 74 to 126.
        Rule(panel.transform, "OrnateCrest", new(width / 2f - 26, -4), new(52, 3), accent);
        Rule(panel.transform, "OrnateFoot", new(width / 2f - 26, -size.y + 7), new(52, 2), new(accent.r, accent.g, accent.b, 0.52f));
        Label(panel.transform, "✧", new(10, -8), new(18, 18), 14, accent);
        Label(panel.transform, "✧", new(width - 26, -8), new(18, 18), 14, accent);
    }

    /// <summary>
    /// 64x64 frame texture with clamp wrapping. Its 8px slice border keeps the edge rings at fixed
    /// size while the center stretches.
    /// </summary>
    private static Sprite OrnateSprite()
    {
        if (_ornateSprite != null) return _ornateSprite;
        if (_ornateSpriteUnavailable) return null;
        try
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // edge is the pixel's distance to the nearest side: 0 is a bright outer line, 1 a
                // dark gap and 3 a mid-tone inner line. Edge 2 and anything from 4 inward get the
                // grain fill.
                var edge = Math.Min(Math.Min(x, size - 1 - x), Math.Min(y, size - 1 - y));
                // Since + binds tighter than ^, the sum is XORed with (x+y)*13, and the low 3 bits
                // (0..7) are kept. (63-y)/12 adds 0..5, and texture row 0 is the bottom, so the
                // fill brightens toward the bottom.
                var grain = ((x * 17 + y * 31 + x * y * 7 ^ (x + y) * 13) & 7) + (size - 1 - y) / 12;
                byte red = edge == 3 ? (byte)75 : edge == 1 ? (byte)39 : edge == 0 ? (byte)107 : (byte)(16 + grain);
                byte green = edge == 3 ? (byte)76 : edge == 1 ? (byte)38 : edge == 0 ? (byte)108 : (byte)(17 + grain);
                byte blue = edge == 3 ? (byte)86 : edge == 1 ? (byte)45 : edge == 0 ? (byte)116 : (byte)(23 + grain);
                pixels[y * size + x] = new(red, green, blue, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            // The 8px border covers rings 0 through 3 plus four fill pixels on each side.
            _ornateSprite = Sprite.Create(texture, new(0, 0, size, size), new(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new(8, 8, 8, 8));
            return _ornateSprite;
        }
        catch (Exception ex)
        {
            _ornateSpriteUnavailable = true;
            Debug.LogWarning("Grimoire collection frame texture unavailable; using solid UI fallback: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// When disabled, or when the sprite is unavailable, the sprite is cleared and the color is
    /// left as the caller set it. When enabled, the sliced action frame is shown with a white tint.
    /// The sprite is assigned only when it differs.
    /// </summary>
    internal static void ReliquaryAction(Image image, bool enabled)
    {
        var texture = enabled ? ActionSprite() : null;
        if (image.sprite != texture) image.sprite = texture;
        image.type = texture != null ? Image.Type.Sliced : Image.Type.Simple;
        if (texture != null) image.color = Color.white;
    }

    /// <summary>
    /// Built like OrnateSprite, but with rings at edges 0, 1 and 2, and a 7px slice border.
    /// </summary>
    private static Sprite ActionSprite()
    {
        if (_actionSprite != null) return _actionSprite;
        if (_actionSpriteUnavailable) return null;
        try
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var edge = Math.Min(Math.Min(x, size - 1 - x), Math.Min(y, size - 1 - y));
                // Keeps 2 grain bits (0..3), and y/24 adds 0..2, so this fill brightens toward the
                // top rows instead.
                var grain = ((x * 11 + y * 23 + x * y * 3 ^ y * 7) & 3) + y / 24;
                byte red = edge == 2 ? (byte)63 : edge == 1 ? (byte)33 : edge == 0 ? (byte)91 : (byte)(25 + grain);
                byte green = edge == 2 ? (byte)64 : edge == 1 ? (byte)34 : edge == 0 ? (byte)93 : (byte)(25 + grain);
                byte blue = edge == 2 ? (byte)73 : edge == 1 ? (byte)40 : edge == 0 ? (byte)101 : (byte)(32 + grain);
                // Row 59 lies inside the 7px top border (rows 57 to 63), so this tinted line stays
                // a fixed distance from the top when sliced. It stretches only horizontally across
                // the center columns.
                if (y == 59 && x >= 9 && x <= 54) { red = 91; green = 59; blue = 102; }
                pixels[y * size + x] = new(red, green, blue, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            _actionSprite = Sprite.Create(texture, new(0, 0, size, size), new(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new(7, 7, 7, 7));
            return _actionSprite;
        }
        catch (Exception exception)
        {
            _actionSpriteUnavailable = true;
            Debug.LogWarning("Grimoire button frame unavailable; using solid UI fallback: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Sets the resting fill to Inactive. The Button's ColorBlock tint multiplies the graphic:
    /// components above 1 brighten on hover, and press and disabled darken. This has no further
    /// effect without a Button.
    /// </summary>
    internal static void Action(GameObject panel, Color accent)
    {
        var image = panel.GetComponent<Image>(); if (image != null) image.color = Inactive;
        var button = panel.GetComponent<Button>(); if (button == null) return;
        var c = button.colors; c.normalColor = Color.white; c.highlightedColor = new(1.25f, 1.19f, 1.3f, 1f); c.pressedColor = new(.75f, .69f, .8f, 1f); c.disabledColor = new(.45f, .43f, .49f, .55f); c.fadeDuration = .1f; button.colors = c;
    }

    /// <summary>
    /// Like SidebarNavigation, but it also sets the border and uses a 3px bar 31px down, spanning
    /// the width minus 1px on each side. The bar is created once and then shown or hidden.
    /// </summary>
    internal static void Navigation(GameObject panel, bool selected, Color accent)
    {
        var image = panel.GetComponent<Image>(); if (image != null) image.color = selected ? new(accent.r * .27f, accent.g * .23f, accent.b * .28f, .99f) : Inactive;
        Border(panel, selected ? accent : new(accent.r, accent.g, accent.b, .28f));
        var mark = panel.transform.Find("GrimoireSkin.ActiveMark");
        if (mark == null) { var size = panel.GetComponent<RectTransform>().sizeDelta; Rule(panel.transform, "ActiveMark", new(1, -31), new(Math.Max(0, size.x - 2), 3), accent); mark = panel.transform.Find("GrimoireSkin.ActiveMark"); }
        mark.gameObject.SetActive(selected);
        mark.GetComponent<Image>().color = accent;
        foreach (var text in panel.GetComponentsInChildren<Text>(true)) text.color = selected ? Text : Muted;
    }

    /// <summary>
    /// Reuses an existing Outline, so repeated calls never stack outlines. It always resets the
    /// distance to (1,-1) and ignores the graphic's alpha.
    /// </summary>
    private static void Border(GameObject panel, Color color)
    {
        var border = panel.GetComponent<Outline>() ?? panel.AddComponent<Outline>();
        border.effectColor = color; border.effectDistance = new Vector2(1f, -1f); border.useGraphicAlpha = false;
    }

    /// <summary>
    /// The "GrimoireSkin." prefix is what the Find calls above expect, and Transform.Find without a
    /// path matches direct children only. raycastTarget is off, so strips never block input.
    /// </summary>
    private static void Rule(Transform parent, string name, Vector2 position, Vector2 size, Color color)
    {
        var rule = new GameObject("GrimoireSkin." + name); rule.transform.SetParent(parent, false);
        var rect = rule.AddComponent<RectTransform>(); rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0, 1); rect.anchoredPosition = position; rect.sizeDelta = size;
        var image = rule.AddComponent<Image>(); image.color = color; image.raycastTarget = false;
    }

    /// <summary>
    /// Every label gets the same name, so labels can't be found by name; RailAccent identifies the
    /// title by its text instead. The built-in Arial font is used with raycasts off.
    /// </summary>
    private static void Label(Transform parent, string value, Vector2 position, Vector2 size, int fontSize, Color color)
    {
        var gameObject = new GameObject("GrimoireSkin.Label"); gameObject.transform.SetParent(parent, false);
        var rect = gameObject.AddComponent<RectTransform>(); rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0, 1); rect.anchoredPosition = position; rect.sizeDelta = size;
        var text = gameObject.AddComponent<Text>(); text.font = Resources.GetBuiltinResource<Font>("Arial.ttf"); text.fontSize = fontSize; text.color = color; text.text = value; text.raycastTarget = false;
    }
}
