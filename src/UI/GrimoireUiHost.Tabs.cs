/*
 * Renders the relic menu tabs from a PlayerUiState snapshot and the selected relic. Most tabs
 * write rich-text strings into the shared _body and _detail panes, while the artifact tab updates
 * slot tiles and an inspector label. The shop tab filters, sorts and pages the offers into seven
 * rows. It also records which index in state.ShopOffers each visible row maps to, so that
 * BuyVisibleShopOffer can route a row click to BuyShopOffer. Purchases and theme changes are sent
 * as chat commands through CommandService, and user feedback goes through _notice and
 * _confirmationUntil before Render is called again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using Grimoire.Services;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// Left pane: archetypes (highest count first, filled diamond when active), active sets, the
    /// selected relic's tags and saved loadouts with their switch cost. Right pane: synergies and
    /// the active legendary resonances. Each empty section prints a placeholder line so its heading
    /// never stands alone.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderBuild(PlayerUiState state, RelicUiState? selected)
    {
        var lines = new List<string>
        {
            "<size=18><color=#d9b983><b>BUILD FOUNDATION</b></color></size>",
            "<color=#aaa5b0>Relic combinations, sets and saved loadouts</color>",
            "",
            "<color=#cba9e1><b>ARCHETYPES</b></color>"
        };
        // Both branches yield strings, so the collection expression and the Select can share
        // AddRange; each count is shown against 3, e.g. an archetype with Count 2 prints "2/3".
        lines.AddRange(state.Archetypes.Count == 0 ? ["  None active"] : state.Archetypes.OrderByDescending(x => x.Count).Select(x => $"  <color={(x.Active ? "#76dccf" : "#a8a2ad")}>{(x.Active ? "◆" : "◇")}  {Escape(x.Name)}  {x.Count}/3</color>"));
        lines.Add("");
        lines.Add("<color=#cba9e1><b>ACTIVE SETS</b></color>");
        lines.AddRange(state.ActiveSets.Count == 0 ? ["  None active"] : state.ActiveSets.Select(x => "  ◆  " + Escape(x)));
        lines.Add("");
        lines.Add("<color=#cba9e1><b>SELECTED RELIC TAGS</b></color>");
        // A null selection and a relic with no tags both print "None"; otherwise each tag is
        // escaped before being joined with bullet separators.
        lines.Add("  " + (selected is null || selected.Tags.Length == 0 ? "None" : string.Join("  •  ", selected.Tags.Select(Escape))));
        lines.Add("");
        lines.Add($"<color=#d9b983><b>SAVED LOADOUTS</b></color>  <color=#aaa5b0>{state.LoadoutSwitchCost} Essence / {state.LoadoutSwitchCooldown}s cooldown</color>");
        // Loadout relic ids are resolved through RelicDisplayName, so an id missing from
        // state.Relics still shows, as the raw id.
        lines.AddRange(state.Loadouts.Count == 0 ? ["  None saved"] : state.Loadouts.Select(x => $"  ◆ {Escape(x.Name)}  [{string.Join(", ", x.RelicIds.Select(id => Escape(RelicDisplayName(state, id))))}]"));
        // The null-forgiving operator assumes the panes already exist before any tab renders.
        _body!.text = string.Join("\n", lines);

        var right = new List<string>
        {
            "<size=18><color=#d9b983><b>BUILD CONNECTIONS</b></color></size>",
            "<color=#aaa5b0>Effects active in your current loadout</color>",
            "",
            "<color=#cba9e1><b>SYNERGIES</b></color>"
        };
        // Colors cycle through SynergyColors by position; e.g. with four colors, the sixth synergy
        // (i = 5) uses color 1. A filled diamond marks Resonance.
        right.AddRange(state.ActiveSynergies.Count == 0 ? ["  None active"] : state.ActiveSynergies.Select((x, i) => $"  <color={SynergyColors[i % SynergyColors.Length]}>{(x.Resonance ? "◆" : "◇")} {Escape(x.Name)}</color>\n     {x.EvolvedRelics}/2 evolved"));
        // Inactive resonances are dropped before the empty check, so a list holding only inactive
        // entries prints "None active".
        var resonances = state.LegendaryResonances.Where(x => x.Active).ToArray();
        right.Add("");
        right.Add("<color=#ffd966><b>LEGENDARY RESONANCE</b></color>");
        right.AddRange(resonances.Length == 0 ? ["  None active"] : resonances.Select(x => $"  <color=#ffd966>◆ {Escape(x.Name)}</color>\n     {Escape(RelicDisplayName(state, x.KnownRelicA))} + {Escape(RelicDisplayName(state, x.KnownRelicB))}\n     {Escape(x.EffectText)}"));
        _detail!.text = string.Join("\n", right);
    }

    /// <summary>
    /// Falls back to the id itself when the relic is not in state.Relics, e.g. an unknown "abc"
    /// displays as "abc".
    /// </summary>
    private static string RelicDisplayName(PlayerUiState state, string id)
    {
        return state.Relics.TryGetValue(id, out var relic) ? relic.RelicName : id;
    }

    /// <summary>
    /// The body shows hunt, trial and evolution status. The detail pane shows a dossier for the
    /// selected relic, or a short placeholder without one.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderEndgame(PlayerUiState state, RelicUiState? selected)
    {
        // Below protocol 35 the hunt difficulty is capped at 3; the cap is written back to
        // _huntDifficulty, so it persists past this render rather than only affecting the heading.
        if (state.ProtocolVersion < 35 && _huntDifficulty > 3)
        {
            _huntDifficulty = 3;
        }

        var lines = new List<string>
        {
            "<size=18><color=#d9b983><b>REQUIEM OPERATIONS</b></color></size>",
            "<color=#aaa5b0>Hunts, trials and the relic's final form</color>",
            "",
            "<color=#cba9e1><b>HUNT  /  " + HuntTierName(_huntDifficulty).ToUpperInvariant() + "</b></color>",
            "  " + Escape(state.HuntStatus),
            "",
            "<color=#cba9e1><b>RELIC TRIAL</b></color>",
            "  " + Escape(state.TrialStatus),
            "",
            "<color=#cba9e1><b>EVOLUTION</b></color>",
            selected is null ? "  Select a relic." : $"  {Escape(selected.RelicName)}  /  {Escape(selected.Evolution)}",
            $"  <color=#d9b983>{state.RequiemShards} Requiem Shards</color> available"
        };
        _body!.text = string.Join("\n", lines);

        // The body has already been written at this point, so only the dossier is replaced before
        // returning early.
        if (selected is null)
        {
            _detail!.text = "SELECTED RELIC\n\nNo relic selected.";
            return;
        }

        // Mastery is shown against the state-wide EvolutionMasteryRequired. The imprint stat line
        // is Locked unless AspectUnlocked is set; once it is set, the literal "None" prompts a
        // choice and any other value goes through ImprintLabel.
        _detail!.text = string.Join("\n",
            "<size=18><color=#d9b983><b>RELIC DOSSIER</b></color></size>",
            "",
            ColoredRelicName(state, selected),
            "",
            "Awakened          " + (selected.Awakened ? "Yes" : "No"),
            $"Mastery           {selected.Mastery}/{state.EvolutionMasteryRequired}",
            "Current path      " + Escape(selected.Evolution),
            "",
            "<color=#cba9e1><b>HUNT RECORD</b></color>",
            $"Hunts completed  {selected.HuntCompletions}",
            "Best difficulty  " + HuntTierName(selected.HighestHuntDifficulty),
            "",
            "<color=#cba9e1><b>IMPRINT</b></color>",
            "Available          " + (selected.AspectUnlocked ? "Yes" : "Clear Tier 4"),
            "Stat                  " + (selected.AspectUnlocked ? selected.AspectStat == "None" ? "Choose one" : ImprintLabel(selected.AspectStat) : "Locked"));
    }

    /// <summary>
    /// Left pane is fixed descriptive text. The right pane shows the administrator, the command
    /// target and the selected relic.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderAdmin(PlayerUiState state, RelicUiState? selected)
    {
        _body!.text = string.Join("\n",
            "<size=18><color=#d9b983><b>ADMIN CONTROL DECK</b></color></size>",
            "<color=#aaa5b0>Server-owned tools for targeted maintenance</color>",
            "",
            "<color=#cba9e1><b>PLAYER MANAGEMENT</b></color>",
            "  Grant, set, clear, repair, report and debug use the target entered below.",
            "",
            "<color=#cba9e1><b>PROGRESSION TESTING</b></color>",
            "  Essence, Shards and Mastery controls modify saved progression.",
            "  Chat commands also support Energy, challenges and proc reset.",
            "",
            "<color=#cba9e1><b>RELIC TESTING</b></color>",
            "  Grant and Set 3 use the selected relic.",
            "  Validate Relic checks configured PrefabGUID channels.");
        _detail!.text = string.Join("\n",
            "<size=18><color=#d9b983><b>CURRENT CONTEXT</b></color></size>",
            "",
            "Administrator\n  " + Escape(state.PlayerName),
            "",
            "Target\n  " + Escape(string.IsNullOrWhiteSpace(AdminTarget()) ? state.PlayerName : AdminTarget()),
            "",
            "Selected relic\n  " + Escape(selected?.RelicName ?? "None"),
            "",
            "<color=#cba9e1><b>SECURITY</b></color>",
            "  Every command is independently permission-checked by the server.");
    }

    /// <summary>
    /// The journal lists at most the first 16 entries of _notificationHistory in stored order, with
    /// times converted to local HH:mm:ss. The detail pane shows connection and presentation status.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderJournal(PlayerUiState state)
    {
        var entries = new List<string>
        {
            "<size=18><color=#d9b983><b>RELIC EVENT JOURNAL</b></color></size>",
            "<color=#aaa5b0>Recent activity from this session</color>",
            ""
        };
        entries.AddRange(_notificationHistory.Count == 0
            ? ["  No relic events recorded this session."]
            : _notificationHistory.Take(16).Select(x => $"{x.ReceivedUtc.ToLocalTime():HH:mm:ss}  {(x.Major ? "◆" : "◇")} {x.RelicName}\n   {NoticeBody(x.Message)}"));
        _body!.text = string.Join("\n", entries);
        // A default ReceivedUtc shows 0. A receive time that lies in the future is clamped to 0
        // rather than shown as negative; e.g. 2.34 seconds elapsed prints "2.3s ago".
        var age = state.ReceivedUtc == default ? 0 : Math.Max(0, (System.DateTime.UtcNow - state.ReceivedUtc).TotalSeconds);
        _detail!.text = string.Join("\n",
            "<size=18><color=#d9b983><b>CONNECTION</b></color></size>",
            "",
            "Status           " + (state.ProtocolVersion >= 11 ? "Connected" : "Waiting"),
            "Reliquary       " + Escape(state.ServerVersion),
            $"Protocol         {state.ProtocolVersion}",
            $"Last refresh     {age:0.0}s ago",
            "Player           " + Escape(state.PlayerName),
            "",
            "<color=#cba9e1><b>PRESENTATION</b></color>",
            "My overhead      " + (Plugin.ShowLocalNameplateTitle.Value ? "Visible" : "Hidden"),
            "Notifications    " + (_notificationHistory.Count > 0 ? "HUD active" : "Ready / chat fallback"),
            "",
            "<color=#cba9e1><b>SESSION HISTORY</b></color>",
            $"  {_notificationHistory.Count} event(s) retained",
            "  Maximum 50; never written to disk");
        // Brings the overhead toggle button in line with Plugin.ShowLocalNameplateTitle each time
        // the journal renders.
        UpdateLocalOverheadButton();
    }

    /// <summary>
    /// Reads the HUD and accessibility settings from Plugin's config entries. The detail pane
    /// states the allowed ranges for each setting.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderOptions(PlayerUiState state)
    {
        var collapse = Plugin.AutoCollapseHud.Value ? "On" : "Off";
        _body!.text = string.Join("\n",
            "<size=18><color=#d9b983><b>COMBAT HUD</b></color></size>",
            "<color=#aaa5b0>Move and tune your on-screen combat panel</color>",
            "",
            $"Position          X {Plugin.HudX.Value:0}   Y {Plugin.HudY.Value:0}",
            $"Scale             {Plugin.HudScale.Value:0.00}x",
            $"Opacity           {Plugin.HudOpacity.Value:P0}",
            "",
            "<color=#cba9e1><b>ACCESSIBILITY</b></color>",
            "High contrast     " + (Plugin.HighContrast.Value ? "On" : "Off"),
            "Large text        " + (Plugin.LargeText.Value ? "On" : "Off"),
            "Reduced motion    " + (Plugin.ReducedMotion.Value ? "On" : "Off"),
            "",
            "Settings are saved locally in io.grimoire.cfg.");
        // Inserts the auto-collapse line by replacing the word "ACCESSIBILITY" in the text already
        // built. That word occurs once, inside the heading's color and bold tags, so the new line
        // lands after those opening tags.
        _body.text = _body.text.Replace("ACCESSIBILITY", "Auto collapse     " + collapse + "\n\nACCESSIBILITY");
        _detail!.text = string.Join("\n",
            "<size=18><color=#d9b983><b>LIVE PREVIEW</b></color></size>",
            "",
            "Changes update the combat HUD immediately.",
            "",
            "Position: 20-pixel steps",
            "Scale: 70–140%",
            "Opacity: 25–100%",
            "",
            "<color=#cba9e1><b>DISPLAY RULES</b></color>",
            "High Contrast brightens progress colors. Large Text enlarges combat text without scaling the full menu. Reduced Motion disables the Overcharge pulse.");
    }

    /// <summary>
    /// Slot 0 is the weapon artifact, named from ArtifactWeapons by _artifactWeaponIndex. Any other
    /// slot is named from ArtifactSlotNames by slot index. Nothing is drawn until both the
    /// inspector and the gallery heading exist.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderArtifacts()
    {
        if (_artifactInspectorText == null || _artifactGalleryHeading == null) return;
        var weaponSelected = _artifactSelectedSlot == 0;
        var name = weaponSelected ? ArtifactWeapons[_artifactWeaponIndex] : ArtifactSlotNames[_artifactSelectedSlot];
        _artifactTopLabel!.text = "ARTIFACT ARMORY  /  " + name.ToUpperInvariant();
        _artifactGalleryHeading.text = "ARTIFACT SLOTS   •   SELECT A PIECE";

        for (var i = 0; i < _artifactSlots.Count; i++)
        {
            var selected = i == _artifactSelectedSlot;
            // The weapon tile gets its own tint, separate from the tint shared by all armor slots;
            // the selected slot is highlighted by CollectionTile.
            var tileColor = i == 0 ? new Color(.70f,.49f,.87f,1) : new Color(.74f,.63f,.42f,1);
            GrimoireSkin.CollectionTile(_artifactSlots[i], tileColor, selected, true);
            _artifactSlotLabels[i].text = i == 0
                ? "<b>WEAPON  /  " + ArtifactWeapons[_artifactWeaponIndex].ToUpperInvariant() + "</b>\n<size=11>Matches equipped weapon</size>"
                : "<b>" + ArtifactSlotNames[i] + "  /  ARMOR</b>\n<size=11>3 copies to Ascend</size>";
        }

        // Weapon copies choose stats step by step, while armor copies scale class stats from 50%
        // through 75% to full.
        _artifactInspectorText.text = weaponSelected
            ? "<color=#d8b8ee><b>" + name.ToUpperInvariant() + " ARTIFACT</b></color>\n\n" +
              "<color=#d9b983>PROGRESSION</color>\n" +
              "Copy 1  •  Choose Physical or Spell power\nCopy 2  •  Choose one support stat\nCopy 3  •  Second support stat; Ascended\nMastery increases the selected stats.\n\n" +
              "<color=#d9b983>EQUIPMENT RULE</color>\nThe matching weapon Artifact applies when that weapon class is equipped. It does not replace your actual weapon.\n\n" +
              "<color=#a9a4b0>Saved copies, augment, supports and Fragments are confirmed by the Zalsavio server in chat via SERVER STATUS. Purchases may be disabled during testing.</color>"
            : "<color=#d9b983><b>" + name + " ARTIFACT</b></color>\n\n" +
              "<color=#d9b983>PROGRESSION</color>\n" +
              "Copy 1  •  50% of this piece's class stats\nCopy 2  •  75% of its class stats\nCopy 3  •  Full stats; Ascended\n\n" +
              "<color=#d9b983>SET BONUSES</color>\n" +
              "Ascended armor pieces count toward your class's two- and four-piece bonuses. Artifact armor is account-bound and does not replace normal armor.\n\n" +
              "<color=#a9a4b0>Saved copies and Fragment balance are confirmed by the Zalsavio server in chat via SERVER STATUS. Purchases may be disabled during testing.</color>";
        // Support controls are visible only while the weapon slot is selected.
        foreach (var control in _artifactSupportControls) control.SetActive(weaponSelected);
        // Positions 4, 5 and 7 in _artifactControls are fixed here, so reordering that list
        // changes which buttons get disabled for armor slots.
        foreach (var i in new[] { 4, 5, 7 })
        {
            var button = _artifactControls[i].GetComponent<Button>();
            button.interactable = weaponSelected;
        }
    }

    /// <summary>
    /// Filters by _shopCategory, sorts, and pages seven offers at a time into _shopRowLabels and
    /// _shopRows. It also records the visible-to-full index map used for purchases.
    /// </summary>
    [HideFromIl2Cpp]
    private void RenderShop(PlayerUiState state, RelicUiState? selected)
    {
        // "ALL" skips filtering; otherwise categories match case-insensitively. Sorting descending
        // on the bool puts theme_ offers first, then orders by category and by name.
        var ordered = (_shopCategory == "ALL" ? state.ShopOffers : state.ShopOffers.Where(x => x.Category.Equals(_shopCategory, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => x.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase)).ThenBy(x => x.Category).ThenBy(x => x.Name).ToArray();
        // The last page index is (count-1)/7, e.g. 15 offers give pages 0 to 2. An empty list
        // clamps to 0, which also repairs the page after a category change shrinks the list.
        _shopOfferPage = Math.Clamp(_shopOfferPage, 0, Math.Max(0, (ordered.Length - 1) / 7));
        var offers = ordered.Skip(_shopOfferPage * 7).Take(7).ToArray();
        _visibleShopOfferIndices.Clear();
        // Each row stores its offer's position in the unfiltered state.ShopOffers, because
        // BuyShopOffer indexes that full list.
        foreach (var offer in offers) _visibleShopOfferIndices.Add(state.ShopOffers.IndexOf(offer));
        var now = DateTime.UtcNow;
        // Time left until the next UTC midnight.
        var nextDaily = now.Date.AddDays(1) - now;
        // Maps the weekday so that Monday is 0 and Sunday is 6, then subtracts from 7. Wednesday
        // gives 7-2 = 5 days, and Monday itself gives 7, meaning the following Monday.
        var daysToMonday = 7 - ((int)now.DayOfWeek + 6) % 7;
        var nextWeekly = now.Date.AddDays(daysToMonday) - now;
        // The theme tuple has more than seven elements, so colors.Rest.Item2 is its ninth element.
        var colors = ThemeColors(ActiveTheme(state));

        var lines = new List<string>
        {
            "<size=18><color=#d9b983><b>ESSENCE SHOP  /  " + _shopCategory + "</b></color></size>",
            $"<color=#aaa5b0>ESSENCE</color>  <color={Hex(colors.Rest.Item2)}>{state.Essence}</color>     <color=#aaa5b0>THEME</color>  <color={Hex(colors.Item3)}>{Escape(state.SelectedTheme)}</color>",
            $"<color=#aaa5b0>ROTATION</color>  Daily {nextDaily.Hours:00}:{nextDaily.Minutes:00}  •  Weekly {(int)nextWeekly.TotalDays}d {nextWeekly.Hours:00}h"
        };
        if (offers.Length == 0) lines.Add("\n  No offers in this category.");
        for (var i = 0; i < offers.Length; i++)
        {
            var offer = offers[i];
            var isTheme = offer.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase);
            var themeName = offer.Name.Replace("Theme:", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            // Tag precedence: an equipped theme, then an owned offer. The unavailable tag below
            // applies only when neither of those matched.
            var owned = isTheme && state.SelectedTheme.Equals(themeName, StringComparison.OrdinalIgnoreCase) ? " <color=#ffd966>[EQUIPPED]</color>" : OfferOwned(state, offer) ? " <color=#72e3ff>[OWNED]</color>" : string.Empty;
            if (!offer.Eligible && string.IsNullOrEmpty(owned)) owned = " <color=#ff8f9b>[UNAVAILABLE]</color>";
            // A daily limit takes priority over a weekly one. A negative DailyUsed switches the
            // daily text to a per-relic form such as "daily 2/relic".
            var limit = offer.DailyLimit > 0 ? offer.DailyUsed < 0 ? $" • daily {offer.DailyLimit}/relic" : $" • daily {offer.DailyUsed}/{offer.DailyLimit}" : offer.WeeklyLimit > 0 ? $" • weekly {offer.WeeklyUsed}/{offer.WeeklyLimit}" : string.Empty;
            // Ineligible offers show their eligibility reason in place of the description.
            var description = offer.Eligible ? CompactShopDescription(offer.Description) : CompactShopDescription(offer.EligibilityReason);
            // Indexed by row position, so _shopRowLabels needs at least seven entries to cover a
            // full page.
            _shopRowLabels[i].text = $"<color={Hex(colors.Rest.Item2)}><b>◆ {Escape(offer.Name)}</b></color>{owned}\n" +
                                     $"<color={Hex(colors.Item3)}>{offer.Cost} Essence</color>  <color={Hex(colors.Item7)}>{Escape(offer.Category + limit)}</color>\n" +
                                     $"<size=11><color=#c9c2cc>{Escape(description)}</color></size>";
            _shopRowLabels[i].gameObject.SetActive(true);
        }
        // Rows past the current page's offer count are hidden.
        for (var i = 0; i < _shopRows.Count; i++)
        {
            var active = i < offers.Length;
            _shopRows[i].SetActive(active);
            if (!active) continue;
            // Owned themes stay available because buying one re-equips it, which matches the theme
            // branch in BuyShopOffer.
            var available = offers[i].Eligible && (!OfferOwned(state, offers[i]) || offers[i].Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase));
            var color = available ? colors.Rest.Item2 : colors.Item7;
            var selectedOffer = offers[i].Id == _shopSelectedOfferId;
            // The row alpha marks its state: 0.36 when selected, 0.12 when available and 0.07
            // otherwise.
            color.a = selectedOffer ? .36f : available ? .12f : .07f;
            _shopRows[i].GetComponent<Image>().color = color;
            // The button tints are white and only their alpha differs, so the themed hue comes
            // from the row Image color set above.
            var button = _shopRows[i].GetComponent<Button>();
            var colorBlock = button.colors;
            colorBlock.normalColor = Color.white;
            colorBlock.highlightedColor = new Color(1, 1, 1, 1.9f);
            colorBlock.pressedColor = new Color(1, 1, 1, 2.5f);
            colorBlock.selectedColor = colorBlock.highlightedColor;
            colorBlock.disabledColor = new Color(1, 1, 1, .2f);
            colorBlock.colorMultiplier = 1;
            button.colors = colorBlock;
        }
        _body!.text = string.Join("\n", lines);
        _detail!.text = string.Join("\n",
            "<size=18><color=#d9b983><b>PURCHASE CONTEXT</b></color></size>",
            "",
            "Selected relic\n  " + Escape(selected?.RelicName ?? "None"),
            "",
            "<color=#cba9e1><b>SAFE ECONOMY</b></color>",
            "  No Shards or relic copies",
            "  No equipped slots or paths",
            "  No permanent combat stats",
            "",
            "Curios rotate weekly and remain permanently unlocked.");
    }

    /// <summary>
    /// Adds four shop buttons to _shopControls, all starting inactive. History sends its command
    /// and then schedules a refresh so the response shows up in the state.
    /// </summary>
    [HideFromIl2Cpp]
    private void BuildShopControls(Transform parent)
    {
        _shopControls.Add(Button(parent, "History", new Vector2(16, -42), 110, () => { CommandService.Send(".relic shophistory"); ScheduleRefresh(); }));
        _shopControls.Add(Button(parent, "Category", new Vector2(134, -42), 110, CycleShopCategory));
        _shopControls.Add(Button(parent, "Preview Theme", new Vector2(252, -42), 130, PreviewShopTheme));
        _shopControls.Add(Button(parent, "Affix Catalog", new Vector2(390, -42), 125, OpenAffixCatalog));
        foreach (var control in _shopControls) control.SetActive(false);
    }

    /// <summary>
    /// Takes an index into the full state.ShopOffers; an out-of-range index does nothing. An owned
    /// theme is equipped directly, while owned or ineligible offers only set a timed notice. A
    /// relic-bound offer with no selected relic also stops with a notice. Anything else goes
    /// through Confirm, and the buy command is sent only from its callback.
    /// </summary>
    [HideFromIl2Cpp]
    private void BuyShopOffer(int index)
    {
        var state = RelicStateService.State; if (index < 0 || index >= state.ShopOffers.Count) return;
        var offer = state.ShopOffers[index];
        if (offer.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase) && OfferOwned(state, offer))
        {
            var name = offer.Name.Replace("Theme:", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            // Double quotes are removed from the name so it can be wrapped in quotes as one
            // command argument.
            CommandService.Send(".relic theme \"" + name.Replace("\"", string.Empty) + "\"");
            _notice = "Equipping " + name + "."; _confirmationUntil = Time.unscaledTime + 3; ScheduleRefresh(); Render(); return;
        }
        if (OfferOwned(state, offer)) { _notice = offer.Name + " is already owned."; _confirmationUntil = Time.unscaledTime + 4; Render(); return; }
        if (!offer.Eligible)
        {
            _notice = string.IsNullOrWhiteSpace(offer.EligibilityReason) ? offer.Name + " is currently unavailable." : offer.EligibilityReason;
            _confirmationUntil = Time.unscaledTime + 5; Render(); return;
        }
        var relic = Selected(); if (offer.RequiresRelic && relic is null) { _notice = "Select a relic for this offer."; _confirmationUntil = Time.unscaledTime + 4; Render(); return; }
        var command = ".relic buy " + offer.Id + (offer.RequiresRelic ? " " + relic!.Id : string.Empty);
        // The relic id is part of the confirmation key (empty when there is no relic), so the same
        // offer for another relic gets a distinct key.
        Confirm("shop:" + offer.Id + ":" + relic?.Id, $"Confirm {offer.Name} for {offer.Cost} Essence", () =>
        { CommandService.Send(command); ScheduleRefresh(); });
    }

    [HideFromIl2Cpp]
    private void BuyVisibleShopOffer(int visibleIndex)
    {
        // Maps a clicked row to its full-list index using the map built by the last RenderShop.
        if (visibleIndex < 0 || visibleIndex >= _visibleShopOfferIndices.Count) return;
        BuyShopOffer(_visibleShopOfferIndices[visibleIndex]);
    }

    [HideFromIl2Cpp] private void CycleShopCategory()
    {
        // Cycles ALL, Services, Progression, Curios, Grimoire and back to ALL. An unrecognized
        // current category has IndexOf -1 and so restarts at "ALL". The page is reset to 0 because
        // the filtered list changes.
        string[] categories = { "ALL", "Services", "Progression", "Curios", "Grimoire" };
        var index = Array.IndexOf(categories, _shopCategory);
        _shopCategory = categories[(index + 1) % categories.Length]; _shopOfferPage = 0; Render();
    }

    [HideFromIl2Cpp] private void PreviewShopTheme()
    { var offer = RelicStateService.State.ShopOffers.FirstOrDefault(x => x.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase)); if (offer == null) { _notice = "No Grimoire theme is in this week's rotation."; _confirmationUntil = Time.unscaledTime + 4; Render(); return; } var theme = offer.Name.Replace("Theme:", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(); _previewTheme = theme; ApplyTheme(theme); _notice = "Previewing " + theme + " for 3 seconds."; _confirmationUntil = Time.unscaledTime + 3; _themePreviewUntil = Time.unscaledTime + 3; }
}
