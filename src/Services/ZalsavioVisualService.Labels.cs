using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Transforms;

namespace Grimoire.Services;

internal static partial class ZalsavioVisualService
{
    /// <summary>
    /// Decides whether a native nameplate belongs to this visual. The identity is NativeName (or
    /// DisplayName when NativeName is empty) cut at the first comma, so "Solarus, the Immaculate"
    /// becomes "Solarus". A case-insensitive substring hit in either the live text or the cached
    /// name is enough. Bosses alone get a second try on a single stem word matched as a whole word.
    /// </summary>
    private static bool NativeBossNameMatches(CharacterHUD_NameComponent component, Visual visual)
    {
        string identity = (visual.NativeName.Length > 0
            ? visual.NativeName
            : visual.DisplayName).Split(',', 2)[0].Trim();
        // Identities under four characters are refused, so a short fragment cannot match inside an
        // unrelated name.
        if (identity.Length < 4) return false;
        // Both the live text and _CachedName are reduced with PlainName and both are checked, so a
        // match holds when either one is filled in.
        string text = NameplateTitleService.PlainName(component.Text?.text ?? "");
        string cached = NameplateTitleService.PlainName(component._CachedName ?? "");
        if (text.Contains(identity, StringComparison.OrdinalIgnoreCase) ||
            cached.Contains(identity, StringComparison.OrdinalIgnoreCase))
            return true;

        // Units, elites and commanders must pass the substring test above; only bosses get the
        // stem fallback.
        if (!visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase)) return false;
        // The stem is the first word of four or more letters that is not a title word. For
        // example, "Lord Morian" skips "Lord" and takes "Morian". Words containing hyphens or
        // digits fail char.IsLetter, and with no qualifying word the stem is "" and the check
        // fails.
        string stem = identity.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(word => word.Length >= 4 &&
                word.All(char.IsLetter) &&
                !GuardianNameStopWords.Contains(word)) ?? "";
        return stem.Length >= 4 && (ContainsWholeWord(text, stem) ||
            ContainsWholeWord(cached, stem));
    }

    /// <summary>
    /// Tries each case-insensitive occurrence in turn, moving one character past the previous hit.
    /// An occurrence counts only when the characters on both sides are not letters or digits. For
    /// example, "Morian" fails inside "Morians" but succeeds in "Morian's", because an apostrophe
    /// is neither a letter nor a digit.
    /// </summary>
    private static bool ContainsWholeWord(string text, string word)
    {
        for (int index = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); index >= 0;
            index = text.IndexOf(word, index + 1, StringComparison.OrdinalIgnoreCase))
        {
            int end = index + word.Length;
            if ((index == 0 || !char.IsLetterOrDigit(text[index - 1])) &&
                (end == text.Length || !char.IsLetterOrDigit(text[end])))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Tracked visuals keyed by the uint id that Remove and RemovePortal use; Remove ignores id 0.
    /// </summary>
    private static readonly Dictionary<uint, Visual> Visuals = new();
    private static readonly List<Visual> NearbyVisuals = new();
    private static readonly List<Visual> NearbyMaterialized = new();
    /// <summary>
    /// The set of visuals that were near on the previous pass, kept beside the current nearby
    /// lists.
    /// </summary>
    private static readonly HashSet<Visual> PreviousNearby = new();
    /// <summary>
    /// Set to true whenever Visuals changes or state is reset, marking the nearby lists as out of
    /// date.
    /// </summary>
    private static bool _nearbyDirty = true;
    private static readonly Queue<uint> PendingVisualOrder = new();
    /// <summary>
    /// Parsed fields for visuals not yet created, keyed by id; the queue above keeps their arrival
    /// order.
    /// </summary>
    private static readonly Dictionary<uint, Dictionary<string, string>> PendingVisuals = new();
    private static readonly Queue<uint> PendingRemovalOrder = new();
    /// <summary>
    /// Ids waiting for removal; the set pairs with the queue above for quick membership checks.
    /// </summary>
    private static readonly HashSet<uint> PendingRemovals = new();
    private static readonly Dictionary<int, uint> RootOwners = new();
    /// <summary>
    /// Presentation lookups by entity and by network hash, and entities by their root transform's
    /// instance id.
    /// </summary>
    private static readonly Dictionary<Entity, PresentationEntry> PresentationByEntity = new();
    private static readonly Dictionary<uint, PresentationEntry> PresentationByNetworkHash = new();
    private static readonly Dictionary<int, Entity> EntityByRootInstanceId = new();
    /// <summary>
    /// Prompt canvas groups that this code altered, keyed by an int id, with the settings needed to
    /// undo the change in RestorePrompts.
    /// </summary>
    private static readonly Dictionary<int, PromptState> HiddenPrompts = new();
    private static string _lastBindingSummary = "";
    /// <summary>
    /// A frame value of -1 means no frame is recorded yet; Reset puts both back to -1.
    /// </summary>
    private static int _localPositionFrame = -1;
    private static int _lastMaterializedFrame = -1;
    /// <summary>
    /// Title words that are never used as a boss name stem; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> GuardianNameStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "The", "Lord", "Lady", "Sir", "Dame", "General", "Baron", "Duke",
        "Queen", "King", "Prince", "Princess", "Captain", "Master", "Mother", "Father"
    };

    /// <summary>
    /// Uses fallback mode, so Elite names stay in the world label; does nothing when no world label
    /// exists.
    /// </summary>
    private static void SetWorldLabel(Visual visual)
    {
        if (visual.WorldLabel == null) return;
        visual.WorldLabel.text = Compose(visual, true);
    }

    /// <summary>
    /// Checks only whether the nameplate is alive and active, without the distance limit that
    /// IsUsableNameplate adds.
    /// </summary>
    private static bool IsBoundNameplateAlive(CharacterHUD_NameComponent component)
        => component != null && component.Text != null &&
            component.gameObject.activeInHierarchy && component.Text.gameObject.activeInHierarchy;

    /// <summary>
    /// Adds a limit of 220 on the value returned by NameplateDistance.
    /// </summary>
    private static bool IsUsableNameplate(CharacterHUD_NameComponent component,
        Visual visual, Camera camera)
        => component != null && component.Text != null &&
            component.gameObject.activeInHierarchy && component.Text.gameObject.activeInHierarchy &&
            NameplateDistance(component, visual, camera) < 220f;

    /// <summary>
    /// The target point is 1.5 × EffectScale above the visual. On a world-space canvas the world
    /// distance is multiplied by 60, so 2 units gives 120 (accepted) and 4 units gives 240
    /// (rejected). Otherwise the point is projected to the screen and compared, as a pixel
    /// distance, with the text transform's x and y.
    /// </summary>
    private static float NameplateDistance(CharacterHUD_NameComponent component,
        Visual visual, Camera camera)
    {
        Canvas? canvas = component.Text.canvas;
        if (canvas != null && canvas.renderMode == RenderMode.WorldSpace)
            return Vector3.Distance(component.Text.transform.position,
                visual.Position + Vector3.up * (1.5f * visual.EffectScale)) * 60f;

        Vector3 screen = camera.WorldToScreenPoint(visual.Position + Vector3.up * (1.5f * visual.EffectScale));
        return Vector2.Distance(
            new Vector2(component.Text.transform.position.x, component.Text.transform.position.y),
            new Vector2(screen.x, screen.y));
    }

    /// <summary>
    /// Requires Nameplate and its Text to be set. The first call creates the extra label as a
    /// sibling of the native text, copying its font, material, anchors and scale. Later calls only
    /// update the text when it has changed, reposition the label and reactivate it.
    /// </summary>
    private static void RenderNameplate(Visual visual)
    {
        CharacterHUD_NameComponent component = visual.Nameplate!;
        if (visual.VoidLabel == null)
        {
            GameObject labelObject = new("Grimoire_ZalsavioNameplate");
            labelObject.transform.SetParent(component.Text.transform.parent, false);
            TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
            LayoutElement layout = labelObject.AddComponent<LayoutElement>();
            // Ignoring layout means a layout group on the parent cannot move or resize the label;
            // PositionBoundLabel places it.
            layout.ignoreLayout = true;
            label.font = component.Text.font;
            label.fontSharedMaterial = component.Text.fontSharedMaterial;
            label.raycastTarget = false;
            label.richText = true;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.Bottom;
            label.fontStyle = FontStyles.Bold;
            label.extraPadding = true;
            label.color = Color.white;
            label.alpha = 1f;
            label.outlineColor = new Color32(0, 0, 0, 255);
            label.outlineWidth = 0.12f;
            // The label uses 92% of the native font size, with a floor of 13. A native size of 24
            // gives 22.08, and a native size of 12 gives 13.
            label.fontSize = Math.Max(13f, component.Text.fontSize * 0.92f);
            RectTransform source = component.Text.rectTransform;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            // A bottom-centre pivot with bottom alignment makes extra lines grow upward, away from
            // the native name.
            rect.pivot = new Vector2(0.5f, 0f);
            // The width is at least 520, or twice the native width, and the height is 150; with
            // wrapping off, long lines overflow instead of breaking.
            rect.sizeDelta = new Vector2(Math.Max(520f, source.sizeDelta.x * 2f), 150f);
            rect.localScale = source.localScale;
            // Placed last among its siblings so it draws above them.
            label.transform.SetAsLastSibling();
            visual.VoidLabel = label;
            PositionBoundLabel(visual);
        }
        string text = Compose(visual, false);
        // Assigns the text only when it differs, so an unchanged label is not re-laid out on every
        // refresh.
        if (visual.VoidLabel.text != text) visual.VoidLabel.text = text;
        PositionBoundLabel(visual);
        if (!visual.VoidLabel.gameObject.activeSelf)
            visual.VoidLabel.gameObject.SetActive(true);
    }

    /// <summary>
    /// Performs the same test that Compose makes inline for the Abyssal Guardian role.
    /// </summary>
    private static bool IsAbyssGuardian(Visual visual) =>
        visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase) &&
        visual.DisplayName.Equals("Abyssal Guardian", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lifts the label above the native text by the larger of two values: the distance from the
    /// pivot to the top of the rect plus 12, or 1.6 × font size. For example, height 40, pivot y
    /// 0.5 and size 24 give max(32, 38.4) = 38.4.
    /// </summary>
    private static void PositionBoundLabel(Visual visual)
    {
        if (visual.Nameplate?.Text == null || visual.VoidLabel == null) return;
        RectTransform nativeRect = visual.Nameplate.Text.rectTransform;
        RectTransform rect = visual.VoidLabel.rectTransform;
        float offset = Math.Max(nativeRect.rect.height * (1f - nativeRect.pivot.y) + 12f,
            visual.Nameplate.Text.fontSize * 1.6f);
        rect.anchoredPosition = nativeRect.anchoredPosition + new Vector2(0f, offset);
    }

    private static void RefreshLabels(Visual visual)
    {
        SetWorldLabel(visual);
        // Only bosses with a bound nameplate get the extra nameplate label.
        if (visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase) && visual.Nameplate != null)
            RenderNameplate(visual);
    }

    /// <summary>
    /// Units return just their mutation line at 76% size. Other kinds build a coloured role line,
    /// then an optional name line and an optional affix line, joined by newlines. For bosses the
    /// name line is the title after the comma, so "Solarus, the Immaculate" gives "the Immaculate";
    /// the Abyssal Guardian has no name line. Elites drop their name when fallback is false.
    /// </summary>
    private static string Compose(Visual visual, bool fallback)
    {
        if (visual.Kind.Equals("Unit", StringComparison.OrdinalIgnoreCase))
            return MutationLabels(visual, "76%");

        bool abyssGuardian = visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase) &&
            visual.DisplayName.Equals("Abyssal Guardian", StringComparison.OrdinalIgnoreCase);
        string role = abyssGuardian ? "ABYSSAL GUARDIAN"
            : visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase) ? "VOID MANIFESTATION"
            : visual.Kind.Equals("Commander", StringComparison.OrdinalIgnoreCase) ? "VOID COMMANDER"
            : visual.Kind.Equals("Elite", StringComparison.OrdinalIgnoreCase) ? "VOIDBORN ELITE" : "VOID-TOUCHED";
        // A blank DisplayName is shown as "Void-Touched".
        string name = string.IsNullOrWhiteSpace(visual.DisplayName) ? "Void-Touched" : visual.DisplayName.Trim();
        if (visual.Kind.Equals("Unit", StringComparison.OrdinalIgnoreCase) &&
            !name.StartsWith("Void-Touched ", StringComparison.OrdinalIgnoreCase)) name = "Void-Touched " + name;
        string nameLine;
        if (visual.Kind.Equals("Boss", StringComparison.OrdinalIgnoreCase))
        {
            string title = abyssGuardian ? ""
                : name.Contains(',') ? name.Split(',', 2)[1].Trim() : "";
            nameLine = string.IsNullOrWhiteSpace(title) ? ""
                : $"<size=96%><color=#DFA8FF><b>{Escape(title)}</b></color></size>";
        }
        else
        {
            // Unit names are drawn at 108% size and other names at 112%.
            nameLine = visual.Kind.Equals("Elite", StringComparison.OrdinalIgnoreCase) && !fallback ? "" :
                $"<size={(visual.Kind.Equals("Unit", StringComparison.OrdinalIgnoreCase) ? "108" : "112")}%><color=#FFFFFF><b>{Escape(name)}</b></color></size>";
        }
        string affixLine = MutationLabels(visual, "70%");
        string text = $"<size=76%><color={ClassColor(visual)}><b>{role}</b></color></size>";
        if (!string.IsNullOrWhiteSpace(nameLine)) text += "\n" + nameLine;
        if (!string.IsNullOrWhiteSpace(affixLine)) text += "\n" + affixLine;
        return text;
    }

    /// <summary>
    /// Merges Affixes with the ActiveStates keys, drops blank entries and removes duplicates
    /// ignoring case, keeping the first spelling. Active entries take ActiveColor and passive ones
    /// are white. For example, Affixes ["warded"] with an active "Warded" yields one entry,
    /// "Warded", in #79A8FF. Returns "" when no labels remain.
    /// </summary>
    private static string MutationLabels(Visual visual, string size)
    {
        string[] labels = visual.Affixes.Concat(visual.ActiveStates.Keys).Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (labels.Length == 0) return "";
        string joined = string.Join("  •  ", labels.Select(id =>
            $"<color={(visual.ActiveStates.ContainsKey(id) ? ActiveColor(id) : "#FFFFFF")}><b>{Escape(Pretty(id))}</b></color>"));
        return $"<size={size}>{joined}</size>";
    }

    /// <summary>
    /// Compares Kind in lower case; units and unknown kinds get the default colour.
    /// </summary>
    private static string ClassColor(Visual visual) => visual.Kind.ToLowerInvariant() switch
    {
        "boss" => "#FF9CFF", "commander" => "#F08AFF", "elite" => "#E9AEFF", _ => "#E8C8FF"
    };

    /// <summary>
    /// Uses the first active state key, or "", which falls through to #FF83F1.
    /// </summary>
    private static string ActiveColor(Visual visual) => ActiveColor(
        visual.ActiveStates.Keys.FirstOrDefault() ?? "");

    private static string ActiveColor(string id) => id.ToLowerInvariant() switch
    {
        "vampiric" or "frenzied" => "#FF668A", "warded" => "#79A8FF",
        "stormcaller" => "#72C8FF", "volatile" or "molten" => "#FF9A52",
        "fission" => "#B5D991", _ => "#FF83F1"
    };

    /// <summary>
    /// Health bar tint chosen by kind, with the alpha supplied by the caller.
    /// </summary>
    private static Color HealthColor(Visual visual, float alpha) => visual.Kind.ToLowerInvariant() switch
    {
        "boss" => new Color(0.78f, 0.02f, 0.88f, alpha),
        "commander" => new Color(0.68f, 0.03f, 0.94f, alpha),
        "elite" => new Color(0.60f, 0.06f, 0.92f, alpha),
        _ => new Color(0.49f, 0.12f, 0.72f, alpha)
    };

    /// <summary>
    /// Puts back the original Image colours saved in HealthColors and destroys the extra label. It
    /// then clears both references, so a later RenderNameplate call builds a fresh label.
    /// </summary>
    private static void UnbindNameplate(Visual visual)
    {
        foreach ((Image image, Color color) in visual.HealthColors)
            if (image != null) image.color = color;
        visual.HealthColors.Clear();
        if (visual.VoidLabel != null) UnityEngine.Object.Destroy(visual.VoidLabel.gameObject);
        visual.VoidLabel = null; visual.Nameplate = null;
    }

    /// <summary>
    /// Matches nameplates whose object or text object name starts with "Grimoire_", as the label
    /// created in RenderNameplate does; requires Text to be non-null.
    /// </summary>
    private static bool IsGenerated(CharacterHUD_NameComponent component) =>
        (component.gameObject.name ?? "").StartsWith("Grimoire_", StringComparison.OrdinalIgnoreCase) ||
        (component.Text!.gameObject.name ?? "").StartsWith("Grimoire_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Capitalises the first character; "ironclad" is shown as "Warplate".
    /// </summary>
    private static string Pretty(string value) => string.IsNullOrWhiteSpace(value) ? ""
        : value.Equals("ironclad", StringComparison.OrdinalIgnoreCase) ? "Warplate"
            : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Replaces "&amp;" first, so the entities added for "&lt;" and "&gt;" are not escaped a second
    /// time; names therefore cannot be read as rich-text tags.
    /// </summary>
    private static string Escape(string value) => (value ?? "").Replace("&", "&amp;")
        .Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Decodes Base64 into UTF-8 text; any failure returns the input unchanged.
    /// </summary>
    private static string Decode(string value)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch { return value; }
    }

    private static void RestorePrompts()
    {
        // Groups this code created are destroyed. Existing groups get their saved alpha,
        // interactable and raycast settings back. Entries whose group object is already gone are
        // skipped.
        foreach (PromptState state in HiddenPrompts.Values)
        {
            if (state.Group == null) continue;
            if (state.Created)
                UnityEngine.Object.Destroy(state.Group);
            else
            {
                state.Group.alpha = state.Alpha;
                state.Group.interactable = state.Interactable;
                state.Group.blocksRaycasts = state.BlocksRaycasts;
            }
        }
        HiddenPrompts.Clear();
    }

    /// <summary>
    /// A blank portal id is ignored. Pending entries whose "Portal" field matches are dropped.
    /// Tracked visuals with a matching PortalId are then handled in one of two ways: portal visuals
    /// start closing with their FailureClose flag, and other visuals are queued for removal. Ids
    /// are copied into arrays first, because a dictionary cannot change while it is being
    /// enumerated.
    /// </summary>
    private static void RemovePortal(string portalId)
    {
        if (string.IsNullOrWhiteSpace(portalId)) return;
        uint[] pending = PendingVisuals.Where(x => Get(x.Value, "Portal", "").Equals(portalId, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Key).ToArray();
        foreach (uint id in pending) PendingVisuals.Remove(id);

        uint[] matches = Visuals.Where(x =>
            x.Value.PortalId.Equals(portalId, StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).ToArray();
        foreach (uint id in matches)
        {
            if (Visuals.TryGetValue(id, out Visual visual) && visual.Kind.Equals("Portal", StringComparison.OrdinalIgnoreCase))
                BeginClosure(visual, visual.FailureClose);
            else QueueRemoval(id);
        }
    }

    private static void Remove(uint id)
    {
        // Id 0 and unknown ids are ignored. Otherwise the visual is removed and its presentation
        // released.
        if (id == 0 || !Visuals.Remove(id, out Visual visual)) return;
        ReleasePresentation(visual);
        _nearbyDirty = true;
        // Once the last visual is gone, hidden prompts are restored; otherwise the travel prompt
        // is updated.
        if (Visuals.Count == 0) RestorePrompts();
        else UpdateTravelPrompt(Time.unscaledTime);
    }

    /// <summary>
    /// Clears the pending queues first, then removes each visual through Remove so its presentation
    /// is released. The keys are copied because Remove changes Visuals. Schedule times are zeroed,
    /// except the hello time, which is set 2 seconds past the current unscaled time.
    /// </summary>
    internal static void Reset()
    {
        PendingVisuals.Clear(); PendingVisualOrder.Clear(); PendingRemovals.Clear(); PendingRemovalOrder.Clear();
        foreach (uint id in Visuals.Keys.ToArray()) Remove(id);
        NearbyVisuals.Clear(); NearbyMaterialized.Clear(); PreviousNearby.Clear(); RootOwners.Clear();
        PresentationByEntity.Clear(); PresentationByNetworkHash.Clear();
        EntityByRootInstanceId.Clear();
        RestorePrompts();
        ZalsavioVisualPerformanceService.Reset();
        _helloSent = false; _positionStreamLogged = false; _positionEntriesReceived = 0;
        _lastBindingSummary = ""; _promptDiscoveryAttempts = 0; _wasNearPortal = false;
        _localPositionFrame = -1; _lastMaterializedFrame = -1;
        _localPositionValid = false;
        _nearbyDirty = true; _pendingNearbyMaterialization = false;
        _cachedCamera = null; _nameplateCacheSource = null;
        _nextStaleSweep = _nextCameraRefresh = _nextNearbyRefresh = 0f;
        _nextMaterializationAttempt = _nextProximitySweep = _nextPromptDiscovery = 0f;
        _nextPresentationIndex = _nextEntityLookup = _nextResolve = 0f;
        _nextHello = Time.unscaledTime + 2f;
    }

    /// <summary>
    /// For example, "Kind=Boss;Portal=p1;X=1.5" becomes three fields with keys that ignore case.
    /// Segments without "=" are dropped. Only the first "=" splits a segment, so values may contain
    /// "=". A duplicate key makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Parse(string value) => value.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
        .ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase);
    private static string Get(Dictionary<string, string> f, string k, string fallback = "") => f.TryGetValue(k, out string v) ? v : fallback;
    private static uint U(Dictionary<string, string> f, string k) => uint.TryParse(Get(f, k, ""), out uint v) ? v : 0;
    private static int I(Dictionary<string, string> f, string k) => int.TryParse(Get(f, k, ""), out int v) ? v : 0;
    /// <summary>
    /// Invariant culture means "1.5" is read as 1.5 in every locale.
    /// </summary>
    private static float F(Dictionary<string, string> f, string k) => float.TryParse(Get(f, k, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

    /// <summary>
    /// Mutable state for one tracked visual: network identity, positions, binding progress, labels
    /// and HUD, effect parameters and portal stability. New instances start as Kind "Unit" in
    /// UnresolvedHidden mode.
    /// </summary>
    private sealed class Visual
    {
        internal uint NetworkId, NetworkHash; internal int Prefab; internal Vector3 Position;
        internal Vector3 TargetPosition; internal bool AuthoritativePosition;
        internal float LastAuthoritativeTime;
        internal Transform? PresentationRoot; internal int PresentationRootInstanceId;
        internal bool EntityResolved, FollowLogged;
        internal int PendingPresentationRootId, PendingPresentationConfirmations;
        internal float TokenReceivedTime, EntityResolvedTime, FirstPresentationAvailableTime;
        internal float PresentationParentedTime, LastNearTime;
        internal int ResolveAttempts, IndexRefreshCount;
        internal int PositionUpdatesApplied;
        internal float NextPresentationRetry,
            NextEntityLookup, NextEffectTick, NextAnimationTick, NextNameplateMatch;
        internal bool UnresolvedReported;
        internal BindingMode Mode = BindingMode.UnresolvedHidden;
        internal bool CompactAuraProfile;
        internal bool ScaleResolved;
        internal string ServerEntityKey = "", PortalId = "", Kind = "Unit";
        internal string LastCandidateRejection = "";
        internal CharacterHUD_NameComponent? Nameplate;
        internal TextMeshProUGUI? VoidLabel;
        internal Entity Entity = Entity.Null;
        internal float EffectScale = 1f;
        internal string DisplayName = "", NativeName = "";
        internal string[] Affixes = Array.Empty<string>();
        internal string IntensityTier = "Normal", Accent = "Void";
        internal float PresentationMultiplier = 1f;
        /// <summary>
        /// Keys ignore case, so affix de-duplication and colour lookups in MutationLabels match
        /// regardless of spelling case.
        /// </summary>
        internal readonly Dictionary<string, float> ActiveStates = new(StringComparer.OrdinalIgnoreCase);
        internal string NativePlateStatus = "";
        /// <summary>
        /// Original Image colours that UnbindNameplate restores.
        /// </summary>
        internal readonly Dictionary<Image, Color> HealthColors = new();
        internal LineRenderer[] Lines = Array.Empty<LineRenderer>();
        internal GameObject? Root;
        internal Transform? GroundAuraRoot;
        internal Material? Material;
        internal Texture2D? VeilTexture;
        internal GameObject? StabilityHud;
        internal RectTransform? StabilityPanel;
        internal Image? StabilityFill;
        internal TMP_Text? StabilityText;
        internal Transform? Veil, WorldLabelRoot;
        internal TextMeshProUGUI? WorldLabel;
        internal Transform? NormalMarker;
        internal string Tier = "Fractured", Theme = "PureVoid", Phase = "", ClientTransformType = "NONE", LastModeDiagnostic = "";
        internal int Stability = 100, StabilityGate, VisualRevision;
        internal float ArenaRadius = 30f;
        internal string StabilityBand = "Stable";
        internal float CurrentIntensity = 0.65f, CurrentScale = .92f, CurrentSwirl = 10f, CurrentPulse = .7f;
        internal float BurstUntil, ManifestationStarted, CloseEnds;
        internal bool Closing, FailureClose;
        internal int NativeTintAttempts;
        internal float NextNativeTintDiscovery, NextPortalRootSearch;
        internal readonly Dictionary<Renderer, MaterialPropertyBlock> NativeRendererBlocks = new();
        internal readonly Dictionary<ParticleSystem, ParticleSystem.MinMaxGradient> NativeParticleColors = new();
    }

    /// <summary>
    /// Entry stored in PresentationByEntity and PresentationByNetworkHash, pairing an entity with
    /// its root transform.
    /// </summary>
    private sealed class PresentationEntry
    {
        internal Entity Entity;
        internal uint NetworkHash;
        internal int PrefabGuid;
        internal Transform? Root;
        internal int RootInstanceId;
        internal bool IsPlayer, IsLocalPlayer;
        internal int LastValidatedFrame;
    }

    private enum BindingMode { UnresolvedHidden = 0, ServerPositionFallback = 1, ClientEntityTransform = 2, PresentationParented = 3 }

    /// <summary>
    /// Created marks a group that this code added, which RestorePrompts destroys rather than
    /// restores.
    /// </summary>
    private sealed class PromptState
    {
        internal CanvasGroup? Group;
        internal float Alpha;
        internal bool Interactable, BlocksRaycasts, Created;
    }
}
