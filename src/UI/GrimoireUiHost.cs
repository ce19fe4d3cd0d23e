/*
 * Builds and renders the activity pages of the Grimoire window: Requiem operations, the Journal,
 * Display Settings, the Essence Shop and the Admin deck, plus the loadout view. Each Build method
 * lays out cards, text and buttons with fixed anchored coordinates and keeps the texts it will
 * later fill in fields. The settings, shop and admin builders also re-parent controls already held
 * in `_optionControls`, `_shopRows`/`_shopRowLabels` and `_adminControls`, so those lists must be
 * filled before these builders run. At run time, `SetActivityPageVisibility` and
 * `RenderActivityPage` both choose a page from `_tab`, with `_journalSettingsOpen` choosing
 * between the two tab-3 pages. Button handlers change that shared state and then call `Render`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Grimoire.Models;
using Grimoire.Services;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Bounds = UnityEngine.Bounds;
using HideFromIl2Cpp = global::Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// Lays out a tall Hunt card on the left, with the Trial and Evolution cards stacked on the
    /// right. The tier menu is created last, as a child of the Hunt card, so in UGUI sibling order
    /// it draws over the brief text and buttons it overlaps.
    /// </summary>
    [HideFromIl2Cpp] private void BuildRequiemPage() {
        _requiemPage = ActivityPage("Grimoire.Requiem.Operations");
        var hunt = ActivityCard(_requiemPage.transform, Vector2.zero, new Vector2(455,550));
        var trial = ActivityCard(_requiemPage.transform, new Vector2(469,0), new Vector2(483,267));
        var evolution = ActivityCard(_requiemPage.transform, new Vector2(469,-279), new Vector2(483,271));
        ActivityText(hunt.transform, "I  /  REQUIEM HUNT", 19, new Vector2(19,-18), new Vector2(416,30)).color = GrimoireSkin.PerkShop;
        ActivityText(trial.transform, "II  /  RELIC TRIAL", 18, new Vector2(19,-15), new Vector2(445,28)).color = GrimoireSkin.PerkShop;
        ActivityText(evolution.transform, "III  /  EVOLUTION", 18, new Vector2(19,-15), new Vector2(445,28)).color = GrimoireSkin.PerkShop;
        _huntBrief = ActivityText(hunt.transform, string.Empty, 14, new Vector2(19,-70), new Vector2(417,335));
        _trialBrief = ActivityText(trial.transform, string.Empty, 13, new Vector2(19,-51), new Vector2(445,145));
        _evolutionBrief = ActivityText(evolution.transform, string.Empty, 13, new Vector2(19,-51), new Vector2(445,155));
        // Best fit lets each brief shrink to as little as 11 pt when its text overflows its fixed
        // rect, and grow to at most 14 pt.
        foreach (var text in new[] { _huntBrief, _trialBrief, _evolutionBrief }) {
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 11;
            text.resizeTextMaxSize = 14;
        }
        // The menu is assigned further down. The null check only matters if this handler runs
        // before that assignment.
        _huntTierSelectorButton = Button(hunt.transform, "SELECT HUNT TIER  ▾", new Vector2(19,-425), 417, () => {
            if (_huntTierMenu != null) _huntTierMenu.SetActive(!_huntTierMenu.activeSelf);
        });
        Button(hunt.transform, "HUNT DETAILS", new Vector2(19,-471), 198, ShowHuntDetails);
        // The lambda reads `_huntDifficulty` when clicked, not when built, so a tier chosen later
        // from the menu is the one used.
        _requiemHuntButton = Button(hunt.transform, "START HUNT", new Vector2(226,-471), 210, () => Hunt(_huntDifficulty));
        Button(trial.transform, "TRIAL DETAILS", new Vector2(19,-211), 215, ShowTrialDetails);
        _requiemTrialButton = Button(trial.transform, "START TRIAL", new Vector2(245,-211), 219, () => RelicCommand("trial"));
        _requiemEvolutionButton = Button(evolution.transform, "EVOLUTION PATHS", new Vector2(19,-215), 215, OpenEvolutionPaths);
        _requiemImprintButton = Button(evolution.transform, "IMPRINT", new Vector2(245,-215), 219, OpenAspectWindow);
        _huntTierMenu = ActivityCard(hunt.transform, new Vector2(19,-233), new Vector2(417,184));
        ActivityText(_huntTierMenu.transform, "CHOOSE DIFFICULTY", 13, new Vector2(13,-9), new Vector2(390,22)).color = GrimoireSkin.PerkShop;
        // Copying `index` into `tier` gives each closure its own value. A `for` variable is shared
        // by all iterations, so without the copy every button would see 5 after the loop. Rows
        // step 36 down: tier 1 sits at y -33 and tier 4 at -33-3*36 = -141, inside the menu's 184
        // height. Picking a tier hides the menu and re-renders.
        for (int index = 1; index <= 4; index++) { int tier = index; var tierButton = Button(_huntTierMenu.transform, HuntTierName(tier).ToUpperInvariant(), new Vector2(13,-33-(index-1)*36), 391, () => { _huntDifficulty = tier; _huntTierMenu.SetActive(false); Render(); }); _huntTierButtons.Add(tierButton); }
        // The menu starts closed and opens only through the selector button.
        _huntTierMenu.SetActive(false);
    }
    /// <summary>
    /// The timeline card holds seven fixed event rows, a paging and filter bar, and an empty-state
    /// message. The identity card holds title, theme and nameplate buttons plus a connection text.
    /// </summary>
    [HideFromIl2Cpp] private void BuildJournalPage() {
        _journalPage = ActivityPage("Grimoire.Journal.Identity");
        var timeline = ActivityCard(_journalPage.transform, Vector2.zero, new Vector2(578,550));
        var identity = ActivityCard(_journalPage.transform, new Vector2(590,0), new Vector2(362,550));
        _journalHeading = ActivityText(timeline.transform, "ACTIVITY TIMELINE", 18, new Vector2(17,-15), new Vector2(536,28));
        _journalHeading.color = GrimoireSkin.PerkShop;
        // Rows step 62 down from -57, so row 6 starts at -429 and ends at -485, above the button
        // bar at -502. Label i in `_journalEventLabels` always belongs to row i.
        for (int i = 0; i < 7; i++) { var row = Box(timeline.transform, new Vector2(17,-57-i*62), new Vector2(544,56)); GrimoireSkin.CollectionTile(row, GrimoireSkin.Reliquary, false, true); _journalEventLabels.Add(ActivityText(row.transform, string.Empty, 12, new Vector2(11,-5), new Vector2(522,48))); }
        // Created after the rows, so this message draws over the row area whenever it is shown.
        _journalEmptyState = ActivityText(timeline.transform, "NO JOURNAL ENTRIES YET\n\nRelic discoveries, Hunts, Trials, and other major events will appear here during this session.", 15, new Vector2(74,-185), new Vector2(430,140));
        _journalEmptyState.alignment = TextAnchor.MiddleCenter;
        _journalEmptyState.color = GrimoireSkin.Muted;
        // Resetting the page index together with clearing keeps the page from pointing past an
        // emptied history.
        Button(timeline.transform, "CLEAR", new Vector2(17,-502), 100, () => { _notificationHistory.Clear(); _journalPageIndex = 0; Render(); });
        Button(timeline.transform, "REFRESH", new Vector2(126,-502), 100, CommandService.RefreshManual);
        // Switching the filter changes which entries count, so paging restarts at the first page.
        Button(timeline.transform, "ALL / MAJOR", new Vector2(235,-502), 100, () => { _journalMajorOnly = !_journalMajorOnly; _journalPageIndex = 0; Render(); });
        // Prev stops at page 0. Next, on the following line, only increments, leaving any upper
        // bound to the rendering code.
        Button(timeline.transform, "◀ PREV", new Vector2(344,-502), 100, () => { _journalPageIndex = Math.Max(0, _journalPageIndex - 1); Render(); });
        Button(timeline.transform, "NEXT ▶", new Vector2(453,-502), 108, () => { _journalPageIndex++; Render(); });
        ActivityText(identity.transform, "IDENTITY & DISPLAY", 18, new Vector2(17,-15), new Vector2(328,28)).color = GrimoireSkin.PerkShop;
        _journalIdentity = ActivityText(identity.transform, string.Empty, 14, new Vector2(17,-54), new Vector2(328,93));
        Button(identity.transform, "MY TITLES", new Vector2(17,-154), 155, OpenTitles);
        Button(identity.transform, "MY THEMES", new Vector2(181,-154), 164, OpenThemes);
        Button(identity.transform, "ONLINE TITLES", new Vector2(17,-194), 155, OpenOnlineTitles);
        Button(identity.transform, "ACHIEVEMENTS", new Vector2(181,-194), 164, OpenTitleAchievements);
        _localOverheadButton = Button(identity.transform, LocalOverheadLabel(), new Vector2(17,-234), 155, ToggleLocalOverhead);
        _localNameColorButton = Button(identity.transform, NameplateTitleService.LocalNameColorLabel(), new Vector2(181,-234), 164, CycleOverheadNameColor);
        // Setting this flag makes tab 3 show the settings page in place of the journal, in both
        // visibility and rendering.
        Button(identity.transform, "DISPLAY SETTINGS", new Vector2(17,-274), 328, () => { _journalSettingsOpen = true; Render(); });
        _journalConnection = ActivityText(identity.transform, string.Empty, 12, new Vector2(17,-336), new Vector2(328,159));
    }

    /// <summary>
    /// Builds three columns (HUD, appearance, accessibility) and moves the 14 existing option
    /// controls into them by index. Indices 0 to 13 are each placed exactly once.
    /// </summary>
    [HideFromIl2Cpp] private void BuildDisplaySettingsPage() {
        // With `SetParent(..., false)`, the control keeps its local values instead of its world
        // position. Anchored position and size are then overwritten, so the placement is relative
        // to the new column.
        void Move(int index, Transform parent, Vector2 at, Vector2 size) {
            var option = _optionControls[index];
            option.transform.SetParent(parent, false);
            var rect = option.GetComponent<RectTransform>();
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
        }
        _settingsPage = ActivityPage("Grimoire.Journal.DisplaySettings");
        var hudColumn = ActivityCard(_settingsPage.transform, Vector2.zero, new Vector2(340,550));
        var appearanceColumn = ActivityCard(_settingsPage.transform, new Vector2(352,0), new Vector2(290,550));
        var accessibilityColumn = ActivityCard(_settingsPage.transform, new Vector2(654,0), new Vector2(298,550));
        ActivityText(hudColumn.transform, "COMBAT HUD", 18, new Vector2(18,-17), new Vector2(306,28)).color = GrimoireSkin.PerkShop;
        _settingsHudText = ActivityText(hudColumn.transform, string.Empty, 14, new Vector2(18,-61), new Vector2(304,156));
        ActivityText(hudColumn.transform, "MOVE HUD", 14, new Vector2(18,-237), new Vector2(304,25)).color = GrimoireSkin.PerkShop;
        ActivityText(appearanceColumn.transform, "APPEARANCE", 18, new Vector2(18,-17), new Vector2(254,28)).color = GrimoireSkin.PerkShop;
        _settingsAppearanceText = ActivityText(appearanceColumn.transform, string.Empty, 14, new Vector2(18,-61), new Vector2(254,156));
        ActivityText(accessibilityColumn.transform, "ACCESSIBILITY", 18, new Vector2(18,-17), new Vector2(262,28)).color = GrimoireSkin.PerkShop;
        _settingsAccessibilityText = ActivityText(accessibilityColumn.transform, string.Empty, 14, new Vector2(18,-61), new Vector2(262,156));
        // With fewer than 14 controls, the columns and headings still exist but no control is
        // moved, so none are left half-arranged.
        if (_optionControls.Count < 14) return;
        // Four small controls in one row at x = 18, 95, 172 and 249. The last one ends at 316,
        // inside the 340-wide column.
        for (int i = 0; i < 4; i++) Move(i, hudColumn.transform, new Vector2(18 + i * 77, -275), new Vector2(67, 40));
        Move(4, hudColumn.transform, new Vector2(18,-335), new Vector2(145,38));
        Move(5, hudColumn.transform, new Vector2(173,-335), new Vector2(149,38));
        Move(10, hudColumn.transform, new Vector2(18,-412), new Vector2(304,38));
        Move(6, appearanceColumn.transform, new Vector2(18,-246), new Vector2(254,40));
        Move(11, appearanceColumn.transform, new Vector2(18,-296), new Vector2(254,40));
        Move(12, appearanceColumn.transform, new Vector2(18,-346), new Vector2(254,40));
        Move(7, accessibilityColumn.transform, new Vector2(18,-246), new Vector2(262,40));
        Move(8, accessibilityColumn.transform, new Vector2(18,-296), new Vector2(262,40));
        Move(9, accessibilityColumn.transform, new Vector2(18,-346), new Vector2(262,40));
        Move(13, accessibilityColumn.transform, new Vector2(18,-453), new Vector2(262,40));
    }

    /// <summary>
    /// The storefront card re-parents the existing offer rows into a grid. The preview card shows
    /// the selected offer with buy, theme-preview and history actions.
    /// </summary>
    [HideFromIl2Cpp] private void BuildEssenceShopPage() {
        _shopPage = ActivityPage("Grimoire.Shop.Storefront");
        var store = ActivityCard(_shopPage.transform, Vector2.zero, new Vector2(590,550));
        var preview = ActivityCard(_shopPage.transform, new Vector2(602,0), new Vector2(350,550));
        _shopHeading = ActivityText(store.transform, "ESSENCE SHOP", 18, new Vector2(17,-15), new Vector2(390,50));
        _shopHeading.color = GrimoireSkin.PerkShop;
        Button(store.transform, "CATEGORY", new Vector2(454,-16), 119, CycleShopCategory);
        // Each index into `_shopRows` is also used on `_shopRowLabels`, so the label list must be
        // at least as long as the row list.
        for (int i = 0; i < _shopRows.Count; i++) {
            _shopRows[i].transform.SetParent(store.transform, false);
            var row = _shopRows[i].GetComponent<RectTransform>();
            // `i % 2` picks the column and `i / 2` (integer division) picks the row. For example,
            // i=0 gives (15,-82), i=1 gives (295,-82), i=2 gives (15,-187) and i=3 gives
            // (295,-187).
            row.anchoredPosition = new Vector2(15 + i % 2 * (268 + 12), -82 - i / 2 * 105);
            row.sizeDelta = new Vector2(268,96);
            // Each label is nested inside its own row, so it moves with the row and sits 12,-9
            // from the row's corner.
            _shopRowLabels[i].transform.SetParent(_shopRows[i].transform, false);
            var label = _shopRowLabels[i].GetComponent<RectTransform>();
            label.anchoredPosition = new Vector2(12,-9);
            label.sizeDelta = new Vector2(244,76);
            _shopRowLabels[i].fontSize = 13;
            _shopRowLabels[i].resizeTextForBestFit = true;
            _shopRowLabels[i].resizeTextMinSize = 11;
            _shopRowLabels[i].resizeTextMaxSize = 13;
        }
        // Prev stops at offer page 0. Next only increments, and `Render` is called after either
        // change.
        Button(store.transform, "◀ PREV", new Vector2(15,-513), 95, () => { _shopOfferPage = Math.Max(0, _shopOfferPage - 1); Render(); });
        Button(store.transform, "NEXT ▶", new Vector2(480,-513), 95, () => { _shopOfferPage++; Render(); });
        ActivityText(preview.transform, "SELECTED OFFER", 18, new Vector2(17,-15), new Vector2(315,28)).color = GrimoireSkin.PerkShop;
        var visual = ActivityCard(preview.transform, new Vector2(17,-55), new Vector2(316,106));
        // A darker fill sets the preview box apart from the surrounding card.
        visual.GetComponent<Image>().color = new Color(.15f,.105f,.075f,.99f);
        _shopPreview = ActivityText(visual.transform, "", 16, new Vector2(14,-12), new Vector2(288,84));
        _shopDetails = ActivityText(preview.transform, string.Empty, 14, new Vector2(17,-177), new Vector2(316,236));
        _shopDetails.resizeTextForBestFit = true;
        _shopDetails.resizeTextMinSize = 11;
        _shopDetails.resizeTextMaxSize = 14;
        _shopBuyButton = Button(preview.transform, "BUY SELECTED OFFER", new Vector2(17,-430), 316, BuySelectedShopOffer);
        Button(preview.transform, "PREVIEW THEME", new Vector2(17,-470), 153, PreviewSelectedShopTheme);
        // The history is requested as a chat command, and a refresh is scheduled so the reply can
        // show up in the UI.
        Button(preview.transform, "PURCHASE HISTORY", new Vector2(179,-470), 154, () => { CommandService.Send(".relic shophistory"); ScheduleRefresh(); });
    }
    /// <summary>
    /// Splits admin tools into a target card (player, diagnostics, destructive) and an operations
    /// card (selected relic, progression). It moves the 13 existing admin controls by index, each
    /// index from 0 to 12 used once.
    /// </summary>
    [HideFromIl2Cpp] private void BuildAdminActivityPage() {
        void Move(int index, Transform parent, Vector2 position, Vector2 size) {
            var control = _adminControls[index];
            control.transform.SetParent(parent, false);
            var rect = control.GetComponent<RectTransform>();
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        _adminPage = ActivityPage("Grimoire.Admin.ControlDeck");
        var target = ActivityCard(_adminPage.transform, Vector2.zero, new Vector2(346,550));
        var operations = ActivityCard(_adminPage.transform, new Vector2(358,0), new Vector2(594,550));
        ActivityText(target.transform, "TARGET PLAYER", 18, new Vector2(18,-17), new Vector2(310,27)).color = GrimoireSkin.PerkShop;
        _adminContextText = ActivityText(target.transform, string.Empty, 14, new Vector2(18,-51), new Vector2(310,36));
        ActivityText(target.transform, "DIAGNOSTICS", 14, new Vector2(18,-155), new Vector2(310,24)).color = GrimoireSkin.PerkShop;
        // Reddish heading for the destructive section. Control 4 is placed under it at y -350,
        // apart from the diagnostics row.
        ActivityText(target.transform, "DESTRUCTIVE", 14, new Vector2(18,-318), new Vector2(310,24)).color = new Color(.92f,.45f,.45f);
        _adminOpsText = ActivityText(operations.transform, string.Empty, 14, new Vector2(18,-17), new Vector2(558,91));
        ActivityText(operations.transform, "SELECTED RELIC", 14, new Vector2(18,-118), new Vector2(558,24)).color = GrimoireSkin.PerkShop;
        ActivityText(operations.transform, "PROGRESSION", 14, new Vector2(18,-286), new Vector2(558,24)).color = GrimoireSkin.PerkShop;
        // With fewer than 13 controls, the headings are built but no control is moved.
        if (_adminControls.Count < 13) return;
        Move(0, target.transform, new Vector2(18,-96), new Vector2(310,34));
        // Controls 5, 6 and 7 form a row of three 98-wide buttons spaced 106 apart under
        // DIAGNOSTICS.
        Move(5, target.transform, new Vector2(18,-190), new Vector2(98,35));
        Move(6, target.transform, new Vector2(124,-190), new Vector2(98,35));
        Move(7, target.transform, new Vector2(230,-190), new Vector2(98,35));
        Move(4, target.transform, new Vector2(18,-350), new Vector2(310,38));
        Move(1, operations.transform, new Vector2(18,-153), new Vector2(128,36));
        Move(2, operations.transform, new Vector2(154,-153), new Vector2(128,36));
        Move(3, operations.transform, new Vector2(290,-153), new Vector2(128,36));
        Move(8, operations.transform, new Vector2(18,-196), new Vector2(196,36));
        Move(9, operations.transform, new Vector2(224,-196), new Vector2(196,36));
        Move(10, operations.transform, new Vector2(18,-322), new Vector2(160,36));
        Move(11, operations.transform, new Vector2(188,-322), new Vector2(160,36));
        Move(12, operations.transform, new Vector2(358,-322), new Vector2(160,36));
    }

    /// <summary>
    /// A page is active only when `visible` is true and it is the page for the current tab. On tab
    /// 3, the journal or the settings page is chosen by `_journalSettingsOpen`. Tabs 0 and 4, or
    /// any other value, hide every page in the list.
    /// </summary>
    [HideFromIl2Cpp] private void SetActivityPageVisibility(bool visible) {
        foreach (var page in _activityPages) page.SetActive(visible && ((_tab == 1 && page == _buildPage) || (_tab == 2 && page == _requiemPage) || (_tab == 3 && !_journalSettingsOpen && page == _journalPage) || (_tab == 3 && _journalSettingsOpen && page == _settingsPage) || (_tab == 5 && page == _shopPage) || (_tab == 6 && page == _adminPage)));
    }
    /// <summary>
    /// Uses the same tab-to-page mapping as `SetActivityPageVisibility`. Tabs without an activity
    /// page render nothing here.
    /// </summary>
    [HideFromIl2Cpp] private void RenderActivityPage(PlayerUiState state, RelicUiState selected) {
        if (_tab == 1) RenderLoadoutPage(state);
        else if (_tab == 2) RenderRequiemPage(state, selected);
        else if (_tab == 3 && _journalSettingsOpen) RenderDisplaySettingsPage();
        else if (_tab == 3) RenderJournalPage(state);
        else if (_tab == 5) RenderShopPage(state);
        else if (_tab == 6) RenderAdminActivityPage(state, selected);
    }
    [HideFromIl2Cpp] private void RenderLoadoutPage(PlayerUiState state) {
        // Returns early when the loadout page's text fields are not built, so rendering never
        // touches missing objects.
        if (_buildHeading == null || _buildConnectionText == null || _buildLoadoutHeading == null) return;
        // Sorting by name keeps the tile order stable between renders, whatever order the
        // dictionary returns.
        var equipped = state.Relics.Values.Where(x => x.Equipped).OrderBy(x => x.RelicName).ToArray();
        _buildHeading.text = $"<color=#d9b983><b>EQUIPPED RELICS</b></color>  <size=13>{equipped.Length}/{state.Slots} ACTIVE</size>";
        for (int i = 0; i < _buildRelicTiles.Count; i++) {
            bool owned = i < equipped.Length;
            // Shows max(slots, equipped) tiles, capped at 6. For example, Slots=3 with 4 equipped
            // shows tiles 0-3. Slots=5 with 2 equipped shows tiles 0-4, with tiles 2-4 drawn as
            // empty slots.
            _buildRelicTiles[i].SetActive(i < Math.Max(state.Slots, equipped.Length) && i < 6);
            _buildRelicLabels[i].text = owned
                ? $"<b>{Escape(equipped[i].RelicName)}</b>\n<size=10>{Tier(equipped[i].Tier)}  •  M{equipped[i].Mastery}\n{Escape(equipped[i].Evolution)}</size>"
                : "<color=#8b8792>EMPTY\nRELIC SLOT</color>";
            _buildRelicImages[i].sprite = owned ? RelicIconArt.Get(equipped[i].Id) : null;
            // Empty slots, or relics with no icon sprite, get a dark tint in place of a
            // white-tinted image.
            _buildRelicImages[i].color = _buildRelicImages[i].sprite == null ? new Color(.18f,.17f,.21f,1f) : Color.white;
            GrimoireSkin.CollectionTile(_buildRelicTiles[i], owned ? GrimoireSkin.Reliquary : GrimoireSkin.Muted, owned, true);
        }

        // Ceiling division into pages of four, with at least one page. For example, 0 loadouts
        // gives 1 page and 5 loadouts gives (5+3)/4 = 2 pages.
        int pageCount = Math.Max(1, (state.Loadouts.Count + 3) / 4);
        if (_loadoutEmptyState != null) _loadoutEmptyState.gameObject.SetActive(state.Loadouts.Count == 0);
        // Clamping pulls the page back into range when loadouts are removed or the page index
        // overshoots.
        _loadoutPage = Math.Clamp(_loadoutPage, 0, pageCount - 1);
        _buildLoadoutHeading.text = $"<color=#d9b983><b>SAVED LOADOUTS</b></color>  <size=12>PAGE {_loadoutPage + 1}/{pageCount}  •  {state.LoadoutSwitchCost} ESSENCE  •  {state.LoadoutSwitchCooldown}s CD</size>";
        for (int i = 0; i < 4; i++) {
            // Page 1, slot 2 maps to loadout index 1*4+2 = 6. Tiles past the end of the list are
            // hidden.
            int index = _loadoutPage * 4 + i;
            var tile = _buildLoadoutTiles[i];
            bool visible = index < state.Loadouts.Count;
            tile.SetActive(visible);
            if (!visible) continue;
            var loadout = state.Loadouts[index];
            // A loadout is highlighted when its name matches the name field's text, ignoring case.
            bool selected = string.Equals(loadout.Name, _loadoutName?.text, StringComparison.OrdinalIgnoreCase);
            _buildLoadoutLabels[i].text = $"<b>{Escape(loadout.Name)}</b>   <size=11>{Escape(string.Join("  •  ", loadout.RelicIds.Select(id => RelicDisplayName(state, id))))}</size>";
            GrimoireSkin.CollectionTile(tile, GrimoireSkin.Reliquary, selected, true);
        }

        var bonuses = new List<string> { "<color=#cba9e1><b>ARCHETYPES</b></color>" };
        // Lists the three archetypes with the highest counts, marking active ones with a diamond.
        bonuses.AddRange(state.Archetypes.OrderByDescending(x => x.Count).Take(3).Select(x => $"{Escape(x.Name)}   {x.Count}/3{(x.Active ? "  ◆" : "")}"));
        if (state.Archetypes.Count == 0) bonuses.Add("None active");
        bonuses.Add("\n<color=#cba9e1><b>SETS & SYNERGIES</b></color>");
        // Up to three set names are listed, then up to three synergy lines are appended below
        // them. "No active set" appears only when there are no sets.
        bonuses.AddRange(state.ActiveSets.Count == 0 ? new[] { "No active set" } : state.ActiveSets.Take(3).Select(Escape));
        bonuses.AddRange(state.ActiveSynergies.Take(3).Select(x => "<color=#81d8d0>◆ " + Escape(x.Name) + "</color>"));
        bonuses.Add("\n<color=#d9b983><b>LEGENDARY RESONANCE</b></color>");
        bonuses.AddRange(state.LegendaryResonances.Where(x => x.Active).Take(2).Select(x => Escape(x.Name)));
        // The placeholder is added only when no resonance is active. When some are, at most two
        // are listed above.
        if (!state.LegendaryResonances.Any(x => x.Active)) bonuses.Add("None active");
        _buildConnectionText.text = string.Join("\n", bonuses);
    }
}
