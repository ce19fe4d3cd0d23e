/*
 * Lays out the Grimoire panel's activity pages: Requiem operations, journal and identity, display
 * settings, essence shop and the admin control deck. Each page is built from cards, text blocks
 * and buttons placed at fixed anchored positions, and chooses which page is visible and which one
 * to fill from the current tab. The Build methods store text and button references in fields, and
 * the Render methods later write player state into those same fields. SetActivityPageVisibility
 * and RenderActivityPage share one tab mapping, in which tab 3 switches between journal and
 * settings on _journalSettingsOpen. The settings and admin pages take their controls from
 * _optionControls and _adminControls and reparent them instead of creating them.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.Attributes;
using Grimoire.Models;
using Grimoire.Services;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// HideFromIl2Cpp keeps this method out of the IL2CPP type registration done by Il2CppInterop,
    /// so it is callable only from managed code.
    /// </summary>
    [HideFromIl2Cpp]
    private void BuildRequiemPage()
    {
        _requiemPage = ActivityPage("Grimoire.Requiem.Operations");
        // The hunt card fills the left column at full height. The trial and evolution cards stack
        // in a right column starting at x 469, which is 455 plus a 14-pixel gap. The evolution
        // card starts at -279, which is the trial card's 267 height plus 12, so the two leave a
        // 12-pixel gap between them.
        var huntCard = ActivityCard(_requiemPage.transform, Vector2.zero, new Vector2(455, 550));
        var trialCard = ActivityCard(_requiemPage.transform, new Vector2(469, 0), new Vector2(483, 267));
        var evolutionCard = ActivityCard(_requiemPage.transform, new Vector2(469, -279), new Vector2(483, 271));
        var huntHeading = ActivityText(huntCard.transform, "I  /  REQUIEM HUNT", 19, new Vector2(19, -18), new Vector2(416, 30));
        huntHeading.color = GrimoireSkin.PerkShop;
        var trialHeading = ActivityText(trialCard.transform, "II  /  RELIC TRIAL", 18, new Vector2(19, -15), new Vector2(445, 28));
        trialHeading.color = GrimoireSkin.PerkShop;
        var evolutionHeading = ActivityText(evolutionCard.transform, "III  /  EVOLUTION", 18, new Vector2(19, -15), new Vector2(445, 28));
        evolutionHeading.color = GrimoireSkin.PerkShop;
        _huntBrief = ActivityText(huntCard.transform, string.Empty, 14, new Vector2(19, -70), new Vector2(417, 335));
        _trialBrief = ActivityText(trialCard.transform, string.Empty, 13, new Vector2(19, -51), new Vector2(445, 145));
        _evolutionBrief = ActivityText(evolutionCard.transform, string.Empty, 13, new Vector2(19, -51), new Vector2(445, 155));
        // The three briefs get best-fit sizing between 11 and 14 points, so longer text shrinks
        // inside its fixed rectangle instead of spilling past it.
        foreach (var text in new[] { _huntBrief, _trialBrief, _evolutionBrief })
        {
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 11;
            text.resizeTextMaxSize = 14;
        }
        // The lambda reads _huntTierMenu when the button is clicked, not when it is built. The
        // menu is only assigned further down, and the null check covers any click before that
        // assignment.
        _huntTierSelectorButton = Button(huntCard.transform, "SELECT HUNT TIER  ▾", new Vector2(19, -425), 417, () =>
        {
            if (_huntTierMenu != null) _huntTierMenu.SetActive(!_huntTierMenu.activeSelf);
        });
        Button(huntCard.transform, "HUNT DETAILS", new Vector2(19, -471), 198, ShowHuntDetails);
        // _huntDifficulty is read at click time, so whichever tier was last picked in the tier
        // menu is the one the hunt starts with.
        _requiemHuntButton = Button(huntCard.transform, "START HUNT", new Vector2(226, -471), 210, () => Hunt(_huntDifficulty));
        Button(trialCard.transform, "TRIAL DETAILS", new Vector2(19, -211), 215, ShowTrialDetails);
        _requiemTrialButton = Button(trialCard.transform, "START TRIAL", new Vector2(245, -211), 219, () => RelicCommand("trial"));
        _requiemEvolutionButton = Button(evolutionCard.transform, "EVOLUTION PATHS", new Vector2(19, -215), 215, OpenEvolutionPaths);
        _requiemImprintButton = Button(evolutionCard.transform, "IMPRINT", new Vector2(245, -215), 219, OpenAspectWindow);
        // The tier menu spans y -233 to -417 inside the hunt card, just above the selector button
        // at -425. It is created after the brief, so as a later sibling it draws over the lower
        // part of the brief while it is open.
        _huntTierMenu = ActivityCard(huntCard.transform, new Vector2(19, -233), new Vector2(417, 184));
        var tierHeading = ActivityText(_huntTierMenu.transform, "CHOOSE DIFFICULTY", 13, new Vector2(13, -9), new Vector2(390, 22));
        tierHeading.color = GrimoireSkin.PerkShop;
        // Tiers run from 1 to 4 inclusive, and _huntTierButtons ends up in tier order, so list
        // index 0 is tier 1.
        for (var tier = 1; tier <= 4; tier++)
        {
            // The copy is needed because a C# for loop has a single tier variable shared by all
            // closures. Without it, every option would see the value tier has after the loop ends,
            // which is 5.
            var value = tier;
            // Options step down 36 pixels from -33: tier 1 sits at -33 and tier 4 at -141, and
            // each sits below the heading at -9.
            var option = Button(_huntTierMenu.transform, HuntTierName(tier).ToUpperInvariant(),
                new Vector2(13, -33 - (tier - 1) * 36), 391, () =>
                {
                    // Picking a tier stores it, closes the menu and re-renders, so the labels that
                    // depend on the tier pick up the new choice.
                    _huntDifficulty = value;
                    _huntTierMenu.SetActive(false);
                    Render();
                });
            _huntTierButtons.Add(option);
        }
        // The menu starts hidden, and only the selector button toggles it open.
        _huntTierMenu.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void BuildJournalPage()
    {
        _journalPage = ActivityPage("Grimoire.Journal.Identity");
        var log = ActivityCard(_journalPage.transform, Vector2.zero, new Vector2(578, 550));
        var identity = ActivityCard(_journalPage.transform, new Vector2(590, 0), new Vector2(362, 550));
        _journalHeading = ActivityText(log.transform, "ACTIVITY TIMELINE", 18, new Vector2(17, -15), new Vector2(536, 28));
        _journalHeading.color = GrimoireSkin.PerkShop;
        // Seven timeline rows step down 62 pixels from -57. Row 6 starts at -429 and ends at -485,
        // which leaves room for the button bar at -502. Each row's label is added to
        // _journalEventLabels at the same index as its row.
        for (var row = 0; row < 7; row++)
        {
            var entry = Box(log.transform,
                new Vector2(17, -57 - row * 62),
                new Vector2(544, 56));
            GrimoireSkin.CollectionTile(entry, GrimoireSkin.Reliquary, false, true);
            var label = ActivityText(entry.transform, string.Empty, 12, new Vector2(11, -5), new Vector2(522, 48));
            _journalEventLabels.Add(label);
        }
        // The empty-state message sits centred over the row area rather than in a slot of its own.
        _journalEmptyState = ActivityText(log.transform,
            "NO JOURNAL ENTRIES YET\n\nRelic discoveries, Hunts, Trials, and other major events will appear here during this session.",
            15, new Vector2(74, -185), new Vector2(430, 140));
        _journalEmptyState.alignment = TextAnchor.MiddleCenter;
        _journalEmptyState.color = GrimoireSkin.Muted;
        // Clearing the history also resets the page index to 0, so the journal does not stay on a
        // page that no longer has entries.
        Button(log.transform, "CLEAR", new Vector2(17, -502), 100, () => { _notificationHistory.Clear(); _journalPageIndex = 0; Render(); });
        Button(log.transform, "REFRESH", new Vector2(126, -502), 100, CommandService.RefreshManual);
        // Switching between all entries and major ones changes how many entries there are, so
        // paging restarts at the first page.
        Button(log.transform, "ALL / MAJOR", new Vector2(235, -502), 100, () => { _journalMajorOnly = !_journalMajorOnly; _journalPageIndex = 0; Render(); });
        // PREV clamps at 0. NEXT below increments with no upper bound, and the page index is only
        // clamped at the lower end here.
        Button(log.transform, "◀ PREV", new Vector2(344, -502), 100, () => { _journalPageIndex = Math.Max(0, _journalPageIndex - 1); Render(); });
        Button(log.transform, "NEXT ▶", new Vector2(453, -502), 108, () => { _journalPageIndex++; Render(); });

        var identityHeading = ActivityText(identity.transform, "IDENTITY & DISPLAY", 18, new Vector2(17, -15), new Vector2(328, 28));
        identityHeading.color = GrimoireSkin.PerkShop;
        _journalIdentity = ActivityText(identity.transform, string.Empty, 14, new Vector2(17, -54), new Vector2(328, 93));
        Button(identity.transform, "MY TITLES", new Vector2(17, -154), 155, OpenTitles);
        Button(identity.transform, "MY THEMES", new Vector2(181, -154), 164, OpenThemes);
        Button(identity.transform, "ONLINE TITLES", new Vector2(17, -194), 155, OpenOnlineTitles);
        Button(identity.transform, "ACHIEVEMENTS", new Vector2(181, -194), 164, OpenTitleAchievements);
        // Both identity toggles are kept in fields so their text can be replaced later. The label
        // passed here is only the one that applies at build time.
        _localOverheadButton = Button(identity.transform, LocalOverheadLabel(), new Vector2(17, -234), 155, ToggleLocalOverhead);
        _localNameColorButton = Button(identity.transform, NameplateTitleService.LocalNameColorLabel(), new Vector2(181, -234), 164, CycleOverheadNameColor);
        // This flag makes both SetActivityPageVisibility and RenderActivityPage use the settings
        // page instead of the journal for tab 3.
        Button(identity.transform, "DISPLAY SETTINGS", new Vector2(17, -274), 328, () => { _journalSettingsOpen = true; Render(); });
        _journalConnection = ActivityText(identity.transform, string.Empty, 12, new Vector2(17, -336), new Vector2(328, 159));
    }

    [HideFromIl2Cpp]
    private void BuildDisplaySettingsPage()
    {
        // SetParent with worldPositionStays false puts the control into the new parent's local
        // space, so the anchored position and size set next are relative to the target card.
        void Move(int index, Transform parent, Vector2 at, Vector2 size)
        {
            var option = _optionControls[index];
            option.transform.SetParent(parent, false);
            var rect = option.GetComponent<RectTransform>();
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
        }

        _settingsPage = ActivityPage("Grimoire.Journal.DisplaySettings");
        var hud = ActivityCard(_settingsPage.transform, Vector2.zero, new Vector2(340, 550));
        var appearance = ActivityCard(_settingsPage.transform, new Vector2(352, 0), new Vector2(290, 550));
        var accessibility = ActivityCard(_settingsPage.transform, new Vector2(654, 0), new Vector2(298, 550));

        var hudHeading = ActivityText(hud.transform, "COMBAT HUD", 18, new Vector2(18, -17), new Vector2(306, 28));
        hudHeading.color = GrimoireSkin.PerkShop;
        _settingsHudText = ActivityText(hud.transform, string.Empty, 14, new Vector2(18, -61), new Vector2(304, 156));
        var moveHeading = ActivityText(hud.transform, "MOVE HUD", 14, new Vector2(18, -237), new Vector2(304, 25));
        moveHeading.color = GrimoireSkin.PerkShop;

        var appearanceHeading = ActivityText(appearance.transform, "APPEARANCE", 18, new Vector2(18, -17), new Vector2(254, 28));
        appearanceHeading.color = GrimoireSkin.PerkShop;
        _settingsAppearanceText = ActivityText(appearance.transform, string.Empty, 14, new Vector2(18, -61), new Vector2(254, 156));

        var accessibilityHeading = ActivityText(accessibility.transform, "ACCESSIBILITY", 18, new Vector2(18, -17), new Vector2(262, 28));
        accessibilityHeading.color = GrimoireSkin.PerkShop;
        _settingsAccessibilityText = ActivityText(accessibility.transform, string.Empty, 14, new Vector2(18, -61), new Vector2(262, 156));

        // Indices up to 13 are used below, so at least 14 controls are needed. With fewer, nothing
        // is moved and the controls stay where they were.
        if (_optionControls.Count >= 14)
        {
            // Four 67-wide buttons step 77 apart, at x 18, 95, 172 and 249, so the last one ends
            // at 316, inside the 340-wide HUD card.
            for (var column = 0; column < 4; column++)
                Move(column, hud.transform, new Vector2(18 + column * 77, -275), new Vector2(67, 40));
            // Controls 4 and 5 share a row. Control 10 takes the full 304 width lower down, so the
            // control index does not follow the on-screen order.
            Move(4, hud.transform, new Vector2(18, -335), new Vector2(145, 38));
            Move(5, hud.transform, new Vector2(173, -335), new Vector2(149, 38));
            Move(10, hud.transform, new Vector2(18, -412), new Vector2(304, 38));

            // The appearance column holds controls 6, 11 and 12, and the accessibility column
            // holds 7, 8, 9 and 13. Each column steps 50 pixels between its first three rows.
            Move(6, appearance.transform, new Vector2(18, -246), new Vector2(254, 40));
            Move(11, appearance.transform, new Vector2(18, -296), new Vector2(254, 40));
            Move(12, appearance.transform, new Vector2(18, -346), new Vector2(254, 40));

            Move(7, accessibility.transform, new Vector2(18, -246), new Vector2(262, 40));
            Move(8, accessibility.transform, new Vector2(18, -296), new Vector2(262, 40));
            Move(9, accessibility.transform, new Vector2(18, -346), new Vector2(262, 40));
            Move(13, accessibility.transform, new Vector2(18, -453), new Vector2(262, 40));
        }
    }

    [HideFromIl2Cpp]
    private void BuildEssenceShopPage()
    {
        _shopPage = ActivityPage("Grimoire.Shop.Storefront");
        var offers = ActivityCard(_shopPage.transform, Vector2.zero, new Vector2(590, 550));
        var detail = ActivityCard(_shopPage.transform, new Vector2(602, 0), new Vector2(350, 550));
        _shopHeading = ActivityText(offers.transform, "ESSENCE SHOP", 18, new Vector2(17, -15), new Vector2(390, 50));
        _shopHeading.color = GrimoireSkin.PerkShop;
        Button(offers.transform, "CATEGORY", new Vector2(454, -16), 119, CycleShopCategory);
        // Offers form a two-column grid with x = 15 + (index % 2) * 280 and y = -82 - (index / 2)
        // * 105. For example, index 3 lands at (295, -187). Each label moves into its row at inset
        // (12, -9). Labels are indexed with the same index as rows, so _shopRowLabels needs at
        // least _shopRows.Count entries.
        for (var index = 0; index < _shopRows.Count; index++)
        { _shopRows[index].transform.SetParent(offers.transform, false); var r=_shopRows[index].GetComponent<RectTransform>(); r.anchoredPosition=new Vector2(15+(index%2)*280,-82-(index/2)*105); r.sizeDelta=new Vector2(268,96); _shopRowLabels[index].transform.SetParent(_shopRows[index].transform,false); var t=_shopRowLabels[index].GetComponent<RectTransform>(); t.anchoredPosition=new Vector2(12,-9); t.sizeDelta=new Vector2(244,76); _shopRowLabels[index].fontSize=13;_shopRowLabels[index].resizeTextForBestFit=true;_shopRowLabels[index].resizeTextMinSize=11;_shopRowLabels[index].resizeTextMaxSize=13; }
        // PREV clamps the offer page at 0, while NEXT increments with no upper bound here.
        Button(offers.transform, "◀ PREV", new Vector2(15, -513), 95, () => { _shopOfferPage = Math.Max(0, _shopOfferPage - 1); Render(); });
        Button(offers.transform, "NEXT ▶", new Vector2(480, -513), 95, () => { _shopOfferPage++; Render(); });
        var detailHeading = ActivityText(detail.transform, "SELECTED OFFER", 18, new Vector2(17, -15), new Vector2(315, 28));
        detailHeading.color = GrimoireSkin.PerkShop;
        // The preview box overrides its card's Image color with a darker tint, so it reads apart
        // from the detail card around it.
        var previewBox=ActivityCard(detail.transform,new Vector2(17,-55),new Vector2(316,106)); previewBox.GetComponent<Image>().color=new Color(.150f,.105f,.075f,.99f);
        _shopPreview=ActivityText(previewBox.transform,"",16,new Vector2(14,-12),new Vector2(288,84));
        _shopDetails = ActivityText(detail.transform, string.Empty, 14, new Vector2(17, -177), new Vector2(316, 236));
        _shopDetails.resizeTextForBestFit = true;
        _shopDetails.resizeTextMinSize = 11;
        _shopDetails.resizeTextMaxSize = 14;
        _shopBuyButton = Button(detail.transform, "BUY SELECTED OFFER", new Vector2(17, -430), 316, BuySelectedShopOffer);
        Button(detail.transform, "PREVIEW THEME", new Vector2(17, -470), 153, PreviewSelectedShopTheme);
        // The history request goes out as a chat-style command, and a refresh is scheduled instead
        // of re-rendering at once.
        Button(detail.transform, "PURCHASE HISTORY", new Vector2(179, -470), 154, () => { CommandService.Send(".relic shophistory"); ScheduleRefresh(); });
    }

    [HideFromIl2Cpp]
    private void BuildAdminActivityPage()
    {
        // This Move works the same way as the one in the settings page, but it takes its controls
        // from _adminControls.
        void Move(int index, Transform parent, Vector2 position, Vector2 size)
        {
            var control = _adminControls[index];
            control.transform.SetParent(parent, false);
            var rect = control.GetComponent<RectTransform>();
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
        _adminPage = ActivityPage("Grimoire.Admin.ControlDeck");
        var target = ActivityCard(_adminPage.transform, Vector2.zero, new Vector2(346, 550));
        var operations = ActivityCard(_adminPage.transform, new Vector2(358, 0), new Vector2(594, 550));
        var targetHeading = ActivityText(target.transform, "TARGET PLAYER", 18, new Vector2(18, -17), new Vector2(310, 27));
        targetHeading.color = GrimoireSkin.PerkShop;
        _adminContextText = ActivityText(target.transform, string.Empty, 14, new Vector2(18, -51), new Vector2(310, 36));
        var playerDiagnosticsHeading = ActivityText(target.transform, "DIAGNOSTICS", 14, new Vector2(18, -155), new Vector2(310, 24));
        playerDiagnosticsHeading.color = GrimoireSkin.PerkShop;
        var destructiveHeading = ActivityText(target.transform, "DESTRUCTIVE", 14, new Vector2(18, -318), new Vector2(310, 24));
        // The destructive heading is the only heading on this page that uses a red color instead
        // of PerkShop.
        destructiveHeading.color = new Color(.92f, .45f, .45f);
        _adminOpsText = ActivityText(operations.transform, string.Empty, 14, new Vector2(18, -17), new Vector2(558, 91));
        var selectedHeading = ActivityText(operations.transform, "SELECTED RELIC", 14, new Vector2(18, -118), new Vector2(558, 24));
        selectedHeading.color = GrimoireSkin.PerkShop;
        var opsDiagnosticsHeading = ActivityText(operations.transform, "PROGRESSION", 14, new Vector2(18, -286), new Vector2(558, 24));
        opsDiagnosticsHeading.color = GrimoireSkin.PerkShop;
        // Indices up to 12 are used, so at least 13 controls are needed. With fewer, the controls
        // keep their current parent and placement.
        if (_adminControls.Count >= 13)
        {
            // Control 0 sits under the context text. Controls 5, 6 and 7 form a diagnostics row of
            // 98-wide buttons stepping 106 apart. Control 4 sits alone under the destructive
            // heading at -318.
            Move(0, target.transform, new Vector2(18, -96), new Vector2(310, 34));
            Move(5, target.transform, new Vector2(18, -190), new Vector2(98, 35));
            Move(6, target.transform, new Vector2(124, -190), new Vector2(98, 35));
            Move(7, target.transform, new Vector2(230, -190), new Vector2(98, 35));
            Move(4, target.transform, new Vector2(18, -350), new Vector2(310, 38));
            // Controls 1, 2 and 3 form the selected-relic row, stepping 136 apart (128 wide plus
            // 8). Controls 8 and 9 sit below them, and controls 10 to 12 form the progression row.
            Move(1, operations.transform, new Vector2(18, -153), new Vector2(128, 36));
            Move(2, operations.transform, new Vector2(154, -153), new Vector2(128, 36));
            Move(3, operations.transform, new Vector2(290, -153), new Vector2(128, 36));
            Move(8, operations.transform, new Vector2(18, -196), new Vector2(196, 36));
            Move(9, operations.transform, new Vector2(224, -196), new Vector2(196, 36));
            Move(10, operations.transform, new Vector2(18, -322), new Vector2(160, 36));
            Move(11, operations.transform, new Vector2(188, -322), new Vector2(160, 36));
            Move(12, operations.transform, new Vector2(358, -322), new Vector2(160, 36));
        }
    }

    [HideFromIl2Cpp]
    private void SetActivityPageVisibility(bool visible)
    {
        // A page is active only when visible is true and it is the page for the current tab, so
        // passing false hides every page. Tab 3 picks the journal or the settings page through
        // _journalSettingsOpen. Tab 4, and any tab not listed, shows none of these pages.
        foreach (var page in _activityPages)
            page.SetActive(visible && ((_tab == 1 && page == _buildPage)
                || (_tab == 2 && page == _requiemPage)
                || (_tab == 3 && !_journalSettingsOpen && page == _journalPage)
                || (_tab == 3 && _journalSettingsOpen && page == _settingsPage)
                || (_tab == 5 && page == _shopPage)
                || (_tab == 6 && page == _adminPage)));
    }

    [HideFromIl2Cpp]
    private void RenderActivityPage(PlayerUiState state, RelicUiState? selected)
    {
        // The dispatch follows the same tab mapping as SetActivityPageVisibility. The selected
        // relic is passed only to the Requiem and admin renders, and other tab values render
        // nothing here.
        if (_tab == 1) { RenderLoadoutPage(state); return; }
        if (_tab == 2) { RenderRequiemPage(state, selected); return; }
        if (_tab == 3)
        {
            if (_journalSettingsOpen) { RenderDisplaySettingsPage(); return; }
            RenderJournalPage(state);
            return;
        }
        if (_tab == 5) { RenderShopPage(state); return; }
        if (_tab == 6) RenderAdminActivityPage(state, selected);
    }

    [HideFromIl2Cpp]
    private void RenderLoadoutPage(PlayerUiState state)
    {
        // Returns early when the loadout widgets have not been created, so this is a no-op before
        // the build.
        if (_buildHeading == null || _buildConnectionText == null || _buildLoadoutHeading == null) return;
        // Equipped relics are sorted by name, so the order of the tiles stays the same from one
        // render to the next.
        var equipped = state.Relics.Values.Where(x => x.Equipped).OrderBy(x => x.RelicName).ToArray();
        _buildHeading.text = $"<color=#d9b983><b>EQUIPPED RELICS</b></color>  <size=13>{equipped.Length}/{state.Slots} ACTIVE</size>";
        for (var index = 0; index < _buildRelicTiles.Count; index++)
        {
            var hasRelic = index < equipped.Length;
            // A tile shows when its index is below both the larger of Slots and the equipped
            // count, and 6. For example, with 4 slots and 2 equipped, tiles 0 to 3 show, and tiles
            // 2 and 3 read as empty slots.
            _buildRelicTiles[index].SetActive(index < Math.Max(state.Slots, equipped.Length) && index < 6);
            _buildRelicLabels[index].text = hasRelic
                ? $"<b>{Escape(equipped[index].RelicName)}</b>\n<size=10>{Tier(equipped[index].Tier)}  •  M{equipped[index].Mastery}\n{Escape(equipped[index].Evolution)}</size>"
                : "<color=#8b8792>EMPTY\nRELIC SLOT</color>";
            _buildRelicImages[index].sprite = hasRelic ? RelicIconArt.Get(equipped[index].Id) : null;
            // The grey tint applies whenever the sprite is null, whether the slot is empty or no
            // art came back for an equipped relic.
            _buildRelicImages[index].color = _buildRelicImages[index].sprite == null
                ? new Color(.18f, .17f, .21f)
                : Color.white;
            GrimoireSkin.CollectionTile(_buildRelicTiles[index],
                hasRelic ? GrimoireSkin.Reliquary : GrimoireSkin.Muted,
                hasRelic, true);
        }
        // The page count is the ceiling of the loadout count divided by 4, with a minimum of 1. So
        // 0 or 4 loadouts give 1 page, and 5 give 2.
        var loadoutPages = Math.Max(1, (state.Loadouts.Count + 3) / 4);
        if (_loadoutEmptyState != null) _loadoutEmptyState.gameObject.SetActive(state.Loadouts.Count == 0);
        // Clamping keeps the stored page in range after loadouts are removed, for example when
        // going from 2 pages back to 1.
        _loadoutPage = Math.Clamp(_loadoutPage, 0, loadoutPages - 1);
        _buildLoadoutHeading.text = $"<color=#d9b983><b>SAVED LOADOUTS</b></color>  <size=12>PAGE {_loadoutPage + 1}/{loadoutPages}  •  {state.LoadoutSwitchCost} ESSENCE  •  {state.LoadoutSwitchCooldown}s CD</size>";
        for (var index = 0; index < 4; index++)
        {
            // Tile slot index maps to loadout page * 4 + index. For example, page 1, tile 2 shows
            // loadout 6.
            var loadoutIndex = _loadoutPage * 4 + index;
            var visible = loadoutIndex < state.Loadouts.Count;
            _buildLoadoutTiles[index].SetActive(visible);
            if (!visible) continue;
            var loadout = state.Loadouts[loadoutIndex];
            // A loadout is highlighted when its name matches the loadout name field, ignoring
            // case. A null field text matches no loadout that has a name.
            var selectedLoadout = string.Equals(loadout.Name, _loadoutName?.text,
                StringComparison.OrdinalIgnoreCase);
            _buildLoadoutLabels[index].text = $"<b>{Escape(loadout.Name)}</b>   <size=11>{Escape(string.Join("  •  ", loadout.RelicIds.Select(id => RelicDisplayName(state, id))))}</size>";
            GrimoireSkin.CollectionTile(_buildLoadoutTiles[index], GrimoireSkin.Reliquary,
                selectedLoadout, true);
        }
        // The panel text is built as lines and joined with newlines. Every name goes through
        // Escape before it is wrapped in rich-text tags.
        var conn = new List<string>(16) { "<color=#cba9e1><b>ARCHETYPES</b></color>" };
        // Shows the top three archetypes by count as count/3, with a diamond on the active ones.
        // "None active" appears only when the list is empty, not when all entries are inactive.
        conn.AddRange(state.Archetypes.OrderByDescending(x => x.Count).Take(3).Select(x => $"{Escape(x.Name)}   {x.Count}/3{(x.Active ? "  ◆" : "")}"));
        if (state.Archetypes.Count == 0) conn.Add("None active");
        conn.Add("\n<color=#cba9e1><b>SETS & SYNERGIES</b></color>");
        // Sets fall back to "No active set" when there are none. Synergies add up to three lines
        // and have no placeholder.
        conn.AddRange(state.ActiveSets.Count > 0 ? state.ActiveSets.Take(3).Select(Escape) : new[] { "No active set" });
        conn.AddRange(state.ActiveSynergies.Take(3).Select(x => $"<color=#81d8d0>◆ {Escape(x.Name)}</color>"));
        conn.Add("\n<color=#d9b983><b>LEGENDARY RESONANCE</b></color>");
        // Up to two active resonances are listed, and "None active" is added only when none of
        // them is active.
        conn.AddRange(state.LegendaryResonances.Where(x => x.Active).Take(2).Select(x => Escape(x.Name)));
        if (!state.LegendaryResonances.Any(x => x.Active)) conn.Add("None active");
        _buildConnectionText.text = string.Join("\n", conn);
    }
}
