/*
 * Draws player titles above character nameplates, over target panels and over the local player,
 * using the title list in RelicStateService.State.OnlineTitles. Tick is the entry point; on each
 * call it first refreshes the local player's screen-space overlay, then, throttled by timers,
 * finds CharacterHUD_NameComponent instances and attaches or updates a TextMeshPro title label and
 * an optional glow clone under each matching name text. Labels, glow clones and per-glow materials
 * live in dictionaries keyed by the name component's instance id, and RemoveLabel tears down all
 * of them together. A case-insensitive name index is rebuilt lazily whenever the state's title
 * list instance changes. Reset destroys every created object and zeroes the timers so the next
 * Tick starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Grimoire.Models;
using ProjectM;
using ProjectM.Hybrid;
using ProjectM.UI;
using TMPro;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.Services;

internal static class NameplateTitleService
{
    /// <summary>
    /// PlayerPrefs key holding the local name color index; values 1 to 7 pick a color and anything
    /// else falls back to white.
    /// </summary>
    private const string LocalNameColorPreferenceKey = "Grimoire.LocalOverheadNameColorIndex";
    /// <summary>
    /// Title label per name component instance id; overhead and target-panel labels share this map,
    /// so one component never has both.
    /// </summary>
    private static readonly Dictionary<int, TextMeshProUGUI> _titleLabels = new();
    /// <summary>
    /// Glow clones, keyed the same way as _titleLabels; a glow exists only after a title first
    /// qualified for glow.
    /// </summary>
    private static readonly Dictionary<int, TextMeshProUGUI> _glowLabels = new();
    /// <summary>
    /// Last title written into each glow clone, so its text is only reassigned when the title
    /// changes.
    /// </summary>
    private static readonly Dictionary<int, string> _glowTitles = new();
    /// <summary>
    /// Per-glow material copies, kept so RemoveLabel and Reset can destroy them along with the glow
    /// object.
    /// </summary>
    private static readonly Dictionary<int, Material> _glowMaterials = new();
    /// <summary>
    /// Result of the latest discovery pass; Tick walks this array between discoveries.
    /// </summary>
    private static CharacterHUD_NameComponent[] _components = Array.Empty<CharacterHUD_NameComponent>();
    private static GameObject? _localOverlayRoot;
    private static UnityEngine.UI.Text? _localOverlayText;
    private static UnityEngine.UI.Text? _localOverlayGlowText;
    private static UnityEngine.UI.Outline? _localGlowOutline;
    /// <summary>
    /// Index of OnlineTitles by trimmed player name, ignoring case, built by EnsureTitleIndex.
    /// </summary>
    private static readonly Dictionary<string, OnlineTitleUiState> _titlesByName =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The list instance the index was built from; compared by reference to detect a replaced list.
    /// </summary>
    private static IReadOnlyList<OnlineTitleUiState>? _titleIndexSource;
    /// <summary>
    /// Entry, name and timer that the cached local overlay text was built from; a change in any of
    /// them forces a reformat.
    /// </summary>
    private static OnlineTitleUiState? _localFormattedEntry;
    private static string _localFormattedName = "";
    private static string _localFormattedText = "";
    private static string _localPlainTitle = "";
    private static string _localTitleRarity = "";
    private static float _nextLocalFormat;
    private static Camera? _localCamera;
    /// <summary>
    /// Cached rendered GameObject for the local character, found through the hybrid model bridge
    /// and dropped once it drifts more than 3 units away.
    /// </summary>
    private static Transform? _localPresentationRoot;
    private static float _nextLocalPresentationSearch;
    /// <summary>
    /// Unscaled-time deadlines for the throttled work; zero means due on the next Tick.
    /// </summary>
    private static float _nextDiscovery;
    private static float _nextGlobalDiscovery;
    private static float _nextDecoration;
    private static float _nextDiagnosticLog;
    /// <summary>
    /// Title count at the last status log, -1 before the first; a change also restarts discovery
    /// with a fresh backoff.
    /// </summary>
    private static int _lastDiagnosticOnline = -1;
    /// <summary>
    /// Whether the last logged pass decorated anything; it shortens the decoration and discovery
    /// intervals.
    /// </summary>
    private static bool _lastDiagnosticMatched;
    /// <summary>
    /// Wait before the next discovery while nothing matches; it doubles after each unmatched pass
    /// up to 20 seconds.
    /// </summary>
    private static float _discoveryBackoff = 4f;

    /// <summary>
    /// Exposes the latest discovery result without running a new search.
    /// </summary>
    internal static IReadOnlyList<CharacterHUD_NameComponent> CachedComponents => _components;

    /// <summary>
    /// Rebuilds the name index only when State.OnlineTitles is a different list instance from the
    /// one indexed; entries with blank names are skipped, and when two entries share a trimmed name
    /// in any casing the later one wins. Resetting _nextLocalFormat makes the local overlay rebuild
    /// its text on its next pass.
    /// </summary>
    private static void EnsureTitleIndex()
    {
        var source = RelicStateService.State.OnlineTitles;
        if (!ReferenceEquals(source, _titleIndexSource))
        {
            _titleIndexSource = source;
            _titlesByName.Clear();
            foreach (var entry in source)
                if (!string.IsNullOrWhiteSpace(entry.PlayerName))
                    _titlesByName[entry.PlayerName.Trim()] = entry;
            _nextLocalFormat = 0f;
        }
    }

    /// <summary>
    /// Runs once per call for the local overlay, then at most every 0.5 s (after a match) or 2 s
    /// for the other nameplates unless force is set. Any exception is logged at debug level and the
    /// rest of that pass is skipped, leaving labels as they were.
    /// </summary>
    internal static void Tick(bool force = false)
    {
        try
        {
            // The local overlay refreshes on every call, ahead of the decoration throttle, so it
            // can follow the character's screen position.
            ZalsavioVisualPerformanceService.Measure("title local overhead", TickLocalOverhead, 16);

            var now = Time.unscaledTime;
            if (!force && now < _nextDecoration) return;

            var globalEnabled = Plugin.ShowNameplateTitles.Value
                && (Plugin.ShowOverheadWorldTitles.Value || Plugin.ShowTargetPanelTitles.Value);
            var hasTitle = RelicStateService.State.OnlineTitles.Any(x => !string.IsNullOrWhiteSpace(x.Title));
            // With titles turned off or no titled entries, every label is torn down and discovery
            // is made due at once, so labels come back on the first enabled pass.
            if (!globalEnabled || !hasTitle)
            {
                foreach (var key in _titleLabels.Keys.ToArray()) RemoveLabel(key);
                _components = Array.Empty<CharacterHUD_NameComponent>();
                _nextDiscovery = now;
                _nextDecoration = now + 2f;
                return;
            }
            // A change in the title count since the last log restarts discovery immediately with
            // the backoff at its starting 4 s.
            if (RelicStateService.State.OnlineTitles.Count != _lastDiagnosticOnline)
            {
                _discoveryBackoff = 4f;
                _nextDiscovery = _nextGlobalDiscovery = now;
            }
            _nextDecoration = now + (_lastDiagnosticMatched ? 0.5f : 2f);

            // Discovery is global when forced, when nothing is cached, or every 30 s; otherwise it
            // only rescans canvases of cached components. While nothing matches the next scan
            // waits the backoff, which goes 4, 8, 16, then stays at 20 s; after a match it repeats
            // every 5 s.
            if (force || now >= _nextDiscovery)
            {
                var global = force || _components.Length == 0 || now >= _nextGlobalDiscovery;
                ZalsavioVisualPerformanceService.Measure(global ? "title global discovery" : "title cached discovery",
                    () => _components = DiscoverNameComponents(global), 1);
                if (global) _nextGlobalDiscovery = now + 30f;
                _nextDiscovery = now + (_lastDiagnosticMatched ? 5f : _discoveryBackoff);
                if (!_lastDiagnosticMatched) _discoveryBackoff = Mathf.Min(20f, _discoveryBackoff * 2f);
            }
            var decorated = 0;
            var skippedTargetPanels = 0;
            var seen = new HashSet<int>();

            foreach (var component in _components)
            {
                // Skips this service's own labels, destroyed components and names that are
                // inactive or culled; skipped ids are not added to seen, so their labels are
                // removed below.
                if (IsGrimoireGenerated(component) || component == null || component.Text == null
                    || !component.gameObject.activeInHierarchy || !component.Text.gameObject.activeInHierarchy
                    || component.Text.canvasRenderer.cull)
                    continue;

                var id = component.GetInstanceID();
                seen.Add(id);
                // Only the first line of the displayed name, without rich-text tags, is used for
                // matching.
                var playerName = PlainName(component.Text.text ?? string.Empty);
                // Components that no longer qualify lose their label and glow right away instead
                // of waiting for the stale sweep.
                if (!ShouldDecorate(component, playerName, out var title, out var rarity, out var targetPanel))
                {
                    if (targetPanel) skippedTargetPanels++;
                    RemoveLabel(id);
                    continue;
                }
                decorated++;
                // Target panels use their own label layout and get no glow.
                if (targetPanel)
                {
                    RenderTargetPanelTitle(component, id, title, rarity);
                    continue;
                }
                var label = EnsureLabel(component, id);
                // The two deep royal titles always use a fixed color; otherwise the rarity or
                // category color is used if enabled, else the configured color after validation.
                var titleColor = IsAbyssRoyal(title) ? "9747D9"
                    : (Plugin.UseTitleCategoryColors.Value ? RarityColor(rarity, title) : SafeColor(Plugin.NameplateTitleColor.Value));
                var formatted = FormatTitle(title, rarity, titleColor);
                // Text is only assigned when it differs, which avoids needless mesh rebuilds.
                if (label.text != formatted) label.text = formatted;
                label.outlineWidth = IsAbyssRoyal(title) ? 0.22f : 0.12f;
                if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
                UpdateGlow(label, id, title, rarity, false);
            }

            // Labels whose component was not seen in this pass, being destroyed, filtered out or
            // no longer discovered, are torn down.
            foreach (var stale in _titleLabels.Keys.Where(x => !seen.Contains(x)).ToArray())
                RemoveLabel(stale);

            var onlineTitleCount = RelicStateService.State.OnlineTitles.Count;
            // A successful match resets the backoff and keeps the next discovery no more than 5 s
            // away.
            if (decorated > 0)
            {
                _discoveryBackoff = 4f;
                _nextDiscovery = Math.Min(_nextDiscovery, now + 5f);
            }
            var diagnostic = $"enabled={Plugin.ShowNameplateTitles.Value}, serverTitles={onlineTitleCount}, components={_components.Length}, matched={decorated}, titleLabels={_titleLabels.Count}, glowLabels={_glowLabels.Count}, targetPanelsSkipped={skippedTargetPanels}";
            var matched = decorated > 0;
            // Logs when forced, when the count or match state changes, or every 120 s; this is
            // also where the two fields that steer the intervals above are updated.
            if (force || onlineTitleCount != _lastDiagnosticOnline || matched != _lastDiagnosticMatched || now >= _nextDiagnosticLog)
            {
                _lastDiagnosticOnline = onlineTitleCount;
                _lastDiagnosticMatched = matched;
                _nextDiagnosticLog = now + 120f;
                if (onlineTitleCount > 0 && decorated == 0)
                    Plugin.LogSource.LogWarning($"Nameplate titles received but no live label matched ({diagnostic}).");
                else
                    Plugin.LogSource.LogInfo($"Nameplate title status: {diagnostic}.");
            }
        }
        catch (Exception ex) { Plugin.LogSource.LogDebug($"Nameplate title update skipped: {ex.Message}"); }
    }

    /// <summary>
    /// A global pass searches the whole scene. A cached pass looks only under the active canvases
    /// of previously found components, including inactive children, keeps the active ones and
    /// removes duplicates by instance id. With no usable canvas it falls back to the global search.
    /// </summary>
    private static CharacterHUD_NameComponent[] DiscoverNameComponents(bool global)
    {
        if (global) return UnityEngine.Object.FindObjectsOfType<CharacterHUD_NameComponent>();
        var canvases = _components.Where(x => x != null)
            .Select(x => x.GetComponentInParent<Canvas>())
            .Where(x => x != null && x.gameObject.activeInHierarchy)
            .Distinct()
            .ToArray();
        if (canvases.Length == 0) return UnityEngine.Object.FindObjectsOfType<CharacterHUD_NameComponent>();
        var result = new List<CharacterHUD_NameComponent>();
        var seen = new HashSet<int>();
        foreach (var canvas in canvases)
            foreach (var component in canvas.GetComponentsInChildren<CharacterHUD_NameComponent>(true))
                if (component != null && component.gameObject.activeInHierarchy
                    && seen.Add(component.GetInstanceID()))
                    result.Add(component);
        return result.ToArray();
    }

    /// <summary>
    /// Draws the local player's title and name on a screen-space canvas instead of relying on a
    /// world nameplate; the overlay is hidden whenever a setting, the title, the local entity, a
    /// camera or an on-screen position is missing.
    /// </summary>
    private static void TickLocalOverhead()
    {
        if (!Plugin.ShowLocalNameplateTitle.Value || !Plugin.ShowOverheadWorldTitles.Value)
        {
            if (_localOverlayRoot != null && _localOverlayRoot.activeSelf) _localOverlayRoot.SetActive(false);
            return;
        }

        var state = RelicStateService.State;
        EnsureTitleIndex();
        // A blank local name is looked up as "Player".
        var playerName = string.IsNullOrWhiteSpace(state.PlayerName) ? "Player" : state.PlayerName.Trim();
        _titlesByName.TryGetValue(playerName, out var titleEntry);
        if (titleEntry == null || string.IsNullOrWhiteSpace(titleEntry.Title))
        {
            if (_localOverlayRoot != null && _localOverlayRoot.activeSelf) _localOverlayRoot.SetActive(false);
            return;
        }

        try
        {
            // Hides the overlay when the local character entity cannot be resolved or has no
            // LocalToWorld to position from.
            if (!CommandService.TryGetLocal(out var entityManager, out var character)
                || !entityManager.Exists(character) || !entityManager.HasComponent<LocalToWorld>(character))
            {
                if (_localOverlayRoot != null) _localOverlayRoot.SetActive(false);
                return;
            }

            // The camera is cached while it stays enabled and active; otherwise Camera.main is
            // used, then the first enabled active game camera found.
            if (_localCamera == null || !_localCamera.enabled || !_localCamera.gameObject.activeInHierarchy)
            {
                _localCamera = Camera.main ?? Resources.FindObjectsOfTypeAll<Camera>()
                    .FirstOrDefault(x => x != null && x.enabled && x.gameObject.activeInHierarchy && x.cameraType == CameraType.Game);
            }
            if (_localCamera == null)
            {
                if (_localOverlayRoot != null) _localOverlayRoot.SetActive(false);
                return;
            }

            var position = entityManager.GetComponentData<LocalToWorld>(character).Position;
            var worldPosition = new Vector3(position.x, position.y, position.z);
            // The rendered model's position is preferred over the entity transform when a nearby
            // one is found.
            if (TryGetLocalPresentationPosition(entityManager, character, worldPosition, out var renderedPosition))
                worldPosition = renderedPosition;
            // The anchor sits 2.35 units above the character; z <= 0 means it is behind the
            // camera, and a margin of 120 px sideways and 80 px vertically keeps it shown while
            // partly off screen.
            var screen = _localCamera.WorldToScreenPoint(worldPosition + Vector3.up * 2.35f);
            if (screen.z <= 0f || screen.x < -120f || screen.y < -80f
                || screen.x > Screen.width + 120f || screen.y > Screen.height + 80f)
            {
                if (_localOverlayRoot != null) _localOverlayRoot.SetActive(false);
                return;
            }

            EnsureLocalOverlay();
            // The markup is rebuilt when the entry or name changes, or at most once per second,
            // which also picks up changed color settings.
            if (!ReferenceEquals(titleEntry, _localFormattedEntry) || !string.Equals(playerName, _localFormattedName, StringComparison.Ordinal)
                || Time.unscaledTime >= _nextLocalFormat)
            {
                _localFormattedEntry = titleEntry;
                _localFormattedName = playerName;
                _nextLocalFormat = Time.unscaledTime + 1f;
                var title = titleEntry.Title.Trim();
                _localPlainTitle = title;
                _localTitleRarity = titleEntry.Rarity ?? string.Empty;
                var color = IsAbyssRoyal(title) ? "9747D9"
                    : (Plugin.UseTitleCategoryColors.Value ? RarityColor(titleEntry.Rarity ?? string.Empty, title)
                    : SafeColor(Plugin.NameplateTitleColor.Value));
                // Two lines: the size-12 title, then the name with the chosen local color;
                // LocalNameColorPrefix opens size, color and bold tags that the suffix closes.
                _localFormattedText = $"<size=12>{FormatTitle(title, titleEntry.Rarity ?? string.Empty, color)}</size>\n" +
                    $"{LocalNameColorPrefix()}{Escape(playerName)}</b></color></size>";
            }
            if (_localOverlayText!.text != _localFormattedText) _localOverlayText.text = _localFormattedText;
            _localOverlayText.rectTransform.position = new Vector3(screen.x, screen.y, 0f);
            // The glow text is placed at the same screen point so its title line lines up under
            // the main title.
            UpdateLocalOverlayGlow(_localPlainTitle, _localTitleRarity, _localOverlayText.rectTransform.position);
            if (!_localOverlayRoot!.activeSelf) _localOverlayRoot.SetActive(true);
        }
        catch (Exception ex)
        {
            if (_localOverlayRoot != null) _localOverlayRoot.SetActive(false);
            Plugin.LogSource.LogDebug($"Local overhead update skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Finds the GameObject that renders the local character so the overlay follows the visible
    /// model. A cached root is kept only while active and within 3 units of the entity; otherwise a
    /// new lookup runs at most every 2 s, first by the character entity and then by its
    /// HybridModelUser.HybridEntity. Errors in the lookup are swallowed and simply yield false.
    /// </summary>
    private static bool TryGetLocalPresentationPosition(EntityManager entityManager, Entity character,
        Vector3 characterPosition, out Vector3 renderedPosition)
    {
        renderedPosition = default;
        if (_localPresentationRoot == null || !_localPresentationRoot.gameObject.activeInHierarchy
            || Vector3.Distance(_localPresentationRoot.position, characterPosition) > 3f)
        {
            _localPresentationRoot = null;
            if (Time.unscaledTime < _nextLocalPresentationSearch) return false;
            _nextLocalPresentationSearch = Time.unscaledTime + 2f;
            if (CommandService.TryGetWorld(out var world))
            {
                try
                {
                    var bridge = world.GetExistingSystemManaged<HybridModelSystem>();
                    if (bridge != null)
                    {
                        var found = bridge._EntityToGameObject.TryGetValue(character, out var target);
                        if (!found && entityManager.HasComponent<HybridModelUser>(character))
                        {
                            var user = entityManager.GetComponentData<HybridModelUser>(character);
                            found = bridge._EntityToGameObject.TryGetValue(user.HybridEntity, out target);
                        }
                        // Only a candidate within 3 units of the entity is accepted, the same
                        // bound used to keep it cached.
                        if (found && target != null && target.activeInHierarchy
                            && Vector3.Distance(target.transform.position, characterPosition) < 3f)
                            _localPresentationRoot = target.transform;
                    }
                }
                catch
                {
                }
            }
        }
        if (_localPresentationRoot == null) return false;
        renderedPosition = _localPresentationRoot.position;
        return true;
    }

    /// <summary>
    /// Creates the overlay once; it is rebuilt only when the root or main text is gone, as after
    /// Reset.
    /// </summary>
    private static void EnsureLocalOverlay()
    {
        if (_localOverlayRoot != null && _localOverlayText != null) return;
        _localOverlayRoot = new GameObject("Grimoire_LocalOverheadCanvas");
        // The overlay survives scene loads; Reset is what destroys it.
        UnityEngine.Object.DontDestroyOnLoad(_localOverlayRoot);
        var canvas = _localOverlayRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A negative sorting order places this overlay beneath overlay canvases with higher
        // sorting orders.
        canvas.sortingOrder = -100;
        // Scales with a 1920x1080 reference, weighting width and height equally.
        var scaler = _localOverlayRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        // The raycaster is disabled and all texts have raycastTarget off, so the overlay never
        // takes input.
        _localOverlayRoot.AddComponent<GraphicRaycaster>().enabled = false;
        // The glow text is created first so the main text, added after it, draws on top.
        _localOverlayGlowText = CreateLocalOverlayText("Grimoire_LocalOverheadGlow");
        _localOverlayGlowText.color = Color.white;
        // CreateLocalOverlayText always adds an Outline, so this lookup finds one.
        var glowOutline = _localOverlayGlowText.gameObject.GetComponent<UnityEngine.UI.Outline>();
        glowOutline.effectDistance = new Vector2(2f, -2f);
        _localGlowOutline = glowOutline;
        var textObject = new GameObject("Grimoire_LocalOverheadText");
        textObject.transform.SetParent(_localOverlayRoot.transform, false);
        _localOverlayText = textObject.AddComponent<UnityEngine.UI.Text>();
        _localOverlayText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        _localOverlayText.alignment = TextAnchor.MiddleCenter;
        _localOverlayText.supportRichText = true;
        _localOverlayText.horizontalOverflow = HorizontalWrapMode.Overflow;
        _localOverlayText.verticalOverflow = VerticalWrapMode.Overflow;
        _localOverlayText.raycastTarget = false;
        _localOverlayText.color = Color.white;
        var outline = textObject.AddComponent<UnityEngine.UI.Outline>();
        outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);
        // Pivot and anchors at the center, so setting the world position centers the text block on
        // the screen point.
        _localOverlayText.rectTransform.pivot = _localOverlayText.rectTransform.anchorMin = _localOverlayText.rectTransform.anchorMax = new Vector2(.5f, .5f);
        _localOverlayText.rectTransform.sizeDelta = new Vector2(360f, 58f);
        // Keeps the main text as the last child so it renders above the glow.
        _localOverlayText.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Builds a centered, non-wrapping, non-clickable text with a dark outline under the overlay
    /// root; EnsureLocalOverlay must have created the root first.
    /// </summary>
    private static UnityEngine.UI.Text CreateLocalOverlayText(string name)
    {
        var textObject = new GameObject(name);
        textObject.transform.SetParent(_localOverlayRoot!.transform, false);
        var text = textObject.AddComponent<UnityEngine.UI.Text>();
        text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        text.alignment = TextAnchor.MiddleCenter;
        text.supportRichText = true;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.raycastTarget = false;
        var outline = textObject.AddComponent<UnityEngine.UI.Outline>();
        outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
        outline.effectDistance = new Vector2(1f, -1f);
        text.rectTransform.pivot = text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(.5f, .5f);
        text.rectTransform.sizeDelta = new Vector2(360f, 58f);
        return text;
    }

    /// <summary>
    /// Glow for the local overlay, using the same eligibility as nameplate glows: the deep royal
    /// titles always glow, while other titles need the glow setting plus either a champion title
    /// with HeirOfTheFallenGlow or a Gold rarity with GoldTitleGlow.
    /// </summary>
    private static void UpdateLocalOverlayGlow(string title, string rarity, Vector3 position)
    {
        if (_localOverlayGlowText == null) return;
        var livingReliquary = IsLivingReliquary(title);
        var abyssRoyal = IsAbyssRoyal(title);
        var legendaryChampion = livingReliquary
            || title.Equals("Heir of the Fallen", StringComparison.OrdinalIgnoreCase)
            || title.Equals("Lord of the Deep", StringComparison.OrdinalIgnoreCase)
            || title.Equals("Lady of the Deep", StringComparison.OrdinalIgnoreCase);
        var gold = rarity.Equals("Gold", StringComparison.OrdinalIgnoreCase);
        if (!(abyssRoyal || ((Plugin.EnableTitleGlow.Value && !string.IsNullOrWhiteSpace(title))
            && ((legendaryChampion && Plugin.HeirOfTheFallenGlow.Value) || (!legendaryChampion && gold && Plugin.GoldTitleGlow.Value)))))
        {
            _localOverlayGlowText.gameObject.SetActive(false);
            return;
        }

        var baseIntensity = Mathf.Clamp(Plugin.TitleGlowIntensity.Value, 0f, 2f);
        // Base alpha is .58, .42 or .25 by title class, times intensity clamped to 0..2; for
        // example a champion title at intensity 1.5 gives .63 before pulsing.
        var alpha = (abyssRoyal ? .58f : (legendaryChampion ? .42f : .25f)) * baseIntensity;
        var scale = Mathf.Clamp(Plugin.TitleGlowScale.Value, .5f, 1.5f);
        // Pulse runs 0..1, scaling alpha by .55 to 1.2 and outline size by .88 to 1.12; reduced
        // motion turns it off.
        if (legendaryChampion && Plugin.HeirOfTheFallenPulse.Value && !Plugin.ReducedMotion.Value)
        {
            var pulse = (Mathf.Sin(Time.unscaledTime * 2.09439510239f) + 1f) * 0.5f;
            alpha *= .55f + pulse * .65f;
            scale *= .88f + pulse * .24f;
        }
        // The final alpha is clamped to 0..1, since intensity and pulse can push it above 1.
        var color = abyssRoyal ? new Color(0.54f, 0.20f, 0.84f, Mathf.Clamp01(alpha))
            : livingReliquary ? new Color(0.10f, 1f, 0.82f, Mathf.Clamp01(alpha))
            : legendaryChampion ? new Color(1f, 0.05f, .12f, Mathf.Clamp01(alpha)) : new Color(1f, .72f, .18f, Mathf.Clamp01(alpha));
        _localOverlayGlowText.color = color;
        // The trailing blank size-15 line matches the main text's name line, so both centered
        // blocks put their title rows at the same height.
        var glowText = $"<size=12><b>{(abyssRoyal ? "✦◆ " : "")}{Escape(title)}{(abyssRoyal ? " ◆✦" : "")}</b></size>\n<size=15> </size>";
        if (_localOverlayGlowText.text != glowText) _localOverlayGlowText.text = glowText;
        _localOverlayGlowText.rectTransform.position = position;
        if (_localGlowOutline != null)
        {
            _localGlowOutline.effectColor = abyssRoyal ? new Color(0f, 0f, 0f, .98f) : color;
            _localGlowOutline.effectDistance = new Vector2(2f * scale, -2f * scale);
        }

        // The deep royal titles get a thicker outline on the main text as well.
        var outline = _localOverlayText!.GetComponent<UnityEngine.UI.Outline>();
        if (outline != null) outline.effectDistance = abyssRoyal ? new Vector2(2f, -2f) : new Vector2(1f, -1f);
        if (!_localOverlayGlowText.gameObject.activeSelf) _localOverlayGlowText.gameObject.SetActive(true);
        _localOverlayText!.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Creates the overhead title label as a child of the name text, or returns the existing one.
    /// Font and material are copied from the name, and ignoreLayout keeps a parent layout group
    /// from moving it.
    /// </summary>
    private static TextMeshProUGUI EnsureLabel(CharacterHUD_NameComponent component, int instanceId)
    {
        if (_titleLabels.TryGetValue(instanceId, out var existing) && existing != null) return existing;

        var labelObject = new GameObject("Grimoire_TitleLabel");
        labelObject.transform.SetParent(component.Text.transform, false);
        var label = labelObject.AddComponent<TextMeshProUGUI>();
        var layout = labelObject.AddComponent<LayoutElement>();
        layout.ignoreLayout = true;
        label.font = component.Text.font;
        label.fontSharedMaterial = component.Text.fontSharedMaterial;
        label.raycastTarget = false;
        label.richText = true;
        label.enableWordWrapping = false;
        label.enableAutoSizing = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.alignment = TextAlignmentOptions.Center;
        label.color = Color.white;
        label.alpha = 1f;
        label.fontStyle = FontStyles.Bold;
        label.outlineColor = new Color32(0, 0, 0, 230);
        label.outlineWidth = 0.12f;
        // Font is 65% of the name size with a floor of 8; a 20 pt name gives 13 pt.
        label.fontSize = Math.Max(8f, component.Text.fontSize * 0.65f);

        var parent = component.Text.rectTransform;
        var rect = label.rectTransform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        // At least 240 by 28 so short names do not clip the title.
        rect.sizeDelta = new Vector2(Math.Max(parent.rect.width, 240f), Math.Max(parent.rect.height, 28f));
        // Sits above the name: half the name height plus max(9, 0.6 × font size); a 30-high, 20 pt
        // name gives 15 + 12 = 27.
        rect.anchoredPosition = new Vector2(0f, parent.rect.height * 0.5f + Math.Max(9f, component.Text.fontSize * 0.6f));
        rect.localScale = Vector3.one;
        label.transform.SetAsLastSibling();
        _titleLabels[instanceId] = label;
        return label;
    }

    /// <summary>
    /// Same markup as the overhead label, but in the target panel layout; UpdateGlow is told it is
    /// a target panel, which keeps the glow off.
    /// </summary>
    private static void RenderTargetPanelTitle(CharacterHUD_NameComponent component, int instanceId, string title,
        string rarity)
    {
        var label = EnsureTargetPanelLabel(component, instanceId);
        var color = IsAbyssRoyal(title) ? "9747D9"
            : (Plugin.UseTitleCategoryColors.Value ? RarityColor(rarity, title) : SafeColor(Plugin.NameplateTitleColor.Value));
        var formatted = FormatTitle(title, rarity, color);
        if (label.text != formatted) label.text = formatted;
        label.outlineWidth = IsAbyssRoyal(title) ? 0.22f : 0.12f;
        if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        UpdateGlow(label, instanceId, title, rarity, true);
    }

    /// <summary>
    /// Target panel variant of EnsureLabel with a slightly larger font (68%, floor 8), a wider
    /// minimum box (260) and a larger gap above the name.
    /// </summary>
    private static TextMeshProUGUI EnsureTargetPanelLabel(CharacterHUD_NameComponent component, int instanceId)
    {
        if (_titleLabels.TryGetValue(instanceId, out var existing) && existing != null) return existing;
        var labelObject = new GameObject("Grimoire_TargetTitle");
        labelObject.transform.SetParent(component.Text.transform, false);
        var label = labelObject.AddComponent<TextMeshProUGUI>();
        var layout = labelObject.AddComponent<LayoutElement>();
        layout.ignoreLayout = true;
        label.font = component.Text.font;
        label.fontSharedMaterial = component.Text.fontSharedMaterial;
        label.raycastTarget = false;
        label.richText = true;
        label.enableWordWrapping = false;
        label.enableAutoSizing = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.alignment = TextAlignmentOptions.Center;
        label.color = Color.white;
        label.alpha = 1f;
        label.fontStyle = FontStyles.Bold;
        label.outlineColor = new Color32(0, 0, 0, 230);
        label.outlineWidth = 0.12f;
        label.fontSize = Math.Max(8f, component.Text.fontSize * 0.68f);
        var parent = component.Text.rectTransform;
        var rect = label.rectTransform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(Math.Max(parent.rect.width, 260f), Math.Max(parent.rect.height, 26f));
        // Example: a 26-high, 20 pt name gives 13 + max(10, 14) = 27.
        rect.anchoredPosition = new Vector2(0f, parent.rect.height * 0.5f + Math.Max(10f, component.Text.fontSize * 0.7f));
        rect.localScale = Vector3.one;
        label.transform.SetAsLastSibling();
        _titleLabels[instanceId] = label;
        return label;
    }
    /// <summary>
    /// Shows, updates or hides the glow clone behind a title label. The glow is only enabled
    /// outside target panels; when disabled an existing glow is deactivated rather than destroyed,
    /// so it can be reused. Any failure hides the glow and is logged at debug level.
    /// </summary>
    private static void UpdateGlow(TextMeshProUGUI label, int instanceId, string title, string rarity, bool targetPanel)
    {
        var livingReliquary = IsLivingReliquary(title);
        var abyssRoyal = IsAbyssRoyal(title);
        var legendaryChampion = livingReliquary
            || title.Equals("Heir of the Fallen", StringComparison.OrdinalIgnoreCase)
            || title.Equals("Lord of the Deep", StringComparison.OrdinalIgnoreCase)
            || title.Equals("Lady of the Deep", StringComparison.OrdinalIgnoreCase);
        var gold = rarity.Equals("Gold", StringComparison.OrdinalIgnoreCase);
        var enabled = !targetPanel && (abyssRoyal
            || (Plugin.EnableTitleGlow.Value && ((legendaryChampion && Plugin.HeirOfTheFallenGlow.Value)
            || (!legendaryChampion && gold && Plugin.GoldTitleGlow.Value))));
        if (!enabled)
        {
            if (_glowLabels.TryGetValue(instanceId, out var existing) && existing != null && existing.gameObject.activeSelf)
                existing.gameObject.SetActive(false);
            return;
        }

        try
        {
            var glow = EnsureGlowLabel(label, instanceId);
            var baseIntensity = Mathf.Clamp(Plugin.TitleGlowIntensity.Value, 0f, 2f);
            // Base alpha is .68, .52 or .30 by title class, times intensity clamped to 0..2.
            var alpha = (abyssRoyal ? .68f : (legendaryChampion ? .52f : .30f)) * baseIntensity * (targetPanel ? .55f : 1f);
            var scale = 1f;
            // The pulse varies alpha by .55 to 1.2 and outline scale by .86 to 1.14.
            if (!targetPanel && legendaryChampion && Plugin.HeirOfTheFallenPulse.Value && !Plugin.ReducedMotion.Value)
            {
                var pulse = (Mathf.Sin(Time.unscaledTime * 2.09439510239f) + 1f) * 0.5f;
                alpha *= .55f + pulse * .65f;
                scale = .86f + pulse * .28f;
            }
            // Glow text is reassigned only when the title differs from the one cached for this id.
            if (targetPanel || !_glowTitles.TryGetValue(instanceId, out var previousTitle) || !previousTitle.Equals(title, StringComparison.Ordinal))
            {
                glow.text = abyssRoyal ? "✦◆ " + Escape(title) + " ◆✦" : Escape(title);
                _glowTitles[instanceId] = title;
            }
            glow.color = abyssRoyal ? new Color(0.54f, 0.20f, 0.84f, 1f)
                : (livingReliquary ? new Color(0.10f, 1f, .82f, 1f)
                : (legendaryChampion ? new Color(0.95f, .045f, .11f, 1f) : new Color(1f, .77f, .24f, 1f)));
            glow.alpha = Mathf.Clamp01(alpha);
            glow.fontSize = label.fontSize;
            glow.outlineColor = abyssRoyal ? new Color32(0, 0, 0, 255)
                : (livingReliquary ? new Color32(117, 255, 235, 255) : (legendaryChampion ? new Color32(255, 48, 68, 255) : new Color32(255, 205, 76, 255)));
            // Outline width is .18 × the glow scale setting (clamped .5 to 1.5) × pulse, then held
            // to .06..34; for example 1.5 at peak pulse gives about .31.
            glow.outlineWidth = Mathf.Clamp(0.18f * Mathf.Clamp(Plugin.TitleGlowScale.Value, .5f, 1.5f) * scale, .06f, .34f);
            if (!glow.gameObject.activeSelf) glow.gameObject.SetActive(true);
            // Glow is a sibling behind; never nest TMP inside TMP.
            label.transform.SetAsLastSibling();
        }
        catch (Exception ex)
        {
            // On failure only an existing glow is hidden; a partly created glow stays registered
            // and is cleaned up by RemoveLabel.
            if (_glowLabels.TryGetValue(instanceId, out var existing) && existing != null)
                existing.gameObject.SetActive(false);
            Plugin.LogSource.LogDebug($"Title glow creation/update skipped for {title}: {ex.Message}");
        }
    }

    /// <summary>
    /// Clones the title label into the same parent to make the glow, so it starts with the label's
    /// font and settings.
    /// </summary>
    private static TextMeshProUGUI EnsureGlowLabel(TextMeshProUGUI label, int instanceId)
    {
        if (_glowLabels.TryGetValue(instanceId, out var existing) && existing != null) return existing;
        var glow = UnityEngine.Object.Instantiate(label, label.transform.parent);
        glow.gameObject.name = "Grimoire_TitleGlow";
        glow.raycastTarget = false;
        glow.richText = false;
        glow.enableWordWrapping = false;
        glow.enableAutoSizing = false;
        glow.overflowMode = TextOverflowModes.Overflow;
        glow.alignment = label.alignment;
        glow.fontStyle = FontStyles.Bold;
        // A separate material instance per glow, recorded in _glowMaterials so it is destroyed
        // with the glow.
        var glowMaterial = new Material(label.fontSharedMaterial)
        {
            name = $"Grimoire_TitleGlowMaterial_{instanceId}"
        };
        glow.fontMaterial = glowMaterial;
        var source = label.rectTransform;
        var target = glow.rectTransform;
        target.anchorMin = source.anchorMin;
        target.anchorMax = source.anchorMax;
        target.pivot = source.pivot;
        target.sizeDelta = source.sizeDelta;
        target.anchoredPosition = source.anchoredPosition;
        target.localScale = source.localScale;
        // The glow takes the label's sibling slot and the label moves to the end, so the glow
        // draws behind it.
        glow.transform.SetSiblingIndex(Math.Max(0, label.transform.GetSiblingIndex()));
        label.transform.SetAsLastSibling();
        _glowLabels[instanceId] = glow;
        _glowMaterials[instanceId] = glowMaterial;
        return glow;
    }

    /// <summary>
    /// Destroys the glow object, its material, the cached glow title and the label for one id; ids
    /// with nothing stored are a no-op.
    /// </summary>
    private static void RemoveLabel(int instanceId)
    {
        if (_glowLabels.Remove(instanceId, out var glow) && glow != null)
            UnityEngine.Object.Destroy(glow.gameObject);
        if (_glowMaterials.Remove(instanceId, out var material) && material != null)
            UnityEngine.Object.Destroy(material);
        _glowTitles.Remove(instanceId);
        if (_titleLabels.Remove(instanceId, out var label) && label != null)
            UnityEngine.Object.Destroy(label.gameObject);
    }

    /// <summary>
    /// Decides whether a name gets a title and returns the trimmed title and rarity. The target
    /// panel flag is set before the visibility checks, so callers can count skipped panels even
    /// when false is returned.
    /// </summary>
    private static bool ShouldDecorate(CharacterHUD_NameComponent component, string playerName, out string title,
        out string rarity, out bool targetPanel)
    {
        title = string.Empty;
        rarity = string.Empty;
        targetPanel = false;
        if (!Plugin.ShowNameplateTitles.Value || string.IsNullOrWhiteSpace(playerName)) return false;
        targetPanel = IsTargetPanel(component.transform);
        if (!Plugin.ShowTargetPanelTitles.Value && targetPanel) return false;
        if (!targetPanel && !Plugin.ShowOverheadWorldTitles.Value) return false;
        var state = RelicStateService.State;
        // The local player's own nameplate is skipped when showing the local title is off; the
        // check ignores case.
        if (!Plugin.ShowLocalNameplateTitle.Value && playerName.Equals(state.PlayerName, StringComparison.OrdinalIgnoreCase))
            return false;
        // The component's cached name is also stripped and looked up alongside the displayed text.
        var cached = PlainName(component._CachedName ?? string.Empty);
        EnsureTitleIndex();
        _titlesByName.TryGetValue(playerName, out var exact);
        _titlesByName.TryGetValue(cached, out var cachedExact);
        // Overhead names prefer the cached name, then the displayed text, then the first list
        // entry whose name appears as a whole word in the text; target panels skip the cached
        // name.
        var entry = targetPanel
            ? exact ?? state.OnlineTitles.FirstOrDefault(x => ContainsWholeName(playerName, x.PlayerName))
            : cachedExact ?? exact ?? state.OnlineTitles.FirstOrDefault(x => ContainsWholeName(playerName, x.PlayerName));
        if (entry == null || string.IsNullOrWhiteSpace(entry.Title)) return false;
        title = entry.Title.Trim();
        rarity = entry.Rarity?.Trim() ?? string.Empty;
        // Titles are cut to 48 characters.
        if (title.Length > 48) title = title.Substring(0, 48);
        return true;
    }

    /// <summary>
    /// True when expected occurs in rendered, ignoring case, with no letter or digit touching
    /// either end. "[Clan] Alice" matches "Alice" while "Alicette" does not; after a rejected hit
    /// the search resumes one character later.
    /// </summary>
    private static bool ContainsWholeName(string rendered, string expected)
    {
        if (string.IsNullOrWhiteSpace(rendered) || string.IsNullOrWhiteSpace(expected)) return false;
        var index = rendered.IndexOf(expected, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            var end = index + expected.Length;
            var beforeOk = index == 0 || !char.IsLetterOrDigit(rendered[index - 1]);
            var afterOk = end == rendered.Length || !char.IsLetterOrDigit(rendered[end]);
            if (beforeOk && afterOk) return true;
            index = rendered.IndexOf(expected, index + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Returns the first line of rendered text with tags removed, then turns &amp;lt;, &amp;gt; and
    /// &amp;amp; back into characters and trims. For example
    /// "&lt;color=#ABCDEF&gt;Bob&lt;/color&gt;\nLv 5" gives "Bob".
    /// </summary>
    internal static string PlainName(string rendered)
    {
        var value = (rendered ?? string.Empty).Split('\n')[0];
        var sb = new StringBuilder(value.Length);
        var inTag = false;
        foreach (var c in value)
        {
            // Any '<' starts a tag and everything up to the next '>' is dropped.
            if (c == '<') inTag = true;
            else if (c == '>') inTag = false;
            else if (!inTag) sb.Append(c);
        }
        // Entities are decoded only after tag removal, so a decoded '<' is kept as text.
        return sb.ToString().Replace("&lt;", "<", StringComparison.OrdinalIgnoreCase)
            .Replace("&gt;", ">", StringComparison.OrdinalIgnoreCase)
            .Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase).Trim();
    }

    /// <summary>
    /// Checks the transform and up to four ancestors; names are compared without spaces,
    /// underscores and hyphens, so "Target_Info Panel" counts as "TargetInfoPanel".
    /// </summary>
    internal static bool IsTargetPanel(Transform transform)
    {
        for (var depth = 0; transform != null && depth < 5; depth++, transform = transform.parent)
        {
            var name = (transform.name ?? string.Empty).Replace(" ", string.Empty)
                .Replace("_", string.Empty).Replace("-", string.Empty);
            if (name.Contains("TargetInfo", StringComparison.OrdinalIgnoreCase)
                || name.Contains("TargetHUD", StringComparison.OrdinalIgnoreCase)
                || name.Contains("TargetFrame", StringComparison.OrdinalIgnoreCase)
                || name.Contains("TargetUnit", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Recognizes objects this service created by the name prefix on the component or its Text
    /// object; a null component counts as not generated.
    /// </summary>
    private static bool IsGrimoireGenerated(CharacterHUD_NameComponent component)
    {
        if (component == null) return false;
        var ownName = component.gameObject?.name ?? string.Empty;
        var labelName = component.Text?.gameObject?.name ?? string.Empty;
        return ownName.StartsWith("Grimoire_Title", StringComparison.OrdinalIgnoreCase)
            || labelName.StartsWith("Grimoire_Title", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts exactly six hex digits with an optional leading '#', returned uppercase; "#a1b2c3"
    /// gives "A1B2C3", and anything else returns the fixed default.
    /// </summary>
    private static string SafeColor(string value)
    {
        var trimmed = (value ?? string.Empty).Trim().TrimStart('#');
        return trimmed.Length == 6 && trimmed.All(Uri.IsHexDigit) ? trimmed.ToUpperInvariant() : "FFE27A";
    }

    internal static string LocalNameColor()
    {
        return PlayerPrefs.GetInt(LocalNameColorPreferenceKey, 0) switch
        {
            1 => "FFD966", // gold
            2 => "72C7FF", // blue
            3 => "D7A0FF", // purple
            4 => "7CFFAA", // green
            5 => "FF9FCB", // pink
            6 => "FF8989", // red
            7 => "85ECFF", // cyan
            _ => "FFFFFF",  // white
        };
    }

    internal static string LocalNameColorLabel()
    {
        return PlayerPrefs.GetInt(LocalNameColorPreferenceKey, 0) switch
        {
            1 => "NAME COLOR: GOLD",
            2 => "NAME COLOR: BLUE",
            3 => "NAME COLOR: PURPLE",
            4 => "NAME COLOR: GREEN",
            5 => "NAME COLOR: PINK",
            6 => "NAME COLOR: RED",
            7 => "NAME COLOR: CYAN",
            _ => "NAME COLOR: WHITE",
        };
    }

    internal static void CycleLocalNameColor()
    {
        // Steps through indices 0 to 7 and wraps back to 0; clearing _nextLocalFormat makes the
        // overlay pick up the new color on its next pass.
        var next = (PlayerPrefs.GetInt(LocalNameColorPreferenceKey, 0) + 1) % 8;
        PlayerPrefs.SetInt(LocalNameColorPreferenceKey, next);
        _nextLocalFormat = 0f;
    }

    /// <summary>
    /// Opens size, color and bold tags; the caller must close them in reverse order.
    /// </summary>
    private static string LocalNameColorPrefix() => $"<size=15><color=#{LocalNameColor()}><b>";

    private static bool IsLivingReliquary(string title) =>
        title.Equals("The Living Reliquary", StringComparison.OrdinalIgnoreCase);

    private static bool IsAbyssRoyal(string title) =>
        title.Equals("King of the Deep", StringComparison.OrdinalIgnoreCase)
        || title.Equals("Queen of the Deep", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds colored bold title markup with the title escaped; the deep royal titles get star and
    /// diamond flourishes, and The Living Reliquary or Crimson rarity get diamonds in an accent
    /// color.
    /// </summary>
    private static string FormatTitle(string title, string rarity, string color)
    {
        var titled = $"<color=#{color}><b>{Escape(title)}</b></color>";
        if (IsAbyssRoyal(title))
            return "<color=#C184FF>✦</color><color=#632A9B>◆</color> " + titled + " <color=#632A9B>◆</color><color=#C184FF>✦</color>";
        if (IsLivingReliquary(title) || rarity.Equals("Crimson", StringComparison.OrdinalIgnoreCase))
        {
            var accent = IsLivingReliquary(title) ? "B8FFF4" : "FFD966";
            return $"<color=#{accent}>◆</color> {titled} <color=#{accent}>◆</color>";
        }
        return titled;
    }

    /// <summary>
    /// Rarity is matched case-insensitively; an empty or unknown rarity falls back to a color
    /// chosen by the exact title.
    /// </summary>
    private static string RarityColor(string rarity, string title) => rarity.ToUpperInvariant() switch
    {
        "SILVER" => "EDF3FF", "BLUE" => "72C7FF", "PURPLE" => "E39AFF", "GOLD" => "FFE77A",
        "GREEN" => "7CFFAA", "CRIMSON" => "FF4168", "ABYSSAL" => "9747D9",
        "AURORA" => "39E0C5", _ => CategoryColorFallback(title)
    };

    /// <summary>
    /// Exact, case-sensitive title matches, with both apostrophe styles listed for the same title.
    /// </summary>
    private static string CategoryColorFallback(string title) => title switch
    {
        "Relic Trialmaster" => "FFB866",
        "Essencebound" or "Relic Seeker" or "Keeper of Curios" => "85ECFF",
        "Dracula’s Chosen" or "Dracula's Chosen" or "The Firstborn" => "FFE77A",
        _ => "E39AFF"
    };

    /// <summary>
    /// '&amp;' is replaced first so the entities added for '&lt;' and '&gt;' are not escaped again.
    /// </summary>
    private static string Escape(string value) => (value ?? string.Empty)
        .Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Forces a full pass: decoration and discovery throttles are bypassed, discovery is global and
    /// status is logged.
    /// </summary>
    internal static void InvalidateVisible()
    {
        Tick(true);
    }

    /// <summary>
    /// Destroys all labels, glows, materials and the local overlay and clears every cache, so the
    /// next Tick rebuilds from scratch.
    /// </summary>
    internal static void Reset()
    {
        foreach (var instanceId in _titleLabels.Keys.ToArray()) RemoveLabel(instanceId);
        // Glows and materials left after the label sweep, with no matching title label, are
        // destroyed here.
        foreach (var glow in _glowLabels.Values.ToArray())
            if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
        _glowLabels.Clear();
        _glowTitles.Clear();
        foreach (var material in _glowMaterials.Values.ToArray())
            if (material != null) UnityEngine.Object.Destroy(material);
        _glowMaterials.Clear();
        if (_localOverlayRoot != null) UnityEngine.Object.Destroy(_localOverlayRoot);
        _localOverlayRoot = null;
        _localOverlayText = null;
        _localOverlayGlowText = null;
        _localGlowOutline = null;
        _localCamera = null;
        _localPresentationRoot = null;
        _nextLocalPresentationSearch = 0f;
        _titleIndexSource = null;
        _titlesByName.Clear();
        _localFormattedEntry = null;
        _localTitleRarity = _localPlainTitle = _localFormattedText = _localFormattedName = "";
        _nextLocalFormat = 0f;
        _components = Array.Empty<CharacterHUD_NameComponent>();
        // Zeroed timers make the next Tick decorate, discover and log at once.
        _nextDiagnosticLog = _nextDecoration = _nextGlobalDiscovery = _nextDiscovery = 0f;
        _lastDiagnosticOnline = -1;
        _lastDiagnosticMatched = false;
        _discoveryBackoff = 4f;
    }
}
