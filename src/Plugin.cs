/*
 * Sets up the client-side plugin and drives its UI and visual services. On load it returns at once
 * in a server process; otherwise it copies settings from the older config file name if needed,
 * binds every setting, registers the injected component types with IL2CPP, applies Harmony patches
 * and builds a persistent host GameObject with five UI components. TickUi runs at most once per
 * frame. It rebuilds the host when any component has gone missing, ticks each UI component and
 * then each visual service, wrapping the services in separate try blocks so that one failure does
 * not stop the rest. Unload removes the patches, resets the services, shuts down the components
 * and clears the static state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Grimoire.Services;
using Grimoire.UI;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Grimoire;

/// <summary>
/// The GUID "io.grimoire" is also the Harmony ID used for UnpatchSelf and the base of the config
/// file name checked in MigrateLegacyConfig, so all three must change together.
/// </summary>
[BepInPlugin("io.grimoire", "Grimoire", "2.42.185")]
internal sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Every static field here starts as null! and is assigned only in Load, so reading one before
    /// Load, or in a server process where Load returns early, gives null.
    /// </summary>
    internal static ManualLogSource LogSource = null!;
    internal static Harmony Harmony = null!;
    internal static ConfigEntry<KeyCode> ToggleKey = null!;
    /// <summary>
    /// This entry defaults to F8, the same key as LauncherToggleKey, but only ToggleKey is checked
    /// against the launcher key for conflicts.
    /// </summary>
    internal static ConfigEntry<KeyCode> CombatHudToggleKey = null!;
    internal static ConfigEntry<KeyCode> LauncherToggleKey = null!;
    internal static ConfigEntry<KeyCode> DpsToggleKey = null!;
    internal static ConfigEntry<bool> LauncherVisible = null!;
    internal static ConfigEntry<bool> HudEnabled = null!;
    internal static ConfigEntry<bool> AutoCollapseHud = null!;
    /// <summary>
    /// It is bound under the key "ClosedRefreshSecondsV2", so a value stored under the plain field
    /// name is not read.
    /// </summary>
    internal static ConfigEntry<float> ClosedRefreshSeconds = null!;
    internal static ConfigEntry<float> OpenRefreshSeconds = null!;
    internal static ConfigEntry<float> HudScale = null!;
    internal static ConfigEntry<float> HudOpacity = null!;
    internal static ConfigEntry<float> HudX = null!;
    internal static ConfigEntry<float> HudY = null!;
    internal static ConfigEntry<float> LauncherX = null!;
    internal static ConfigEntry<float> LauncherY = null!;
    internal static ConfigEntry<float> GrimoireWindowX = null!;
    internal static ConfigEntry<float> GrimoireWindowY = null!;
    internal static ConfigEntry<float> ZalsavioWindowX = null!;
    internal static ConfigEntry<float> ZalsavioWindowY = null!;
    internal static ConfigEntry<float> PerkShopWindowX = null!;
    internal static ConfigEntry<float> PerkShopWindowY = null!;
    internal static ConfigEntry<float> InvitePopupX = null!;
    internal static ConfigEntry<float> InvitePopupY = null!;
    internal static ConfigEntry<float> ReadyPopupX = null!;
    internal static ConfigEntry<float> ReadyPopupY = null!;
    internal static ConfigEntry<float> TrialPopupX = null!;
    internal static ConfigEntry<float> TrialPopupY = null!;
    internal static ConfigEntry<float> DpsX = null!;
    internal static ConfigEntry<float> DpsY = null!;
    internal static ConfigEntry<float> PartyDpsX = null!;
    internal static ConfigEntry<float> PartyDpsY = null!;
    internal static ConfigEntry<bool> ReducedMotion = null!;
    internal static ConfigEntry<bool> HighContrast = null!;
    internal static ConfigEntry<bool> LargeText = null!;
    internal static ConfigEntry<bool> ShowNameplateTitles = null!;
    internal static ConfigEntry<bool> ShowOverheadWorldTitles = null!;
    internal static ConfigEntry<bool> ShowLocalNameplateTitle = null!;
    internal static ConfigEntry<bool> ShowTargetPanelTitles = null!;
    internal static ConfigEntry<string> NameplateTitleColor = null!;
    internal static ConfigEntry<bool> UseTitleCategoryColors = null!;
    internal static ConfigEntry<bool> EnableTitleGlow = null!;
    internal static ConfigEntry<bool> GoldTitleGlow = null!;
    internal static ConfigEntry<bool> HeirOfTheFallenGlow = null!;
    internal static ConfigEntry<bool> HeirOfTheFallenPulse = null!;
    internal static ConfigEntry<float> TitleGlowIntensity = null!;
    internal static ConfigEntry<float> TitleGlowScale = null!;
    internal static ConfigEntry<bool> EnableZalsavioVisuals = null!;
    internal static ConfigEntry<bool> HideZalsavioTravelPrompt = null!;
    internal static ConfigEntry<float> ZalsavioGlowIntensity = null!;
    internal static ConfigEntry<float> ZalsavioEffectRadius = null!;
    internal static ConfigEntry<float> WeaponAuraScale = null!;
    internal static ConfigEntry<float> WeaponAuraRightOffset = null!;
    internal static ConfigEntry<float> WeaponAuraUpOffset = null!;
    internal static ConfigEntry<float> WeaponAuraForwardOffset = null!;
    // Version fence for the manually verified MasterLit alpha masks.
    internal static ConfigEntry<string> MaskProfileGameVersion = null!;
    internal static ConfigEntry<string> WeaponAuraVoidColor = null!;
    internal static ConfigEntry<string> WeaponAuraBodyColor = null!;
    internal static ConfigEntry<float> WeaponAuraEmissionIntensity = null!;
    internal static ConfigEntry<bool> WeaponAuraDiagnostics = null!;
    /// <summary>
    /// The default value is a semicolon-separated list of name=value pairs, one for each weapon
    /// class.
    /// </summary>
    internal static ConfigEntry<string> WeaponAuraCertifications = null!;
    /// <summary>
    /// Holds "ExceptionType:Message" of the last local weapon-aura failure that was logged, so a
    /// failure that repeats every frame is written only once.
    /// </summary>
    private static string _lastWeaponAuraError = "";

    /// <summary>
    /// The host and its five components are static because the static TickUi and the static
    /// accessors below use them without a Plugin instance.
    /// </summary>
    private static GameObject? _host;
    private static GrimoireUiHost? _ui;
    private static ZalsavioUiHost? _zalsavioUi;
    private static PerkShopUiHost? _perkShopUi;
    private static ActivityPopupUiHost? _activityPopups;
    private static DamageMeterUiHost? _damageMeterUi;
    /// <summary>
    /// Instance flag that is set only when Load finishes. Unload checks it to skip the teardown
    /// after an early return on the server.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// The order matters: migration comes before any Bind, keys are bound before the conflict
    /// check, types are registered before CreateHost adds them, and patches are applied before the
    /// host exists.
    /// </summary>
    public override void Load()
    {
        LogSource = Log;
        // Nothing is bound, patched or created on the server, so every static entry stays null and
        // _loaded stays false.
        if (Application.productName == "VRisingServer") return;

        // Runs before the first Bind so that a copied file is reloaded into Config and the entries
        // below pick up its stored values instead of the defaults.
        MigrateLegacyConfig();
        ToggleKey = Config.Bind("Interface", "ToggleKey", KeyCode.F7, "Key used to open or close Grimoire.");
        CombatHudToggleKey = Config.Bind("Interface", "CombatHudToggleKey", KeyCode.F8, "Legacy combat-HUD shortcut setting; the Combat HUD button remains available, while F8 now toggles the launcher strip.");
        LauncherToggleKey = Config.Bind("Interface", "LauncherToggleKey", KeyCode.F8, "Key used to hide or show the entire Grimoire, Combat HUD, and Zalsavio launcher strip.");
        DpsToggleKey = Config.Bind("Interface", "DpsToggleKey", KeyCode.F9, "Show or hide the personal DPS meter.");
        LauncherVisible = Config.Bind("Interface", "LauncherVisible", true, "Whether the unified three-button launcher strip is visible in the world.");
        // For example, if both keys are F8, ToggleKey becomes F7; if both are F7, ToggleKey
        // becomes F6. Only ToggleKey is ever moved.
        if (ToggleKey.Value == LauncherToggleKey.Value)
        {
            // Preserve the general in-game menu without letting the two
            // controls fight over one physical key during exclusive polling.
            ToggleKey.Value = LauncherToggleKey.Value == KeyCode.F7 ? KeyCode.F6 : KeyCode.F7;
            LogSource.LogInfo($"Grimoire panel shortcut moved to {ToggleKey.Value} so {LauncherToggleKey.Value} can exclusively toggle the launcher strip.");
        }
        HudEnabled = Config.Bind("Interface", "HudEnabled", true, "Show the compact equipped-relic HUD.");
        AutoCollapseHud = Config.Bind("Interface", "AutoCollapseHud", true, "Collapse the combat HUD while no relic event, cooldown, or proc activity is present.");
        ClosedRefreshSeconds = Config.Bind("Bridge", "ClosedRefreshSecondsV2", 10f, "Idle refresh interval while the panel is closed, clamped to 5–20 seconds. An active relic HUD refreshes at least every 5 seconds; opening the panel or taking an action refreshes promptly.");
        OpenRefreshSeconds = Config.Bind("Bridge", "OpenRefreshSeconds", 2f, "State refresh interval while the panel is open.");
        HudScale = Config.Bind("Appearance", "HudScale", 1f, "Combat HUD scale from 0.7 to 1.4.");
        HudOpacity = Config.Bind("Appearance", "HudOpacity", 0.90f, "Combat HUD background opacity from 0.25 to 1.0.");
        HudX = Config.Bind("Appearance", "HudX", 24f, "Combat HUD horizontal position at 1920x1080 reference resolution.");
        HudY = Config.Bind("Appearance", "HudY", -70f, "Combat HUD vertical position at 1920x1080 reference resolution.");
        LauncherX = Config.Bind("Appearance", "LauncherX", 24f, "Unified launcher-strip horizontal position at 1920x1080 reference resolution. Drag its grip to move it.");
        LauncherY = Config.Bind("Appearance", "LauncherY", -24f, "Unified launcher-strip vertical position at 1920x1080 reference resolution. Drag its grip to move it.");
        GrimoireWindowX = Config.Bind("Appearance", "GrimoireWindowX", 0f, "Grimoire menu horizontal offset from screen center; drag its header grip to move it.");
        GrimoireWindowY = Config.Bind("Appearance", "GrimoireWindowY", 0f, "Grimoire menu vertical offset from screen center.");
        ZalsavioWindowX = Config.Bind("Appearance", "ZalsavioWindowX", 0f, "Zalsavio menu horizontal offset from screen center; drag its header grip to move it.");
        ZalsavioWindowY = Config.Bind("Appearance", "ZalsavioWindowY", 0f, "Zalsavio menu vertical offset from screen center.");
        PerkShopWindowX = Config.Bind("Appearance", "PerkShopWindowX", 0f, "PerkShop menu horizontal offset from screen center; drag its header grip to move it.");
        PerkShopWindowY = Config.Bind("Appearance", "PerkShopWindowY", 0f, "PerkShop menu vertical offset from screen center.");
        InvitePopupX = Config.Bind("Appearance", "InvitePopupX", 550f, "Abyss party invite popup horizontal offset; drag its three-dot grip to move it.");
        InvitePopupY = Config.Bind("Appearance", "InvitePopupY", 250f, "Abyss party invite popup vertical offset.");
        ReadyPopupX = Config.Bind("Appearance", "ReadyPopupX", 550f, "Abyss ready-check popup horizontal offset; drag its three-dot grip to move it.");
        ReadyPopupY = Config.Bind("Appearance", "ReadyPopupY", 15f, "Abyss ready-check popup vertical offset.");
        TrialPopupX = Config.Bind("Appearance", "TrialPopupX", 550f, "Relic Trial popup horizontal offset; drag its three-dot grip to move it.");
        TrialPopupY = Config.Bind("Appearance", "TrialPopupY", -245f, "Relic Trial popup vertical offset.");
        DpsX = Config.Bind("Appearance", "DpsX", -24f, "Personal DPS meter horizontal offset from the upper right corner.");
        DpsY = Config.Bind("Appearance", "DpsY", -165f, "Personal DPS meter vertical offset from the upper right corner.");
        PartyDpsX = Config.Bind("Appearance", "PartyDpsX", -24f, "Abyss party DPS panel horizontal offset from the upper right corner.");
        PartyDpsY = Config.Bind("Appearance", "PartyDpsY", -425f, "Abyss party DPS panel vertical offset from the upper right corner.");
        ReducedMotion = Config.Bind("Accessibility", "ReducedMotion", false, "Disable pulsing Energy animation.");
        HighContrast = Config.Bind("Accessibility", "HighContrast", false, "Use brighter high-contrast combat colors.");
        LargeText = Config.Bind("Accessibility", "LargeText", false, "Increase combat HUD text size.");
        ShowNameplateTitles = Config.Bind("Titles", "ShowNameplateTitles", true, "Show equipped Reliquary titles beneath online player names in the world.");
        ShowOverheadWorldTitles = Config.Bind("Titles", "ShowOverheadWorldTitlesV3", true, "Show equipped Reliquary titles as independent overlays above vanilla player names. This does not patch or modify V Rising's name components.");
        ShowLocalNameplateTitle = Config.Bind("Titles", "ShowLocalNameplateTitle", true, "Show your own equipped title when your local nameplate is visible.");
        ShowTargetPanelTitles = Config.Bind("Titles", "ShowTargetHoverTitles", true, "Show equipped Reliquary titles beneath player names in the top target-hover panel.");
        NameplateTitleColor = Config.Bind("Titles", "NameplateTitleColor", "D9B45B", "Six-digit RGB color used for overhead titles, without #.");
        UseTitleCategoryColors = Config.Bind("Titles", "UseTitleCategoryColors", true, "Use the same achievement-category colors as the Hall of Titles; false uses NameplateTitleColor for every title.");
        EnableTitleGlow = Config.Bind("TitleVisuals", "EnableTitleGlow", true, "Enable cached client-side glow layers for prestigious Reliquary titles.");
        GoldTitleGlow = Config.Bind("TitleVisuals", "GoldTitleGlow", true, "Give Gold rarity titles a subtle static warm-gold aura.");
        HeirOfTheFallenGlow = Config.Bind("TitleVisuals", "HeirOfTheFallenGlow", true, "Enable prestigious title glow for Heir of the Fallen and The Living Reliquary. The latter uses a distinct aurora-teal palette.");
        HeirOfTheFallenPulse = Config.Bind("TitleVisuals", "HeirOfTheFallenPulse", true, "Use the same restrained slow pulse on prestigious title glows, including The Living Reliquary.");
        TitleGlowIntensity = Config.Bind("TitleVisuals", "TitleGlowIntensity", 1f, "Glow opacity multiplier, clamped from 0 to 2.");
        TitleGlowScale = Config.Bind("TitleVisuals", "TitleGlowScale", 1f, "Glow expansion multiplier, clamped from 0.5 to 1.5.");
        EnableZalsavioVisuals = Config.Bind("Zalsavio", "EnablePortalVisuals", true, "Render tracked purple Zalsavio portal effects supplied by the server.");
        HideZalsavioTravelPrompt = Config.Bind("Zalsavio", "HideDraculaTravelPrompt", true, "Hide the Dracula travel prompt while near a tracked Zalsavio portal.");
        ZalsavioGlowIntensity = Config.Bind("Zalsavio", "PortalGlowIntensity", 2.2f, "Purple point-light intensity for tracked Zalsavio portals.");
        ZalsavioEffectRadius = Config.Bind("Zalsavio", "LocalEffectRadius", 85f, "Portal and enemy effects are dormant when the local player is farther than this many world units (30-150).");
        WeaponAuraScale = Config.Bind("ZalsavioWeaponAura", "Scale", 1.35f, "Local weapon Aura scale, clamped from 0.6 to 2.5.");
        WeaponAuraDiagnostics = Config.Bind("ZalsavioWeaponAura", "VerboseDiagnostics", false, "Write detailed weapon-aura renderer and material audits. Enable only while troubleshooting; this can cause client stutter.");
        WeaponAuraRightOffset = Config.Bind("ZalsavioWeaponAura", "RightOffset", 0.12f, "Player-space right offset used when no exact weapon render transform is available.");
        WeaponAuraUpOffset = Config.Bind("ZalsavioWeaponAura", "UpOffset", 1.02f, "Player-space height used when no exact weapon render transform is available.");
        WeaponAuraForwardOffset = Config.Bind("ZalsavioWeaponAura", "ForwardOffset", 0.02f, "Player-space forward offset used when no exact weapon render transform is available.");
        // The default is the running game version, so the first bind records it. After that the
        // stored value persists and can differ from Application.version after a game update.
        MaskProfileGameVersion = Config.Bind("ZalsavioWeaponAura", "VerifiedAlphaMaskGameVersion", Application.version, "Game version associated with the manually verified MasterLit alpha profile. A game-version change disables alpha patching until revalidated.");
        // Called after the version entry is bound but before the colour, intensity and
        // certification entries, which are still null at this point, so moving this call changes
        // what it can read.
        ZalsavioMaskAlphaService.Initialize();
        WeaponAuraBodyColor = Config.Bind("ZalsavioWeaponAura", "PurpleBodyColor", "0.12,0.02,0.38", "Private material base RGB; native textures remain unchanged.");
        WeaponAuraVoidColor = Config.Bind("ZalsavioWeaponAura", "PurpleBodyEmissionColor", "0.175,0.0225,0.5625", "Normalized emission RGB for the detailed-purple profile; separate from the earlier emission-only experiment.");
        WeaponAuraEmissionIntensity = Config.Bind("ZalsavioWeaponAura", "PurpleBodyEmissionIntensity", 8f, "Surface HDR multiplier, clamped to 4–12. Default produces (1.4,0.18,4.5).");
        WeaponAuraCertifications = Config.Bind("ZalsavioWeaponAura", "VisualCertifications", "Greatsword=.030;Reaper=.020;Spear=.015;Pistols=.010", "Player-confirmed class expansion values. Admin certification only; never inferred from readback.");
        // Runs only after every weapon-aura entry has been bound.
        WeaponAuraProfile.ValidateLegacyRegistry();

        // Il2CppInterop requires these managed component types to be registered before
        // AddComponent is called on them in CreateHost.
        ClassInjector.RegisterTypeInIl2Cpp<GrimoireUiHost>();
        ClassInjector.RegisterTypeInIl2Cpp<ZalsavioUiHost>();
        ClassInjector.RegisterTypeInIl2Cpp<PerkShopUiHost>();
        ClassInjector.RegisterTypeInIl2Cpp<ActivityPopupUiHost>();
        ClassInjector.RegisterTypeInIl2Cpp<DamageMeterUiHost>();
        // Patches are registered under this ID, so UnpatchSelf in Unload removes only this
        // plugin's patches.
        Harmony = new Harmony("io.grimoire");
        Harmony.PatchAll();
        CreateHost();
        _loaded = true;
        Log.LogInfo("Grimoire 2.42.185 loaded. Master what you've claimed.");
    }

    /// <summary>
    /// Adds each component and calls its Initialize right away, in a fixed order. It does not check
    /// for an existing host, so callers must clear the old host and fields first, as TickUi and
    /// Load do.
    /// </summary>
    private static void CreateHost()
    {
        _host = new GameObject("Grimoire.Host");
        // Keeps the host across scene loads; TickUi still rebuilds it if it is destroyed anyway.
        Object.DontDestroyOnLoad(_host);
        _ui = _host.AddComponent<GrimoireUiHost>();
        _ui.Initialize();
        _zalsavioUi = _host.AddComponent<ZalsavioUiHost>();
        _zalsavioUi.Initialize();
        _perkShopUi = _host.AddComponent<PerkShopUiHost>();
        _perkShopUi.Initialize();
        _activityPopups = _host.AddComponent<ActivityPopupUiHost>();
        _activityPopups.Initialize();
        _damageMeterUi = _host.AddComponent<DamageMeterUiHost>();
        _damageMeterUi.Initialize();
    }

    /// <summary>
    /// Starts at -1 so that the first call, even on frame 0, is not mistaken for a repeat.
    /// </summary>
    private static int _lastUiTickFrame = -1;

    /// <summary>
    /// May be called from several places in one frame; the frame check makes every call after the
    /// first in that frame return immediately.
    /// </summary>
    internal static void TickUi()
    {
        int frame = Time.frameCount;
        if (_lastUiTickFrame == frame) return;
        _lastUiTickFrame = frame;
        try
        {
            // UnityEngine.Object's overloaded == reports destroyed objects as null, so a destroyed
            // host or component counts as missing. Any single missing piece triggers a full
            // teardown and rebuild, not a partial repair.
            if (_host == null || _ui == null || _zalsavioUi == null || _perkShopUi == null || _activityPopups == null || _damageMeterUi == null)
            {
                // Each Shutdown has its own empty catch so that one failing component does not
                // stop the others from shutting down or the host from being recreated.
                try { _activityPopups?.Shutdown(); } catch { }
                try { _damageMeterUi?.Shutdown(); } catch { }
                try { _zalsavioUi?.Shutdown(); } catch { }
                try { _perkShopUi?.Shutdown(); } catch { }
                try { _ui?.Shutdown(); } catch { }
                if (_host != null) Object.Destroy(_host);
                _ui = null;
                _zalsavioUi = null;
                _perkShopUi = null;
                _activityPopups = null;
                _damageMeterUi = null;
                _host = null;
                LogSource.LogInfo("Grimoire host was removed during a scene transition; recreating it now.");
                // After this call all five fields are set again, which is why _ui.Tick below needs
                // no null-conditional; if CreateHost throws, the outer catch logs the error.
                CreateHost();
            }
            _ui.Tick();
            _zalsavioUi?.Tick();
            _perkShopUi?.Tick();
            _activityPopups?.Tick();
            _damageMeterUi?.Tick();
            // Keyboard capture follows the Zalsavio text-field focus every frame, so it is
            // released as soon as focus is lost.
            ZalsavioKeyboardCaptureService.Tick(_zalsavioUi?.IsTextInputFocused == true);
        }
        catch (Exception ex)
        {
            // This catch covers only the rebuild and the UI ticks. The visual services below still
            // run in the same frame after a UI failure.
            LogSource.LogError($"UI update failed: {ex}");
        }
        // Each service is timed under its label and has its own try block. The order is titles,
        // visual tick, late placement, map icons, local aura, then remote aura, so LateTick always
        // follows Tick in the same frame.
        try { ZalsavioVisualPerformanceService.Measure("titles", () => NameplateTitleService.Tick(false)); }
        catch (Exception ex) { LogSource.LogDebug($"Nameplate title update skipped: {ex.Message}"); }
        try { ZalsavioVisualPerformanceService.Measure("visual tick", ZalsavioVisualService.Tick); }
        catch (Exception ex) { LogSource.LogDebug($"Zalsavio visual update skipped: {ex.Message}"); }
        try { ZalsavioVisualPerformanceService.Measure("visual late tick", ZalsavioVisualService.LateTick); }
        catch (Exception ex) { LogSource.LogDebug($"Zalsavio visual placement skipped: {ex.Message}"); }
        try { ZalsavioVisualPerformanceService.Measure("map icons", ZalsavioMapIconService.Tick); }
        catch (Exception ex) { LogSource.LogDebug($"Zalsavio map icon update skipped: {ex.Message}"); }
        try { ZalsavioVisualPerformanceService.Measure("weapon aura local", ZalsavioWeaponAuraService.Tick); }
        catch (Exception ex)
        {
            // The local aura is cleared on every failure, but the warning is logged only when the
            // type and message differ from the last one logged. For example, the same exception
            // every frame logs once, while two errors that alternate log every time.
            ZalsavioWeaponAuraService.Clear("unbind");
            string key = $"{ex.GetType().Name}:{ex.Message}";
            if (key != _lastWeaponAuraError)
            {
                _lastWeaponAuraError = key;
                LogSource.LogWarning($"[WeaponAura Runtime Failure] {ex}");
            }
        }
        try { ZalsavioVisualPerformanceService.Measure("weapon aura remote", ZalsavioRemoteWeaponAuraService.Tick); }
        catch (Exception ex) { ZalsavioRemoteWeaponAuraService.Clear(); LogSource.LogDebug($"Zalsavio remote weapon aura update skipped: {ex.Message}"); }
    }
    /// <summary>
    /// Uses Unity's null check, so a destroyed _ui reads as closed.
    /// </summary>
    internal static bool IsUiOpen => _ui != null && _ui.IsOpen;
    /// <summary>
    /// The == true comparison turns the null from a missing _ui into false.
    /// </summary>
    internal static bool IsPointerOverLauncherStrip => _ui?.IsPointerOverLauncherStrip == true;
    internal static void ToggleZalsavio() => _zalsavioUi?.ToggleWindow();
    internal static void TogglePerkShop() => _perkShopUi?.ToggleWindow();
    internal static void ToggleDps() => _damageMeterUi?.TogglePersonal();
    internal static bool IsZalsavioTextInputFocused => _zalsavioUi?.IsTextInputFocused == true;
    /// <summary>
    /// True when the pointer is over any of the Grimoire, Zalsavio, PerkShop or damage-meter
    /// panels.
    /// </summary>
    internal static bool IsPointerOverUiPanel => (_ui != null && _ui.IsPointerOverPanel) || (_zalsavioUi != null && _zalsavioUi.IsPointerOverPanel) || (_perkShopUi != null && _perkShopUi.IsPointerOverPanel) || (_damageMeterUi != null && _damageMeterUi.IsPointerOverPanel);

    /// <summary>
    /// Copies the other config file only when the current file is absent and the other one exists,
    /// then reloads Config from disk. Any failure is logged as a warning, and Load continues with
    /// the defaults.
    /// </summary>
    private void MigrateLegacyConfig()
    {
        try
        {
            var current = System.IO.Path.Combine(Paths.ConfigPath, "io.grimoire.cfg");
            var old = System.IO.Path.Combine(Paths.ConfigPath, "io.vrelics.ui.cfg");
            if (!System.IO.File.Exists(current) && System.IO.File.Exists(old))
            {
                // overwrite is false, so if the current file appears between the existence check
                // and the copy, Copy throws and the catch below logs it without replacing
                // anything.
                System.IO.File.Copy(old, current, false);
                Config.Reload();
                LogSource.LogInfo("Copied legacy VRelicsUI settings into Grimoire. The old config was left unchanged.");
            }
        }
        catch (Exception ex) { LogSource.LogWarning($"Grimoire config migration failed: {ex.Message}"); }
    }

    /// <summary>
    /// Always returns true. Patches are removed first so that patched hooks stop calling into
    /// services while those services are being reset; the UI components are shut down after that
    /// and the host is destroyed last.
    /// </summary>
    public override bool Unload()
    {
        if (!_loaded) return true;
        Harmony?.UnpatchSelf();
        CommandService.Reset();
        RelicStateService.Reset();
        NameplateTitleService.Reset();
        ZalsavioVisualService.Reset();
        ZalsavioMapIconService.Shutdown();
        ZalsavioWeaponAuraService.Shutdown();
        ZalsavioRemoteWeaponAuraService.Clear();
        ZalsavioMaskAlphaService.Shutdown();
        ZalsavioStateService.Reset();
        DamageMeterService.Reset();
        PerkShopStateService.Reset();
        // Released explicitly because TickUi, which normally releases capture when focus is lost,
        // will no longer run.
        ZalsavioKeyboardCaptureService.Release();
        _zalsavioUi?.Shutdown();
        _perkShopUi?.Shutdown();
        _activityPopups?.Shutdown();
        _damageMeterUi?.Shutdown();
        _ui?.Shutdown();
        if (_host != null) Object.Destroy(_host);
        _ui = null;
        _zalsavioUi = null;
        _perkShopUi = null;
        _activityPopups = null;
        _damageMeterUi = null;
        _host = null;
        // Reset so that a later Load and TickUi in the same frame is not skipped by the
        // once-per-frame guard.
        _lastUiTickFrame = -1;
        _loaded = false;
        return true;
    }
}
