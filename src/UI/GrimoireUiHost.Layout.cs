/*
 * Builds the grimoire overlay's Unity UI pages, catalog tiles and modal layer, and holds the
 * widget references, page indexes, timers and input flags that the other parts of GrimoireUiHost
 * read and update. BuildActivityPages clears the shared tile lists and then creates each activity
 * page under _contentRoot. Each page starts hidden and is registered in _activityPages. The modal
 * panels share one full-screen backdrop: UpdateModalBackdrop shows it only while the window is
 * open and a modal is active, and reorders siblings so that the active modals draw above it.
 * CloseAllModalPanels hides every modal and drops any pending confirmation. Each tile builder
 * clears its parallel lists and then adds one entry to every list per tile, so the lists stay
 * aligned by index.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
#pragma warning disable CS0252, CS0253, CS0279, CS8603

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    private GameObject _buildPage;
    private GameObject _requiemPage;
    private GameObject _journalPage;
    private GameObject _settingsPage;
    private GameObject _shopPage;
    private GameObject _adminPage;
    private Text _buildHeading;
    private Text _buildConnectionText;
    private Text _buildLoadoutHeading;
    private Text _huntBrief;
    private Text _trialBrief;
    private Text _evolutionBrief;
    private GameObject _requiemHuntButton;
    private GameObject _requiemTrialButton;
    private GameObject _requiemEvolutionButton;
    private GameObject _requiemImprintButton;
    private GameObject _huntTierMenu;
    private GameObject _huntTierSelectorButton;
    private Text _journalHeading;
    private Text _journalIdentity;
    private Text _journalConnection;
    private Text _journalEmptyState;
    private Text _loadoutEmptyState;
    private Text _settingsHudText;
    private Text _settingsAppearanceText;
    private Text _settingsAccessibilityText;
    private Text _shopHeading;
    private Text _shopDetails;
    private Text _shopPreview;
    private Text _adminContextText;
    private Text _adminOpsText;
    private GameObject _shopBuyButton;
    private GameObject _artifactMannequin;
    private GameObject _artifactCaption;
    private GameObject _modalBackdrop;
    /// <summary>
    /// Index of the visible group of saved-loadout rows. The ◀ button clamps it at zero; the ▶
    /// button increments it with no upper bound here.
    /// </summary>
    private int _loadoutPage;
    private int _journalPageIndex;
    private bool _journalMajorOnly;
    private int _shopOfferPage;
    private GameObject _panel;
    private GameObject _sideRail;
    private GameObject _contentRoot;
    private Canvas _canvas;
    private Text _body;
    private Text _detail;
    private Text _summary;
    private Text _mainTitle;
    private Text _sectionHeading;
    private Text _actionTitle;
    private Text _hud;
    private GameObject _hudPanel;
    private GameObject _hudGrip;
    private GameObject _controlStrip;
    private GameObject _launcherGrip;
    private GameObject _zalsavioLauncherButton;
    private Image _zalsavioLauncherImage;
    private Shadow _zalsavioLauncherGlow;
    private RectTransform _hudAccent;
    private Text _selectedLabel;
    private Text _collectionNotice;
    private Text _artifactTopLabel;
    private Text _artifactGalleryHeading;
    private Text _artifactInspectorText;
    private GameObject _selectedPrevButton;
    private GameObject _selectedNextButton;
    private Text _collectionPageLabel, _collectionFilterLabel, _collectionSortLabel;
    private GameObject _tooltipPanel;
    private Text _tooltipText;
    private GameObject _codexPanel;
    private Text _codexText;
    private bool _codexCapstoneFocused;
    private GameObject _titlesPanel;
    private Text _titlesListText;
    private Text _titleDetailText;
    private GameObject _onlineTitlesPanel;
    private Text _onlineTitlesText;
    private GameObject _titleAchievementsPanel;
    private Text _titleAchievementsText;
    private int _titleAchievementsPage;
    private GameObject _evolutionPanel;
    private GameObject _aspectPanel;
    private Text _aspectHeader, _aspectFooter;
    private Text _evolutionHeader, _powerPathText, _dominionPathText, _corruptionPathText, _evolutionFooter;
    private GameObject _synergyCatalogPanel;
    private Text _synergyCatalogText;
    private GameObject _legendaryCatalogPanel;
    private Text _legendaryCatalogText;
    private GameObject _affixCatalogPanel;
    private Text _affixCatalogText;
    private GameObject _confirmationBar;
    private Text _confirmationText;
    private GameObject _selectionBar, _leftCard, _rightCard, _leftPageSkin, _rightPageSkin;
    private GameObject _collectionHeroPanel;
    private Image _collectionHeroIconFrame, _collectionCopyFill, _collectionMasteryFill, _collectionEnergyFill;
    private GameObject _collectionMasteryTrack, _collectionEnergyTrack;
    private Image _collectionHeroIconArt;
    private Button _collectionEquipButton;
    private Button _collectionUnequipButton;
    private Button _collectionAwakenButton;
    private Text _collectionHeroIcon, _collectionHeroName, _collectionHeroBoss, _collectionHeroTier, _collectionCopyLabel, _collectionMasteryLabel, _collectionEnergyLabel, _collectionAffixLabel, _collectionMilestoneLabel;
    private GameObject _fullDetailsButton;
    private GameObject _localOverheadButton;
    private GameObject _localNameColorButton;
    private int _onlineTitlesPage;
    private GameObject _actionTray;
    private Button _adminTabButton;
    private InputField _adminTarget;
    private InputField _collectionSearch;
    private bool _journalSettingsOpen;
    private int _artifactSelectedSlot;
    private int _artifactWeaponIndex;
    private InputField _loadoutName;
    private int _collectionPage;
    private int _titlePage;
    private bool _showThemes;
    private bool _open;
    private int _tab;
    private int _selectedIndex;
    private int _synergyCatalogPage;
    private int _legendaryCatalogPage;
    private int _affixCatalogPage;
    private float _nextRefresh;
    private bool _refreshScheduled;
    private float _nextCooldownRender;
    private bool _countingDown;
    private float _nextGlowRender;
    private bool _cursorVisible;
    private CursorLockMode _cursorLock;
    private bool _cursorCaptured;
    private float _confirmationUntil;
    private float _themePreviewUntil;
    /// <summary>
    /// Action kept for a confirmation prompt. CloseAllModalPanels sets it back to null whenever the
    /// modals are dismissed.
    /// </summary>
    private Action? _pendingAction;
    private bool _initialized;
    private bool _tickConfirmed;
    private bool _toggleWasDown;
    private bool _launcherToggleWasDown;
    private bool _escapeWasDown;
    private bool _draggingLauncher;
    private bool _draggingHud;
    private bool _draggingWindow;
    private Vector2 _lastLauncherPointer;
    private Vector2 _lastHudPointer;
    private Vector2 _lastWindowPointer;
    private GameObject _windowGrip;
    private float _nextToggleAllowed;
    private float _hudHoverBeganAt;
    private float _shopHoverBeganAt;
    private int _codexPage;

    /// <summary>
    /// Creates the dimming layer behind modal panels. SetParent with false keeps the local layout
    /// values, and the 0..1 anchors with zero offsets stretch the layer over the whole canvas at
    /// any resolution.
    /// </summary>
    private void BuildModalBackdrop(Transform canvas)
    {
        _modalBackdrop = new GameObject("Grimoire.ModalBackdrop");
        _modalBackdrop.transform.SetParent(canvas, false);
        RectTransform rect = _modalBackdrop.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        _modalBackdrop.AddComponent<Image>().color = new Color(0.008f, 0.009f, 0.013f, 0.71f);
        // Starts hidden; only UpdateModalBackdrop turns it on.
        _modalBackdrop.SetActive(false);
    }

    /// <summary>
    /// Syncs the backdrop with the ten modal panels. A panel that was never built (null) counts as
    /// inactive.
    /// </summary>
    private void UpdateModalBackdrop()
    {
        if (_modalBackdrop == null) return;
        // Any single active modal is enough, but nothing counts while the window is closed, so
        // closing the window also drops the backdrop.
        bool modal = _open && ((_codexPanel?.activeSelf ?? false) || (_titlesPanel?.activeSelf ?? false)
            || (_onlineTitlesPanel?.activeSelf ?? false) || (_titleAchievementsPanel?.activeSelf ?? false)
            || (_evolutionPanel?.activeSelf ?? false) || (_aspectPanel?.activeSelf ?? false)
            || (_synergyCatalogPanel?.activeSelf ?? false) || (_legendaryCatalogPanel?.activeSelf ?? false)
            || (_affixCatalogPanel?.activeSelf ?? false) || (_confirmationBar?.activeSelf ?? false));
        if (!modal)
        {
            if (_modalBackdrop.activeSelf) _modalBackdrop.SetActive(false);
            return;
        }
        // The backdrop is moved to the front only when it is first activated. From then on, the
        // loop below raises modals above it rather than pushing the backdrop again.
        if (!_modalBackdrop.activeSelf)
        {
            _modalBackdrop.SetActive(true);
            _modalBackdrop.transform.SetAsLastSibling();
        }
        GameObject?[] modals =
        [
            _codexPanel, _titlesPanel, _onlineTitlesPanel, _titleAchievementsPanel,
            _evolutionPanel, _aspectPanel, _synergyCatalogPanel,
            _legendaryCatalogPanel, _affixCatalogPanel, _confirmationBar
        ];
        // An active modal with a lower sibling index than the backdrop would be hidden under it,
        // so that modal is moved to the end. For example, with the backdrop at index 5 and the
        // codex at 2, the codex moves last and the backdrop shifts down to 4. When several modals
        // are raised this way, the later array entries end up on top.
        foreach (GameObject? catalog in modals)
        {
            if (catalog != null && catalog.activeSelf && catalog.transform.GetSiblingIndex() < _modalBackdrop.transform.GetSiblingIndex())
            {
                catalog.transform.SetAsLastSibling();
            }
        }
    }

    /// <summary>
    /// Hides the same ten panels that UpdateModalBackdrop checks. It also clears the pending action
    /// and its confirmation text, so a stale confirm cannot run after a dismiss.
    /// </summary>
    private void CloseAllModalPanels()
    {
        GameObject?[] panels = [_codexPanel, _titlesPanel, _onlineTitlesPanel,
            _titleAchievementsPanel, _evolutionPanel, _aspectPanel,
            _synergyCatalogPanel, _legendaryCatalogPanel, _affixCatalogPanel, _confirmationBar];
        foreach (GameObject? panel in panels) if (panel != null) panel.SetActive(false);
        _pendingAction = null;
        _pendingConfirmation = string.Empty;
        // The backdrop is hidden directly here instead of waiting for the next UpdateModalBackdrop
        // call.
        if (_modalBackdrop != null) _modalBackdrop.SetActive(false);
    }

    /// <summary>
    /// Lays out six synergy cards in two columns of three rows: index % 2 picks the column and
    /// index / 2 picks the row. For example, index 3 lands at (28 + 433, -120 - 174) = (461, -294).
    /// </summary>
    private void BuildSynergyCatalogTiles()
    {
        if (_synergyCatalogPanel == null) return;
        // Clearing the four lists first lets a rebuild replace the tiles instead of appending
        // duplicates. The lists stay index-aligned.
        _synergyTiles.Clear(); _synergyTileLabels.Clear(); _synergyTileIconsA.Clear(); _synergyTileIconsB.Clear();
        for (int index = 0; index < 6; index++)
        {
            var tile = Box(_synergyCatalogPanel.transform, new Vector2(28 + index % 2 * 433, -120 - index / 2 * 174), new Vector2(411, 160));
            // Local helper that captures the current tile. Each card gets two placeholder-tinted
            // icons at x 15 and 62, and the label starts at x 112 to the right of them.
            Image Icon(float x)
            {
                var image = Box(tile.transform, new Vector2(x, -42), new Vector2(41, 41)).GetComponent<Image>();
                image.color = new Color(0.28f, 0.27f, 0.32f, 1); image.preserveAspect = true; image.raycastTarget = false;
                return image;
            }
            GrimoireSkin.ReliquaryCard(tile); _synergyTileIconsA.Add(Icon(15)); _synergyTileIconsB.Add(Icon(62));
            // The label starts empty. Best-fit shrinks the text from 13 down to 11 before it
            // overflows the 281×133 area.
            var label = ActivityText(tile.transform, "", 13, new Vector2(112, -18), new Vector2(281, 133)); label.resizeTextForBestFit = true; label.resizeTextMinSize = 11; label.resizeTextMaxSize = 13;
            _synergyTiles.Add(tile); _synergyTileLabels.Add(label);
        }
    }

    /// <summary>
    /// Same two-by-three grid as the synergy catalog, but with wider cards and no icons. For
    /// example, index 5 sits at (28 + 442, -122 - 2 * 173) = (470, -468).
    /// </summary>
    private void BuildAffixCatalogTiles()
    {
        if (_affixCatalogPanel == null) return;
        _affixTiles.Clear(); _affixTileLabels.Clear();
        for (int index = 0; index < 6; index++)
        {
            var tile = Box(_affixCatalogPanel.transform, new Vector2(28 + index % 2 * 442, -122 - index / 2 * 173), new Vector2(422, 158));
            GrimoireSkin.ReliquaryCard(tile); var label = ActivityText(tile.transform, "", 13, new Vector2(15, -15), new Vector2(391, 130));
            label.resizeTextForBestFit = true; label.resizeTextMinSize = 11; label.resizeTextMaxSize = 13;
            _affixTiles.Add(tile); _affixTileLabels.Add(label);
        }
    }

    /// <summary>
    /// Only two full-width cards, stacked 266 apart; index 1 sits at y = -118 - 266 = -384. Each
    /// card holds two 88-pixel icons at x 24 and 128, with the text block starting at x 237.
    /// </summary>
    private void BuildLegendaryCatalogTiles()
    {
        if (_legendaryCatalogPanel == null) return;
        _legendaryTiles.Clear(); _legendaryTileLabels.Clear(); _legendaryTileIconsA.Clear(); _legendaryTileIconsB.Clear();
        for (int index = 0; index < 2; index++)
        {
            var tile = Box(_legendaryCatalogPanel.transform, new Vector2(28, -118 - index * 266), new Vector2(864, 252));
            Image Icon(float x)
            {
                var image = Box(tile.transform, new Vector2(x, -76), new Vector2(88, 88)).GetComponent<Image>();
                image.color = new Color(0.15f, 0.15f, 0.18f, 1); image.preserveAspect = true; image.raycastTarget = false;
                return image;
            }
            GrimoireSkin.ReliquaryCard(tile); _legendaryTileIconsA.Add(Icon(24)); _legendaryTileIconsB.Add(Icon(128));
            var label = ActivityText(tile.transform, "", 14, new Vector2(237, -19), new Vector2(605, 213)); label.resizeTextForBestFit = true; label.resizeTextMinSize = 12; label.resizeTextMaxSize = 14;
            _legendaryTiles.Add(tile); _legendaryTileLabels.Add(label);
        }
    }

    /// <summary>
    /// Requires _contentRoot to exist already (the ! suppresses the null warning but does not
    /// guard). Every page gets the same 952×550 rectangle below the header, so the pages occupy one
    /// shared area and are switched by activation.
    /// </summary>
    private GameObject ActivityPage(string name)
    {
        GameObject page = Box(_contentRoot!.transform, new Vector2(24, -157), new Vector2(952, 550));
        // The page image is transparent and ignores raycasts, so it only groups its children and
        // does not block clicks.
        page.name = name; Image image = page.GetComponent<Image>(); image.color = Color.clear; image.raycastTarget = false;
        _activityPages.Add(page); page.SetActive(false);
        return page;
    }

    private GameObject ActivityCard(Transform parent, Vector2 position, Vector2 size)
    {
        var card = Box(parent, position, size);
        GrimoireSkin.OrnatePanel(card, GrimoireSkin.Reliquary);
        return card;
    }

    /// <summary>
    /// Wraps Txt and overrides its alignment to upper-left, which every activity text uses unless a
    /// caller changes it afterwards.
    /// </summary>
    private Text ActivityText(Transform parent, string value, int size, Vector2 position, Vector2 dimensions)
    {
        Text text = Txt(parent, value, size, position, dimensions);
        text.alignment = TextAnchor.UpperLeft;
        return text;
    }

    [HideFromIl2Cpp]
    private void BuildActivityPages()
    {
        // All shared tile, label and button lists are emptied before the page builders repopulate
        // them. Calling this again rebuilds the pages cleanly instead of doubling the lists.
        _activityPages.Clear(); _buildRelicTiles.Clear(); _buildRelicLabels.Clear(); _buildRelicImages.Clear(); _buildLoadoutTiles.Clear(); _buildLoadoutLabels.Clear(); _journalEventLabels.Clear(); _huntTierButtons.Clear();
        BuildLoadoutPage();
        BuildRequiemPage();
        BuildJournalPage();
        BuildDisplaySettingsPage();
        BuildEssenceShopPage();
        BuildAdminActivityPage();
    }

    [HideFromIl2Cpp]
    private void BuildArtifactArmoryLayout()
    {
        // The positions array has exactly five entries, so the layout runs only when there are
        // five slots and _leftCard is built. Any other count leaves the existing layout untouched.
        if (_leftCard == null || _artifactSlots.Count != 5) return;
        // Two columns at x 18 and 380 across two rows, with the fifth slot centred below at x 199.
        // This leaves the gap between the columns for the mannequin window.
        Vector2[] positions = [new(18, -67), new(380, -67), new(18, -170), new(380, -170), new(199, -316)];
        for (int index = 0; index < _artifactSlots.Count; index++)
        {
            RectTransform rect = _artifactSlots[index].GetComponent<RectTransform>(); rect.anchoredPosition = positions[index]; rect.sizeDelta = new Vector2(172, 69);
            Text label = _artifactSlotLabels[index]; label.fontSize = 13; RectTransform text = label.GetComponent<RectTransform>();
            text.anchoredPosition = new Vector2(9, -8); text.sizeDelta = new Vector2(154, 54);
        }
        // Mannequin window placed in the column gap at x 198; its 176-pixel width fits between the
        // slot columns.
        GameObject window = Box(_leftCard!.transform, new Vector2(198, -64), new Vector2(176, 239));
        _artifactMannequin = window; Image windowImage = window.GetComponent<Image>(); windowImage.color = new Color(0.065f, 0.065f, 0.075f, 0.95f); windowImage.raycastTarget = false;
        GrimoireSkin.ReliquaryInset(window);
        Image image = Box(window.transform, new Vector2(8, -5), new Vector2(160, 225)).GetComponent<Image>();
        // When no mannequin sprite is available, the image keeps a translucent tint so the frame
        // still shows.
        image.sprite = UiArtwork.ArmoryMannequin(); image.color = image.sprite == null ? new Color(0.36f, 0.31f, 0.43f, 0.75f) : Color.white;
        image.preserveAspect = true; image.raycastTarget = false;
        Text caption = ActivityText(_leftCard!.transform, "CLASS ARTIFACTS", 12, new Vector2(213, -302), new Vector2(149, 20));
        // The window and its caption are stored in fields and created hidden; they stay invisible
        // until other code activates them.
        caption.alignment = TextAnchor.MiddleCenter; _artifactCaption = caption.gameObject; window.SetActive(false); caption.gameObject.SetActive(false);
        for (int index = 0; index < _artifactSupportControls.Count; index++)
        {
            // Support controls flow three per row, 181 apart, in rows 42 apart. For example, index
            // 4 goes to (17 + 181, -400 - 42) = (198, -442).
            _artifactSupportControls[index].GetComponent<RectTransform>().anchoredPosition = new(17 + index % 3 * 181, -400 - index / 3 * 42);
        }
    }

    [HideFromIl2Cpp]
    private void BuildLoadoutPage()
    {
        _buildPage = ActivityPage("Grimoire.Buildcraft.Loadouts");
        GameObject build = ActivityCard(_buildPage.transform, Vector2.zero, new Vector2(600, 550));
        GameObject summary = ActivityCard(_buildPage.transform, new Vector2(612, 0), new Vector2(340, 550));
        _buildHeading = ActivityText(build.transform, "EQUIPPED RELICS", 18, new Vector2(18, -15), new Vector2(555, 28));
        _buildHeading.color = GrimoireSkin.PerkShop;
        for (int index = 0; index < 6; index++)
        {
            // Six relic tiles in three columns of two rows. For example, index 4 sits at (18 +
            // 189, -55 - 98) = (207, -153). The tile, label and image lists receive one entry each
            // per tile.
            GameObject tile = Box(build.transform, new Vector2(18 + index % 3 * 189, -55 - index / 3 * 98), new Vector2(178, 89));
            GrimoireSkin.CollectionTile(tile, GrimoireSkin.Reliquary, false, true);
            Image image = Box(tile.transform, new Vector2(10, -12), new Vector2(58, 62)).GetComponent<Image>();
            image.color = new Color(0.18f, 0.17f, 0.21f, 1); image.preserveAspect = true; image.raycastTarget = false;
            Text label = ActivityText(tile.transform, string.Empty, 12, new Vector2(77, -13), new Vector2(91, 67));
            label.resizeTextForBestFit = true; label.resizeTextMinSize = 10; label.resizeTextMaxSize = 12;
            _buildRelicTiles.Add(tile); _buildRelicLabels.Add(label); _buildRelicImages.Add(image);
        }
        _buildLoadoutHeading = ActivityText(build.transform, "SAVED LOADOUTS", 16, new Vector2(18, -253), new Vector2(420, 26));
        _buildLoadoutHeading.color = GrimoireSkin.PerkShop;
        // Each paging button changes _loadoutPage and then calls Render so the rows redraw right
        // away.
        Button(build.transform, "◀", new Vector2(486, -251), 40, () => { _loadoutPage = Math.Max(0, _loadoutPage - 1); Render(); });
        Button(build.transform, "▶", new Vector2(536, -251), 40, () => { _loadoutPage++; Render(); });
        for (int row = 0; row < 4; row++)
        {
            // A C# for loop shares one variable across iterations. Copying row into slot gives
            // each click handler its own index; otherwise every row would select the final value,
            // 4.
            int slot = row;
            // Four clickable rows spaced 40 apart, from y -284 down to -404.
            var hit = HitArea(build.transform, new Vector2(18, -284 - row * 40), new Vector2(558, 35), () => SelectLoadout(slot), true);
            Text label = ActivityText(hit.transform, string.Empty, 13, new Vector2(12, -7), new Vector2(532, 25));
            label.resizeTextForBestFit = true; label.resizeTextMinSize = 11; label.resizeTextMaxSize = 13;
            _buildLoadoutTiles.Add(hit); _buildLoadoutLabels.Add(label);
        }
        // The empty-state message sits over the row area (y -316, height 90) and is centred in
        // muted colour.
        _loadoutEmptyState = ActivityText(build.transform, "NO SAVED LOADOUTS\n\nName the current build below and save it as a preset.", 15, new Vector2(72, -316), new Vector2(450, 90));
        _loadoutEmptyState.alignment = TextAnchor.MiddleCenter; _loadoutEmptyState.color = GrimoireSkin.Muted;
        _loadoutName = InputBox(build.transform, new Vector2(18, -457), new Vector2(273, 34), "Loadout name");
        // The SAVE, EQUIP and DELETE buttons differ only in the command string they pass to
        // LoadoutCommand.
        Button(build.transform, "SAVE", new Vector2(301, -457), 85, () => LoadoutCommand("loadoutsave"));
        Button(build.transform, "EQUIP", new Vector2(394, -457), 85, () => LoadoutCommand("loadoutequip"));
        Button(build.transform, "DELETE", new Vector2(487, -457), 89, () => LoadoutCommand("loadoutdelete"));
        ActivityText(summary.transform, "BUILD CONNECTIONS", 18, new Vector2(17, -15), new Vector2(305, 27)).color = GrimoireSkin.PerkShop;
        _buildConnectionText = ActivityText(summary.transform, string.Empty, 13, new Vector2(17, -55), new Vector2(306, 356));
        Button(summary.transform, "COMBINED STATS", new Vector2(17, -417), 306, ShowCombinedBuildStats);
        Button(summary.transform, "SYNERGY CATALOG", new Vector2(17, -457), 148, OpenSynergyCatalog);
        Button(summary.transform, "LEGENDARY", new Vector2(175, -457), 148, OpenLegendaryCatalog);
    }
}
