/*
 * Redraws the whole Grimoire window from RelicStateService.State whenever RenderCore is called. If
 * the window is closed, only the HUD is refreshed. If it is open, the theme is applied and each
 * control group is shown or hidden according to _tab. The shared heading, summary and
 * selected-relic lines are then filled, one per-tab renderer is called, and the HUD and any open
 * overlay panels are redrawn last. The static helpers below build rich-text fragments (timers,
 * energy bars, escaped and synergy-coloured names), and they pulse colours from unscaled time
 * unless ReducedMotion is set.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;
using Grimoire.Models;
using Grimoire.Services;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost
{
    private void RenderCore()
    {
        // Later steps write to _body, _detail, _summary, _actionTitle and _selectedLabel without
        // further null checks, so nothing is drawn until every one of these widgets exists.
        if (_body == null || _detail == null || _hud == null || _selectedLabel == null ||
            _summary == null || _actionTitle == null)
        {
            return;
        }

        var state = RelicStateService.State;
        // With the window closed, only the HUD updates; tab layout and notice expiry are not
        // processed until it opens again.
        if (!_open)
        {
            RenderHud(state);
            return;
        }

        ApplyTheme(ActiveTheme(state));
        // The third tuple element is the accent colour, the same slot MajorIndicator names accent;
        // it tints the rail, the active nav entry and the heading.
        var palette = ThemeColors(ActiveTheme(state)).Item3;
        if (_sideRail != null)
        {
            GrimoireSkin.RailAccent(_sideRail, palette);
        }
        UpdateLauncherAppearance();

        if (_adminTabButton != null)
        {
            _adminTabButton.gameObject.SetActive(state.IsAdmin);
        }
        // Tab 6 is the admin page; a non-admin left on it is sent back to tab 0, because the admin
        // nav button has just been hidden.
        if (!state.IsAdmin && _tab == 6)
        {
            _tab = 0;
        }
        // Navigation entry i is highlighted when it equals _tab, so the order of _mainNavigation
        // must match the tab numbers used in the switches below.
        for (var i = 0; i < _mainNavigation.Count; i++)
        {
            GrimoireSkin.SidebarNavigation(_mainNavigation[i], _tab == i, palette);
        }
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
                _ => "RELIQUARY",
            };
            _sectionHeading.color = palette;
        }
        // showingCollection is true only for an admin on tab 6; it drives _adminControls and the
        // admin-target prefill further down.
        var showingCollection = state.IsAdmin && _tab == 6;
        var showingRelicCollection = _tab == 0;
        foreach (var control in _adminControls)
        {
            if (control != null)
            {
                control.SetActive(showingCollection);
            }
        }

        foreach (var control in _collectionControls)
        {
            if (control != null)
            {
                control.SetActive(showingRelicCollection);
            }
        }

        var showingArtifacts = _tab == 4;
        // The prev/next relic selector appears on tabs 1, 2 and 6; the artifact top label appears
        // on every tab that shows neither the collection nor the selector, i.e. 3, 4, 5 or any
        // out-of-range value.
        var showingRelicSelector = _tab is 1 or 2 or 6;
        if (_selectedLabel != null)
        {
            _selectedLabel.gameObject.SetActive(showingRelicSelector);
        }
        if (_artifactTopLabel != null)
        {
            _artifactTopLabel.gameObject.SetActive(!showingRelicCollection && !showingRelicSelector);
            // On tab 4, slot 0 is labelled from ArtifactWeapons by _artifactWeaponIndex and any
            // other slot from ArtifactSlotNames by its own index, so both indices must stay within
            // their arrays.
            _artifactTopLabel.text = _tab switch
            {
                3 => _journalSettingsOpen ? "DISPLAY SETTINGS  /  HUD & ACCESSIBILITY" : "JOURNAL  /  TITLES, THEMES & HISTORY",
                4 => "ARTIFACT ARMORY  /  " + (_artifactSelectedSlot == 0 ? ArtifactWeapons[_artifactWeaponIndex] : ArtifactSlotNames[_artifactSelectedSlot]).ToUpperInvariant(),
                5 => "ESSENCE SHOP  /  CURIOS & THEMES",
                6 => "ADMIN CONTROLS  /  SERVER-AUTHORITATIVE ACTIONS",
                _ => string.Empty,
            };
        }
        if (_selectedPrevButton != null)
        {
            _selectedPrevButton.SetActive(showingRelicSelector);
        }
        if (_selectedNextButton != null)
        {
            _selectedNextButton.SetActive(showingRelicSelector);
        }
        foreach (var control in _buildControls)
        {
            if (control != null)
            {
                control.SetActive(_tab == 1);
            }
        }

        foreach (var control in _endgameControls)
        {
            if (control != null)
            {
                control.SetActive(_tab == 2);
            }
        }
        foreach (var control in _journalControls)
        {
            if (control != null)
            {
                control.SetActive(_tab == 3 && !_journalSettingsOpen);
            }
        }
        foreach (var control in _optionControls)
        {
            if (control != null)
            {
                control.SetActive(_tab == 3 && _journalSettingsOpen);
            }
        }
        foreach (var slot in _artifactSlots)
        {
            if (slot != null)
            {
                slot.SetActive(showingArtifacts);
            }
        }
        if (_artifactMannequin != null)
        {
            _artifactMannequin.SetActive(showingArtifacts);
        }
        if (_artifactCaption != null)
        {
            _artifactCaption.SetActive(showingArtifacts);
        }
        foreach (var control in _artifactControls)
        {
            if (control != null)
            {
                control.SetActive(showingArtifacts);
            }
        }
        // Support controls belong only to the weapon slot, so they show on the artifacts tab only
        // while slot 0 is selected.
        foreach (var control in _artifactSupportControls)
        {
            if (control != null)
            {
                control.SetActive(showingArtifacts && _artifactSelectedSlot == 0);
            }
        }
        if (_artifactGalleryHeading != null)
        {
            _artifactGalleryHeading.gameObject.SetActive(showingArtifacts);
        }
        if (_artifactInspectorText != null)
        {
            _artifactInspectorText.gameObject.SetActive(showingArtifacts);
        }
        foreach (var control in _shopControls)
        {
            if (control != null)
            {
                control.SetActive(_tab == 5);
            }
        }
        if (_collectionHeroPanel != null)
        {
            _collectionHeroPanel.SetActive(showingRelicCollection && state.ProtocolVersion >= 2);
        }

        // The is-pattern binds tighter than &&, so this reads as protocol ≥ 2 AND tab in
        // {1,2,3,5,6}. For example, tab 3 under protocol 2 hides both cards, while under protocol
        // 1 the cards stay and the body shows the waiting message.
        var activityPage = state.ProtocolVersion >= 2 && _tab is 1 or 2 or 3 or 5 or 6;
        if (_leftCard != null)
        {
            _leftCard.SetActive(!activityPage);
        }
        if (_rightCard != null)
        {
            _rightCard.SetActive(!activityPage);
        }
        if (_detail != null)
        {
            // The detail text is hidden on activity pages and on artifacts, and also on the
            // collection once protocol 2 is present, where the hero panel is shown instead.
            _detail.gameObject.SetActive(!activityPage && (!showingRelicCollection || state.ProtocolVersion < 2) && !showingArtifacts);
        }
        if (_body != null)
        {
            _body.gameObject.SetActive(!activityPage && !showingArtifacts);
        }
        if (_actionTray != null)
        {
            _actionTray.SetActive(!showingRelicCollection && !showingArtifacts && !activityPage);
        }
        SetActivityPageVisibility(activityPage && state.ProtocolVersion >= 2);
        if (_leftCard != null)
        {
            // Cards are 510 tall on the collection and artifact tabs and 410 everywhere else.
            GrimoireSkin.ResizeReliquaryCard(_leftCard, showingRelicCollection || showingArtifacts ? 510 : 410);
        }
        if (_rightCard != null)
        {
            GrimoireSkin.ResizeReliquaryCard(_rightCard, showingRelicCollection || showingArtifacts ? 510 : 410);
        }
        if (_leftPageSkin != null)
        {
            _leftPageSkin.SetActive(!showingRelicCollection && !showingArtifacts);
        }
        if (_rightPageSkin != null)
        {
            _rightPageSkin.SetActive(!showingRelicCollection && !showingArtifacts);
        }
        // All shop rows and their labels are reset to hidden on every pass, before the tab
        // renderer runs.
        foreach (var row in _shopRows)
        {
            if (row != null)
            {
                row.SetActive(false);
            }
        }
        foreach (var label in _shopRowLabels)
        {
            if (label != null)
            {
                label.gameObject.SetActive(false);
            }
        }
        if (_fullDetailsButton != null)
        {
            _fullDetailsButton.SetActive(_tab == 2);
        }
        // Leaving tab 0 hides every collection row and blanks its stored id, keeping
        // _collectionRowIds index-aligned with _collectionRows; the id list must be at least as
        // long as the row list.
        if (_tab != 0)
        {
            for (var index = 0; index < _collectionRows.Count; index++)
            {
                _collectionRows[index].SetActive(false);
                _collectionRowIds[index] = string.Empty;
            }
        }
        _body.lineSpacing = _tab == 0 ? 1.05f : 1.0f;

        _actionTitle.text = "GRIMOIRE  >  " + _tab switch
        {
            0 => "GALLERY TOOLS",
            1 => "BUILDCRAFT > LOADOUTS",
            2 => "REQUIEM",
            3 => _journalSettingsOpen ? "DISPLAY & ACCESSIBILITY" : "JOURNAL",
            4 => "ARTIFACTS",
            5 => "ESSENCE SHOP",
            6 => "ADMIN ACTIONS",
            _ => "ACTIONS",
        };
        // The slot count is the number of equipped relics in state.Relics, e.g. three equipped
        // with Slots 5 gives "Slots 3/5"; before protocol 2 a placeholder is shown.
        _summary.text = state.ProtocolVersion >= 2
            ? $"Essence {state.Essence}     Shards {state.RequiemShards}     Slots {state.Relics.Values.Count(x => x.Equipped)}/{state.Slots}     Title {(string.IsNullOrWhiteSpace(state.SelectedTitle) ? "None" : state.SelectedTitle)}"
            : "Waiting for server state";
        // The admin target field is prefilled with the player's own name only when it is blank, so
        // a typed target is never overwritten.
        if (showingCollection && _adminTarget != null && string.IsNullOrWhiteSpace(_adminTarget.text))
        {
            _adminTarget.text = state.PlayerName;
        }

        var selected = Selected();
        ApplyRelicCardStyle(selected);
        // Math.Max gives the mastery bar a maximum of at least 10, so an EvolutionMasteryRequired
        // of 0 or 4 still scales against 10.
        _selectedLabel.text = selected != null
            ? $"{RelicEmblem(selected)}  {ColoredRelicName(state, selected)}   {Tier(selected.Tier)}   {selected.Copies}/{selected.AscendedCopiesRequired}   M{selected.Mastery} {ProgressBar(selected.Mastery, Math.Max(10, state.EvolutionMasteryRequired), 6)}   {(selected.Awakened ? "✦" : "◇")} {Escape(selected.Evolution)}"
            : "SELECTED RELIC  —";
        // While the unscaled clock is within _confirmationUntil, a non-empty notice is appended.
        // Once the deadline passes, the notice, the pending confirmation and the pending action
        // are all cleared and the confirmation bar is hidden. Unscaled time keeps this timeout
        // independent of Time.timeScale.
        if (!string.IsNullOrWhiteSpace(_notice) && Time.unscaledTime <= _confirmationUntil)
        {
            _selectedLabel.text += "  •  " + _notice;
        }
        else if (Time.unscaledTime > _confirmationUntil)
        {
            _notice = string.Empty;
            _pendingConfirmation = string.Empty;
            _pendingAction = null;
            if (_confirmationBar != null)
            {
                _confirmationBar.SetActive(false);
            }
        }
        if (_collectionNotice != null)
        {
            var showCollectionNotice = showingRelicCollection &&
                !string.IsNullOrWhiteSpace(_notice) &&
                Time.unscaledTime <= _confirmationUntil;
            _collectionNotice.gameObject.SetActive(showCollectionNotice);
            if (showCollectionNotice)
            {
                _collectionNotice.text = _notice;
            }
        }

        // Until the server reports protocol 2, the body shows the last service error or a connect
        // hint, and no tab renderer runs.
        if (state.ProtocolVersion < 2)
        {
            _body.text = string.IsNullOrWhiteSpace(RelicStateService.LastError)
                ? "Connect to a Reliquary 0.15+ server."
                : RelicStateService.LastError;
            _detail.text = "The interface will populate after the server sends a complete state frame.";
        }
        else if (_tab == 0)
        {
            RenderCollection(state, selected);
        }
        else if (_tab == 1)
        {
            RenderBuild(state, selected);
        }
        else if (_tab == 2)
        {
            RenderEndgame(state, selected);
        }
        else if (_tab == 3)
        {
            if (_journalSettingsOpen)
            {
                RenderOptions(state);
            }
            else
            {
                RenderJournal(state);
            }
        }
        else if (_tab == 4)
        {
            RenderArtifacts();
        }
        else if (_tab == 5)
        {
            RenderShop(state, selected);
        }
        else
        {
            RenderAdmin(state, selected);
        }

        if (activityPage && state.ProtocolVersion >= 2)
        {
            RenderActivityPage(state, selected);
        }

        // Open overlay panels are redrawn after the main page and moved to last sibling so they
        // draw above it; if several are open, the one checked last ends up on top.
        RenderHud(state);
        if (_codexPanel != null && _codexPanel.activeInHierarchy)
        {
            RenderCodex();
            _codexPanel.transform.SetAsLastSibling();
        }
        if (_titlesPanel != null && _titlesPanel.activeInHierarchy)
        {
            RenderTitles();
            _titlesPanel.transform.SetAsLastSibling();
        }
        if (_onlineTitlesPanel != null && _onlineTitlesPanel.activeInHierarchy)
        {
            RenderOnlineTitles();
            _onlineTitlesPanel.transform.SetAsLastSibling();
        }
        if (_evolutionPanel != null && _evolutionPanel.activeInHierarchy)
        {
            RenderEvolutionPaths();
            _evolutionPanel.transform.SetAsLastSibling();
        }
        if (_aspectPanel != null && _aspectPanel.activeInHierarchy)
        {
            RenderAspectWindow();
            _aspectPanel.transform.SetAsLastSibling();
        }
        if (_synergyCatalogPanel != null && _synergyCatalogPanel.activeInHierarchy)
        {
            RenderSynergyCatalog();
            _synergyCatalogPanel.transform.SetAsLastSibling();
        }
        if (_legendaryCatalogPanel != null && _legendaryCatalogPanel.activeInHierarchy)
        {
            RenderLegendaryCatalog();
            _legendaryCatalogPanel.transform.SetAsLastSibling();
        }
        if (_affixCatalogPanel != null && _affixCatalogPanel.activeInHierarchy)
        {
            RenderAffixCatalog();
            _affixCatalogPanel.transform.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Returns the text after the first " — " separator, which is three characters long, trimmed;
    /// "Saved — Loadout 2" gives "Loadout 2", and a message without the separator is returned
    /// whole, trimmed.
    /// </summary>
    private static string NoticeBody(string message)
    {
        var divider = message.IndexOf(" — ", StringComparison.Ordinal);
        return divider < 0 ? message.Trim() : message[(divider + 3)..].Trim();
    }

    /// <summary>
    /// Subtracts the seconds elapsed since CooldownReceivedUtc from the given duration, rounds up
    /// and floors at 0. For example, a 30 s duration with 12.4 s elapsed gives ceil(17.6) = 18. It
    /// serves both the major cooldown and the active-effect duration.
    /// </summary>
    private static int CooldownRemaining(RelicUiState relic, int seconds)
    {
        return Math.Max(0, (int)Math.Ceiling(seconds - (DateTime.UtcNow - relic.CooldownReceivedUtc).TotalSeconds));
    }

    private static bool HasActiveCooldown(RelicUiState relic)
    {
        return CooldownRemaining(relic, relic.MajorCooldownSeconds) > 0;
    }

    private static int ActiveEffectRemaining(RelicUiState relic)
    {
        return CooldownRemaining(relic, relic.ActiveEffectSeconds);
    }

    /// <summary>
    /// Zero or negative seconds show a green READY; anything else shows the label and the remaining
    /// seconds in orange.
    /// </summary>
    private static string Timer(string label, int seconds)
    {
        return seconds <= 0
            ? $"<color=#78e6a3>{Escape(label)} READY</color>"
            : $"<color=#ff9a76>{Escape(label)} {seconds}s</color>";
    }

    /// <summary>
    /// A running active effect takes precedence over the cooldown display. The active and ready
    /// diamonds alternate colours on the sign of a sine wave, switching at about every 0.63 s at
    /// speed 5. ReducedMotion pins each to its first colour.
    /// </summary>
    private static string MajorIndicator(RelicUiState relic, string theme)
    {
        var (_, _, accent, _, _, _, spent, _, value, memory, _) = ThemeColors(theme);
        var active = ActiveEffectRemaining(relic);
        if (active > 0)
        {
            var colour = Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 5f) > 0f ? Hex(memory) : Hex(accent);
            return $"<color={colour}><b>◆</b> {active}s</color>";
        }
        var cooldown = CooldownRemaining(relic, relic.MajorCooldownSeconds);
        if (cooldown > 0)
        {
            return $"<color={Hex(spent)}>◇ {cooldown}s</color>";
        }
        var readyColour = Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 4f) > 0f ? Hex(value) : Hex(accent);
        return $"<color={readyColour}><b>◆</b></color>";
    }

    /// <summary>
    /// Expresses energy as a percentage of OverchargeThreshold clamped to 0–100, with the divisor
    /// kept at least 1. For example, 37 energy against a threshold of 80 gives 46.25, rounded to
    /// 46.
    /// </summary>
    private static int EnergyPercent(PlayerUiState state, RelicUiState relic)
    {
        return Math.Clamp((int)Math.Round(relic.Energy * 100d / Math.Max(1, state.OverchargeThreshold)), 0, 100);
    }

    private static string EnergyBar(PlayerUiState state, RelicUiState relic, string theme)
    {
        var (_, _, _, _, _, muted, _, tier, value, memory, _) = ThemeColors(theme);
        var percent = EnergyPercent(state, relic);
        // Filled blocks are the percentage divided by ten and rounded up, so 46% fills 5 of 10 and
        // even 1% fills one.
        var filled = Math.Clamp((int)Math.Ceiling(percent / 10d), 0, 10);
        var blocks = new string('■', filled) + new string('□', 10 - filled);
        // At full charge the bar is bold, prefixed with a star and pulses between the value and
        // memory colours.
        if (percent >= 100)
        {
            var colour = Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 5f) > 0f ? Hex(value) : Hex(memory);
            return $"<color={colour}><b>✦ {blocks} 100%</b></color>";
        }
        // HighContrast swaps the tier colour for the value colour on the filled blocks.
        var active = Plugin.HighContrast.Value ? Hex(value) : Hex(tier);
        return $"<color={active}>{blocks}</color> <color={Hex(muted)}>{percent}%</color>";
    }

    /// <summary>
    /// Null becomes empty. The ampersand is replaced first so the entities produced by the next two
    /// replacements are not escaped again, and relic names cannot open rich-text tags.
    /// </summary>
    private static string Escape(string value)
    {
        return (value ?? string.Empty)
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");
    }

    /// <summary>
    /// Finds the first active synergy that names the relic on either side, ignoring case, and picks
    /// a colour by that synergy's position modulo the palette size; with four colours, the fifth
    /// synergy reuses the first. Returns null when the relic is in no synergy, and callers then
    /// fall back to #eee5f5.
    /// </summary>
    private static string SynergyColor(PlayerUiState state, string relicId)
    {
        for (var index = 0; index < state.ActiveSynergies.Count; index++)
        {
            var synergy = state.ActiveSynergies[index];
            if (string.Equals(synergy.RelicA, relicId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(synergy.RelicB, relicId, StringComparison.OrdinalIgnoreCase))
            {
                return SynergyColors[index % SynergyColors.Length];
            }
        }
        return null;
    }

    private static string ColoredRelicName(PlayerUiState state, RelicUiState relic)
    {
        var colour = SynergyColor(state, relic.Id) ?? "#eee5f5";
        return $"<color={colour}>{Escape(relic.RelicName)}</color>";
    }

    /// <summary>
    /// A hovered collection relic is drawn bold in the pulsing hover glow, which overrides its
    /// synergy colour; the id comparison ignores case.
    /// </summary>
    [HideFromIl2Cpp]
    private string CollectionRelicName(PlayerUiState state, RelicUiState relic)
    {
        var hovered = string.Equals(_hoveredCollectionRelicId, relic.Id, StringComparison.OrdinalIgnoreCase);
        var colour = hovered ? HoverGlowColor() : SynergyColor(state, relic.Id) ?? "#eee5f5";
        return hovered
            ? $"<color={colour}><b>{Escape(relic.RelicName)}</b></color>"
            : $"<color={colour}>{Escape(relic.RelicName)}</color>";
    }

    /// <summary>
    /// Alternates between two colours on the sign of a sine wave at speed 5; ReducedMotion holds
    /// the first colour.
    /// </summary>
    private static string HoverGlowColor()
    {
        return Plugin.ReducedMotion.Value || Mathf.Sin(Time.unscaledTime * 5f) > 0f
            ? "#fff3b0"
            : "#dca8ff";
    }
}
