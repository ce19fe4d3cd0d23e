/*
 * Builds and drives the Grimoire overlay: a screen-space canvas holding the draggable main window
 * with its tab rail, relic selector and two cards, the modal dialogs, the combat HUD, the launcher
 * strip, toasts and a tooltip. Build creates the whole tree in one pass and keeps every widget in
 * fields and parallel lists. The renderers index those lists by position, so the order they are
 * filled here is the row order the renderers rely on. Render draws either the full window or only
 * the HUD. Most actions read the selected relic, send a ".relic" chat command and pull the next
 * state refresh forward. Risky actions go through a two-click confirmation that remembers the
 * pending action for 8 seconds, and server replies appear as short-lived toasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using Grimoire.Services;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// All sizes are in the 1920×1080 reference units set on the canvas scaler; the content offsets
    /// in Build are derived from the window and rail widths.
    /// </summary>
    private const float WindowWidth = 1224f;
    private const float WindowHeight = 730f;
    private const float RailWidth = 200f;
    private const float HudWidth = 458f;
    /// <summary>
    /// A button's index here is the value stored in _tab, so the order matters; index 6, ADMIN, is
    /// the button Build hides.
    /// </summary>
    private static readonly string[] TabNames = { "COLLECTION", "BUILDCRAFT", "REQUIEM", "JOURNAL", "ARTIFACTS", "SHOP", "ADMIN" };
    private static readonly string[] CodexPageNames = { "OVERVIEW", "MASTERY", "AWAKENED", "EVOLUTION", "IMPRINT" };
    /// <summary>
    /// The CATEGORY button in the titles dialog steps through these in order and wraps from the
    /// last back to ALL.
    /// </summary>
    private static readonly string[] TitleCategoryFilters = { "ALL", "Relic Mastery", "Trials", "Requiem Hunts", "Relic Collection", "Ascended Relics", "Ultimate Mastery", "Curios", "Zalsavio", "Achievements" };
    /// <summary>
    /// Index i is the evolution card's position and the family name ChooseEvolutionPath sends; the
    /// CHOOSE button labels are these names upper-cased.
    /// </summary>
    private static readonly string[] EvolutionFamilies = { "Power", "Dominion", "Corruption" };

    /// <summary>
    /// Builds the whole visual tree once: the canvas, the window with its side rail and pages, the
    /// modal windows, the combat HUD, the launcher strip, toasts and the tooltip. A rebuild first
    /// drops the old canvas, so no list keeps widgets of a destroyed tree.
    /// </summary>
    [HideFromIl2Cpp]
    private void Build()
    {
        if (_canvas != null) Destroy(_canvas.gameObject);
        // Listing them as IList lets one loop clear lists of different element types; every list
        // that receives widgets further down has to be named here, or a rebuild would append to
        // stale entries.
        foreach (var list in new System.Collections.IList[]
                 {
                     _themedButtonImages, _themedButtonLabels, _mainNavigation, _collectionControls, _collectionRows,
                     _collectionRowLabels, _collectionRowMetaLabels, _collectionRowIcons, _collectionRowIconArts,
                     _collectionRowIconFrames, _collectionRowIds, _adminControls, _buildControls, _endgameControls,
                     _journalControls, _optionControls, _artifactControls, _artifactSlots, _artifactSupportControls,
                     _artifactSlotLabels, _shopControls, _shopRows, _shopRowLabels, _titleRows, _titleRowNames,
                     _titleTileLabels, _onlineTitleCards, _onlineTitleCardLabels, _evolutionCards,
                     _evolutionChoiceButtons, _rightCardTrim, _rightCardInnerTrim, _hudHoverRows, _hudHoverIds,
                     _toastPanels, _toastTexts
                 })
            list.Clear();
        // The imprint buttons are stored by choice key rather than in a list, so they are cleared
        // on their own.
        _imprintChoiceButtons.Clear();

        var root = new GameObject("Grimoire.Canvas");
        _canvas = root.AddComponent<Canvas>();
        var scaler = root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.overrideSorting = true;
        // 32767 is the highest sorting order Unity accepts, so the overlay draws above any other
        // canvas.
        _canvas.sortingOrder = 32767;
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Every position and size below is given in these reference units, and the scaler
        // stretches them to the real screen.
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        DontDestroyOnLoad(root);
        var canvas = root.transform;

        // The HUD and launcher are created first, so they are earlier siblings and draw under the
        // window, dialogs, toasts and tooltip added later.
        BuildHud(canvas);
        BuildLauncherStrip(canvas);

        // The window is centred on the canvas; GrimoireWindowX/Y hold its offset from the centre.
        _panel = Box(canvas, Vector2.zero, new Vector2(WindowWidth, WindowHeight), new Vector2(.5f, .5f));
        _panel.name = "Grimoire.Window";
        GrimoireSkin.Window(_panel, WindowWidth, WindowHeight, GrimoireSkin.Reliquary);
        // The saved offset is applied right after the box is created, so the window reopens where
        // it was last dragged.
        WindowDrag.Restore(_panel, Plugin.GrimoireWindowX, Plugin.GrimoireWindowY);
        _sideRail = GrimoireSkin.SideRail(_panel, RailWidth, WindowHeight, GrimoireSkin.Reliquary, "Reliquary");
        for (var i = 0; i < TabNames.Length; i++)
        {
            // Each lambda needs its own copy of the index; capturing i directly would leave every
            // button with the loop's final value, 7.
            var tab = i;
            // Buttons step 44 units down from y -100, so the first sits at -100 and the admin
            // button (i = 6) at -364.
            _mainNavigation.Add(Button(_sideRail.transform, TabNames[i], new Vector2(12, -100 - i * 44), RailWidth - 24, () => { _tab = tab; Render(); }));
        }
        // The admin tab is shown only while the server reports the player as an admin.
        _adminTabButton = _mainNavigation[6].GetComponent<Button>();
        _adminTabButton.gameObject.SetActive(false);

        // Content starts 24 units right of the 200-wide rail, at x 224, and is 1000 wide; the
        // cards and tray below span x 24 to 976 inside it.
        _contentRoot = GrimoireSkin.ContentRoot(_panel, RailWidth + 24, 1000, WindowHeight);
        var content = _contentRoot.transform;
        // The header is the drag grip. It takes no clicks, so nothing under it is blocked.
        _windowGrip = HitArea(content, Vector2.zero, new Vector2(1000, 58), null!, false);
        _mainTitle = Txt(content, "RELIQUARY", 22, new Vector2(24, -16), new Vector2(600, 30));
        var gripHint = Txt(content, "⋮⋮  DRAG", 12, new Vector2(880, -22), new Vector2(96, 20));
        gripHint.color = GrimoireSkin.Muted;
        // The heading and summary start empty and are filled when a tab renders.
        _sectionHeading = Txt(content, string.Empty, 16, new Vector2(24, -66), new Vector2(952, 22));
        _summary = Txt(content, string.Empty, 13, new Vector2(24, -90), new Vector2(952, 20));

        // The selected-relic bar doubles as the toolbar row: gallery tools on the collection, the
        // relic selector on Buildcraft, Requiem and Admin, and a caption on the other tabs.
        _selectionBar = Box(content, new Vector2(24, -112), new Vector2(952, 42));
        BuildCollectionControls(_selectionBar.transform);
        _selectedPrevButton = Button(_selectionBar.transform, "◀", new Vector2(8, -4), 40, () => StepSelection(-1));
        _selectedLabel = Txt(_selectionBar.transform, "SELECTED RELIC  —", 14, new Vector2(56, -10), new Vector2(660, 24));
        // Best fit shrinks a long relic name from 14 down to 10 points instead of clipping it in
        // the 660-wide label.
        _selectedLabel.resizeTextForBestFit = true; _selectedLabel.resizeTextMinSize = 10; _selectedLabel.resizeTextMaxSize = 14;
        _fullDetailsButton = Button(_selectionBar.transform, "FULL DETAILS", new Vector2(724, -4), 170, OpenCodex);
        _selectedNextButton = Button(_selectionBar.transform, "▶", new Vector2(902, -4), 40, () => StepSelection(1));
        // The artifact caption spans 920 of the bar's 952 units over the same area as the
        // selector, so the two can't be shown together without overlapping.
        _artifactTopLabel = Txt(_selectionBar.transform, string.Empty, 14, new Vector2(16, -11), new Vector2(920, 22));

        // Both cards are 410 high with a 12-unit gap: the left runs from x 24 to 594, the right
        // from 606 to 976.
        _leftCard = Box(content, new Vector2(24, -157), new Vector2(570, 410));
        GrimoireSkin.ReliquaryCard(_leftCard);
        _rightCard = Box(content, new Vector2(606, -157), new Vector2(370, 410));
        GrimoireSkin.ReliquaryCard(_rightCard);
        // Each page skin is inset 8 units on every side: 8 + 554 + 8 = 570 for the left card, 8 +
        // 354 + 8 = 370 for the right, and 8 + 394 + 8 = 410 in height.
        _leftPageSkin = PageSkin(_leftCard.transform, 554);
        _rightPageSkin = PageSkin(_rightCard.transform, 354);
        // Side trims carry the relic's family colour; the inner lines mark an evolved family.
        foreach (var x in new[] { 0f, 367f })
        {
            var trim = Box(_rightCard.transform, new Vector2(x, 0), new Vector2(3, 410));
            // The trims take no raycasts, so they never catch clicks meant for the card, and they
            // start hidden.
            trim.GetComponent<Image>().raycastTarget = false; trim.SetActive(false); _rightCardTrim.Add(trim);
        }
        // The inner lines sit 6 units inside the top and bottom edges and run the 354 units
        // between x 8 and 362.
        foreach (var y in new[] { -6f, -401f })
        {
            var inner = Box(_rightCard.transform, new Vector2(8, y), new Vector2(354, 1));
            inner.GetComponent<Image>().raycastTarget = false; inner.SetActive(false); _rightCardInnerTrim.Add(inner);
        }
        // _body and _detail are created before the rows, hero and slots, so those later siblings
        // draw over the plain text.
        _body = Txt(_leftCard.transform, string.Empty, 14, new Vector2(20, -18), new Vector2(530, 380));
        _detail = Txt(_rightCard.transform, string.Empty, 14, new Vector2(18, -18), new Vector2(334, 380));
        // These builders attach to _leftCard and _rightCard, so both cards must already exist.
        BuildCollectionRows();
        BuildCollectionHero();
        BuildArtifactSlots(_leftCard.transform, _rightCard.transform);
        BuildArtifactArmoryLayout();
        _collectionNotice = Txt(content, string.Empty, 13, new Vector2(24, -674), new Vector2(952, 22));
        _collectionNotice.color = GrimoireSkin.PerkShop;
        _collectionNotice.gameObject.SetActive(false);

        // The action tray holds the controls of each tab while the server has not sent a full
        // state frame; from protocol 2 on the activity pages take their place.
        _actionTray = Box(content, new Vector2(24, -579), new Vector2(952, 126));
        GrimoireSkin.Tray(_actionTray, GrimoireSkin.Reliquary);
        _actionTitle = Txt(_actionTray.transform, string.Empty, 13, new Vector2(16, -10), new Vector2(600, 22));
        var tray = _actionTray.transform;
        // Every tab's control set is parented to this one tray and occupies the same area, so the
        // renderers have to toggle them by tab.
        BuildBuildControls(tray);
        BuildEndgameControls(tray);
        BuildJournalControls(tray);
        BuildOptionControls(tray);
        BuildShopControls(tray);
        BuildAdminControls(tray);
        // The seven shop rows are created at the origin; BuildActivityPages gives them their
        // place, which is why it runs after this loop.
        for (var i = 0; i < 7; i++)
        {
            // Copied per iteration for the same capture reason as the tab buttons.
            var row = i;
            _shopRows.Add(HitArea(content, Vector2.zero, new Vector2(268, 96), () => SelectVisibleShopOffer(row), true));
            var label = Txt(content, string.Empty, 13, Vector2.zero, new Vector2(244, 76));
            label.alignment = TextAnchor.UpperLeft;
            _shopRowLabels.Add(label);
        }
        // The pages move the option, admin and shop-row widgets built above into their own cards.
        BuildActivityPages();
        // The window starts visible only if _open is already set, as after a rebuild while it was
        // open.
        _panel.SetActive(_open);

        // The modal windows, their backdrop and the confirmation bar live under the canvas beside
        // the window; the backdrop dims the whole canvas while one of them shows.
        BuildModalBackdrop(canvas);
        BuildDialogs(canvas);
        BuildToasts(canvas);
        // The bar is centred on the canvas and moved 290 units down from the middle.
        _confirmationBar = Box(canvas, new Vector2(0, -290), new Vector2(760, 100), new Vector2(.5f, .5f));
        _confirmationBar.name = "Grimoire.Confirmation";
        GrimoireSkin.ReliquaryInset(_confirmationBar);
        _confirmationText = Txt(_confirmationBar.transform, string.Empty, 15, new Vector2(20, -12), new Vector2(720, 40));
        _confirmationText.alignment = TextAnchor.MiddleCenter;
        // Confirming repeats the pending key, which is what runs the remembered action.
        Button(_confirmationBar.transform, "CONFIRM", new Vector2(200, -56), 170, () => { if (_pendingAction != null) Confirm(_pendingConfirmation, _notice, _pendingAction); });
        Button(_confirmationBar.transform, "CANCEL", new Vector2(390, -56), 170, CancelPendingAction);
        _confirmationBar.SetActive(false);
        // The tooltip is the last widget added to the canvas, so it draws above everything else,
        // and it takes no raycasts, so it never takes clicks meant for what lies under it.
        _tooltipPanel = Box(canvas, Vector2.zero, new Vector2(390, 260), new Vector2(.5f, .5f));
        _tooltipPanel.GetComponent<Image>().raycastTarget = false;
        _tooltipText = Txt(_tooltipPanel.transform, string.Empty, 13, new Vector2(13, -10), new Vector2(364, 240));
        _tooltipPanel.SetActive(false);

        // Theme, launcher look and HUD are applied from the current state right away, so a rebuilt
        // tree looks right before the next refresh arrives.
        ApplyTheme(ActiveTheme(RelicStateService.State));
        UpdateLauncherAppearance();
        RenderHud(RelicStateService.State);
    }

    [HideFromIl2Cpp]
    private static GameObject PageSkin(Transform card, float width)
    {
        var skin = Box(card, new Vector2(8, -8), new Vector2(width, 394));
        // A translucent dark fill with no raycast shades the page without catching clicks on the
        // widgets inside it.
        var image = skin.GetComponent<Image>(); image.color = new Color(0, 0, 0, .18f); image.raycastTarget = false;
        GrimoireSkin.ReliquaryInset(skin);
        return skin;
    }

    [HideFromIl2Cpp]
    private void BuildCollectionRows()
    {
        // Eight gallery rows fill the 510-high left card below the gallery heading.
        for (var i = 0; i < 8; i++)
        {
            // The lambda reads _collectionRowIds[row] at click time, so the renderer can change
            // which relic a tile selects just by rewriting that id.
            var row = i;
            // Tiles step 56 units from y -50 and are 52 high, leaving a 4-unit gap; row 7 starts
            // at -442.
            var tile = HitArea(_leftCard.transform, new Vector2(18, -50 - i * 56), new Vector2(534, 52), () => SelectRelic(_collectionRowIds[row]), true);
            GrimoireSkin.CollectionTile(tile, GrimoireSkin.Reliquary, false, true);
            var frame = Box(tile.transform, new Vector2(8, -6), new Vector2(40, 40)).GetComponent<Image>();
            frame.raycastTarget = false;
            // The art sits inside the 40-unit frame with a 3-unit border (3 + 34 + 3) and starts
            // hidden, leaving the "?" text as the visible icon.
            var art = Box(frame.transform, new Vector2(3, -3), new Vector2(34, 34)).GetComponent<Image>();
            art.preserveAspect = true; art.raycastTarget = false; art.gameObject.SetActive(false);
            var icon = Txt(frame.transform, "?", 20, new Vector2(0, -4), new Vector2(40, 32));
            icon.alignment = TextAnchor.MiddleCenter;
            var label = Txt(tile.transform, string.Empty, 15, new Vector2(58, -6), new Vector2(466, 22));
            var meta = Txt(tile.transform, string.Empty, 11, new Vector2(58, -29), new Vector2(466, 18));
            meta.color = GrimoireSkin.Muted;
            // The six lists grow in step, so index i in each refers to the same tile.
            _collectionRows.Add(tile); _collectionRowLabels.Add(label); _collectionRowMetaLabels.Add(meta);
            _collectionRowIcons.Add(icon); _collectionRowIconArts.Add(art); _collectionRowIconFrames.Add(frame);
            // An empty id makes SelectRelic return at once, so clicking a tile that has no relic
            // does nothing.
            _collectionRowIds.Add(string.Empty);
            tile.SetActive(false);
        }
    }

    [HideFromIl2Cpp]
    private void BuildCollectionHero()
    {
        // The hero panel is parented to the right card and is hidden at the end of this method.
        _collectionHeroPanel = Box(_rightCard.transform, new Vector2(10, -10), new Vector2(350, 490));
        var hero = _collectionHeroPanel.transform;
        // The 72-unit frame holds 64-unit art with a 4-unit border; the "◇" text is the fallback
        // icon while the art is hidden.
        _collectionHeroIconFrame = Box(hero, new Vector2(14, -14), new Vector2(72, 72)).GetComponent<Image>();
        _collectionHeroIconFrame.raycastTarget = false;
        _collectionHeroIconArt = Box(_collectionHeroIconFrame.transform, new Vector2(4, -4), new Vector2(64, 64)).GetComponent<Image>();
        _collectionHeroIconArt.preserveAspect = true; _collectionHeroIconArt.raycastTarget = false;
        _collectionHeroIconArt.gameObject.SetActive(false);
        _collectionHeroIcon = Txt(_collectionHeroIconFrame.transform, "◇", 34, new Vector2(0, -10), new Vector2(72, 52));
        _collectionHeroIcon.alignment = TextAnchor.MiddleCenter;
        _collectionHeroName = Txt(hero, string.Empty, 20, new Vector2(98, -14), new Vector2(238, 28));
        _collectionHeroBoss = Txt(hero, string.Empty, 12, new Vector2(98, -44), new Vector2(238, 20));
        _collectionHeroTier = Txt(hero, string.Empty, 11, new Vector2(98, -66), new Vector2(238, 20));
        _collectionCopyLabel = Txt(hero, string.Empty, 12, new Vector2(10, -96), new Vector2(330, 20));
        // The copy bar's track is discarded, unlike the mastery and energy tracks, which are kept
        // in fields.
        _collectionCopyFill = Fill(hero, -120, out _);
        _collectionMasteryLabel = Txt(hero, string.Empty, 12, new Vector2(10, -136), new Vector2(330, 36));
        // Each bar sits just below its label: the copy label ends at -116 and its bar is at -120,
        // mastery ends at -172 with its bar at -174, and energy ends at -226 with its bar at -228.
        _collectionMasteryFill = Fill(hero, -174, out _collectionMasteryTrack);
        _collectionEnergyLabel = Txt(hero, string.Empty, 12, new Vector2(10, -190), new Vector2(330, 36));
        _collectionEnergyFill = Fill(hero, -228, out _collectionEnergyTrack);
        _collectionAffixLabel = Txt(hero, string.Empty, 12, new Vector2(10, -244), new Vector2(330, 64));
        _collectionMilestoneLabel = Txt(hero, string.Empty, 12, new Vector2(10, -312), new Vector2(330, 62));
        // Three 106-wide buttons at x 10, 122 and 234 with 6-unit gaps; equip and unequip send
        // straight away, while awaken goes through confirmation.
        _collectionEquipButton = Button(hero, "EQUIP", new Vector2(10, -382), 106, () => RelicCommand("equip")).GetComponent<Button>();
        _collectionUnequipButton = Button(hero, "UNEQUIP", new Vector2(122, -382), 106, () => RelicCommand("unequip")).GetComponent<Button>();
        _collectionAwakenButton = Button(hero, "AWAKEN", new Vector2(234, -382), 106, AwakenSelected).GetComponent<Button>();
        // The second row has two 160-wide buttons at x 10 and 180, ending at 340 like the row
        // above.
        Button(hero, "CODEX", new Vector2(10, -424), 160, OpenCodex);
        Button(hero, "ASCENDED BUFF", new Vector2(180, -424), 160, OpenAscendedBuffDetails);
        _collectionHeroPanel.SetActive(false);
    }

    /// <summary>
    /// A 330-wide track with a fill anchored at its left end; the renderers size the fill's width.
    /// </summary>
    [HideFromIl2Cpp]
    private static Image Fill(Transform parent, float y, out GameObject track)
    {
        // The track is 330 by 9 at x 10, inside the 350-wide hero panel.
        track = Box(parent, new Vector2(10, y), new Vector2(330, 9));
        var trackImage = track.GetComponent<Image>(); trackImage.color = new Color(.12f, .10f, .15f, 1f); trackImage.raycastTarget = false;
        // The fill starts 0 wide, so a bar shows empty until a renderer sets its width.
        var fill = Box(track.transform, Vector2.zero, new Vector2(0, 9)).GetComponent<Image>();
        fill.raycastTarget = false;
        return fill;
    }

    [HideFromIl2Cpp]
    private GameObject Dialog(Transform parent, string name, Vector2 size, string title, Action close)
    {
        // The (0.5, 0.5) anchor centres the dialog on its parent.
        var panel = Box(parent, Vector2.zero, size, new Vector2(.5f, .5f));
        panel.name = name;
        GrimoireSkin.ReliquaryDialog(panel);
        // An empty title adds no heading; those dialogs put their own text in the same spot at
        // (30, -22).
        if (!string.IsNullOrEmpty(title)) Txt(panel.transform, title, 17, new Vector2(30, -22), new Vector2(size.x - 120, 26)).color = GrimoireSkin.PerkShop;
        // The close button is 40 wide at size.x - 62, leaving 22 units to the right edge.
        Button(panel.transform, "✕", new Vector2(size.x - 62, -16), 40, close);
        panel.SetActive(false);
        return panel;
    }

    [HideFromIl2Cpp]
    private void BuildDialogs(Transform window)
    {
        _codexPanel = Dialog(window, "Grimoire.Codex", new Vector2(900, 620), "RELIC CODEX", CloseCodex);
        // Page buttons step 128 units and are 120 wide; the fifth ends at x 660, clear of the
        // relic arrows at 680.
        for (var i = 0; i < CodexPageNames.Length; i++)
        {
            var page = i;
            Button(_codexPanel.transform, CodexPageNames[i], new Vector2(28 + i * 128, -70), 120, () => SetCodexPage(page));
        }
        Button(_codexPanel.transform, "◀ RELIC", new Vector2(680, -70), 90, () => NavigateCodex(-1));
        Button(_codexPanel.transform, "RELIC ▶", new Vector2(778, -70), 90, () => NavigateCodex(1));
        _codexText = Txt(_codexPanel.transform, string.Empty, 14, new Vector2(30, -118), new Vector2(840, 480));

        _titlesPanel = Dialog(window, "Grimoire.Titles", new Vector2(900, 600), string.Empty, CloseTitles);
        _titlesListText = Txt(_titlesPanel.transform, string.Empty, 15, new Vector2(30, -22), new Vector2(780, 26));
        // The next category is the one after the current filter, wrapping from Achievements to
        // ALL; an unknown filter gives IndexOf -1, so the step lands on index 0, ALL.
        Button(_titlesPanel.transform, "CATEGORY", new Vector2(28, -70), 150, () => SetTitleCategory(TitleCategoryFilters[(Array.IndexOf(TitleCategoryFilters, _titleCategoryFilter) + 1) % TitleCategoryFilters.Length]));
        Button(_titlesPanel.transform, "◀", new Vector2(186, -70), 44, () => ChangeTitlePage(-1));
        Button(_titlesPanel.transform, "▶", new Vector2(238, -70), 44, () => ChangeTitlePage(1));
        Button(_titlesPanel.transform, "UNEQUIP TITLE", new Vector2(290, -70), 160, UnequipTitle);
        // Six tiles, 72 units apart and 64 high; _titleRowNames holds what each row equips and
        // starts empty.
        for (var i = 0; i < 6; i++)
        {
            var row = i;
            var tile = HitArea(_titlesPanel.transform, new Vector2(28, -120 - i * 72), new Vector2(520, 64), () => EquipTitleRow(row), true);
            _titleTileLabels.Add(Txt(tile.transform, string.Empty, 15, new Vector2(14, -20), new Vector2(492, 26)));
            _titleRows.Add(tile); _titleRowNames.Add(string.Empty);
        }
        _titleDetailText = Txt(_titlesPanel.transform, string.Empty, 13, new Vector2(572, -120), new Vector2(300, 440));

        _onlineTitlesPanel = Dialog(window, "Grimoire.OnlineTitles", new Vector2(900, 620), string.Empty, CloseOnlineTitles);
        _onlineTitlesText = Txt(_onlineTitlesPanel.transform, string.Empty, 15, new Vector2(30, -22), new Vector2(780, 26));
        Button(_onlineTitlesPanel.transform, "◀", new Vector2(28, -70), 44, PreviousOnlineTitlePage);
        Button(_onlineTitlesPanel.transform, "▶", new Vector2(80, -70), 44, NextOnlineTitlePage);
        for (var i = 0; i < 10; i++)
        {
            // Two columns of five: i % 2 picks the column (x 28 or 460) and i / 2 the row, so card
            // 3 sits at (460, -216).
            var card = Box(_onlineTitlesPanel.transform, new Vector2(28 + i % 2 * 432, -120 - i / 2 * 96), new Vector2(420, 88));
            _onlineTitleCardLabels.Add(Txt(card.transform, string.Empty, 14, new Vector2(14, -12), new Vector2(392, 64)));
            _onlineTitleCards.Add(card); card.SetActive(false);
        }

        _titleAchievementsPanel = Dialog(window, "Grimoire.TitleAchievements", new Vector2(900, 620), "TITLE ACHIEVEMENTS", CloseTitleAchievements);
        // Each lambda captures its own filter string; ALL gets a 100-wide button, the others 130.
        foreach (var (filter, x) in new[] { ("ALL", 28f), ("RELIQUARY", 136f), ("ZALSAVIO", 274f) })
            Button(_titleAchievementsPanel.transform, filter, new Vector2(x, -70), filter == "ALL" ? 100 : 130, () => SetTitleAchievementsFilter(filter));
        Button(_titleAchievementsPanel.transform, "◀", new Vector2(420, -70), 44, () => ChangeTitleAchievementsPage(-1));
        Button(_titleAchievementsPanel.transform, "▶", new Vector2(472, -70), 44, () => ChangeTitleAchievementsPage(1));
        _titleAchievementsText = Txt(_titleAchievementsPanel.transform, string.Empty, 13, new Vector2(30, -118), new Vector2(840, 480));

        _evolutionPanel = Dialog(window, "Grimoire.Evolution", new Vector2(960, 660), "EVOLUTION PATHS", CloseEvolutionPaths);
        _evolutionHeader = Txt(_evolutionPanel.transform, string.Empty, 14, new Vector2(30, -68), new Vector2(900, 46));
        var pathTexts = new Text[3];
        // Cards step 304 units and are 292 wide, a 12-unit gap; the third ends at x 928.
        for (var i = 0; i < 3; i++)
        {
            var path = i;
            var card = Box(_evolutionPanel.transform, new Vector2(28 + i * 304, -124), new Vector2(292, 360));
            pathTexts[i] = Txt(card.transform, string.Empty, 13, new Vector2(14, -14), new Vector2(264, 284));
            _evolutionCards.Add(card);
            // The card index also picks the family name, so the cards run Power, Dominion,
            // Corruption from left to right.
            _evolutionChoiceButtons.Add(Button(card.transform, "CHOOSE " + EvolutionFamilies[i].ToUpperInvariant(), new Vector2(14, -310), 264, () => ChooseEvolutionPath(path)));
        }
        // The text array only collects the three texts from the loop; the named fields are what
        // the renderers use.
        _powerPathText = pathTexts[0]; _dominionPathText = pathTexts[1]; _corruptionPathText = pathTexts[2];
        _evolutionFooter = Txt(_evolutionPanel.transform, string.Empty, 13, new Vector2(30, -498), new Vector2(900, 140));

        _aspectPanel = Dialog(window, "Grimoire.Imprint", new Vector2(900, 640), "RELIC IMPRINT", CloseAspectWindow);
        _aspectHeader = Txt(_aspectPanel.transform, string.Empty, 13, new Vector2(30, -66), new Vector2(840, 76));
        // Three buttons per row: i % 3 gives the column and i / 3 the row, so choice 4 lands at
        // (312, -192).
        for (var i = 0; i < AspectChoices.Length; i++)
        {
            // The key is captured per choice; a repeated key would overwrite the earlier button in
            // the dictionary.
            var key = AspectChoices[i].Key;
            _imprintChoiceButtons[key] = Button(_aspectPanel.transform, AspectChoices[i].Label, new Vector2(28 + i % 3 * 284, -150 - i / 3 * 42), 276, () => ChooseAspect(key));
        }
        _aspectFooter = Txt(_aspectPanel.transform, string.Empty, 13, new Vector2(30, -500), new Vector2(840, 60));

        _synergyCatalogPanel = Dialog(window, "Grimoire.SynergyCatalog", new Vector2(920, 660), string.Empty, CloseSynergyCatalog);
        _synergyCatalogText = Txt(_synergyCatalogPanel.transform, string.Empty, 15, new Vector2(30, -22), new Vector2(790, 26));
        Button(_synergyCatalogPanel.transform, "◀", new Vector2(28, -70), 44, () => ChangeSynergyCatalogPage(-1));
        Button(_synergyCatalogPanel.transform, "▶", new Vector2(80, -70), 44, () => ChangeSynergyCatalogPage(1));
        // The tiles are added after the paging buttons, inside the same dialog.
        BuildSynergyCatalogTiles();

        _legendaryCatalogPanel = Dialog(window, "Grimoire.LegendaryCatalog", new Vector2(920, 660), string.Empty, CloseLegendaryCatalog);
        _legendaryCatalogText = Txt(_legendaryCatalogPanel.transform, string.Empty, 15, new Vector2(30, -22), new Vector2(790, 26));
        Button(_legendaryCatalogPanel.transform, "◀", new Vector2(28, -70), 44, () => ChangeLegendaryCatalogPage(-1));
        Button(_legendaryCatalogPanel.transform, "▶", new Vector2(80, -70), 44, () => ChangeLegendaryCatalogPage(1));
        BuildLegendaryCatalogTiles();

        _affixCatalogPanel = Dialog(window, "Grimoire.AffixCatalog", new Vector2(920, 660), string.Empty, CloseAffixCatalog);
        _affixCatalogText = Txt(_affixCatalogPanel.transform, string.Empty, 15, new Vector2(30, -22), new Vector2(790, 26));
        Button(_affixCatalogPanel.transform, "◀", new Vector2(28, -70), 44, () => ChangeAffixCatalogPage(-1));
        Button(_affixCatalogPanel.transform, "▶", new Vector2(80, -70), 44, () => ChangeAffixCatalogPage(1));
        BuildAffixCatalogTiles();
    }

    [HideFromIl2Cpp]
    private void BuildHud(Transform canvas)
    {
        // Anchored top-left like the canvas coordinates HudX/HudY and the drag clamp use.
        _hudPanel = Box(canvas, new Vector2(Plugin.HudX.Value, Plugin.HudY.Value), new Vector2(HudWidth, 60));
        _hudPanel.name = "Grimoire.CombatHud";
        // The panel body ignores raycasts so it does not take clicks from the game beneath it.
        _hudPanel.GetComponent<Image>().raycastTarget = false;
        // The 24-high strip spans the full width as the grip; the 2-high accent line sits directly
        // below it at -24.
        _hudGrip = Box(_hudPanel.transform, Vector2.zero, new Vector2(HudWidth, 24));
        _hudGrip.GetComponent<Image>().color = new Color(0, 0, 0, .25f);
        Txt(_hudGrip.transform, "⋮⋮  RELIC HUD", 11, new Vector2(10, -5), new Vector2(300, 16)).color = GrimoireSkin.Muted;
        _hudAccent = Box(_hudPanel.transform, new Vector2(0, -24), new Vector2(HudWidth, 2)).GetComponent<RectTransform>();
        _hudAccent.GetComponent<Image>().raycastTarget = false;
        // The text starts 30 units down, the same 30 that RenderHud adds when it sizes the panel.
        _hud = Txt(_hudPanel.transform, string.Empty, 12, new Vector2(12, -30), new Vector2(HudWidth - 24, 24));
        // One hover area per relic row; they take no clicks, so the game keeps its input there.
        for (var i = 0; i < 6; i++)
        {
            // The rows sit at the origin with empty ids; RenderHud places and shows them per
            // equipped relic.
            _hudHoverRows.Add(HitArea(_hudPanel.transform, Vector2.zero, new Vector2(HudWidth - 24, 28), null!, false));
            _hudHoverIds.Add(string.Empty);
            _hudHoverRows[i].SetActive(false);
        }
        // The HUD starts hidden; RenderHud decides whether it shows.
        _hudPanel.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void BuildLauncherStrip(Transform canvas)
    {
        // 356 x 28 matches the clamp in UpdateLauncherStrip (x up to 1920 - 356, y down to -1052).
        _controlStrip = Box(canvas, new Vector2(Plugin.LauncherX.Value, Plugin.LauncherY.Value), new Vector2(356, 28));
        _controlStrip.name = "Grimoire.Launcher";
        var strip = _controlStrip.transform;
        // An 18-by-24 grip sits at the strip's left end before the buttons.
        _launcherGrip = Box(strip, new Vector2(2, -2), new Vector2(18, 24));
        _launcherGrip.GetComponent<Image>().color = new Color(0, 0, 0, .25f);
        var grip = Txt(_launcherGrip.transform, "⋮", 16, new Vector2(0, -2), new Vector2(18, 20));
        grip.alignment = TextAnchor.MiddleCenter; grip.color = GrimoireSkin.Muted;
        // The buttons sit 4 units apart at x 24, 108, 198 and 278; the last ends at 352, inside
        // the 356-wide strip.
        LauncherButton(strip, "GRIMOIRE", new Vector2(24, -2), 80, Toggle);
        LauncherButton(strip, "COMBAT HUD", new Vector2(108, -2), 86, ToggleCombatHud);
        _zalsavioLauncherButton = LauncherButton(strip, "ZALSAVIO", new Vector2(198, -2), 76, Plugin.ToggleZalsavio);
        _zalsavioLauncherImage = _zalsavioLauncherButton.GetComponent<Image>();
        // Only the Zalsavio button keeps its image and an added Shadow in fields, so it can be
        // restyled later.
        _zalsavioLauncherGlow = _zalsavioLauncherButton.AddComponent<Shadow>();
        LauncherButton(strip, "PERKSHOP", new Vector2(278, -2), 74, Plugin.TogglePerkShop);
    }

    [HideFromIl2Cpp]
    private void BuildToasts(Transform canvas)
    {
        for (var i = 0; i < 3; i++)
        {
            // Anchored at top centre and stacked downward 52 units apart, at y -90, -142 and -194;
            // slot 0 is the top one and receives the newest toast.
            var toast = Box(canvas, new Vector2(0, -90 - i * 52), new Vector2(560, 46), new Vector2(.5f, 1f));
            toast.GetComponent<Image>().raycastTarget = false;
            var text = Txt(toast.transform, string.Empty, 14, new Vector2(14, -6), new Vector2(532, 34));
            text.alignment = TextAnchor.MiddleLeft;
            _toastPanels.Add(toast); _toastTexts.Add(text);
            toast.SetActive(false);
        }
    }

    /// <summary>
    /// Unity destroys the tree on a scene change although the host survives; a missing canvas or
    /// window is built again before the window is shown.
    /// </summary>
    [HideFromIl2Cpp]
    private void EnsureVisualTree()
    {
        // Both have to be present; if either is gone, the whole tree is rebuilt.
        if (_canvas != null && _panel != null) return;
        Build();
    }

    [HideFromIl2Cpp]
    private void Render()
    {
        // While the window is closed, only the HUD is redrawn.
        if (_open) RenderCore();
        else RenderHud(RelicStateService.State);
        // RenderCore raises the open dialogs; the confirmation bar belongs to the topmost of them,
        // so it goes back above them or its prompt and buttons sit under the dialog.
        if (_confirmationBar != null && _confirmationBar.activeSelf) _confirmationBar.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Relics in selector order: owned ones first, then by Id. _selectedIndex and NavigateCodex
    /// both index into this order.
    /// </summary>
    [HideFromIl2Cpp]
    private static RelicUiState[] OrderedRelics() =>
        RelicStateService.State.Relics.Values.OrderBy(x => x.Copies <= 0).ThenBy(x => x.Id).ToArray();

    [HideFromIl2Cpp]
    private RelicUiState? Selected()
    {
        // The order is recomputed on every call, so it always reflects the latest state.
        var ordered = OrderedRelics();
        if (ordered.Length == 0) return null;
        // A shrinking relic list pulls the selection back onto the last relic.
        _selectedIndex = Math.Clamp(_selectedIndex, 0, ordered.Length - 1);
        // The clamped index is written back, so later steps start from a valid position.
        return ordered[_selectedIndex];
    }

    [HideFromIl2Cpp]
    private void StepSelection(int delta)
    {
        // The relic count equals the length of the ordered list, so the wrap matches what Selected
        // indexes.
        var count = RelicStateService.State.Relics.Count;
        if (count == 0) return;
        // Adding count keeps the dividend non-negative, because C#'s % keeps the sign: with 5
        // relics, 0 - 1 wraps to (0 - 1 + 5) % 5 = 4, and 4 + 1 wraps to 0.
        _selectedIndex = (Math.Clamp(_selectedIndex, 0, count - 1) + delta + count) % count;
        Render();
    }

    [HideFromIl2Cpp]
    private void SelectRelic(string relicId)
    {
        if (string.IsNullOrWhiteSpace(relicId)) return;
        // The match ignores case; an unknown id leaves the index as it was.
        var index = Array.FindIndex(OrderedRelics(), x => x.Id.Equals(relicId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _selectedIndex = index;
        // The window is rendered even when the id is not found.
        Render();
    }

    /// <summary>
    /// Two steps: the first call with a key shows the prompt and remembers the action; a second
    /// call with the same key before the prompt expires runs it. A different key replaces the
    /// pending one.
    /// </summary>
    [HideFromIl2Cpp]
    private void Confirm(string key, string prompt, Action action)
    {
        // unscaledTime keeps the 8-second window in real time when the game's time scale is paused
        // or slowed.
        if (_pendingAction != null && _pendingConfirmation == key && Time.unscaledTime <= _confirmationUntil)
        {
            // The action is copied first because CancelPendingAction clears _pendingAction.
            var pending = _pendingAction;
            CancelPendingAction();
            // The action runs after the bar is hidden and the window re-rendered, so anything it
            // shows isn't overwritten by the prompt.
            pending();
            return;
        }
        // A first call, a different key or an expired prompt all land here and start a fresh
        // 8-second window.
        _pendingConfirmation = key;
        _pendingAction = action;
        _notice = prompt;
        _confirmationUntil = Time.unscaledTime + 8f;
        // The null checks let Confirm run before Build has created the bar.
        if (_confirmationText != null) _confirmationText.text = Escape(prompt);
        // Render lifts the shown bar above the open dialogs.
        if (_confirmationBar != null) _confirmationBar.SetActive(true);
        Render();
    }

    [HideFromIl2Cpp]
    private void CancelPendingAction()
    {
        // Clearing the action is enough for the next Confirm to treat any key as new.
        _pendingAction = null;
        _pendingConfirmation = string.Empty;
        _notice = string.Empty;
        if (_confirmationBar != null) _confirmationBar.SetActive(false);
        Render();
    }

    /// <summary>
    /// Brings the next state request forward so an action's result shows soon; Tick sends it as a
    /// manual refresh, whose 1.25 s throttle it waits out, instead of the 10 s automatic one.
    /// </summary>
    [HideFromIl2Cpp]
    private void ScheduleRefresh() { _nextRefresh = Mathf.Min(_nextRefresh, Time.unscaledTime + 1.25f); _refreshScheduled = true; }

    /// <summary>
    /// ClosedRefreshSeconds clamped to 5–20 s; while the HUD shows equipped relics it refreshes
    /// every 5 s.
    /// </summary>
    [HideFromIl2Cpp]
    private float ClosedRefreshInterval() =>
        Plugin.HudEnabled.Value && RelicStateService.State.Relics.Values.Any(x => x.Equipped)
            ? 5f
            : Mathf.Clamp(Plugin.ClosedRefreshSeconds.Value, 5f, 20f);

    [HideFromIl2Cpp]
    private void Hunt(int difficulty)
    {
        // Nothing is sent while no relic exists.
        var relic = Selected();
        if (relic == null) return;
        // The difficulty is sent as given, without a range check.
        CommandService.Send($".relic hunt {relic.Id} {difficulty}");
        ScheduleRefresh();
    }

    /// <summary>
    /// Sends ".relic &lt;subcommand&gt; &lt;selected relic id&gt;"; nothing is sent without a
    /// selected relic.
    /// </summary>
    [HideFromIl2Cpp]
    private void RelicCommand(string subcommand)
    {
        var relic = Selected();
        if (relic == null) return;
        CommandService.Send($".relic {subcommand} {relic.Id}");
        ScheduleRefresh();
    }

    [HideFromIl2Cpp]
    private void AwakenSelected()
    {
        var relic = Selected();
        if (relic == null) return;
        // The id is captured now, so changing the selection before confirming doesn't change which
        // relic is awakened.
        var id = relic.Id;
        // The key includes the relic id, so confirming needs two clicks on the same relic.
        Confirm("awaken:" + id, $"Awaken {relic.RelicName} for {relic.AwakeningEssenceCost} Essence?", () =>
        {
            CommandService.Send(".relic awaken " + id);
            ScheduleRefresh();
        });
    }

    [HideFromIl2Cpp]
    private void ChooseEvolutionPath(int index)
    {
        var relic = Selected();
        // An index outside the three families sends nothing.
        if (relic == null || index < 0 || index >= EvolutionFamilies.Length) return;
        var id = relic.Id;
        var family = EvolutionFamilies[index];
        // Index 2 always uses the fixed name "Profane Ascendant"; the other two come from the
        // relic.
        var name = index switch { 0 => relic.PowerPathName, 1 => relic.DominionPathName, _ => "Profane Ascendant" };
        // A respec credit makes the path free, as NextMilestone reports it.
        var cost = relic.PaidRespecCredit ? "free" : $"{RelicStateService.State.PathShardCost} Shards + {RelicStateService.State.PathEssenceCost} Essence";
        // The key includes the family, so switching to another path restarts the confirmation.
        Confirm("evolve:" + id + ":" + family, $"Choose {name} for {relic.RelicName} ({cost})?", () =>
        {
            CommandService.Send($".relic pathchoose {id} {family}");
            ScheduleRefresh();
        });
    }

    /// <summary>
    /// Draws the compact combat HUD: one two-line row per equipped relic (name and major state,
    /// then energy bar and timers) and the newest notices. With AutoCollapseHud it shrinks to its
    /// header while nothing is happening.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderHud(PlayerUiState state)
    {
        // Before Build has run there is nothing to draw.
        if (_hud == null || _hudPanel == null) return;
        // The HUD needs the HudEnabled setting and a server on protocol 2 or later.
        var visible = Plugin.HudEnabled.Value && state.ProtocolVersion >= 2;
        // SetActive is called only when the visibility changes.
        if (_hudPanel.activeSelf != visible) _hudPanel.SetActive(visible);
        if (!visible) return;
        var theme = ActiveTheme(state);
        var colors = ThemeColors(theme);
        // Equipped relics are sorted by name and capped at the number of hover rows (six), so each
        // drawn relic has a hover area.
        var equipped = state.Relics.Values.Where(x => x.Equipped).OrderBy(x => x.RelicName).Take(_hudHoverRows.Count).ToArray();
        // Notices are inserted at index 0, so these are the three newest.
        var notices = _combatNotices.Take(3).ToArray();
        // The HUD counts as active with any notice, a hovered row, a running cooldown or effect, a
        // secondary cooldown, or full energy.
        var active = notices.Length > 0 || !string.IsNullOrWhiteSpace(_hoveredHudRelicId) || equipped.Any(x =>
            HasActiveCooldown(x) || ActiveEffectRemaining(x) > 0 || CooldownRemaining(x, x.SecondaryCooldownSeconds) > 0 || EnergyPercent(state, x) >= 100);
        // The HUD collapses only when AutoCollapseHud is on and nothing is active.
        var collapsed = Plugin.AutoCollapseHud.Value && !active;
        var size = Plugin.LargeText.Value ? 15 : 12;
        // One line is 1.2 times the font size, rounded up: ceil(14.4) = 15 at size 12, and 18 at
        // size 15.
        var lineHeight = Mathf.Ceil(size * 1.2f);
        var lines = new List<string>();
        // With nothing equipped, this single line shows even when the HUD is collapsed.
        if (equipped.Length == 0) lines.Add($"<color={Hex(colors.Spent)}>No relics equipped  •  {state.Slots} slots</color>");
        else if (collapsed) lines.Add($"<color={Hex(colors.Spent)}>{equipped.Length}/{state.Slots} relics equipped  •  idle</color>");
        else
        {
            foreach (var relic in equipped)
            {
                var hovered = string.Equals(_hoveredHudRelicId, relic.Id, StringComparison.OrdinalIgnoreCase);
                // A hovered relic's name is drawn bold in the glow colour instead of its normal
                // colour.
                var name = hovered ? $"<color={HoverGlowColor()}><b>{Escape(relic.RelicName)}</b></color>" : ColoredRelicName(state, relic);
                // The major state exists from Ascended on; below that it shows as locked.
                var major = relic.Tier >= 3 ? MajorIndicator(relic, theme) : $"<color={Hex(colors.Spent)}>◇ locked</color>";
                lines.Add($"{name}   {major}");
                var timers = new List<string> { EnergyBar(state, relic, theme) };
                if (relic.SecondaryCooldownSeconds > 0)
                    timers.Add(Timer(string.IsNullOrWhiteSpace(relic.SecondaryCooldownLabel) ? "Cooldown" : relic.SecondaryCooldownLabel, CooldownRemaining(relic, relic.SecondaryCooldownSeconds)));
                if (ActiveEffectRemaining(relic) > 0 && !string.IsNullOrWhiteSpace(relic.ActiveEffectName))
                    timers.Add($"<color={Hex(colors.Memory)}>{Escape(relic.ActiveEffectName)} {ActiveEffectRemaining(relic)}s</color>");
                if (relic.ProcRequired > 0)
                    timers.Add($"<color={Hex(colors.Spent)}>{Escape(string.IsNullOrWhiteSpace(relic.ProcProgressLabel) ? "Proc" : relic.ProcProgressLabel)} {relic.ProcProgress}/{relic.ProcRequired}</color>");
                lines.Add("   " + string.Join("   ", timers));
            }
        }
        // Notices come after the relic rows; a major notice gets the filled marker, any other the
        // hollow one.
        foreach (var notice in notices)
            lines.Add($"<color={(notice.Major ? "#d9b983" : "#cba9e1")}>{(notice.Major ? "◆" : "◇")} {Escape(notice.RelicName)}</color>  {Escape(NoticeBody(notice.Message))}");

        _hud.fontSize = size;
        _hud.color = Plugin.HighContrast.Value ? Color.white : colors.CollectionActionText;
        _hud.text = string.Join("\n", lines);
        // With two relics and no notices: 4 lines × 15 + 4 = 64.
        var textHeight = lines.Count * lineHeight + 4;
        _hud.rectTransform.sizeDelta = new Vector2(HudWidth - 24, textHeight);
        var rect = _hudPanel.GetComponent<RectTransform>();
        // The panel adds 30 for the header and 8 below the text: 30 + 64 + 8 = 102 in the example
        // above.
        rect.sizeDelta = new Vector2(HudWidth, 30 + textHeight + 8);
        rect.anchoredPosition = new Vector2(Plugin.HudX.Value, Plugin.HudY.Value);
        // The scale is clamped to 0.7–1.4 and the opacity to 0.25–1.
        rect.localScale = Vector3.one * Mathf.Clamp(Plugin.HudScale.Value, 0.7f, 1.4f);
        _hudPanel.GetComponent<Image>().color = new Color(colors.Panel.r, colors.Panel.g, colors.Panel.b, Mathf.Clamp(Plugin.HudOpacity.Value, .25f, 1f));
        // Each relic row covers its two text lines, so hovering either line shows its tooltip.
        for (var i = 0; i < _hudHoverRows.Count; i++)
        {
            // A collapsed HUD hides every hover row and clears its id.
            var shown = !collapsed && i < equipped.Length;
            _hudHoverIds[i] = shown ? equipped[i].Id : string.Empty;
            _hudHoverRows[i].SetActive(shown);
            if (!shown) continue;
            var row = _hudHoverRows[i].GetComponent<RectTransform>();
            // Each row covers two lines: at line height 15, row i starts at -30 - 30i and is 30
            // high.
            row.anchoredPosition = new Vector2(12, -30 - i * 2 * lineHeight);
            row.sizeDelta = new Vector2(HudWidth - 24, 2 * lineHeight);
        }
    }

    /// <summary>
    /// Keeps every notice for the journal (newest first, at most 50) and on the HUD until Tick
    /// expires it.
    /// </summary>
    [HideFromIl2Cpp]
    private void OnCombatNotice(RelicNoticeUiState notice)
    {
        // A null notice is ignored.
        if (notice == null) return;
        // The newest notice goes to the front of both lists.
        _combatNotices.Insert(0, notice);
        _notificationHistory.Insert(0, notice);
        // Entries beyond the first 50 are dropped, oldest first.
        if (_notificationHistory.Count > 50) _notificationHistory.RemoveRange(50, _notificationHistory.Count - 50);
        Render();
    }

    /// <summary>
    /// Shows the server's reply to an action as a toast, newest on top. An error stays 8 s, any
    /// other reply 5 s; when all toasts are in use the oldest gives way.
    /// </summary>
    [HideFromIl2Cpp]
    private void OnActionReply(string message, string severity)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // The same clock supplies the creation and expiry times, which UpdateToasts compares
        // against.
        var now = DateTime.UtcNow;
        // The four toast lists are kept in step, so one index refers to one toast.
        _toastMessages.Insert(0, message.Trim());
        _toastSeverities.Insert(0, severity ?? string.Empty);
        _toastCreatedUtc.Insert(0, now);
        // Errors stay 8 seconds, everything else 5.
        _toastExpiresUtc.Insert(0, now.AddSeconds(IsErrorSeverity(severity) ? 8 : 5));
        while (_toastMessages.Count > Math.Max(1, _toastPanels.Count)) RemoveToast(_toastMessages.Count - 1);
        UpdateToasts();
    }

    /// <summary>
    /// A null severity counts as empty and is not an error; any prefix such as "ERROR" or "FAILED"
    /// counts.
    /// </summary>
    private static bool IsErrorSeverity(string severity) =>
        (severity ?? string.Empty).StartsWith("ERR", StringComparison.OrdinalIgnoreCase) ||
        (severity ?? string.Empty).StartsWith("FAIL", StringComparison.OrdinalIgnoreCase);

    [HideFromIl2Cpp]
    private void RemoveToast(int index)
    {
        // All four lists are cut at the same index to stay in step.
        _toastMessages.RemoveAt(index); _toastSeverities.RemoveAt(index);
        _toastCreatedUtc.RemoveAt(index); _toastExpiresUtc.RemoveAt(index);
    }

    /// <summary>
    /// Per frame: drops expired toasts and shows the rest, fading in over 0.25 s and out over the
    /// last 0.6 s (held fully visible with ReducedMotion).
    /// </summary>
    [HideFromIl2Cpp]
    private void UpdateToasts()
    {
        var now = DateTime.UtcNow;
        // The loop runs backwards so removing an entry doesn't shift entries still to be checked.
        for (var i = _toastMessages.Count - 1; i >= 0; i--)
            if (now >= _toastExpiresUtc[i]) RemoveToast(i);
        for (var i = 0; i < _toastPanels.Count; i++)
        {
            // Slot i shows message i, so the newest toast is in the top slot.
            var shown = i < _toastMessages.Count;
            if (_toastPanels[i].activeSelf != shown) _toastPanels[i].SetActive(shown);
            if (!shown) continue;
            // Alpha is the smaller of the fade-in and fade-out ramps: 0.1 s after creation with 3
            // s left gives min(0.4, 5) = 0.4; with 0.3 s left it is 0.5.
            var alpha = Plugin.ReducedMotion.Value ? 1f : Mathf.Clamp01((float)Math.Min((now - _toastCreatedUtc[i]).TotalSeconds / .25, (_toastExpiresUtc[i] - now).TotalSeconds / .6));
            var severity = _toastSeverities[i];
            // Errors are checked first, then an exact SUCCESS, then a WARN prefix; any other
            // severity, including empty, gets the default colour.
            var colour = IsErrorSeverity(severity) ? "#ff8f9b"
                : severity.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase) ? "#8ee28e"
                : severity.StartsWith("WARN", StringComparison.OrdinalIgnoreCase) ? "#ffbf69" : "#e5c5ff";
            _toastTexts[i].text = $"<color={colour}>◆</color>  {Escape(_toastMessages[i])}";
            // The text fades with alpha, and the panel fades from an alpha of 0.94.
            _toastTexts[i].color = new Color(1f, 1f, 1f, alpha);
            _toastPanels[i].GetComponent<Image>().color = new Color(.045f, .032f, .065f, .94f * alpha);
        }
    }
}
