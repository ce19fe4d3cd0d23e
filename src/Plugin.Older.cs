/*
 * Runs a BepInEx IL2CPP client plugin. Load binds each setting into a static ConfigEntry field
 * that other classes read. It then registers four UI host types with Il2CppInterop, applies the
 * assembly's Harmony patches and builds one persistent host GameObject that carries those UI
 * components. TickUi is the per-frame driver: it rebuilds the host when any component has been
 * destroyed, ticks the UI hosts, then runs each visual service inside its own exception guard so a
 * failure in one does not stop the rest. The static properties report panel and pointer state from
 * the hosts, and Unload tears down patches, services and the host together.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace Grimoire;

/// <summary>
/// The plugin id "io.grimoire" is reused as the Harmony id in Load. BepInEx also names this
/// plugin's config file after it, which is why MigrateLegacyConfig looks for io.grimoire.cfg.
/// </summary>
[BepInPlugin("io.grimoire", "Grimoire", "2.42.180")]
internal sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Holds a copy of the instance Log so that static members such as TickUi and the services can
    /// write to it.
    /// </summary>
    internal static ManualLogSource LogSource;
    internal static Harmony Harmony;
    /// <summary>
    /// Every ConfigEntry field below is static and is assigned only in Load. On the server Load
    /// returns before binding, so these fields stay null there.
    /// </summary>
    internal static ConfigEntry<KeyCode> ToggleKey;
    /// <summary>
    /// This class never reads this entry. Its default is the same key as LauncherToggleKey's, and
    /// the clash check in Load compares only ToggleKey with LauncherToggleKey.
    /// </summary>
    internal static ConfigEntry<KeyCode> CombatHudToggleKey;
    internal static ConfigEntry<KeyCode> LauncherToggleKey;
    internal static ConfigEntry<bool> LauncherVisible;
    internal static ConfigEntry<bool> HudEnabled;
    internal static ConfigEntry<bool> AutoCollapseHud;
    internal static ConfigEntry<float> ClosedRefreshSeconds;
    internal static ConfigEntry<float> OpenRefreshSeconds;
    internal static ConfigEntry<float> HudScale;
    internal static ConfigEntry<float> HudOpacity;
    internal static ConfigEntry<float> HudX;
    internal static ConfigEntry<float> HudY;
    internal static ConfigEntry<float> LauncherX;
    internal static ConfigEntry<float> LauncherY;
    internal static ConfigEntry<float> GrimoireWindowX;
    internal static ConfigEntry<float> GrimoireWindowY;
    internal static ConfigEntry<float> ZalsavioWindowX;
    internal static ConfigEntry<float> ZalsavioWindowY;
    internal static ConfigEntry<float> PerkShopWindowX;
    internal static ConfigEntry<float> PerkShopWindowY;
    internal static ConfigEntry<float> InvitePopupX;
    internal static ConfigEntry<float> InvitePopupY;
    internal static ConfigEntry<float> ReadyPopupX;
    internal static ConfigEntry<float> ReadyPopupY;
    internal static ConfigEntry<float> TrialPopupX;
    internal static ConfigEntry<float> TrialPopupY;
    internal static ConfigEntry<bool> ReducedMotion;
    internal static ConfigEntry<bool> HighContrast;
    internal static ConfigEntry<bool> LargeText;
    internal static ConfigEntry<bool> ShowNameplateTitles;
    internal static ConfigEntry<bool> ShowOverheadWorldTitles;
    internal static ConfigEntry<bool> ShowLocalNameplateTitle;
    internal static ConfigEntry<bool> ShowTargetPanelTitles;
    internal static ConfigEntry<string> NameplateTitleColor;
    internal static ConfigEntry<bool> UseTitleCategoryColors;
    internal static ConfigEntry<bool> EnableTitleGlow;
    internal static ConfigEntry<bool> GoldTitleGlow;
    internal static ConfigEntry<bool> HeirOfTheFallenGlow;
    internal static ConfigEntry<bool> HeirOfTheFallenPulse;
    internal static ConfigEntry<float> TitleGlowIntensity;
    internal static ConfigEntry<float> TitleGlowScale;
    internal static ConfigEntry<bool> EnableZalsavioVisuals;
    internal static ConfigEntry<bool> HideZalsavioTravelPrompt;
    internal static ConfigEntry<float> ZalsavioGlowIntensity;
    internal static ConfigEntry<float> ZalsavioEffectRadius;
    internal static ConfigEntry<float> WeaponAuraScale;
    internal static ConfigEntry<float> WeaponAuraRightOffset;
    internal static ConfigEntry<float> WeaponAuraUpOffset;
    internal static ConfigEntry<float> WeaponAuraForwardOffset;
    internal static ConfigEntry<string> MaskProfileGameVersion;
    internal static ConfigEntry<string> WeaponAuraVoidColor;
    internal static ConfigEntry<string> WeaponAuraBodyColor;
    internal static ConfigEntry<float> WeaponAuraEmissionIntensity;
    internal static ConfigEntry<bool> WeaponAuraDiagnostics;
    internal static ConfigEntry<string> WeaponAuraCertifications;
    /// <summary>
    /// One GameObject owns the four UI components below. TickUi's rebuild path and Unload null all
    /// five fields together.
    /// </summary>
    private static GameObject _host;
    private static UI.GrimoireUiHost _ui;
    private static UI.ZalsavioUiHost _zalsavioUi;
    private static UI.PerkShopUiHost _perkShopUi;
    private static UI.ActivityPopupUiHost _activityPopups;
    /// <summary>
    /// Type name and message of the last local weapon-aura failure that was logged. It starts
    /// empty, so the first failure is always logged.
    /// </summary>
    private static string _lastWeaponAuraError = "";
    /// <summary>
    /// Instance flag that is set only at the very end of Load. It stays false on the server or when
    /// Load throws part-way, and in either case Unload skips all teardown.
    /// </summary>
    private bool _loaded;

    public override void Load()
    {
        // Assigned before the server check so that LogSource is non-null even when Load returns
        // early.
        LogSource = Log;
        // This client-side UI plugin never initializes on the dedicated server.
        if (Application.productName == "VRisingServer")
        {
            // Leaves _loaded false and every config entry null; no patches or host exist in this
            // process.
            return;
        }

        // Runs before any Bind call. A copied legacy file is reloaded first, so the Bind calls
        // below pick up its stored values instead of the defaults.
        MigrateLegacyConfig();
        ToggleKey = Config.Bind("Interface", "ToggleKey", KeyCode.F7,
            "Key used to open or close Grimoire.");
        CombatHudToggleKey = Config.Bind("Interface", "CombatHudToggleKey", KeyCode.F8,
            "Legacy combat-HUD shortcut setting; the Combat HUD button remains available, while F8 now toggles the launcher strip.");
        LauncherToggleKey = Config.Bind("Interface", "LauncherToggleKey", KeyCode.F8,
            "Key used to hide or show the entire Grimoire, Combat HUD, and Zalsavio launcher strip.");
        LauncherVisible = Config.Bind("Interface", "LauncherVisible", true,
            "Whether the unified three-button launcher strip is visible in the world.");
        // A clash moves only ToggleKey. For example, with both keys on F8 the panel key becomes
        // F7; if the launcher key was set to F7 and the panel key is also F7, the panel key
        // becomes F6. Assigning Value changes the bound entry itself, not a local copy.
        if (ToggleKey.Value == LauncherToggleKey.Value)
        {
            ToggleKey.Value = ToggleKey.Value == KeyCode.F7 ? KeyCode.F6 : KeyCode.F7;
            LogSource.LogInfo($"Grimoire panel shortcut moved to {ToggleKey.Value} so {LauncherToggleKey.Value} can exclusively toggle the launcher strip.");
        }
        HudEnabled = Config.Bind("Interface", "HudEnabled", true,
            "Show the compact equipped-relic HUD.");
        AutoCollapseHud = Config.Bind("Interface", "AutoCollapseHud", true,
            "Collapse the combat HUD while no relic event, cooldown, or proc activity is present.");
        // The stored key is "ClosedRefreshSecondsV2", not the field name. Renaming a key makes the
        // setting start again from its default.
        ClosedRefreshSeconds = Config.Bind("Bridge", "ClosedRefreshSecondsV2", 10f,
            "Idle refresh interval while the panel is closed, clamped to 5–20 seconds. An active relic HUD refreshes at least every 5 seconds; opening the panel or taking an action refreshes promptly.");
        OpenRefreshSeconds = Config.Bind("Bridge", "OpenRefreshSeconds", 2f,
            "State refresh interval while the panel is open.");
        HudScale = Config.Bind("Appearance", "HudScale", 1f,
            "Combat HUD scale from 0.7 to 1.4.");
        HudOpacity = Config.Bind("Appearance", "HudOpacity", .9f,
            "Combat HUD background opacity from 0.25 to 1.0.");
        HudX = Config.Bind("Appearance", "HudX", 24f,
            "Combat HUD horizontal position at 1920x1080 reference resolution.");
        HudY = Config.Bind("Appearance", "HudY", -70f,
            "Combat HUD vertical position at 1920x1080 reference resolution.");
        LauncherX = Config.Bind("Appearance", "LauncherX", 24f,
            "Unified launcher-strip horizontal position at 1920x1080 reference resolution. Drag its grip to move it.");
        LauncherY = Config.Bind("Appearance", "LauncherY", -24f,
            "Unified launcher-strip vertical position at 1920x1080 reference resolution. Drag its grip to move it.");
        GrimoireWindowX = Config.Bind("Appearance", "GrimoireWindowX", 0f,
            "Grimoire menu horizontal offset from screen center; drag its header grip to move it.");
        GrimoireWindowY = Config.Bind("Appearance", "GrimoireWindowY", 0f,
            "Grimoire menu vertical offset from screen center.");
        ZalsavioWindowX = Config.Bind("Appearance", "ZalsavioWindowX", 0f,
            "Zalsavio menu horizontal offset from screen center; drag its header grip to move it.");
        ZalsavioWindowY = Config.Bind("Appearance", "ZalsavioWindowY", 0f,
            "Zalsavio menu vertical offset from screen center.");
        PerkShopWindowX = Config.Bind("Appearance", "PerkShopWindowX", 0f,
            "PerkShop menu horizontal offset from screen center; drag its header grip to move it.");
        PerkShopWindowY = Config.Bind("Appearance", "PerkShopWindowY", 0f,
            "PerkShop menu vertical offset from screen center.");
        InvitePopupX = Config.Bind("Appearance", "InvitePopupX", 550f,
            "Abyss party invite popup horizontal offset; drag its three-dot grip to move it.");
        InvitePopupY = Config.Bind("Appearance", "InvitePopupY", 250f,
            "Abyss party invite popup vertical offset.");
        ReadyPopupX = Config.Bind("Appearance", "ReadyPopupX", 550f,
            "Abyss ready-check popup horizontal offset; drag its three-dot grip to move it.");
        ReadyPopupY = Config.Bind("Appearance", "ReadyPopupY", 15f,
            "Abyss ready-check popup vertical offset.");
        TrialPopupX = Config.Bind("Appearance", "TrialPopupX", 550f,
            "Relic Trial popup horizontal offset; drag its three-dot grip to move it.");
        TrialPopupY = Config.Bind("Appearance", "TrialPopupY", -245f,
            "Relic Trial popup vertical offset.");
        ReducedMotion = Config.Bind("Accessibility", "ReducedMotion", false,
            "Disable pulsing Energy animation.");
        HighContrast = Config.Bind("Accessibility", "HighContrast", false,
            "Use brighter high-contrast combat colors.");
        LargeText = Config.Bind("Accessibility", "LargeText", false,
            "Increase combat HUD text size.");
        ShowNameplateTitles = Config.Bind("Titles", "ShowNameplateTitles", true,
            "Show equipped Reliquary titles beneath online player names in the world.");
        // The key carries a V3 suffix while the field has none. The stored key, not the field
        // name, decides which saved value is read.
        ShowOverheadWorldTitles = Config.Bind("Titles", "ShowOverheadWorldTitlesV3", true,
            "Show equipped Reliquary titles as independent overlays above vanilla player names. This does not patch or modify V Rising's name components.");
        ShowLocalNameplateTitle = Config.Bind("Titles", "ShowLocalNameplateTitle", true,
            "Show your own equipped title when your local nameplate is visible.");
        // Bound under the key "ShowTargetHoverTitles" even though the field is named
        // ShowTargetPanelTitles.
        ShowTargetPanelTitles = Config.Bind("Titles", "ShowTargetHoverTitles", true,
            "Show equipped Reliquary titles beneath player names in the top target-hover panel.");
        NameplateTitleColor = Config.Bind("Titles", "NameplateTitleColor", "D9B45B",
            "Six-digit RGB color used for overhead titles, without #.");
        UseTitleCategoryColors = Config.Bind("Titles", "UseTitleCategoryColors", true,
            "Use the same achievement-category colors as the Hall of Titles; false uses NameplateTitleColor for every title.");
        EnableTitleGlow = Config.Bind("TitleVisuals", "EnableTitleGlow", true,
            "Enable cached client-side glow layers for prestigious Reliquary titles.");
        GoldTitleGlow = Config.Bind("TitleVisuals", "GoldTitleGlow", true,
            "Give Gold rarity titles a subtle static warm-gold aura.");
        HeirOfTheFallenGlow = Config.Bind("TitleVisuals", "HeirOfTheFallenGlow", true,
            "Enable prestigious title glow for Heir of the Fallen and The Living Reliquary. The latter uses a distinct aurora-teal palette.");
        HeirOfTheFallenPulse = Config.Bind("TitleVisuals", "HeirOfTheFallenPulse", true,
            "Use the same restrained slow pulse on prestigious title glows, including The Living Reliquary.");
        TitleGlowIntensity = Config.Bind("TitleVisuals", "TitleGlowIntensity", 1f,
            "Glow opacity multiplier, clamped from 0 to 2.");
        TitleGlowScale = Config.Bind("TitleVisuals", "TitleGlowScale", 1f,
            "Glow expansion multiplier, clamped from 0.5 to 1.5.");
        EnableZalsavioVisuals = Config.Bind("Zalsavio", "EnablePortalVisuals", true,
            "Render tracked purple Zalsavio portal effects supplied by the server.");
        HideZalsavioTravelPrompt = Config.Bind("Zalsavio", "HideDraculaTravelPrompt", true,
            "Hide the Dracula travel prompt while near a tracked Zalsavio portal.");
        ZalsavioGlowIntensity = Config.Bind("Zalsavio", "PortalGlowIntensity", 2.2f,
            "Purple point-light intensity for tracked Zalsavio portals.");
        ZalsavioEffectRadius = Config.Bind("Zalsavio", "LocalEffectRadius", 85f,
            "Portal and enemy effects are dormant when the local player is farther than this many world units (30-150).");
        WeaponAuraScale = Config.Bind("ZalsavioWeaponAura", "Scale", 1.35f,
            "Local weapon Aura scale, clamped from 0.6 to 2.5.");
        WeaponAuraDiagnostics = Config.Bind("ZalsavioWeaponAura", "VerboseDiagnostics", false,
            "Write detailed weapon-aura renderer and material audits. Enable only while troubleshooting; this can cause client stutter.");
        WeaponAuraRightOffset = Config.Bind("ZalsavioWeaponAura", "RightOffset", 0.12f,
            "Player-space right offset used when no exact weapon render transform is available.");
        WeaponAuraUpOffset = Config.Bind("ZalsavioWeaponAura", "UpOffset", 1.02f,
            "Player-space height used when no exact weapon render transform is available.");
        WeaponAuraForwardOffset = Config.Bind("ZalsavioWeaponAura", "ForwardOffset", 0.02f,
            "Player-space forward offset used when no exact weapon render transform is available.");
        // The default is used only when the key is missing. On first run this records the running
        // game version; after a game update the stored value and Application.version can differ.
        MaskProfileGameVersion = Config.Bind("ZalsavioWeaponAura", "VerifiedAlphaMaskGameVersion", Application.version,
            "Game version associated with the manually verified MasterLit alpha profile. A game-version change disables alpha patching until revalidated.");
        // Called after MaskProfileGameVersion is bound but before the remaining aura entries. Any
        // of Plugin's entries it reads can only be those bound above this line.
        Services.ZalsavioMaskAlphaService.Initialize();
        WeaponAuraBodyColor = Config.Bind("ZalsavioWeaponAura", "PurpleBodyColor", "0.12,0.02,0.38",
            "Private material base RGB; native textures remain unchanged.");
        WeaponAuraVoidColor = Config.Bind("ZalsavioWeaponAura", "PurpleBodyEmissionColor", "0.175,0.0225,0.5625",
            "Normalized emission RGB for the detailed-purple profile; separate from the earlier emission-only experiment.");
        WeaponAuraEmissionIntensity = Config.Bind("ZalsavioWeaponAura", "PurpleBodyEmissionIntensity", 8f,
            "Surface HDR multiplier, clamped to 4–12. Default produces (1.4,0.18,4.5).");
        WeaponAuraCertifications = Config.Bind("ZalsavioWeaponAura", "VisualCertifications", "Greatsword=.030;Reaper=.020;Spear=.015;Pistols=.010",
            "Player-confirmed class expansion values. Admin certification only; never inferred from readback.");
        // Runs after WeaponAuraCertifications and every other aura entry has been bound.
        Services.WeaponAuraProfile.ValidateLegacyRegistry();
        // Il2CppInterop needs each managed MonoBehaviour type registered before AddComponent can
        // attach it, so these calls must come before CreateHost.
        ClassInjector.RegisterTypeInIl2Cpp<UI.GrimoireUiHost>();
        ClassInjector.RegisterTypeInIl2Cpp<UI.ZalsavioUiHost>();
        ClassInjector.RegisterTypeInIl2Cpp<UI.PerkShopUiHost>();
        ClassInjector.RegisterTypeInIl2Cpp<UI.ActivityPopupUiHost>();
        Harmony = new Harmony("io.grimoire");
        // PatchAll applies every Harmony patch class declared in this assembly.
        Harmony.PatchAll();
        CreateHost();
        // Set only after every step above has succeeded, which arms Unload's cleanup.
        _loaded = true;
        Log.LogInfo("Grimoire 2.42.180 loaded. Master what you've claimed.");
    }

    private static void CreateHost()
    {
        // Every UI component lives on this one object, so destroying it removes all four at once.
        _host = new GameObject("Grimoire.Host");
        // Keeps the host alive across normal scene loads. TickUi still rechecks it, because the
        // host or its components can still be destroyed.
        Object.DontDestroyOnLoad(_host);
        _ui = _host.AddComponent<UI.GrimoireUiHost>();
        // Each component is initialized right after it is added, in the order Grimoire, Zalsavio,
        // PerkShop, activity popups.
        _ui.Initialize();
        _zalsavioUi = _host.AddComponent<UI.ZalsavioUiHost>();
        _zalsavioUi.Initialize();
        _perkShopUi = _host.AddComponent<UI.PerkShopUiHost>();
        _perkShopUi.Initialize();
        _activityPopups = _host.AddComponent<UI.ActivityPopupUiHost>();
        _activityPopups.Initialize();
    }

    /// <summary>
    /// Frame number of the last TickUi pass. -1 means no pass yet, and Unload resets it to that.
    /// </summary>
    private static int _lastUiTickFrame = -1;

    internal static void TickUi()
    {
        int frame = Time.frameCount;
        // Later calls within the same frame return here, so each part of the per-frame work runs
        // at most once per frame.
        if (_lastUiTickFrame == frame) return;
        _lastUiTickFrame = frame;
        try
        {
            // Scene transitions can destroy the host; validate every Unity
            // object handle and rebuild the host if any of them is gone.
            if (_host == null || _ui == null || _zalsavioUi == null || _perkShopUi == null || _activityPopups == null)
            {
                // Each Shutdown has its own empty catch, so one failing component cannot stop the
                // others from shutting down or block the rebuild.
                try { _activityPopups?.Shutdown(); } catch { }
                try { _zalsavioUi?.Shutdown(); } catch { }
                try { _perkShopUi?.Shutdown(); } catch { }
                try { _ui?.Shutdown(); } catch { }
                // The host can still exist when only a component was destroyed. In that case it is
                // destroyed before CreateHost builds a fresh one.
                if (_host != null) Object.Destroy(_host);
                _ui = null;
                _zalsavioUi = null;
                _perkShopUi = null;
                _activityPopups = null;
                _host = null;
                LogSource.LogInfo("Grimoire host was removed during a scene transition; recreating it now.");
                CreateHost();
            }

            // There is no null-conditional here because the rebuild above leaves _ui assigned. If
            // the rebuild throws, the outer catch logs the error and the services below still run.
            _ui.Tick();
            _zalsavioUi?.Tick();
            _perkShopUi?.Tick();
            _activityPopups?.Tick();
            // Passes whether the Zalsavio window has text focus; a missing host counts as not
            // focused.
            Services.ZalsavioKeyboardCaptureService.Tick(_zalsavioUi?.IsTextInputFocused ?? false);
        }
        catch (System.Exception exception)
        {
            LogSource.LogError($"UI update failed: {exception}");
        }

        // Each service below runs in its own try, so a failure in one neither skips the others nor
        // the UI ticks above.
        try { Services.ZalsavioVisualPerformanceService.Measure("titles", () => Services.NameplateTitleService.Tick(false), 16); }
        catch (System.Exception exception) { LogSource.LogDebug($"Nameplate title update skipped: {exception.Message}"); }

        try { Services.ZalsavioVisualPerformanceService.Measure("visual tick", Services.ZalsavioVisualService.Tick, 16); }
        catch (System.Exception exception) { LogSource.LogDebug($"Zalsavio visual update skipped: {exception.Message}"); }

        try { Services.ZalsavioVisualPerformanceService.Measure("weapon aura local", Services.ZalsavioWeaponAuraService.Tick, 16); }
        catch (System.Exception exception)
        {
            // A failed local aura pass is cleared at once, so no partly updated aura is left on
            // screen.
            Services.ZalsavioWeaponAuraService.Clear("unbind");
            var fingerprint = exception.GetType().Name + ":" + exception.Message;
            // Logs only when the failure differs from the last one logged. For example, the same
            // exception type and message thrown every frame is logged once, and a different
            // message is logged again.
            if (fingerprint != _lastWeaponAuraError)
            {
                _lastWeaponAuraError = fingerprint;
                LogSource.LogWarning($"[WeaponAura Runtime Failure] {exception}");
            }
        }

        // Remote aura failures also clear the aura, but they are logged at Debug on every
        // occurrence without deduplication.
        try { Services.ZalsavioVisualPerformanceService.Measure("weapon aura remote", Services.ZalsavioRemoteWeaponAuraService.Tick, 16); }
        catch (System.Exception exception) { Services.ZalsavioRemoteWeaponAuraService.Clear(); LogSource.LogDebug($"Zalsavio remote weapon aura update skipped: {exception.Message}"); }
    }

    /// <summary>
    /// False when the host is missing or destroyed, since Unity's == counts a destroyed component
    /// as null.
    /// </summary>
    internal static bool IsUiOpen => _ui != null && _ui.IsOpen;
    internal static bool IsPointerOverLauncherStrip => _ui?.IsPointerOverLauncherStrip == true;
    internal static void ToggleZalsavio() => _zalsavioUi?.ToggleWindow();
    internal static void TogglePerkShop() => _perkShopUi?.ToggleWindow();
    internal static bool IsZalsavioTextInputFocused => _zalsavioUi?.IsTextInputFocused == true;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each host is checked for null before it is queried. The
    /// result is true when any of the three main panels has the pointer; activity popups are not
    /// checked.
    /// </summary>
    internal static bool IsPointerOverUiPanel => _ui != null && _ui.IsPointerOverPanel || _zalsavioUi != null && _zalsavioUi.IsPointerOverPanel || _perkShopUi != null && _perkShopUi.IsPointerOverPanel;

    private void MigrateLegacyConfig()
    {
        try
        {
            var newConfig = System.IO.Path.Combine(Paths.ConfigPath, "io.grimoire.cfg");
            var oldConfig = System.IO.Path.Combine(Paths.ConfigPath, "io.vrelics.ui.cfg");
            // Copies only when the new file is absent, so an existing Grimoire config is never
            // overwritten.
            if (!System.IO.File.Exists(newConfig) && System.IO.File.Exists(oldConfig))
            {
                System.IO.File.Copy(oldConfig, newConfig);
                // Reloads the config so it holds the copied contents before Load binds any entry.
                Config.Reload();
                LogSource.LogInfo("Copied legacy VRelicsUI settings into Grimoire. The old config was left unchanged.");
            }
        }
        catch (System.Exception exception)
        {
            // A failed migration is logged and Load carries on, binding defaults into whatever
            // file exists.
            LogSource.LogWarning($"Grimoire config migration failed: {exception.Message}");
        }
    }

    public override bool Unload()
    {
        // Covers both the server early return and a Load that threw before finishing; nothing was
        // set up, so there is nothing to undo.
        if (!_loaded) return true;
        // Patches are removed first, so patched game methods stop running into the services while
        // those are being reset.
        Harmony?.UnpatchSelf();
        Services.CommandService.Reset();
        Services.RelicStateService.Reset();
        Services.NameplateTitleService.Reset();
        Services.ZalsavioVisualService.Reset();
        Services.ZalsavioMapIconService.Shutdown();
        Services.ZalsavioWeaponAuraService.Shutdown();
        Services.ZalsavioRemoteWeaponAuraService.Clear();
        Services.ZalsavioMaskAlphaService.Shutdown();
        Services.ZalsavioStateService.Reset();
        Services.PerkShopStateService.Reset();
        Services.ZalsavioKeyboardCaptureService.Release();
        // The UI hosts are shut down after the services they tick, and only then is the shared
        // host destroyed.
        _zalsavioUi?.Shutdown();
        _perkShopUi?.Shutdown();
        _activityPopups?.Shutdown();
        _ui?.Shutdown();
        if (_host != null) Object.Destroy(_host);
        _ui = null;
        _zalsavioUi = null;
        _perkShopUi = null;
        _activityPopups = null;
        _host = null;
        // Resetting the frame marker means a later TickUi in the same frame is not skipped.
        _lastUiTickFrame = -1;
        _loaded = false;
        return true;
    }
}
