/*
 * RenderCore redraws the open reliquary window from RelicStateService.State on each call, and the
 * static helpers below build the rich-text fragments it uses. A closed window only refreshes the
 * HUD. An open one applies the theme, turns every control group on or off for the current tab
 * index (0–6), fills the heading, summary and selected-relic text, and expires timed notices. It
 * then calls one per-tab renderer and re-renders any open overlay panel, raising each to the
 * front. The helpers turn cooldowns, energy and synergy membership into colored strings, pulsing
 * on Time.unscaledTime unless ReducedMotion is set.
 */
using System;
using System.Linq;
using Grimoire.Client;
using Grimoire.Client.Ux;
using Grimoire.Models;
using Grimoire.Services;
using Il2CppInterop.Runtime.Attributes;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Component = UnityEngine.Component;
using GameButton = UnityEngine.UI.Button;
using GameObject = UnityEngine.GameObject;
using HorizontalOrVerticalLayoutGroup = UnityEngine.UI.HorizontalOrVerticalLayoutGroup;
using RectOffset = UnityEngine.RectOffset;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// Visibility is recomputed from _tab and the state on every call rather than tracked, so each
    /// group is explicitly set on or off here.
    /// </summary>
    void RenderCore()
    {
        // These six widgets are dereferenced later without further checks (_body.lineSpacing,
        // _summary.text, _detail.text), so nothing renders until all of them exist.
        if (_body == null || _detail == null || _hud == null || _selectedLabel == null ||
            _summary == null || _actionTitle == null) return;
        var state = RelicStateService.State;
        // A closed window refreshes only the HUD and returns before any theme or layout work.
        if (!_open)
        {
            RenderHud(state);
            return;
        }
        // ThemeColors yields a tuple; its Item3 is the accent shared by the side rail, the
        // navigation buttons and the section heading.
        ApplyTheme(ActiveTheme(state));
        var theme = ThemeColors(ActiveTheme(state));
        var accent = theme.Item3;
        if (_sideRail != null) GrimoireSkin.RailAccent(_sideRail, accent);
        UpdateLauncherAppearance();
        if (_adminTabButton != null) _adminTabButton.gameObject.SetActive(state.IsAdmin);
        // Tab 6 is the admin page; a player without admin rights on it falls back to tab 0 before
        // any visibility or heading is computed.
        if (!state.IsAdmin && _tab == 6) _tab = 0;
        // The highlighted entry is the one whose list index equals _tab, so _mainNavigation must
        // be ordered by tab number.
        for (var i = 0; i < _mainNavigation.Count; i++)
            GrimoireSkin.SidebarNavigation(_mainNavigation[i], _tab == i, accent);
        if (_sectionHeading != null)
        {
            _sectionHeading.text = _tab switch
            {
                0 => "COLLECTION  /  YOUR RELICS",
                1 => "BUILDCRAFT  /  LOADOUTS",
                2 => "REQUIEM  /  HUNTS & TRIALS",
                3 => _journalSettingsOpen ? "JOURNAL  /  DISPLAY SETTINGS" : "JOURNAL  /  RECORDS",
                4 => "ARTIFACTS  /  EQUIPMENT",
                5 => "SHOP  /  ESSENCE",
                6 => "ADMIN  /  CONTROLS",
                _ => "RELIQUARY"
            };
            _sectionHeading.color = accent;
        }
        // Admin controls need both the admin flag and tab 6; tab 0 is the collection gallery.
        var admin = state.IsAdmin && _tab == 6;
        var browse = _tab == 0;
        foreach (var control in _adminControls) if (control != null) control.SetActive(admin);
        foreach (var control in _collectionControls) if (control != null) control.SetActive(browse);
        var artifacts = _tab == 4;
        // Tabs 1, 2 and 6 show the selected-relic label and its previous/next buttons.
        var selected = _tab is 1 or 2 or 6;
        _selectedLabel.gameObject.SetActive(selected);
        if (_artifactTopLabel != null)
        {
            // The top label appears on tabs 3, 4 and 5, the tabs that are neither the gallery nor
            // a selected-relic tab.
            _artifactTopLabel.gameObject.SetActive(!browse && !selected);
            _artifactTopLabel.text = _tab switch
            {
                3 => _journalSettingsOpen ? "DISPLAY SETTINGS  /  HUD & ACCESSIBILITY" :
                     "JOURNAL  /  TITLES, THEMES & HISTORY",
                4 => $"ARTIFACT ARMORY  /  {(_artifactSelectedSlot == 0 ? ArtifactWeapons[_artifactWeaponIndex] : ArtifactSlotNames[_artifactSelectedSlot]).ToUpperInvariant()}",
                5 => "ESSENCE SHOP  /  CURIOS & THEMES",
                6 => "ADMIN CONTROLS  /  SERVER-AUTHORITATIVE ACTIONS",
                _ => string.Empty
            };
        }
        if (_selectedPrevButton != null) _selectedPrevButton.SetActive(selected);
        if (_selectedNextButton != null) _selectedNextButton.SetActive(selected);
        foreach (var control in _buildControls) if (control != null) control.SetActive(_tab == 1);
        foreach (var control in _endgameControls) if (control != null) control.SetActive(_tab == 2);
        foreach (var control in _journalControls)
            if (control != null) control.SetActive(_tab == 3 && !_journalSettingsOpen);
        foreach (var control in _optionControls)
            if (control != null) control.SetActive(_tab == 3 && _journalSettingsOpen);
        foreach (var control in _artifactSlots) if (control != null) control.SetActive(artifacts);
        if (_artifactMannequin != null) _artifactMannequin.SetActive(artifacts);
        if (_artifactCaption != null) _artifactCaption.SetActive(artifacts);
        foreach (var control in _artifactControls) if (control != null) control.SetActive(artifacts);
        // Support controls belong to the weapon slot, so they show only while slot 0 is selected.
        foreach (var control in _artifactSupportControls)
            if (control != null) control.SetActive(artifacts && _artifactSelectedSlot == 0);
        if (_artifactGalleryHeading != null) _artifactGalleryHeading.gameObject.SetActive(artifacts);
        if (_artifactInspectorText != null) _artifactInspectorText.gameObject.SetActive(artifacts);
        foreach (var control in _shopControls) if (control != null) control.SetActive(_tab == 5);
        if (_collectionHeroPanel != null)
            _collectionHeroPanel.SetActive(browse && state.ProtocolVersion >= 2);
        // The is-pattern binds tighter than &&, so this reads as protocol ≥ 2 and tab in
        // {1,2,3,5,6}; such tabs replace the cards, body and detail with the activity page.
        var activityPage = state.ProtocolVersion >= 2 && _tab is 1 or 2 or 3 or 5 or 6;
        if (_leftCard != null) _leftCard.SetActive(!activityPage);
        if (_rightCard != null) _rightCard.SetActive(!activityPage);
        // On the gallery, detail shows only before protocol 2, where it carries the waiting
        // message instead of the hero panel.
        if (_detail != null)
            _detail.gameObject.SetActive(
                !activityPage &&
                (!browse || state.ProtocolVersion < 2) &&
                !artifacts);
        if (_body != null) _body.gameObject.SetActive(!activityPage && !artifacts);
        if (_actionTray != null) _actionTray.SetActive(!browse && !artifacts && !activityPage);
        SetActivityPageVisibility(activityPage && state.ProtocolVersion >= 2);
        // The gallery and artifacts use taller cards, 510 against 410.
        if (_leftCard != null) GrimoireSkin.ResizeReliquaryCard(_leftCard, browse || artifacts ? 510 : 410);
        if (_rightCard != null) GrimoireSkin.ResizeReliquaryCard(_rightCard, browse || artifacts ? 510 : 410);
        if (_leftPageSkin != null) _leftPageSkin.SetActive(!browse && !artifacts);
        if (_rightPageSkin != null) _rightPageSkin.SetActive(!browse && !artifacts);
        // Shop rows are hidden before the tab renderer runs, so a row stays visible only if a
        // later call in this method re-enables it.
        foreach (var panel in _shopRows) if (panel != null) panel.SetActive(false);
        foreach (var label in _shopRowLabels) if (label != null) label.gameObject.SetActive(false);
        if (_fullDetailsButton != null)
            _fullDetailsButton.SetActive(_tab == 2);
        // Leaving the gallery hides its rows and clears their ids in step; _collectionRowIds is
        // indexed in parallel and must be at least as long as _collectionRows.
        if (_tab != 0)
            for (var row = 0; row < _collectionRows.Count; row++)
            { _collectionRows[row].SetActive(false); _collectionRowIds[row] = string.Empty; }
        _body.lineSpacing = _tab == 0 ? 1.05f : 1f;
        _actionTitle.text = "GRIMOIRE  >  " + _tab switch
        {
            0 => "GALLERY TOOLS",
            1 => "BUILDCRAFT > LOADOUTS",
            2 => "REQUIEM",
            3 => _journalSettingsOpen ? "DISPLAY & ACCESSIBILITY" : "JOURNAL",
            4 => "ARTIFACTS",
            5 => "ESSENCE SHOP",
            6 => "ADMIN ACTIONS",
            _ => "ACTIONS"
        };
        // The slot count is the number of relics with Equipped set; a blank title shows as "None".
        _summary.text = state.ProtocolVersion >= 2
            ? $"Essence {state.Essence}     Shards {state.RequiemShards}     Slots {state.Relics.Values.Count(x => x.Equipped)}/{state.Slots}     Title {(string.IsNullOrWhiteSpace(state.SelectedTitle) ? "None" : state.SelectedTitle)}"
            : "Waiting for server state";
        // The admin target is prefilled with the player's own name only while empty, so a typed
        // name survives later redraws.
        if (admin && _adminTarget != null && string.IsNullOrWhiteSpace(_adminTarget.text))
            _adminTarget.text = state.PlayerName;
        var relic = Selected();
        ApplyRelicCardStyle(relic);
        // For example, with EvolutionMasteryRequired 4 the mastery bar is scaled to 10, because
        // Math.Max keeps the denominator at least 10; ✦ marks an awakened relic and ◇ one that is
        // not.
        _selectedLabel.text = relic is null ? "SELECTED RELIC  —" :
            $"{RelicEmblem(relic)}  {ColoredRelicName(state, relic)}   {Tier(relic.Tier)}   {relic.Copies}/{relic.AscendedCopiesRequired}   " +
            $"M{relic.Mastery} {ProgressBar(relic.Mastery, Math.Max(10, state.EvolutionMasteryRequired), 6)}   {(relic.Awakened ? "✦" : "◇")} {Escape(relic.Evolution)}";
        // A notice is appended while _confirmationUntil is ahead of the clock. Once it passes, the
        // notice, the pending confirmation and _pendingAction are cleared together and the bar is
        // hidden, so a stale action is dropped.
        if (!string.IsNullOrWhiteSpace(_notice) && Time.unscaledTime <= _confirmationUntil)
            _selectedLabel.text += "  •  " + _notice;
        else if (Time.unscaledTime > _confirmationUntil)
        {
            _notice = string.Empty;
            _pendingConfirmation = string.Empty;
            _pendingAction = null;
            if (_confirmationBar != null) _confirmationBar.SetActive(false);
        }
        if (_collectionNotice != null)
        {
            // The gallery shows the same notice in its own label for the same time window.
            var show = browse && !string.IsNullOrWhiteSpace(_notice) &&
                       Time.unscaledTime <= _confirmationUntil;
            _collectionNotice.gameObject.SetActive(show);
            if (show) _collectionNotice.text = _notice;
        }
        // Before protocol 2 only the body and detail are filled, and no tab renderer runs.
        if (state.ProtocolVersion < 2)
        {
            _body.text = string.IsNullOrWhiteSpace(RelicStateService.LastError)
                ? "Connect to a Reliquary 0.15+ server."
                : RelicStateService.LastError;
            _detail.text = "The interface will populate after the server sends a complete state frame.";
        }
        else if (_tab == 0) RenderCollection(state, relic);
        else if (_tab == 1) RenderBuild(state, relic);
        else if (_tab == 2) RenderEndgame(state, relic);
        else if (_tab == 3)
        {
            if (_journalSettingsOpen) RenderOptions(state);
            else RenderJournal(state);
        }
        else if (_tab == 4) RenderArtifacts();
        else if (_tab == 5) RenderShop(state, relic);
        else RenderAdmin(state, relic);
        // The activity page is drawn after the tab renderer for the same tab.
        if (activityPage) RenderActivityPage(state, relic);
        RenderHud(state);
        // Each open overlay is re-rendered and moved to last sibling; the checks run in a fixed
        // order, so if several are open the last one checked is drawn on top.
        if (_codexPanel is not null && _codexPanel.activeInHierarchy)
        { RenderCodex(); _codexPanel.transform.SetAsLastSibling(); }
        if (_titlesPanel is not null && _titlesPanel.activeInHierarchy)
        { RenderTitles(); _titlesPanel.transform.SetAsLastSibling(); }
        if (_onlineTitlesPanel is not null && _onlineTitlesPanel.activeInHierarchy)
        { RenderOnlineTitles(); _onlineTitlesPanel.transform.SetAsLastSibling(); }
        if (_evolutionPanel is not null && _evolutionPanel.activeInHierarchy)
        { RenderEvolutionPaths(); _evolutionPanel.transform.SetAsLastSibling(); }
        if (_aspectPanel is not null && _aspectPanel.activeInHierarchy)
        { RenderAspectWindow(); _aspectPanel.transform.SetAsLastSibling(); }
        if (_synergyCatalogPanel is not null && _synergyCatalogPanel.activeInHierarchy)
        { RenderSynergyCatalog(); _synergyCatalogPanel.transform.SetAsLastSibling(); }
        if (_legendaryCatalogPanel is not null && _legendaryCatalogPanel.activeInHierarchy)
        { RenderLegendaryCatalog(); _legendaryCatalogPanel.transform.SetAsLastSibling(); }
        if (_affixCatalogPanel is not null && _affixCatalogPanel.activeInHierarchy)
        { RenderAffixCatalog(); _affixCatalogPanel.transform.SetAsLastSibling(); }
    }
    /// <summary>
    /// Keeps the text after the first " — " (three characters), trimmed; "Forge — Upgraded" gives
    /// "Upgraded", and text without the separator is returned whole, trimmed.
    /// </summary>
    static string NoticeBody(string message)
    {
        var hyphen = message.IndexOf(" — ", StringComparison.Ordinal);
        return hyphen < 0 ? message.Trim() : message[(hyphen + 3)..].Trim();
    }

    /// <summary>
    /// Seconds left are the duration minus the time since CooldownReceivedUtc, rounded up and
    /// floored at 0; 30 s with 12.4 s elapsed gives ceil(17.6) = 18.
    /// </summary>
    static int CooldownRemaining(RelicUiState relic, int seconds) =>
        Math.Max(0, (int)Math.Ceiling(seconds - (DateTime.UtcNow - relic.CooldownReceivedUtc).TotalSeconds));
    static bool HasActiveCooldown(RelicUiState relic) =>
        CooldownRemaining(relic, relic.MajorCooldownSeconds) > 0;
    static int ActiveEffectRemaining(RelicUiState relic) =>
        CooldownRemaining(relic, relic.ActiveEffectSeconds);
    /// <summary>
    /// Zero or negative reads as READY in green; otherwise an orange countdown.
    /// </summary>
    static string Timer(string label, int seconds) => seconds <= 0
        ? $"<color=#78e6a3>{Escape(label)} READY</color>"
        : $"<color=#ff9a76>{Escape(label)} {seconds}s</color>";
    /// <summary>
    /// An active effect takes precedence and pulses on sin(5t); then the cooldown countdown in
    /// Item7; then a ready diamond pulsing on sin(4t). ReducedMotion pins each pulse to its first
    /// color.
    /// </summary>
    static string MajorIndicator(RelicUiState relic, string theme)
    {
        var t = ThemeColors(theme);
        var active = ActiveEffectRemaining(relic);
        if (active > 0)
        {
            var color = Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 5f) > 0f ? Hex(t.Rest.Item3) : Hex(t.Item3);
            return $"<color={color}><b>◆</b> {active}s</color>";
        }
        var remaining = CooldownRemaining(relic, relic.MajorCooldownSeconds);
        if (remaining > 0) return $"<color={Hex(t.Item7)}>◇ {remaining}s</color>";
        var ready = Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 4f) > 0f ? Hex(t.Rest.Item2) : Hex(t.Item3);
        return $"<color={ready}><b>◆</b></color>";
    }
    /// <summary>
    /// The threshold is floored at 1 to avoid dividing by zero; energy 37 against threshold 80
    /// gives round(46.25) = 46, and the result is clamped to 0–100.
    /// </summary>
    static int EnergyPercent(PlayerUiState state, RelicUiState relic) =>
        Math.Clamp((int)Math.Round(relic.Energy * 100d / Math.Max(1, state.OverchargeThreshold)), 0, 100);
    static string EnergyBar(PlayerUiState state, RelicUiState relic, string theme)
    {
        var percent = EnergyPercent(state, relic);
        // Ten cells, rounded up: 46% fills 5, and 1% already fills one.
        var filled = Math.Clamp((int)Math.Ceiling(percent / 10d), 0, 10);
        var track = new string('■', filled) + new string('□', 10 - filled);
        var t = ThemeColors(theme);
        // At 100% the whole bar glows between two rest colors and the figure is fixed at "100%".
        if (percent >= 100)
        {
            var glow = Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 5f) > 0f ? Hex(t.Rest.Item2) : Hex(t.Rest.Item3);
            return $"<color={glow}><b>✦ {track} 100%</b></color>";
        }
        // HighContrast draws the track in Rest.Item2 instead of Rest.Item1.
        var trackColor = Plugin.HighContrast.Value ? Hex(t.Rest.Item2) : Hex(t.Rest.Item1);
        return $"<color={trackColor}>{track}</color> <color={Hex(t.Item6)}>{percent}%</color>";
    }
    /// <summary>
    /// Null becomes empty. "&amp;" is replaced first so the entities added for &lt; and &gt; are
    /// not escaped again, and names cannot open rich-text tags.
    /// </summary>
    static string Escape(string value) => (value ?? string.Empty)
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// The first active synergy naming the relic on either side (case-insensitive) decides the
    /// color, cycling the palette by synergy index. The result is null when no active synergy names
    /// the relic.
    /// </summary>
    static string? SynergyColor(PlayerUiState state, string? relicId)
    {
        for (var i = 0; i < state.ActiveSynergies.Count; i++)
        {
            var synergy = state.ActiveSynergies[i];
            if (string.Equals(synergy.RelicA, relicId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(synergy.RelicB, relicId, StringComparison.OrdinalIgnoreCase))
                return SynergyColors[i % SynergyColors.Length];
        }
        return null;
    }
    static string ColoredRelicName(PlayerUiState state, RelicUiState relic)
    {
        // Relics outside any active synergy fall back to a fixed light color.
        var color = SynergyColor(state, relic.Id) ?? "#eee5f5";
        return $"<color={color}>{Escape(relic.RelicName)}</color>";
    }
    /// <summary>
    /// This is an instance method because it reads the hovered id; the attribute keeps it out of
    /// Il2Cpp type registration.
    /// </summary>
    [HideFromIl2Cpp]
    string CollectionRelicName(PlayerUiState state, RelicUiState relic)
    {
        // The hovered relic gets the pulsing hover color and bold text in place of its synergy
        // color.
        var hovered = string.Equals(_hoveredCollectionRelicId, relic.Id, StringComparison.OrdinalIgnoreCase);
        var color = hovered
            ? HoverGlowColor()
            : SynergyColor(state, relic.Id) ?? "#eee5f5";
        return hovered
            ? $"<color={color}><b>{Escape(relic.RelicName)}</b></color>"
            : $"<color={color}>{Escape(relic.RelicName)}</color>";
    }
    /// <summary>
    /// Alternates two colors on the sign of sin(5t), a cycle of about 1.26 s; ReducedMotion holds
    /// the first color.
    /// </summary>
    static string HoverGlowColor() =>
        Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 5f) > 0f ? "#fff3b0" : "#dca8ff";
}
