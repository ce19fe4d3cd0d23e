/*
 * Supplies the UI host's theme palettes, relic card colouring, admin command buttons and small
 * uGUI widget factories. A theme name is first normalized by ThemeKey and then mapped by
 * ThemeColors to an eleven-colour tuple. ActiveTheme picks a timed preview theme over the player's
 * saved one. The widget factories build GameObjects anchored to the parent's top-left by default.
 * Button and LauncherButton record their image and label in _themedButtonImages and
 * _themedButtonLabels. The admin buttons turn the target-name box and the selected relic into
 * ".relic" commands, which are sent only when the state reports admin.
 */
using System;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using ProjectM;
using ProjectM.Network;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// Builds an eleven-colour tuple (Panel, Strip, Accent, Card, Selection, CollectionActionText,
    /// Spent, Tier, Value, Memory, Button) from the key that ThemeKey returns, and other code reads
    /// it positionally (Item3 is Accent, Item4 Card, Item5 Selection). Any key with no arm,
    /// "reliquary-violet" included, gets the default palette. Strip alpha is .94 (.97 for
    /// venomous-brood), and every other colour takes the .98 default from C.
    /// </summary>
    [HideFromIl2Cpp]
    private static (Color Panel, Color Strip, Color Accent, Color Card, Color Selection, Color CollectionActionText, Color Spent, Color Tier, Color Value, Color Memory, Color Button) ThemeColors(string theme) => ThemeKey(theme) switch
    {
        "blood-moon" => (C(.075f,.018f,.025f), C(.055f,.012f,.018f,.94f), C(.95f,.20f,.27f), C(.11f,.025f,.035f), C(.13f,.030f,.040f), C(1,.86f,.87f), C(.72f,.53f,.56f),
            C(.88f,.20f,.28f), C(1,.52f,.25f), C(1,.30f,.38f), C(.28f,.055f,.075f)),
        "solar-sanctum" => (C(.075f,.060f,.025f), C(.050f,.040f,.018f,.94f), C(1,.72f,.22f), C(.105f,.082f,.032f), C(.13f,.10f,.035f), C(1,.95f,.78f), C(.72f,.65f,.48f),
            C(1,.67f,.15f), C(1,.88f,.35f), C(1,.70f,.20f), C(.28f,.20f,.055f)),
        "frozen-archive" => (C(.025f,.055f,.075f), C(.015f,.038f,.055f,.94f), C(.30f,.78f,1f), C(.032f,.078f,.105f), C(.035f,.095f,.13f), C(.84f,.95f,1), C(.52f,.68f,.76f),
            C(.20f,.72f,1f), C(.55f,.94f,1f), C(.35f,.82f,1f), C(.055f,.20f,.28f)),
        "gravebound" => (C(.022f,.060f,.045f), C(.012f,.043f,.032f,.94f), C(.25f,.88f,.57f), C(.032f,.085f,.062f), C(.040f,.11f,.075f), C(.91f,.92f,.78f), C(.6f,.7f,.58f),
            C(.22f,.75f,.48f), C(.75f,1f,.6f), C(.38f,.92f,.67f), C(.055f,.23f,.14f)),
        "venomous-brood" => (C(.035f,.052f,.018f), C(.020f,.045f,.018f,.97f), C(.96f,.24f,.75f), C(.045f,.075f,.025f), C(.075f,.115f,.030f), C(.92f,1,.82f), C(.62f,.74f,.50f),
            C(.48f,.94f,.12f), C(.82f,1,.28f), C(1,.30f,.76f), C(.14f,.27f,.055f)),
        "stormforged" => (C(.018f,.040f,.085f), C(.010f,.027f,.062f,.94f), C(.18f,.66f,1f), C(.025f,.058f,.115f), C(.028f,.075f,.150f), C(.90f,.96f,1f), C(.56f,.68f,.8f),
            C(.15f,.62f,1f), C(.72f,.94f,1f), C(.36f,.78f,1f), C(.045f,.14f,.30f)),
        "profane" => (C(.065f,.018f,.065f), C(.044f,.010f,.048f,.94f), C(.84f,.2f,1f), C(.095f,.025f,.095f), C(.120f,.028f,.120f), C(1,.87f,.98f), C(.72f,.52f,.70f),
            C(.74f,.18f,.92f), C(1,.42f,.70f), C(.96f,.18f,.42f), C(.27f,.055f,.28f)),
        _ => (C(.023f,.023f,.03f), C(.018f,.018f,.025f,.94f), C(.7f,.48f,.82f), C(.036f,.036f,.045f), C(.039f,.040f,.046f), C(.94f,.92f,.94f), C(.67f,.64f,.7f),
              C(.55f,.38f,.82f), C(.96f,.76f,.38f), C(.81f,.28f,.36f), C(.105f,.087f,.12f)),
    };

    /// <summary>
    /// Normalizes free-form theme names into palette keys. For example, "Theme_BloodMoon" is
    /// lowercased and underscores become dashes, giving "theme-bloodmoon", which maps to
    /// "blood-moon". Null or whitespace becomes "" and then "reliquary-violet".
    /// </summary>
    private static string ThemeKey(string theme)
    {
        var key = (theme ?? string.Empty).Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
        while (key.Contains("--", StringComparison.Ordinal)) key = key.Replace("--", "-", StringComparison.Ordinal);
        // Unrecognized keys pass through unchanged, so an exact palette name still matches
        // ThemeColors and anything else falls to its default arm.
        return key switch
        {
            "theme-bloodmoon" or "bloodmoon" => "blood-moon",
            "theme-solar" or "solar" => "solar-sanctum",
            "theme-frost" or "frozen" => "frozen-archive",
            "theme-gravebound" => "gravebound",
            "theme-brood" or "venom-brood" or "brood" => "venomous-brood",
            "theme-stormforged" => "stormforged",
            "theme-profane" => "profane",
            "reliquary-violet" or "default" or "" => "reliquary-violet",
            _ => key
        };
    }
    /// <summary>
    /// Colour shorthand whose alpha defaults to .98, so only the Strip colours in the palette table
    /// pass their own alpha.
    /// </summary>
    private static Color C(float r, float g, float b, float a = .98f) => new(r, g, b, a);
    /// <summary>
    /// Darkens a panel colour to 48% on each channel and makes it fully opaque. For example, the
    /// default panel (.023,.023,.03) gives roughly (.011,.011,.0144,1).
    /// </summary>
    private static Color ModalBackground(Color themePanel) => new(Mathf.Clamp01(themePanel.r * 0.48f), Mathf.Clamp01(themePanel.g * 0.48f), Mathf.Clamp01(themePanel.b * 0.48f), 1f);
    /// <summary>
    /// ToHtmlStringRGB drops alpha and yields six hex digits, and the "#" prefix makes the result
    /// usable in rich-text colour tags.
    /// </summary>
    private static string Hex(Color color) => "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(color);

    /// <summary>
    /// The preview wins only while _themePreviewUntil is later than Time.unscaledTime (which
    /// ignores timeScale) and the preview name is non-blank. Otherwise the player's SelectedTheme
    /// is used.
    /// </summary>
    private string ActiveTheme(Models.PlayerUiState state) => _themePreviewUntil > Time.unscaledTime && !string.IsNullOrWhiteSpace(_previewTheme) ? _previewTheme : state.SelectedTheme;
    private static string ThemeSwatches(string theme)
    {
        var palette = ThemeColors(theme);
        // Renders four diamonds in the theme's Accent, Tier, Value and Memory colours as rich
        // text.
        return $"<color={Hex(palette.Item3)}>◆</color><color={Hex(palette.Item8)}>◆</color><color={Hex(palette.Item9)}>◆</color><color={Hex(palette.Item10)}>◆</color>";
    }

    /// <summary>
    /// Lays out two rows at y -36 and -78, with each next x equal to the previous x plus its width
    /// plus 8. For example, 16+220+8 gives 244. Every control is added to _adminControls and starts
    /// hidden.
    /// </summary>
    [HideFromIl2Cpp]
    private void BuildAdminControls(Transform parent)
    {
        _adminTarget = InputBox(parent, new Vector2(16, -36), new Vector2(220, 34), "Target player name");
        _adminControls.Add(_adminTarget.gameObject);
        _adminControls.Add(Button(parent, "Give +1", new Vector2(244, -36), 90, () => AdminSelected("give", "1")));
        _adminControls.Add(Button(parent, "Set 3", new Vector2(342, -36), 80, () => AdminSelected("setcopies", "3")));
        _adminControls.Add(Button(parent, "Give All 3", new Vector2(430, -36), 105, () => AdminTargetCommand("giveall", "3")));
        // AdminTarget runs inside the lambda, so both the confirm key and the command use the name
        // typed at click time, not at build time.
        _adminControls.Add(Button(parent, "Clear Player", new Vector2(543, -36), 110, () => Confirm("admin-clear:" + AdminTarget(), "Confirm clearing all relic data", () => AdminTargetCommand("clear"))));
        _adminControls.Add(Button(parent, "Repair", new Vector2(16, -78), 90, () => AdminTargetCommand("repair")));
        _adminControls.Add(Button(parent, "Report", new Vector2(114, -78), 90, () => AdminTargetCommand("report")));
        _adminControls.Add(Button(parent, "Debug", new Vector2(212, -78), 90, () => AdminTargetCommand("debug")));
        _adminControls.Add(Button(parent, "Validate Relic", new Vector2(310, -78), 115, () => AdminSelected("validate")));
        _adminControls.Add(Button(parent, "Complete Awaken", new Vector2(433, -78), 105, () => AdminSelected("completeawaken")));
        _adminControls.Add(Button(parent, "+100 Essence", new Vector2(546, -78), 105, () => AdminTargetCommand("grantessence", "100")));
        _adminControls.Add(Button(parent, "+10 Shards", new Vector2(659, -78), 105, () => AdminTargetCommand("grantshards", "10")));
        _adminControls.Add(Button(parent, "Mastery 10", new Vector2(772, -78), 105, () => AdminSelected("setmastery", "10")));
        foreach (var c in _adminControls) c.SetActive(false);
    }
    [HideFromIl2Cpp]
    private string AdminTarget() => (_adminTarget?.text?.Trim() ?? string.Empty).Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
    [HideFromIl2Cpp]
    private void AdminRaw(string arguments)
    {
        // Nothing is sent unless RelicStateService reports admin. After sending, a refresh is
        // scheduled.
        if (!Services.RelicStateService.State.IsAdmin) return;
        Services.CommandService.Send(".relic " + arguments);
        ScheduleRefresh();
    }
    [HideFromIl2Cpp]
    private void AdminTargetCommand(string command, string suffix = "")
    {
        // A blank target aborts silently. For example, command "giveall", target X and suffix "3"
        // send `.relic giveall "X" 3`, and an empty suffix adds no trailing space.
        var target = AdminTarget();
        if (string.IsNullOrWhiteSpace(target)) return;
        AdminRaw($"{command} \"{target}\"{(string.IsNullOrWhiteSpace(suffix) ? "" : " " + suffix)}");
    }
    [HideFromIl2Cpp]
    private void AdminSelected(string command, string suffix = "")
    {
        // Needs both a selected relic and a target. For example, setmastery with relic Id 7 and
        // target X sends `.relic setmastery "X" 7 10`.
        var selected = Selected();
        var target = AdminTarget();
        if (selected is null || string.IsNullOrWhiteSpace(target)) return;
        AdminRaw($"{command} \"{target}\" {selected.Id}{(string.IsNullOrWhiteSpace(suffix) ? "" : " " + suffix)}");
    }
    /// <summary>
    /// Any value other than 1–3, including 0 and negatives, reads as "Locked".
    /// </summary>
    private static string Tier(int tier) => tier switch { 3 => "Ascended", 2 => "Empowered", 1 => "Fragmented", _ => "Locked" };
    [HideFromIl2Cpp]
    private void ApplyRelicCardStyle(Models.RelicUiState relic)
    {
        // Without a right card nothing is restyled, not even the selection bar.
        if (_rightCard == null) return;
        _rightCard.GetComponent<Image>().color = ThemeColors(ActiveTheme(Services.RelicStateService.State)).Item4;
        if (_selectionBar != null) _selectionBar.GetComponent<Image>().color = ThemeColors(ActiveTheme(Services.RelicStateService.State)).Item5;
        // The outer trim is shown only on tab 2 with a relic selected, and there it takes the
        // relic's card colour.
        var showTrim = relic is not null && _tab == 2;
        foreach (var trim in _rightCardTrim) if (trim != null)
        {
            trim.SetActive(showTrim);
            if (showTrim) trim.GetComponent<Image>().color = RelicCardColor(relic);
        }
        var family = relic is null ? "None" : EvolutionFamily(relic);
        // The gold inner trim needs one of the three named evolution families, so a plain
        // "Awakened" relic gets the outer trim only.
        var showInner = showTrim && (family == "Power" || family == "Dominion" || family == "Corruption");
        foreach (var inner in _rightCardInnerTrim) if (inner != null)
        {
            inner.SetActive(showInner);
            if (showInner) inner.GetComponent<Image>().color = new Color(1,.8f,.2f,1);
        }
    }
    /// <summary>
    /// Checks in order: family colours first, then gold for any awakened relic at tier 3 or above
    /// (this is where the "Awakened" family lands), then a per-tier colour. A tier 3 relic that is
    /// not awakened therefore shows teal.
    /// </summary>
    private static Color RelicCardColor(Models.RelicUiState relic)
    {
        var family = EvolutionFamily(relic);
        if (family == "Power") return new(1,.16f,.22f,1);
        if (family == "Dominion") return new(.16f,.55f,1,1);
        if (family == "Corruption") return new(.76f,.25f,1,1);
        if (relic.Tier >= 3 && relic.Awakened) return new(1,.82f,.22f,1);
        return relic.Tier switch { 3 => new(.14f,.84f,.82f,1), 2 => new(.20f,.90f,.38f,1), 1 => new(.78f,.84f,.92f,1), _ => new(.34f,.36f,.42f,1) };
    }
    private static string EvolutionFamily(Models.RelicUiState relic)
    {
        // Only awakened relics at tier 3 or above have a family. The Corrupted flag or the
        // "Profane Ascendant" evolution wins before the path names are compared. The comparisons
        // ignore case, and a blank path name is skipped.
        if (relic.Tier < 3 || !relic.Awakened) return "None";
        if (relic.Corrupted || relic.Evolution.Equals("Profane Ascendant", StringComparison.OrdinalIgnoreCase)) return "Corruption";
        if (!string.IsNullOrWhiteSpace(relic.PowerPathName) && relic.Evolution.Equals(relic.PowerPathName, StringComparison.OrdinalIgnoreCase)) return "Power";
        if (!string.IsNullOrWhiteSpace(relic.DominionPathName) && relic.Evolution.Equals(relic.DominionPathName, StringComparison.OrdinalIgnoreCase)) return "Dominion";
        return "Awakened";
    }

    /// <summary>
    /// Anchors, anchor point and pivot all share one point (top-left by default), so position is an
    /// offset from that corner. Positive y moves up, which is why callers pass negative y, and
    /// sizeDelta equals the size. The default fill is a dark violet.
    /// </summary>
    [HideFromIl2Cpp]
    private static GameObject Box(Transform parent, Vector2 position, Vector2 size, Vector2? anchor = null)
    {
        var go = new GameObject("Panel");
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        var pivot = anchor ?? new Vector2(0, 1);
        rt.anchorMin = pivot; rt.anchorMax = pivot; rt.pivot = pivot;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        go.AddComponent<Image>().color = new Color(.045f, .032f, .065f, .96f);
        return go;
    }

    [HideFromIl2Cpp]
    private static Text Txt(Transform parent, string text, int size, Vector2 position, Vector2 dimensions, Vector2? anchor = null)
    {
        // Uses the built-in Arial font. raycastTarget is false so a label never swallows clicks
        // meant for the button under it. Text wraps horizontally and is cut off vertically.
        var go = new GameObject("Text");
        go.transform.SetParent(parent, false);
        var rt = go.AddComponent<RectTransform>();
        var pivot = anchor ?? new Vector2(0, 1);
        rt.anchorMin = pivot; rt.anchorMax = pivot; rt.pivot = pivot;
        rt.anchoredPosition = position;
        rt.sizeDelta = dimensions;
        var t = go.AddComponent<Text>();
        t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        t.fontSize = size;
        t.color = Color.white;
        t.text = text;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Truncate;
        return t;
    }

    [HideFromIl2Cpp]
    private GameObject Button(Transform parent, string label, Vector2 position, float width, Action click)
    {
        // Buttons are 34 high, and the label is inset 6 on each side, so its width is width - 12.
        // GrimoireSkin.Action is applied after the label exists.
        var root = Box(parent, position, new Vector2(width, 34)); var image = root.GetComponent<Image>(); image.color = new Color(.20f, .10f, .29f, .98f);
        var button = root.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener((UnityAction)click);
        var text = Txt(root.transform, label, 13, new Vector2(6, -6), new Vector2(width - 12, 23)); text.alignment = TextAnchor.MiddleCenter;
        GrimoireSkin.Action(root, GrimoireSkin.Reliquary);
        _themedButtonImages.Add(image);
        _themedButtonLabels.Add(text);
        return root;
    }
    [HideFromIl2Cpp]
    private GameObject LauncherButton(Transform parent, string label, Vector2 position, float width, Action click)
    {
        // A shorter variant, 24 high with a 12-point label. Unlike Button, it gets no GrimoireSkin
        // call, but it is still recorded in the themed lists.
        var root = Box(parent, position, new Vector2(width, 24));
        var image = root.GetComponent<Image>(); image.color = new Color(.20f, .10f, .29f, .98f);
        var button = root.AddComponent<Button>(); button.targetGraphic = image; button.onClick.AddListener((UnityAction)click);
        var text = Txt(root.transform, label, 12, new Vector2(4, -2), new Vector2(width - 8, 20)); text.alignment = TextAnchor.MiddleCenter;
        _themedButtonImages.Add(image);
        _themedButtonLabels.Add(text);
        return root;
    }

    [HideFromIl2Cpp]
    private static GameObject HitArea(Transform parent, Vector2 position, Vector2 size, Action click, bool interactive)
    {
        // The image is fully transparent. When not interactive it ignores raycasts and gets no
        // Button, so clicks pass through to what lies beneath and the click delegate is ignored.
        var root = Box(parent, position, size);
        var image = root.GetComponent<Image>();
        image.color = Color.clear;
        image.raycastTarget = interactive;
        if (interactive)
        {
            var button = root.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener((UnityAction)click);
        }
        return root;
    }

    [HideFromIl2Cpp]
    private static InputField InputBox(Transform parent, Vector2 position, Vector2 size, string placeholder)
    {
        // The typed text and the placeholder share the same rect, and InputField shows only one of
        // them at a time. The text child takes raycasts, and input is one line of at most 64
        // characters.
        var root = Box(parent, position, size); var image = root.GetComponent<Image>(); image.color = new Color(.1f, .07f, .14f, .98f);
        var text = Txt(root.transform, "", 14, new Vector2(10, -5), new Vector2(size.x - 20, 24));
        text.alignment = TextAnchor.MiddleLeft;
        text.raycastTarget = true;
        var hint = Txt(root.transform, placeholder, 14, new Vector2(10, -5), new Vector2(size.x - 20, 24));
        hint.alignment = TextAnchor.MiddleLeft;
        hint.color = new Color(.55f, .50f, .6f);
        var input = root.AddComponent<InputField>();
        input.targetGraphic = image;
        input.textComponent = text;
        input.placeholder = hint;
        input.lineType = InputField.LineType.SingleLine;
        input.characterLimit = 64;
        return input;
    }

    [HideFromIl2Cpp]
    private static string HuntTierName(int tier) => tier switch
    {
        1 => "Tier 1 Echo",
        2 => "Tier 2 Ascendant",
        3 => "Tier 3 Mythic",
        4 => "Tier 4 Pinnacle",
        _ => "None"
    };
}
