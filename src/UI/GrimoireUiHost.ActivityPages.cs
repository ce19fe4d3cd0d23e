/*
 * Fills the text and button states of the activity pages (requiem, journal, display settings, shop
 * and admin) from the current player state. Each render method reads a PlayerUiState or plugin
 * settings and writes into widgets stored in fields. Each one returns early if its main widgets
 * are still null. The selection helpers change a stored selection and then call Render, so the
 * pages redraw from it. The shop ties together _shopSelectedOfferId and _visibleShopOfferIndices,
 * which map visible rows to offers. The journal pages through _notificationHistory using as many
 * rows as there are event labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StringComparer = System.StringComparer;
using BepInEx;
using Grimoire.Models;
using Grimoire.Services;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;
using static System.Math;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    private readonly List<GameObject> _activityPages = new();
    private readonly List<GameObject> _buildRelicTiles = new();
    private readonly List<Text> _buildRelicLabels = new();
    private readonly List<Image> _buildRelicImages = new();
    private readonly List<GameObject> _buildLoadoutTiles = new();
    private readonly List<Text> _buildLoadoutLabels = new();
    private readonly List<GameObject> _huntTierButtons = new();
    private readonly List<Text> _journalEventLabels = new();
    private readonly List<GameObject> _synergyTiles = new();
    /// <summary>
    /// The synergy tile labels and icons are nullable lists, so a tile can hold no label or icon at
    /// a given position.
    /// </summary>
    private readonly List<Text?> _synergyTileLabels = new();
    private readonly List<Image?> _synergyTileIconsA = new();
    private readonly List<Image?> _synergyTileIconsB = new();
    private readonly List<GameObject> _affixTiles = new();
    private readonly List<GameObject> _legendaryTiles = new();
    private readonly List<Text?> _affixTileLabels = new();
    private readonly List<Text?> _legendaryTileLabels = new();
    private readonly List<Image?> _legendaryTileIconsA = new();
    private readonly List<Image?> _legendaryTileIconsB = new();
    /// <summary>
    /// An empty value means no offer is selected. RenderShopPage replaces this id with the first
    /// visible offer's id whenever the stored id is not on a visible row.
    /// </summary>
    private string _shopSelectedOfferId = string.Empty;
    /// <summary>
    /// Keys match regardless of letter case, so differently cased ids share one entry.
    /// </summary>
    private readonly Dictionary<string, float> _capstoneRequests = new(StringComparer.OrdinalIgnoreCase);
    private string _titleAchievementsFilter = "ALL";
    private readonly List<GameObject> _evolutionCards = new();
    private readonly List<GameObject> _evolutionChoiceButtons = new();
    private readonly List<GameObject> _rightCardTrim = new();
    private readonly List<GameObject> _rightCardInnerTrim = new();
    private readonly List<GameObject> _adminControls = new();
    private readonly List<GameObject> _collectionControls = new();
    private readonly List<GameObject> _buildControls = new();
    private readonly List<GameObject> _endgameControls = new();
    private readonly List<GameObject> _journalControls = new();
    private readonly List<GameObject> _optionControls = new();
    private readonly List<GameObject> _artifactControls = new();
    private readonly List<GameObject> _artifactSlots = new();
    private readonly List<GameObject> _artifactSupportControls = new();
    private readonly List<Text> _artifactSlotLabels = new();
    private readonly List<GameObject> _shopControls = new();
    /// <summary>
    /// Entry i is the index into State.ShopOffers of the offer shown on shop row i. Readers
    /// bounds-check each entry against the current offer count before using it.
    /// </summary>
    private readonly List<int> _visibleShopOfferIndices = new();
    private readonly List<GameObject> _shopRows = new();
    private readonly List<Text?> _shopRowLabels = new();
    private readonly List<RelicNoticeUiState> _combatNotices = new();
    /// <summary>
    /// RenderJournalPage reads this list in order, filtering on Major and paging by the number of
    /// event labels.
    /// </summary>
    private readonly List<RelicNoticeUiState> _notificationHistory = new();
    private readonly List<GameObject> _collectionRows = new();
    private readonly List<Text> _collectionRowLabels = new();
    private readonly List<Text?> _collectionRowMetaLabels = new();
    private readonly List<Text?> _collectionRowIcons = new();
    private readonly List<Image?> _collectionRowIconArts = new();
    private readonly List<Image?> _collectionRowIconFrames = new();
    private readonly List<string> _collectionRowIds = new();
    private readonly List<GameObject> _titleRows = new();
    private readonly List<string> _titleRowNames = new();
    private readonly List<Text?> _titleTileLabels = new();
    private readonly List<GameObject> _onlineTitleCards = new();
    private readonly List<Text?> _onlineTitleCardLabels = new();
    private readonly List<GameObject> _hudHoverRows = new();
    private readonly List<string> _hudHoverIds = new();
    private readonly List<GameObject> _toastPanels = new();
    private readonly List<Text> _toastTexts = new();
    private readonly List<Text?> _themedButtonLabels = new();
    private readonly List<Image?> _themedButtonImages = new();
    private readonly List<GameObject> _mainNavigation = new();
    private readonly List<string> _toastMessages = new();
    private readonly List<string> _toastSeverities = new();
    private readonly List<DateTime> _toastCreatedUtc = new();
    private readonly List<DateTime> _toastExpiresUtc = new();
    private string _collectionFilter = "ALL";
    private string _collectionSort = "NAME";
    private string _shopCategory = "ALL";
    private string _titleCategoryFilter = "ALL";
    /// <summary>
    /// The hunt tier is 1-based, so tier n is shown by hunt tier button n-1. RenderRequiemPage caps
    /// it at 3 when the server protocol is below 35.
    /// </summary>
    private int _huntDifficulty = 1;
    /// <summary>
    /// Keys use ordinal comparison, so lookups are case-sensitive, unlike _capstoneRequests.
    /// </summary>
    private readonly Dictionary<string, GameObject> _imprintChoiceButtons = new(StringComparer.Ordinal);
    private string _pendingConfirmation = string.Empty;
    private string _previewTheme = string.Empty;
    private string _notice = string.Empty;
    private int _lastTickFrame = -1;
    private string _hoveredCollectionRelicId = string.Empty;
    private string _hoveredHudRelicId = string.Empty;
    private string _hoveredShopOfferId = string.Empty;
    private string _codexRelicId = string.Empty;
    private string _staticCodexText = string.Empty;

    /// <summary>
    /// Passes the native object pointer to the base class. Il2CppInterop needs this constructor
    /// shape to wrap an Il2Cpp-side instance in the managed type.
    /// </summary>
    public GrimoireUiHost(nint ptr) : base(ptr)
    {
    }

    /// <summary>
    /// The page counts as open only after initialization, so an open flag set earlier reports
    /// false.
    /// </summary>
    internal bool IsOpen => _initialized && _open;
    internal bool IsPointerOverLauncherStrip => IsPointerInside(_controlStrip);

    /// <summary>
    /// Keeps the method out of Il2Cpp type registration. Its parameters, such as PlayerUiState, are
    /// managed types the Il2Cpp side cannot express.
    /// </summary>
    [HideFromIl2Cpp]
    private void SelectLoadout(int row)
    {
        // Loadouts are paged four per row set: row 2 on page 1 gives index 1*4+2 = 6. An
        // out-of-range index, or a missing name field, changes nothing.
        var index = _loadoutPage * 4 + row;
        if (index < 0 || index >= RelicStateService.State.Loadouts.Count || _loadoutName == null) return;
        // Copies the loadout name into the name field and redraws, so later loadout actions use
        // that name.
        _loadoutName.text = RelicStateService.State.Loadouts[index].Name; Render();
    }

    [HideFromIl2Cpp]
    private void RenderRequiemPage(PlayerUiState state, RelicUiState? relic)
    {
        // Without all three brief texts the page is skipped entirely, and the action buttons keep
        // their previous state.
        if (_huntBrief == null || _trialBrief == null || _evolutionBrief == null) return;
        // Every requiem action needs a relic, so all four buttons are disabled while none is
        // selected.
        foreach (var button in new[] { _requiemHuntButton, _requiemTrialButton, _requiemEvolutionButton, _requiemImprintButton })
            if (button != null) button.GetComponent<Button>().interactable = relic != null;
        // Servers below protocol 35 offer only three tiers, so a stored tier 4 is lowered to 3
        // before it is displayed or used.
        if (state.ProtocolVersion < 35 && _huntDifficulty > 3) _huntDifficulty = 3;
        if (_huntTierSelectorButton != null)
        {
            var label = _huntTierSelectorButton.GetComponentInChildren<Text>();
            if (label != null) label.text = HuntTierName(_huntDifficulty).ToUpperInvariant() + "  ▾";
        }
        for (var i = 0; i < _huntTierButtons.Count; i++)
        {
            // Buttons beyond the supported tier count stay disabled: four tiers on protocol 35 or
            // later, otherwise three.
            _huntTierButtons[i].GetComponent<Button>().interactable = i < (state.ProtocolVersion >= 35 ? 4 : 3);
            // Highlights only the button whose 1-based tier equals the current difficulty.
            GrimoireSkin.CollectionTile(_huntTierButtons[i], GrimoireSkin.Reliquary, _huntDifficulty == i + 1, true);
        }
        _huntBrief.text =
            $"<color=#cba9e1><b>DIFFICULTY  {HuntTierName(_huntDifficulty).ToUpperInvariant()}</b></color>\n\n{Escape(state.HuntStatus)}\n\n" +
            $"<color=#d9b983>OBJECTIVE</color>\nClear the selected relic's Hunt near its matching boss.\n\n" +
            $"<color=#aaa5b0>Selected relic: {Escape(relic?.RelicName ?? "None")}</color>";
        _trialBrief.text =
            "<color=#cba9e1><b>ACTIVE TRIAL</b></color>  " + Escape(state.TrialStatus) +
            "\n\nDefeat the assigned V Blood targets with the matching relic equipped.\n<color=#aaa5b0>" +
            $"{(relic != null ? $"{Escape(relic.RelicName)}  •  M{relic.Mastery}" : "Select a relic to begin.")}</color>";
        // The imprint line has three cases. If the aspect is locked it says to clear Tier 4. If it
        // is unlocked with stat "None" it prompts for a choice. Otherwise it shows the chosen
        // stat's label.
        _evolutionBrief.text = relic == null
            ? "Select a relic above to inspect its final form."
            : $"<color=#cba9e1><b>{Escape(relic.RelicName)}</b></color>  •  M{relic.Mastery}/{state.EvolutionMasteryRequired}\n" +
              $"Awakened  {(relic.Awakened ? "Yes" : "No")}  •  Path  {Escape(relic.Evolution)}\n" +
              $"Shards  {state.RequiemShards}\n\n" +
              $"<color=#d9b983><b>NEXT</b></color>  {NextMilestone(state, relic)}\n" +
              $"<color=#aaa5b0>Imprint: {(relic.AspectUnlocked ? relic.AspectStat == "None" ? "Choose a stat" : ImprintLabel(relic.AspectStat) : "Clear Tier 4 to unlock")}</color>";
    }

    [HideFromIl2Cpp]
    private void RenderJournalPage(PlayerUiState state)
    {
        if (_journalHeading == null || _journalIdentity == null || _journalConnection == null) return;
        var filteredCount = 0;
        for (var i = 0; i < _notificationHistory.Count; i++)
            if (!_journalMajorOnly || _notificationHistory[i].Major) filteredCount++;
        // Ceiling division gives the number of pages. For example, 11 matching events with 5
        // labels gives (11+4)/5 = 3 pages, and zero events still gives one page.
        var pageCount = Max(1, (filteredCount + _journalEventLabels.Count - 1) / _journalEventLabels.Count);
        // Pulls the page index back into range when the filter or history shrinks, e.g. from page
        // 3 to a single remaining page.
        _journalPageIndex = Clamp(_journalPageIndex, 0, pageCount - 1);
        if (_journalEmptyState != null) _journalEmptyState.gameObject.SetActive(filteredCount == 0);
        _journalHeading.text =
            $"<color=#d9b983><b>ACTIVITY TIMELINE</b></color>  <size=12>{filteredCount} {(_journalMajorOnly ? "MAJOR" : "ALL")} EVENTS  •  PAGE {_journalPageIndex + 1}/{pageCount}</size>";
        // Index of the first matching event on the current page; page index 1 with 5 labels starts
        // at the sixth matching event.
        var firstVisible = _journalPageIndex * _journalEventLabels.Count;
        var logicalIndex = 0;
        var visible = 0;
        for (var i = 0; i < _notificationHistory.Count && visible < _journalEventLabels.Count; i++)
        {
            var notice = _notificationHistory[i];
            if (_journalMajorOnly && !notice.Major) continue;
            // logicalIndex counts only events that pass the Major filter, so skipping uses
            // positions in the filtered list, not in the full history.
            if (logicalIndex++ < firstVisible) continue;
            var body = NoticeBody(notice.Message);
            // Bodies longer than 104 characters keep their first 101 characters plus an ellipsis,
            // so each entry fits its row.
            if (body.Length > 104) body = body[..101] + "…";
            _journalEventLabels[visible].text =
                $"<color={(notice.Major ? "#d9b983" : "#cba9e1")}>{notice.ReceivedUtc.ToLocalTime():HH:mm:ss}  {(notice.Major ? "◆" : "◇")}  <b>{Escape(notice.RelicName)}</b></color>\n" +
                $"{Escape(body)}";
            // Each label's parent row is shown only when it receives an event.
            _journalEventLabels[visible].transform.parent.gameObject.SetActive(true);
            visible++;
        }
        // Rows past the last filled one are hidden, so text from a previous page never stays on
        // screen.
        for (var i = 0; i < _journalEventLabels.Count; i++) if (i >= visible) _journalEventLabels[i].transform.parent.gameObject.SetActive(false);
        _journalIdentity.text =
            $"<color=#cba9e1><b>{Escape(state.PlayerName)}</b></color>\n" +
            $"Title  {Escape(string.IsNullOrWhiteSpace(state.SelectedTitle) ? "None" : state.SelectedTitle)}\n" +
            $"Theme  {Escape(state.SelectedTheme)}\n" +
            $"Overhead  {(Plugin.ShowLocalNameplateTitle.Value ? "Visible" : "Hidden")}";
        // A default timestamp means no state has arrived yet, so the age shows 0. Otherwise the
        // age is clamped at zero in case the timestamp is ahead of the local clock.
        var ageSeconds = state.ReceivedUtc == default ? 0 : Max(0, (DateTime.UtcNow - state.ReceivedUtc).TotalSeconds);
        _journalConnection.text =
            $"<color=#d9b983><b>CONNECTION</b></color>\n" +
            $"Reliquary  {Escape(state.ServerVersion)}  •  Protocol {state.ProtocolVersion}\n" +
            $"Last state  {ageSeconds:0.0}s ago\n" +
            "<color=#aaa5b0>Journal events stay in memory for this session only.</color>";
        UpdateLocalOverheadButton();
    }

    [HideFromIl2Cpp]
    private void RenderDisplaySettingsPage()
    {
        // The page is skipped unless all three settings texts exist.
        if (_settingsHudText == null || _settingsAppearanceText == null || _settingsAccessibilityText == null) return;
        _settingsHudText.text =
            $"<color=#cba9e1><b>LIVE POSITION</b></color>\n" +
            $"X  {Plugin.HudX.Value:0}   •   Y  {Plugin.HudY.Value:0}\n" +
            $"Scale  {Plugin.HudScale.Value:0.00}x\n\n" +
            "Changes apply immediately. Move in 20-pixel steps.";
        _settingsAppearanceText.text =
            $"<color=#cba9e1><b>THEME & CLARITY</b></color>\n" +
            $"Opacity  {Plugin.HudOpacity.Value:P0}\n" +
            $"Auto collapse  {(Plugin.AutoCollapseHud.Value ? "On" : "Off")}\n\n" +
            "Only owned themes can be equipped.";
        _settingsAccessibilityText.text =
            $"<color=#cba9e1><b>COMFORT OPTIONS</b></color>\n" +
            $"Contrast  {(Plugin.HighContrast.Value ? "On" : "Off")}\n" +
            $"Large text  {(Plugin.LargeText.Value ? "On" : "Off")}\n" +
            $"Reduced motion  {(Plugin.ReducedMotion.Value ? "On" : "Off")}\n\n" +
            "Saved locally in io.grimoire.cfg.";
    }

    [HideFromIl2Cpp]
    private void SelectVisibleShopOffer(int row)
    {
        // Both the row and the stored offer index are checked, because the visible-row list may
        // have been built from an older offer list than the current state.
        if (row < 0 || row >= _visibleShopOfferIndices.Count) return;
        var index = _visibleShopOfferIndices[row];
        if (index < 0 || index >= RelicStateService.State.ShopOffers.Count) return;
        _shopSelectedOfferId = RelicStateService.State.ShopOffers[index].Id;
        Render();
    }

    [HideFromIl2Cpp]
    private void RenderShopPage(PlayerUiState state)
    {
        if (_shopHeading == null || _shopDetails == null || _shopBuyButton == null) return;
        // "ALL" counts every offer. Other categories match offer categories regardless of case.
        var categoryCount = _shopCategory == "ALL" ? state.ShopOffers.Count : state.ShopOffers.Count(x => x.Category.Equals(_shopCategory, StringComparison.OrdinalIgnoreCase));
        // Seven offers per page: 15 offers give (15+6)/7 = 3 pages, and zero offers still give one
        // page.
        var pageCount = Max(1, (categoryCount + 6) / 7);
        _shopHeading.text = $"<color=#d9b983><b>ESSENCE SHOP</b></color>  <size=12>{_shopCategory.ToUpperInvariant()}  •  {state.Essence} ESSENCE\nPAGE {_shopOfferPage + 1}/{pageCount}</size>";
        var offer = state.ShopOffers.FirstOrDefault(x => x.Id == _shopSelectedOfferId);
        // The selection is kept only if the stored offer exists and also appears on a visible row.
        // Otherwise it falls back to the first visible row.
        if (offer == null || !_visibleShopOfferIndices.Any(index => index >= 0 && index < state.ShopOffers.Count && state.ShopOffers[index].Id == offer.Id))
        {
            // FirstOrDefault(-1) returns -1 when no rows are visible, which leaves the offer null
            // and clears the stored id.
            var visibleIndex = _visibleShopOfferIndices.FirstOrDefault(-1);
            offer = visibleIndex is >= 0 && visibleIndex < state.ShopOffers.Count ? state.ShopOffers[visibleIndex] : null;
            _shopSelectedOfferId = offer?.Id ?? string.Empty;
        }
        // With nothing to show, both panels display a placeholder and buying is disabled before
        // any offer field is read.
        if (offer == null)
        {
            if (_shopPreview != null) _shopPreview.text = "NO OFFER SELECTED";
            _shopDetails.text = "No offers in this category.";
            _shopBuyButton.GetComponent<Button>().interactable = false;
            return;
        }
        var owned = OfferOwned(state, offer);
        for (var row = 0; row < _visibleShopOfferIndices.Count && row < _shopRows.Count; row++)
        {
            var index = _visibleShopOfferIndices[row];
            if (index >= 0 && index < state.ShopOffers.Count && state.ShopOffers[index].Id == offer.Id)
            {
                // Marks the row holding the selected offer as selected.
                GrimoireSkin.CollectionTile(_shopRows[row], GrimoireSkin.PerkShop, true, true);
            }
        }
        // True for an owned offer whose id starts with "theme_". Such offers switch to an equip
        // action instead of a purchase.
        var themeOwnedAndSelected = owned && offer.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase);
        // Owned offers report ownership, and owned themes can be equipped. Unowned offers show
        // AVAILABLE when eligible, otherwise the server's eligibility reason.
        var status = owned ? themeOwnedAndSelected ? "OWNED — CAN EQUIP" : "ALREADY OWNED" : offer.Eligible ? "AVAILABLE" : Escape(offer.EligibilityReason);
        // A positive daily limit takes precedence over the weekly one. For example, daily 0 with
        // weekly 3 and 1 used gives "Weekly 1/3", and both at or below zero gives "No purchase
        // limit".
        var limitLine = offer.DailyLimit <= 0 ? offer.WeeklyLimit <= 0 ? "No purchase limit" : $"Weekly {offer.WeeklyUsed}/{offer.WeeklyLimit}" : $"Daily {offer.DailyUsed}/{offer.DailyLimit}";
        var themeOffer = offer.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase);
        if (_shopPreview != null)
            _shopPreview.text =
                $"<color=#cba9e1><b>{Escape(offer.Category.ToUpperInvariant())}</b></color>    <color=#e7c48b>{offer.Cost} ESSENCE</color>\n" +
                $"<size=19><color=#f5e8d5><b>{Escape(offer.Name)}</b></color></size>\n" +
                (themeOffer
                    ? ThemeSwatches(offer.Name.Replace("Theme:", string.Empty, StringComparison.OrdinalIgnoreCase).Trim())
                    : $"<color={(owned || offer.Eligible ? "#81d8d0" : "#ff9a8a")}>{status}</color>");
        _shopDetails.text =
            $"<color=#d9b983><b>ABOUT THIS OFFER</b></color>\n{Escape(offer.Description)}\n\n" +
            $"<color=#d9b983><b>CHECKOUT</b></color>\n{offer.Cost} Essence  •  Your balance: {state.Essence}\n{Escape(limitLine)}\n" +
            $"<color={(owned || offer.Eligible ? "#81d8d0" : "#ff9a8a")}><b>{status}</b></color>\n" +
            (offer.RequiresRelic ? "Relic: " + Escape(Selected()?.RelicName ?? "None selected") : "No relic selection required");
        // The button works for owned themes (equip) or for unowned eligible offers. Owned
        // non-theme offers and ineligible ones stay disabled.
        _shopBuyButton.GetComponent<Button>().interactable = themeOwnedAndSelected || (!owned && offer.Eligible);
        var label = _shopBuyButton.GetComponentInChildren<Text>();
        if (label != null) label.text = themeOwnedAndSelected ? "EQUIP THEME" : "BUY FOR " + offer.Cost + " ESSENCE";
    }

    [HideFromIl2Cpp]
    private void BuySelectedShopOffer()
    {
        // The offer is looked up by id at click time, so the index matches the current offer list.
        // An unknown or empty id buys nothing.
        var index = RelicStateService.State.ShopOffers.FindIndex(x => x.Id == _shopSelectedOfferId);
        if (index >= 0) BuyShopOffer(index);
    }

    [HideFromIl2Cpp]
    private void PreviewSelectedShopTheme()
    {
        // Only the selected offer counts, and only if its id marks it as a theme. Any other
        // selection leaves the theme unchanged.
        var offer = RelicStateService.State.ShopOffers.FirstOrDefault(x => x.Id == _shopSelectedOfferId && x.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase));
        if (offer == null) return;
        var theme = offer.Name.Replace("Theme:", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        _previewTheme = theme;
        ApplyTheme(theme);
        _notice = "Previewing " + theme + " for 3 seconds.";
        // Both deadlines use unscaledTime, so the three-second preview and notice are not affected
        // by game time scaling.
        _confirmationUntil = Time.unscaledTime + 3f;
        _themePreviewUntil = Time.unscaledTime + 3f;
    }

    [HideFromIl2Cpp]
    private void RenderAdminActivityPage(PlayerUiState state, RelicUiState? selected)
    {
        if (_adminContextText == null || _adminOpsText == null) return;
        // Shows the admin target and notes that the server checks permission on each action.
        _adminContextText.text = "<color=#cba9e1><b>" + Escape(AdminTarget()) + "</b></color>\nServer permission checked on every action.";
        // Falls back to a prompt when no relic is selected, since selected-relic actions need one.
        _adminOpsText.text = "<color=#d9b983><b>" + Escape(selected?.RelicName ?? "No relic selected") + "</b></color>\nChoose a relic above before using selected-relic actions.";
    }
}
