using System;
using System.Linq;
using Grimoire.Models;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

/// <summary>
/// The window itself: canvas, side rail with the section navigation, content root, header grip,
/// the sub-window the Open* code fills, and the render pass that lays out the current section.
/// </summary>
internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
    const float WindowWidth = 1300, WindowHeight = 728, RailWidth = 196, SubWidth = 1040, SubHeight = 540;
    /// <summary>
    /// Section names pair with the rail labels by position. The last one is shown to admins only.
    /// </summary>
    static readonly string[] Tabs = ["Overview", "Rewards", "Abyss", "Leaderboard", "Codex", "Admin"];
    static readonly string[] TabLabels = ["VOID BREACHES", "VOID ARMORY", "ABYSS EXPEDITION", "HALL OF CLEARS", "VOID CODEX", "ADMIN"];

    Canvas? _canvas;
    GameObject? _window, _contentRoot, _grip, _subWindow, _subBackdrop;
    Text? _header, _body, _subContent, _subTitle, _subCategory, _leaderboardPreview;
    Image? _subAccentBar, _subSheetImage;
    GameObject? _depthButton, _depthDropdown, _radiusRing, _abyssBounds;
    Material? _adminOverlayMaterial;
    InputField? _adminInput, _siteId, _siteArgs;
    string _siteFill = "", _mutationSignature = "";
    AbyssLeaderboardUiState? _selectedLeaderboardRow;
    bool _advancedAdmin, _dragging;
    Vector2 _lastPointer;
    int _armoryClassIndex, _artifactWeaponIndex, _gauntletTierIndex, _depthPage, _onlinePlayersPage;
    int _adminPortalIndex, _failureIndex, _snapshotIndex, _manualCategoryIndex, _manualCheckIndex, _siteSelectionIndex;
    int _poolSelectionIndex, _poolUnitPage, _bossPage, _mutationIndex, _mutationSubjectIndex, _mutationPlayersIndex;
    /// <summary>
    /// The state revisions the open sub-window was last built from.
    /// </summary>
    int _shownFamiliarRevision, _shownOnlinePlayersRevision, _shownLeaderboardDetailRevision;

    /// <summary>
    /// True while one of the admin text fields has focus; the plug-in then holds the game's
    /// keyboard actions and blocks ability input.
    /// </summary>
    internal bool IsTextInputFocused => (_adminInput != null && _adminInput.isFocused) || (_siteId != null && _siteId.isFocused) || (_siteArgs != null && _siteArgs.isFocused);

    /// <summary>
    /// The backdrop covers the screen while a sub-window is open, so every click then belongs to the
    /// window.
    /// </summary>
    internal bool IsPointerOverPanel => IsPointerInside(_window) || IsPointerInside(_subWindow) || IsPointerInside(_subBackdrop);

    internal void Initialize()
    {
        Build();
        ZalsavioStateService.Changed += OnStateChanged;
    }

    internal void Tick()
    {
        WindowDrag.Update(_window!, _grip!, ref _dragging, ref _lastPointer, Plugin.ZalsavioWindowX, Plugin.ZalsavioWindowY);
        // Lines arrive in bursts; one render per frame covers all of them.
        if (_radiusDirty) { _radiusDirty = false; UpdateRadius(); }
        if (_dirty && _window != null && _window.activeSelf) Render();
    }

    internal void Shutdown()
    {
        ZalsavioStateService.Changed -= OnStateChanged;
        // World overlays live outside the canvas and survive scene loads, so they go one by one.
        foreach (var ring in _spawnExclusionRings.Values) if (ring != null) Destroy(ring);
        _spawnExclusionRings.Clear();
        if (_radiusRing != null) Destroy(_radiusRing);
        if (_abyssBounds != null) Destroy(_abyssBounds);
        if (_adminOverlayMaterial != null) Destroy(_adminOverlayMaterial);
        if (_canvas != null) Destroy(_canvas.gameObject);
        _canvas = null; _window = _contentRoot = _grip = _subWindow = _subBackdrop = null;
        _radiusRing = _abyssBounds = null; _adminOverlayMaterial = null;
    }

    void OnStateChanged() { _dirty = true; _radiusDirty = true; }

    void Build()
    {
        var root = new GameObject("Grimoire.Zalsavio"); _canvas = root.AddComponent<Canvas>(); root.AddComponent<CanvasScaler>(); root.AddComponent<GraphicRaycaster>();
        // One below the activity popups, so an invite or ready check stays above the window.
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay; _canvas.overrideSorting = true; _canvas.sortingOrder = short.MaxValue - 1;
        var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand; DontDestroyOnLoad(root);

        // The backdrop dims the screen and takes the clicks behind the sub-window. The window is
        // moved in front of both below, so they draw above it.
        _subBackdrop = Box(root.transform, "Zalsavio.SubBackdrop", Vector2.zero, Vector2.zero, new(0, 0, 0, .55f));
        var backdrop = _subBackdrop.GetComponent<RectTransform>(); backdrop.anchorMin = Vector2.zero; backdrop.anchorMax = Vector2.one;
        _subBackdrop.SetActive(false);
        _subWindow = Box(root.transform, "Zalsavio.SubWindow", Vector2.zero, new(SubWidth, SubHeight), Panel);
        GrimoireSkin.ZalsavioPanel(_subWindow);
        _subSheetImage = _subWindow.GetComponent<Image>();
        _subAccentBar = Box(_subWindow.transform, "AccentBar", new(18, -18), new(4, 50), GrimoireSkin.Zalsavio, new(0, 1)).GetComponent<Image>();
        _subCategory = TxtAt(_subWindow.transform, "", new(32, -16), new(800, 18), 12, color: GrimoireSkin.Muted);
        _subTitle = TxtAt(_subWindow.transform, "", new(32, -34), new(860, 36), 24);
        _subContent = TxtAt(_subWindow.transform, "", new(32, -84), new(968, 450), 17, TextAnchor.UpperLeft);
        Button(_subWindow.transform, "×", new(-18, -14), new(32, 32), CloseSubWindow, new(1, 1));
        _subWindow.SetActive(false);

        // Centre anchored, as WindowDrag expects; the saved offset is applied on top.
        _window = Box(root.transform, "Zalsavio.Window", Vector2.zero, new(WindowWidth, WindowHeight), GrimoireSkin.Shell);
        GrimoireSkin.Window(_window, WindowWidth, WindowHeight, GrimoireSkin.Zalsavio);
        WindowDrag.Restore(_window, Plugin.ZalsavioWindowX, Plugin.ZalsavioWindowY);
        var rail = GrimoireSkin.SideRail(_window, RailWidth, WindowHeight, GrimoireSkin.Zalsavio, "Zalsavio");
        for (var i = 0; i < Tabs.Length; i++)
        {
            var tab = Tabs[i];
            _navigation.Add(Button(rail.transform, TabLabels[i], new(12, -100 - i * 42), new(RailWidth - 24, 34), () => { _tab = tab; Render(); }));
        }
        // Section controls are placed in content coordinates; Button moves anything aimed at the
        // window into this root.
        _contentRoot = GrimoireSkin.ContentRoot(_window, RailWidth + 12, WindowWidth - RailWidth - 12, WindowHeight);
        _grip = Box(_contentRoot.transform, "Zalsavio.HeaderGrip", new(20, -10), new(WindowWidth - RailWidth - 110, 46), new(1, 1, 1, .02f), new(0, 1));
        _header = TxtAt(_grip.transform, "", new(28, -6), new(700, 34), 20, color: GrimoireSkin.Zalsavio); _header.raycastTarget = false;
        Button(_contentRoot.transform, "×", new(WindowWidth - RailWidth - 76, -14), new(36, 36), ToggleWindow);
        _body = TxtAt(_contentRoot.transform, "", new(48, -80), new(980, 560), 15, TextAnchor.UpperLeft); _body.raycastTarget = false;
        _window.SetActive(false);
        _window.transform.SetAsFirstSibling();
    }

    /// <summary>
    /// Lays out the current section from the shared state. With a sub-window open only the
    /// sub-window is rebuilt, because OpenSubWindow took the section controls away.
    /// </summary>
    private void Render()
    {
        if (_window == null || _body == null || !_window.activeSelf) return;
        _dirty = false;
        var s = ZalsavioStateService.State;
        if (_tab == "Admin" && !s.IsAdmin) _tab = "Overview";
        for (var i = 0; i < _navigation.Count; i++)
        {
            if (Tabs[i] == "Admin") _navigation[i].SetActive(s.IsAdmin);
            GrimoireSkin.SidebarNavigation(_navigation[i], Tabs[i] == _tab, GrimoireSkin.Zalsavio);
        }
        _header!.text = TabLabels[Array.IndexOf(Tabs, _tab)];
        _body.rectTransform.anchoredPosition = new(48, _tab == "Admin" ? -172 : -80);
        _body.text = _tab switch
        {
            "Rewards" => WeaponRewardsText(s),
            "Abyss" => AbyssText(s),
            "Leaderboard" => $"<color=#ffca72><b>TOP CLEARS — {_leaderboardBracket.ToUpperInvariant()}</b></color>",
            "Codex" => MutationsText(s),
            "Admin" => AdminPaneText(s),
            _ => ActiveBreachesText(s)
        };
        if (_subMode.Length > 0) { BuildSubWindow(); return; }
        if (_tab == "Overview") EnsureTeleportButtons(); else RemoveTeleportButtons();
        if (_tab == "Rewards") EnsureRewardButtons(); else RemoveRewardButtons();
        if (_tab == "Abyss") EnsureAbyssButtons(); else RemoveAbyssButtons();
        if (_tab == "Leaderboard") EnsureLeaderboardButtons(); else RemoveLeaderboardButtons();
        if (_tab == "Codex") EnsureMutationCards(s); else RemoveMutationCards();
        if (_tab != "Admin") { HideAdminControls(); return; }
        // The admin pages take their labels, rows and selections from the state when built, so
        // each render builds the page again; not while a text field has the typing. A command
        // carries over while its field lives, the site field's text only where typed over the
        // site it was filled with.
        string? command = null, site = null;
        if (!IsTextInputFocused)
        {
            command = _adminInput != null ? _adminInput.text : null; site = _siteId != null && _siteId.text != _siteFill ? _siteId.text : null;
            foreach (var c in _adminControls) if (c != null) Destroy(c);
            _adminControls.Clear();
        }
        var building = _adminControls.Count == 0;
        EnsureAdminControls();
        if (!building) return;
        BuildAdminInputs();
        if (command != null && _adminInput != null) _adminInput.text = command;
        if (site != null && _siteId != null) _siteId.text = site;
    }

    string AbyssText(ZalsavioUiState s)
    {
        // The progress tuple holds cleared, unlocked, best depth and best time, in that order.
        var progress = s.AbyssProgress.TryGetValue(_abyssViewBracket, out var p)
            ? $"Cleared {p.Item1} • available through Depth {p.Item2} • best Depth {p.Item3} in {TimeSpan.FromSeconds(p.Item4):mm\\:ss}"
            : "Waiting for progression sync...";
        var run = s.AbyssRunActive
            ? $"\n\n<color=#d7b3ff><b>RUN ACTIVE — DEPTH {s.AbyssRunDepth}</b></color>  {s.AbyssRunPhase}  {s.AbyssRunProgress:0}/{s.AbyssRunRequired:0}"
            : "";
        var entry = !s.CanEnterAbyss && s.AbyssEntryFailure.Length > 0 ? $"\n\n<color=#ef9295>{s.AbyssEntryFailure}</color>" : "";
        return $"<color=#ffca72><b>ABYSS EXPEDITION — {_abyssViewBracket.ToUpperInvariant()}</b></color>\n\n{progress}\n\n" +
            $"Abyssal Keys  <color=#c475ff><b>{s.AbyssalKeys}</b></color>     Craft: {s.AbyssalKeyCoreCost} Cores\n" +
            $"Party: {(s.AbyssPartyExists ? $"{s.AbyssPartyMembers.Count} member(s), led by {s.AbyssPartyLeader}" : "none")} • {s.AbyssBracket} • up to Depth {s.AbyssPartyMaximum}" +
            (s.AbyssReadyDepth > 0 ? $"\nReady check: Depth {s.AbyssReadyDepth} ({s.AbyssReadySeconds}s)" : "") + run + entry;
    }

    /// <summary>
    /// One card for each mutation the codex lists, built again when the listed mutations change;
    /// a click shows the mutation in the MutationDetail sub-window.
    /// </summary>
    void EnsureMutationCards(ZalsavioUiState s)
    {
        var listed = s.Mutations.Where(x => x.Category.Equals("Active", StringComparison.OrdinalIgnoreCase) && x.Status.Equals("Enabled", StringComparison.OrdinalIgnoreCase)).ToArray();
        string signature = string.Join("|", listed.Select(x => $"{x.Name}:{x.Category}:{x.Description}"));
        if (_mutationCards.Count > 0 && signature == _mutationSignature) return;
        RemoveMutationCards();
        _mutationSignature = signature;
        for (var i = 0; i < listed.Length; i++)
        {
            var m = listed[i];
            _mutationCards.Add(Button(_window!.transform, m.Name.ToUpperInvariant(), new(48 + i % 4 * 246, -622 - i / 4 * 44), new(236, 38), () =>
            {
                _selectedMutationName = m.Name; _selectedMutationCategory = m.Category; _selectedMutationDescription = m.Description;
                OpenSubWindow("MutationDetail");
            }));
            _mutationLabels.Add(_mutationCards[i].GetComponentInChildren<Text>());
            _mutationGlyphs.Add(TxtAt(_mutationCards[i].transform, "◆", new(12, 0), new(20, 38), 15, color: GrimoireSkin.Zalsavio));
        }
    }

    void RemoveMutationCards()
    {
        foreach (var card in _mutationCards) if (card != null) Destroy(card);
        _mutationCards.Clear(); _mutationLabels.Clear(); _mutationGlyphs.Clear();
    }

    string AdminPaneText(ZalsavioUiState s) => "<color=#d7b3ff><b>ZALSAVIO ADMIN</b></color>" + _adminView switch
    {
        "Abyss" => AbyssAdminText(s),
        "Director" => HealthOverviewText(s),
        "Stability" => AdminConsoleText(s, "STABILITY"),
        "Combat" => CombatAdminText(s),
        "Mutations" => MutationCertificationText(s),
        "Visuals" => AdminConsoleText(s, "PORTAL VISUALS"),
        "SpawnSites" => SpawnSitesText(s),
        "Pools" => PoolsText(s),
        "Bosses" => "\n\n" + BossAdminText(s),
        "Diagnostics" => DiagnosticsAdminText(s),
        "Suite" => TestSuiteText(s),
        "Armory" => ArmoryAdminText(s),
        _ => AdminText() + AdminConsoleText(s, "ADMIN CONSOLE")
    };

    /// <summary>
    /// The text fields belong to the admin controls, so SwitchAdmin and ToggleWindow destroy them
    /// with the rest. The site field starts with the selected site, which RADIUS -5M/+5M act on.
    /// </summary>
    void BuildAdminInputs()
    {
        if (_adminView == "SpawnSites")
        {
            _siteId = InputBox(_contentRoot!.transform, "Site id", new(48, -652), new(404, 34));
            _siteId.text = _siteFill = SelectedSiteId();
            _adminControls.Add(_siteId.gameObject);
        }
        else if (_adminView == "Overview")
        {
            _adminInput = InputBox(_contentRoot!.transform, "Admin command, e.g. sites", new(48, -610), new(540, 34));
            _adminControls.Add(_adminInput.gameObject);
            _adminControls.Add(Button(_window!.transform, "SEND", new(598, -610), new(128, 34), () => SendAdmin(_adminInput?.text ?? "")));
        }
    }

    /// <summary>
    /// Follows the server's focus again, so the site it captures at the player becomes the
    /// selection once ADMIN_SITE_FOCUS arrives.
    /// </summary>
    void CaptureSiteFocus()
    {
        _followSiteFocus = true;
        SendAdmin("sitecapture");
    }

    // The labels follow the visibility the server last reported, so each toggle asks for the
    // opposite of what is shown.
    void ToggleCurrentRadius() => SendAdmin($"siteradius {SelectedSiteId()} {(ZalsavioStateService.State.RadiusVisible ? "hide" : "show")}");

    void ToggleSpawnExclusions() => SendAdmin($"exclude{(ZalsavioStateService.State.SpawnExclusionsVisible ? "hide" : "show")} {SelectedSiteId()}");

    void PrepareExclusion(int radiusMeters) => SendAdmin($"excludehere {SelectedSiteId()} {radiusMeters}");

    static bool IsPointerInside(GameObject? target)
    {
        if (target == null || !target.activeInHierarchy) return false;
        var rect = target.GetComponent<RectTransform>();
        return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition);
    }
}
