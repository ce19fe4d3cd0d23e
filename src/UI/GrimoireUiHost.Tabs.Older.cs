/*
 * Builds the rich-text screens for the build, endgame, admin, journal, options, artifact and shop
 * tabs, and handles the shop's purchase flow. Each Render method reads a PlayerUiState and writes
 * markup lines, joined with newlines, into the shared _body and _detail labels. RenderShop
 * filters, sorts and pages the offers, then records where each visible row sits in the full offer
 * list in _visibleShopOfferIndices. BuyVisibleShopOffer uses that mapping to turn a row click into
 * a call to BuyShopOffer. Short messages are shown by setting _notice with a _confirmationUntil
 * deadline in unscaled time, usually followed by Render().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using Grimoire.Models;
using Grimoire.Services;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Attributes;
using ProjectM;
using ProjectM.UI;
using ProjectM.Gameplay.Systems;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Unity.IL2CPP;
using Stunlock.Core;
using UnityEngine.TextCore.LowLevel;

namespace Grimoire.UI
{
    internal sealed partial class GrimoireUiHost : MonoBehaviour
    {
        /// <summary>
        /// Fills _body with archetypes, active sets, the selected relic's tags and saved loadouts,
        /// and _detail with synergies and active legendary resonances; each empty list gets a
        /// single placeholder line instead.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenderBuild(PlayerUiState state, RelicUiState selected)
        {
            var builder = new List<string>
            {
                "<size=18><color=#d9b983><b>BUILD FOUNDATION</b></color></size>",
                "<color=#aaa5b0>Relic combinations, sets and saved loadouts</color>",
                "",
                "<color=#cba9e1><b>ARCHETYPES</b></color>"
            };
            // Archetypes are sorted by Count, highest first; active ones get a teal filled
            // diamond, inactive ones a grey hollow one, and the count is always shown out of a
            // fixed 3.
            builder.AddRange(state.Archetypes.Count == 0
                ? new[] { "  None active" }
                : state.Archetypes.OrderByDescending(x => x.Count)
                    .Select(x => $"  <color={(x.Active ? "#76dccf" : "#a8a2ad")}>{(x.Active ? "◆" : "◇")}  {Escape(x.Name)}  {x.Count}/3</color>"));
            builder.Add("");
            builder.Add("<color=#cba9e1><b>ACTIVE SETS</b></color>");
            builder.AddRange(state.ActiveSets.Count == 0
                ? new[] { "  None active" }
                : state.ActiveSets.Select(x => "  ◆  " + Escape(x)));
            builder.Add("");
            builder.Add("<color=#cba9e1><b>SELECTED RELIC TAGS</b></color>");
            // A null selection and a relic with no tags both print "None"; otherwise the tags are
            // joined with bullets.
            builder.Add("  " + (selected == null || selected.Tags.Length == 0 ? "None" : string.Join("  •  ", selected.Tags.Select(Escape))));
            builder.Add("");
            builder.Add($"<color=#d9b983><b>SAVED LOADOUTS</b></color>  <color=#aaa5b0>{state.LoadoutSwitchCost} Essence / {state.LoadoutSwitchCooldown}s cooldown</color>");
            // Each loadout lists its relic ids resolved through RelicDisplayName, so ids missing
            // from state.Relics appear raw.
            builder.AddRange(state.Loadouts.Count == 0
                ? new[] { "  None saved" }
                : state.Loadouts.Select(x => $"  ◆ {Escape(x.Name)}  [{string.Join(", ", x.RelicIds.Select(id => Escape(RelicDisplayName(state, id))))}]"));
            _body.text = string.Join("\n", builder);

            var connections = new List<string>
            {
                "<size=18><color=#d9b983><b>BUILD CONNECTIONS</b></color></size>",
                "<color=#aaa5b0>Effects active in your current loadout</color>",
                "",
                "<color=#cba9e1><b>SYNERGIES</b></color>"
            };
            // Colors cycle through SynergyColors by position modulo its length; with three colors,
            // the fourth synergy reuses the first. Each entry spans two lines because of the
            // embedded newline.
            connections.AddRange(state.ActiveSynergies.Count == 0
                ? new[] { "  None active" }
                : state.ActiveSynergies.Select((x, i) => $"  <color={SynergyColors[i % SynergyColors.Length]}>{(x.Resonance ? "◆" : "◇")} {Escape(x.Name)}</color>\n     {x.EvolvedRelics}/2 evolved"));
            // Only resonances flagged Active are listed, so the section reads "None active" when
            // every resonance is inactive.
            var resonances = state.LegendaryResonances.Where(x => x.Active).ToArray();
            connections.Add("");
            connections.Add("<color=#ffd966><b>LEGENDARY RESONANCE</b></color>");
            connections.AddRange(resonances.Length == 0
                ? new[] { "  None active" }
                : resonances.Select(x => $"  <color=#ffd966>◆ {Escape(x.Name)}</color>\n     {Escape(RelicDisplayName(state, x.KnownRelicA))} + {Escape(RelicDisplayName(state, x.KnownRelicB))}\n     {Escape(x.EffectText)}"));
            _detail.text = string.Join("\n", connections);
        }
        /// <summary>
        /// Falls back to the id itself when the relic is not in state.Relics, so a name is always
        /// produced.
        /// </summary>
        private static string RelicDisplayName(PlayerUiState state, string id)
        {
            return state.Relics.TryGetValue(id, out var relic) ? relic.RelicName : id;
        }
        /// <summary>
        /// Fills _body with hunt, trial and evolution status and _detail with a dossier for the
        /// selected relic.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenderEndgame(PlayerUiState state, RelicUiState selected)
        {

            // Servers reporting a protocol below 35 cap the hunt difficulty at 3; for example, 5
            // becomes 3. The field itself is overwritten, so the lower value persists.
            if (state.ProtocolVersion < 35 && _huntDifficulty > 3) _huntDifficulty = 3;
            var builder = new List<string>
            {
                "<size=18><color=#d9b983><b>REQUIEM OPERATIONS</b></color></size>",
                "<color=#aaa5b0>Hunts, trials and the relic's final form</color>", "",
                "<color=#cba9e1><b>HUNT  /  " + HuntTierName(_huntDifficulty).ToUpperInvariant() + "</b></color>", "  " + Escape(state.HuntStatus), "",
                "<color=#cba9e1><b>RELIC TRIAL</b></color>", "  " + Escape(state.TrialStatus), "",
                "<color=#cba9e1><b>EVOLUTION</b></color>", selected == null ? "  Select a relic." : "  " + Escape(selected.RelicName) + "  /  " + Escape(selected.Evolution),
                $"  <color=#d9b983>{state.RequiemShards} Requiem Shards</color> available"
            };
            _body.text = string.Join("\n", builder);
            // Without a selection, the dossier is replaced by a short message and the method
            // returns early.
            if (selected == null)
            {
                _detail.text = "SELECTED RELIC\n\nNo relic selected."; return;
            }
            // The imprint stat reads "Locked" until AspectUnlocked; once unlocked, the stat "None"
            // asks the player to choose, and any other stat goes through ImprintLabel.
            _detail.text = string.Join("\n", new[] {
                "<size=18><color=#d9b983><b>RELIC DOSSIER</b></color></size>", "", ColoredRelicName(state, selected), "",
                "Awakened          " + (selected.Awakened ? "Yes" : "No"), $"Mastery           {selected.Mastery}/{state.EvolutionMasteryRequired}", "Current path      " + Escape(selected.Evolution), "",
                "<color=#cba9e1><b>HUNT RECORD</b></color>", $"Hunts completed  {selected.HuntCompletions}", "Best difficulty  " + HuntTierName(selected.HighestHuntDifficulty), "",
                "<color=#cba9e1><b>IMPRINT</b></color>", "Available          " + (selected.AspectUnlocked ? "Yes" : "Clear Tier 4"), "Stat                  " + (selected.AspectUnlocked ? (selected.AspectStat == "None" ? "Choose one" : ImprintLabel(selected.AspectStat)) : "Locked")
            });
        }
        /// <summary>
        /// The body text is static. The detail shows the target as the administrator's own name
        /// whenever AdminTarget() is blank or whitespace.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenderAdmin(PlayerUiState state, RelicUiState selected)
        {
            _body.text = string.Join("\n", new[] {
                "<size=18><color=#d9b983><b>ADMIN CONTROL DECK</b></color></size>","<color=#aaa5b0>Server-owned tools for targeted maintenance</color>","",
                "<color=#cba9e1><b>PLAYER MANAGEMENT</b></color>","  Grant, set, clear, repair, report and debug use the target entered below.","",
                "<color=#cba9e1><b>PROGRESSION TESTING</b></color>","  Essence, Shards and Mastery controls modify saved progression.","  Chat commands also support Energy, challenges and proc reset.","",
                "<color=#cba9e1><b>RELIC TESTING</b></color>","  Grant and Set 3 use the selected relic.","  Validate Relic checks configured PrefabGUID channels."});
            _detail.text = string.Join("\n", new[] {
                "<size=18><color=#d9b983><b>CURRENT CONTEXT</b></color></size>","","Administrator\n  " + Escape(state.PlayerName),"",
                "Target\n  " + Escape(string.IsNullOrWhiteSpace(AdminTarget()) ? state.PlayerName : AdminTarget()),"",
                "Selected relic\n  " + Escape(selected?.RelicName ?? "None"),"","<color=#cba9e1><b>SECURITY</b></color>","  Every command is independently permission-checked by the server."});
        }
        /// <summary>
        /// Lists session notifications in _body and connection and presentation status in _detail,
        /// then refreshes the overhead toggle button.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenderJournal(PlayerUiState state)
        {
            var builder = new List<string>
            {
                "<size=18><color=#d9b983><b>RELIC EVENT JOURNAL</b></color></size>",
                "<color=#aaa5b0>Recent activity from this session</color>",
                ""
            };
            // Only the first 16 history entries are shown, with UTC receive times converted to
            // local HH:mm:ss.
            builder.AddRange(_notificationHistory.Count == 0
                ? new[] { "  No relic events recorded this session." }
                : _notificationHistory.Take(16).Select(x => $"{x.ReceivedUtc.ToLocalTime():HH:mm:ss}  {(x.Major ? "◆" : "◇")} {x.RelicName}\n   {NoticeBody(x.Message)}"));
            _body.text = string.Join("\n",builder);
            // Age is 0 when no state has been received (default timestamp) and is clamped so it
            // never goes negative; a state received 2.5 s ago prints "2.5s ago".
            var age = state.ReceivedUtc == default ? 0d : Math.Max(0, (DateTime.UtcNow - state.ReceivedUtc).TotalSeconds);
            // Any protocol version of 11 or above counts as Connected; anything lower shows
            // Waiting.
            _detail.text = string.Join("\n",new[]{"<size=18><color=#d9b983><b>CONNECTION</b></color></size>","",
                "Status           " + (state.ProtocolVersion >= 11 ? "Connected" : "Waiting"),
                "Reliquary       " + Escape(state.ServerVersion),$"Protocol         {state.ProtocolVersion}",$"Last refresh     {age:0.0}s ago",
                "Player           " + Escape(state.PlayerName),"",
                "<color=#cba9e1><b>PRESENTATION</b></color>","My overhead      " + (Plugin.ShowLocalNameplateTitle.Value ? "Visible" : "Hidden"),
                "Notifications    " + (_notificationHistory.Count>0?"HUD active":"Ready / chat fallback"),"",
                "<color=#cba9e1><b>SESSION HISTORY</b></color>",$"  {_notificationHistory.Count} event(s) retained","  Maximum 50; never written to disk"});
            UpdateLocalOverheadButton();
        }
        /// <summary>
        /// Shows the current HUD configuration values from Plugin settings in _body and static
        /// range and rule text in _detail.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenderOptions(PlayerUiState state)
        {
            var autoCollapse = Plugin.AutoCollapseHud.Value ? "On" : "Off";
            _body.text = string.Join("\n",new[]{"<size=18><color=#d9b983><b>COMBAT HUD</b></color></size>","<color=#aaa5b0>Move and tune your on-screen combat panel</color>","",
                $"Position          X {Plugin.HudX.Value:0}   Y {Plugin.HudY.Value:0}",$"Scale             {Plugin.HudScale.Value:0.00}x",$"Opacity           {Plugin.HudOpacity.Value:P0}","",
                "<color=#cba9e1><b>ACCESSIBILITY</b></color>","High contrast     " + (Plugin.HighContrast.Value?"On":"Off"),
                "Large text        " + (Plugin.LargeText.Value?"On":"Off"),"Reduced motion    " + (Plugin.ReducedMotion.Value?"On":"Off"),"","Settings are saved locally in io.grimoire.cfg."});
            // Adds the auto-collapse line by replacing "ACCESSIBILITY"; that word occurs only in
            // the section header, so exactly one insertion happens, just before it.
            _body.text = _body.text.Replace("ACCESSIBILITY", "Auto collapse     " + autoCollapse + "\n\nACCESSIBILITY");
            _detail.text = string.Join("\n",new[]{"<size=18><color=#d9b983><b>LIVE PREVIEW</b></color></size>","","Changes update the combat HUD immediately.","",
                "Position: 20-pixel steps","Scale: 70–140%","Opacity: 25–100%","","<color=#cba9e1><b>DISPLAY RULES</b></color>",
                "High Contrast brightens progress colors. Large Text enlarges combat text without scaling the full menu. Reduced Motion disables the Overcharge pulse."});
        }
        /// <summary>
        /// Returns early until the inspector text and gallery heading exist. Slot 0 is the weapon
        /// slot, named from ArtifactWeapons[_artifactWeaponIndex]; every other slot is named from
        /// ArtifactSlotNames.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenderArtifacts()
        {
            if (_artifactInspectorText == null || _artifactGalleryHeading == null) return;
            bool weapon = _artifactSelectedSlot == 0;
            var weaponName = ArtifactWeapons[_artifactWeaponIndex];
            var selectedName = weapon ? weaponName : ArtifactSlotNames[_artifactSelectedSlot];
            _artifactTopLabel.text = "ARTIFACT ARMORY  /  " + selectedName.ToUpperInvariant();
            _artifactGalleryHeading.text = "ARTIFACT SLOTS   •   SELECT A PIECE";
            // Repaints every slot tile: slot 0 in a purple tone and armor slots in gold,
            // highlighting only the selected one.
            for (int i = 0; i < _artifactSlots.Count; i++)
            {
                bool selected = i == _artifactSelectedSlot;
                var tone = i == 0 ? new Color(.70f,.49f,.87f,1) : new Color(.74f,.63f,.42f,1);
                GrimoireSkin.CollectionTile(_artifactSlots[i], tone, selected, true);
                _artifactSlotLabels[i].text = i == 0
                    ? "<b>WEAPON  /  " + ArtifactWeapons[_artifactWeaponIndex].ToUpperInvariant() + "</b>\n<size=11>Matches equipped weapon</size>"
                    : "<b>" + ArtifactSlotNames[i] + "  /  ARMOR</b>\n<size=11>3 copies to Ascend</size>";
            }
            // Weapon and armor artifacts get different progression and rule text; only the
            // selected slot's kind decides which is shown.
            _artifactInspectorText.text = weapon ? "<color=#d8b8ee><b>" + selectedName.ToUpperInvariant() + " ARTIFACT</b></color>\n\n<color=#d9b983>PROGRESSION</color>\nCopy 1  •  Choose Physical or Spell power\nCopy 2  •  Choose one support stat\nCopy 3  •  Second support stat; Ascended\nMastery increases the selected stats.\n\n<color=#d9b983>EQUIPMENT RULE</color>\nThe matching weapon Artifact applies when that weapon class is equipped. It does not replace your actual weapon.\n\n<color=#a9a4b0>Saved copies, augment, supports and Fragments are confirmed by the Zalsavio server in chat via SERVER STATUS. Purchases may be disabled during testing.</color>"
                : "<color=#d9b983><b>" + selectedName + " ARTIFACT</b></color>\n\n<color=#d9b983>PROGRESSION</color>\nCopy 1  •  50% of this piece's class stats\nCopy 2  •  75% of its class stats\nCopy 3  •  Full stats; Ascended\n\n<color=#d9b983>SET BONUSES</color>\nAscended armor pieces count toward your class's two- and four-piece bonuses. Artifact armor is account-bound and does not replace normal armor.\n\n<color=#a9a4b0>Saved copies and Fragment balance are confirmed by the Zalsavio server in chat via SERVER STATUS. Purchases may be disabled during testing.</color>";
            // Support rows, and the controls at indices 4, 5 and 7, are shown or enabled only
            // while the weapon slot is selected.
            foreach (var row in _artifactSupportControls) row.SetActive(weapon);
            foreach (int index in new[] { 4, 5, 7 }) _artifactControls[index].GetComponent<Button>().interactable = weapon;
        }
        /// <summary>
        /// Renders one page of shop offers into the row labels, styles the row buttons, and writes
        /// balance, theme and rotation timers into _body.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenderShop(PlayerUiState state, RelicUiState selected)
        {
            // "ALL" skips filtering; any other category matches offer categories
            // case-insensitively.
            var filtered = (_shopCategory == "ALL" ? state.ShopOffers : state.ShopOffers.Where(x => x.Category.Equals(_shopCategory, StringComparison.OrdinalIgnoreCase)));
            // Theme offers sort first because true orders before false under a descending sort;
            // then offers sort by category and then by name.
            var offers = filtered.OrderByDescending(x => x.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase)).ThenBy(x => x.Category).ThenBy(x => x.Name).ToArray();
            // Pages hold 7 offers. The page is clamped to the last one; for example, 15 offers
            // give a maximum page of (15-1)/7 = 2, and 0 offers pin it to page 0.
            _shopOfferPage = Math.Clamp(_shopOfferPage, 0, Math.Max(0, (offers.Length - 1) / 7));
            var pageOffers = offers.Skip(_shopOfferPage * 7).Take(7).ToArray();
            _visibleShopOfferIndices.Clear();
            // Records each visible offer's position in the unfiltered ShopOffers list, because
            // BuyShopOffer indexes that full list rather than the filtered page.
            foreach (var offer in pageOffers) _visibleShopOfferIndices.Add(state.ShopOffers.IndexOf(offer));
            // Time left until the next UTC midnight, shown as the daily rotation countdown.
            var tomorrow = DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow;
            // Time left until the next Monday 00:00 UTC. DayOfWeek counts Sunday as 0, so
            // (day+6)%7 makes Monday 0. Wednesday (3) gives 2 and adds 5 days; Monday itself adds
            // 7, pointing to the following Monday.
            var weekly = DateTime.UtcNow.Date.AddDays(7 - (((int)DateTime.UtcNow.DayOfWeek + 6) % 7)) - DateTime.UtcNow;
            var tone = ThemeColors(ActiveTheme(state));
            var builder = new List<string>() { 
                "<size=18><color=#d9b983><b>ESSENCE SHOP  /  " + _shopCategory + "</b></color></size>",
                $"<color=#aaa5b0>ESSENCE</color>  <color={Hex(tone.Rest.Item2)}>{state.Essence}</color>     <color=#aaa5b0>THEME</color>  <color={Hex(tone.Item3)}>{Escape(state.SelectedTheme)}</color>",
                $"<color=#aaa5b0>ROTATION</color>  Daily {tomorrow.Hours:00}:{tomorrow.Minutes:00}  •  Weekly {(int)weekly.TotalDays}d {weekly.Hours:00}h"
            };
            if (pageOffers.Length == 0) builder.Add("\n  No offers in this category.");
            for (int i = 0; i < pageOffers.Length; i++)
            {
                var offer = pageOffers[i]; bool theme=offer.Id.StartsWith("theme_",StringComparison.OrdinalIgnoreCase);
                string offerTheme=offer.Name.Replace("Theme:","",StringComparison.OrdinalIgnoreCase).Trim();
                // Label priority: a theme whose name, with "Theme:" removed, matches the selected
                // theme is EQUIPPED; otherwise an owned offer is OWNED. UNAVAILABLE applies only
                // when neither label is set and the offer is ineligible.
                string owned=theme&&state.SelectedTheme.Equals(offerTheme,StringComparison.OrdinalIgnoreCase)?" <color=#ffd966>[EQUIPPED]</color>":OfferOwned(state,offer)?" <color=#72e3ff>[OWNED]</color>":"";
                if (!offer.Eligible && string.IsNullOrEmpty(owned)) owned=" <color=#ff8f9b>[UNAVAILABLE]</color>";
                // A daily limit takes precedence over a weekly one. A negative DailyUsed prints
                // the limit as per relic instead of a used/limit count; with no limits, no suffix
                // is shown.
                string progress = offer.DailyLimit>0 ? (offer.DailyUsed<0?$" • daily {offer.DailyLimit}/relic":$" • daily {offer.DailyUsed}/{offer.DailyLimit}") : offer.WeeklyLimit>0 ? $" • weekly {offer.WeeklyUsed}/{offer.WeeklyLimit}" : "";
                // Ineligible offers show their eligibility reason in place of the description.
                string description = offer.Eligible ? CompactShopDescription(offer.Description) : CompactShopDescription(offer.EligibilityReason);
                _shopRowLabels[i].text = $"<color={Hex(tone.Rest.Item2)}><b>◆ {Escape(offer.Name)}</b></color>{owned}\n" +
                    $"<color={Hex(tone.Item3)}>{offer.Cost} Essence</color>  <color={Hex(tone.Item7)}>{Escape(offer.Category + progress)}</color>\n" +
                    $"<size=11><color=#c9c2cc>{Escape(description)}</color></size>";
                ((Component)_shopRowLabels[i]).gameObject.SetActive(true);
            }
            // Rows past the page's offer count are hidden; visible rows get a background tint
            // based on buyability and selection.
            for (int i=0;i<_shopRows.Count;i++){bool visible=i<pageOffers.Length;_shopRows[i].SetActive(visible);if(!visible)continue;
                // Owned theme offers stay buyable because BuyShopOffer equips an owned theme
                // instead of purchasing it.
                bool buyable=pageOffers[i].Eligible&&(!OfferOwned(state,pageOffers[i])||pageOffers[i].Id.StartsWith("theme_",StringComparison.OrdinalIgnoreCase));
                var normal=buyable?tone.Rest.Item2:tone.Item7;var selectedOffer=pageOffers[i].Id==_shopSelectedOfferId;
                // Background alpha is 0.36 for the selected offer, 0.12 for buyable offers and
                // 0.07 otherwise.
                normal.a=selectedOffer?.36f:buyable?.12f:.07f;
                ((Graphic)_shopRows[i].GetComponent<Image>()).color=normal;
                var rowButton=_shopRows[i].GetComponent<Button>();
                var rowColors=rowButton.colors;
                // Unity's color tint multiplies the row's own color, so alphas above 1 raise its
                // opacity on hover and press; for example, 0.12 × 1.9 ≈ 0.23.
                rowColors.normalColor=Color.white;
                rowColors.highlightedColor=new Color(1,1,1,1.9f);
                rowColors.pressedColor=new Color(1,1,1,2.5f);
                rowColors.selectedColor=rowColors.highlightedColor;
                rowColors.disabledColor=new Color(1,1,1,.2f);
                rowColors.colorMultiplier=1;
                rowButton.colors=rowColors;
            }
            _body.text = string.Join("\n", builder);
            _detail.text = string.Join("\n",new[]{"<size=18><color=#d9b983><b>PURCHASE CONTEXT</b></color></size>","","Selected relic\n  " + Escape(selected?.RelicName ?? "None"),"",
                "<color=#cba9e1><b>SAFE ECONOMY</b></color>","  No Shards or relic copies","  No equipped slots or paths","  No permanent combat stats","",
                "Curios rotate weekly and remain permanently unlocked."});
        }
        /// <summary>
        /// Creates the four shop toolbar buttons hidden; History sends the shop history command and
        /// then schedules a state refresh.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildShopControls(Transform parent)
        {
            _shopControls.Add(Button(parent, "History", new Vector2(16, -42), 110, () => { CommandService.Send(".relic shophistory"); ScheduleRefresh(); }));
            _shopControls.Add(Button(parent, "Category", new Vector2(134, -42), 110, CycleShopCategory));
            _shopControls.Add(Button(parent, "Preview Theme", new Vector2(252, -42), 130, PreviewShopTheme));
            _shopControls.Add(Button(parent, "Affix Catalog", new Vector2(390, -42), 125, OpenAffixCatalog));
            foreach (var row in _shopControls) row.SetActive(false);
        }
        /// <summary>
        /// Checks run in order: an owned theme is equipped, other owned offers are refused,
        /// ineligible ones report why, and relic-bound offers need a selection. Only then is a
        /// purchase confirmation raised.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuyShopOffer(int index)
        {
            var state = RelicStateService.State;
            if (index < 0 || index >= state.ShopOffers.Count) return;
            var offer = state.ShopOffers[index];
            // Double quotes are stripped from the theme name so it cannot break the quoted command
            // argument.
            if (offer.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase) && OfferOwned(state, offer))
            {
                string theme=offer.Name.Replace("Theme:","",StringComparison.OrdinalIgnoreCase).Trim();
                CommandService.Send(".relic theme \"" + theme.Replace("\"","") + "\"");_notice="Equipping "+theme+".";_confirmationUntil=Time.unscaledTime+3;ScheduleRefresh();Render();return;
            }
            if (OfferOwned(state,offer))
            {
                _notice=offer.Name+" is already owned.";_confirmationUntil=Time.unscaledTime+4;Render();return;
            }
            if (!offer.Eligible)
            {
                // Uses the server's eligibility reason when present, otherwise a generic
                // unavailable message.
                _notice=string.IsNullOrWhiteSpace(offer.EligibilityReason)?offer.Name+" is currently unavailable.":offer.EligibilityReason;_confirmationUntil=Time.unscaledTime+5;Render();return;
            }
            var selected=Selected();
            if (offer.RequiresRelic && selected==null)
            {
                _notice="Select a relic for this offer.";_confirmationUntil=Time.unscaledTime+4;Render();return;
            }
            // The selected relic's id is appended only for offers that require a relic; the
            // earlier check guarantees it is non-null in that case.
            string command = ".relic buy " + offer.Id + (offer.RequiresRelic?" " + selected.Id:"");
            // The purchase command is sent only from the confirmation callback; the key combines
            // the offer id with the selected relic id, which is empty when none is selected.
            Confirm("shop:" + offer.Id + ":" + selected?.Id, $"Confirm {offer.Name} for {offer.Cost} Essence", () => { CommandService.Send(command); ScheduleRefresh(); });
        }
        /// <summary>
        /// Maps a row index on the current page to its index in the full offer list; out-of-range
        /// rows are ignored.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuyVisibleShopOffer(int visibleIndex)
        {
            if (visibleIndex < 0 || visibleIndex >= _visibleShopOfferIndices.Count) return;
            BuyShopOffer(_visibleShopOfferIndices[visibleIndex]);
        }
        [HideFromIl2Cpp]
        private void CycleShopCategory()
        {
            var categories = new[] { "ALL", "Services", "Progression", "Curios", "Grimoire" };
            // An unrecognized current category gives -1, so the cycle restarts at "ALL". The page
            // is reset because the filtered list changes.
            int current = Array.IndexOf(categories, _shopCategory);
            _shopCategory = categories[(current + 1) % categories.Length];
            _shopOfferPage = 0;
            Render();
        }
        [HideFromIl2Cpp]
        private void PreviewShopTheme()
        {
            // Previews the first theme offer in the list; the theme is applied immediately, and
            // _themePreviewUntil marks when the 3-second preview ends.
            var offer = RelicStateService.State.ShopOffers.FirstOrDefault(x => x.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase));
            if (offer == null)
            {
                _notice = "No Grimoire theme is in this week's rotation."; _confirmationUntil = Time.unscaledTime + 4; Render(); return;
            }
            string theme=offer.Name.Replace("Theme:","",StringComparison.OrdinalIgnoreCase).Trim();_previewTheme=theme;ApplyTheme(theme);_notice="Previewing "+theme+" for 3 seconds.";_confirmationUntil=Time.unscaledTime+3;_themePreviewUntil=Time.unscaledTime+3;
        }
    }
}
