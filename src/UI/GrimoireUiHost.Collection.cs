/*
 * Draws the relic collection screen: a searchable, filtered, sorted and paged list of relic rows,
 * plus a detail panel for the selected relic. RenderCollection builds the visible page from the
 * search box text and the `_collectionFilter` and `_collectionSort` strings. It then writes every
 * pooled row widget and ends by calling RenderCollectionHero. The detail panel shows copy progress
 * below tier 3, and mastery, energy and affix details at tier 3 and above. Its milestone text
 * comes from NextMilestone, which checks the relic's stages in order and describes the first one
 * not yet met.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    [HideFromIl2Cpp]
    private void RenderCollection(PlayerUiState state, RelicUiState? selected)
    {
        // A missing search field or blank text gives an empty string, which skips name filtering.
        string search = _collectionSearch?.text?.Trim() ?? string.Empty;
        IEnumerable<RelicUiState> values = state.Relics.Values;
        // Keeps a relic when the search text appears anywhere in its relic name or its boss name,
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(search)) values = values.Where(x => x.RelicName.Contains(search, StringComparison.OrdinalIgnoreCase) || x.BossName.Contains(search, StringComparison.OrdinalIgnoreCase));
        // An unrecognised filter string keeps every relic; "ASCENDED" means tier 3 or higher.
        values = _collectionFilter switch { "EQUIPPED" => values.Where(x => x.Equipped), "ASCENDED" => values.Where(x => x.Tier >= 3), "AWAKENED" => values.Where(x => x.Awakened), "CORRUPTED" => values.Where(x => x.Corrupted), _ => values };
        // The default sort puts discovered relics first, because `Copies <= 0` is false for them
        // and false orders before true, then sorts by name; the "EQUIPPED" sort puts equipped
        // relics first by sorting the boolean in descending order.
        values = _collectionSort switch { "TIER" => values.OrderByDescending(x => x.Tier).ThenByDescending(x => x.Mastery).ThenBy(x => x.RelicName), "MASTERY" => values.OrderByDescending(x => x.Mastery).ThenByDescending(x => x.Tier).ThenBy(x => x.RelicName), "EQUIPPED" => values.OrderByDescending(x => x.Equipped).ThenBy(x => x.RelicName), _ => values.OrderBy(x => x.Copies <= 0).ThenBy(x => x.RelicName) };
        RelicUiState[] filtered = values.ToArray();
        // Ceiling division by the row count, which must be non-zero: 13 matches with 6 rows gives
        // (13 + 5) / 6 = 3 pages, and zero matches still gives 1 page.
        int totalPages = Math.Max(1, (filtered.Length + _collectionRows.Count - 1) / _collectionRows.Count);
        // Pulls the page back into range when a new search or filter shrinks the list, e.g. page
        // index 4 with only 2 pages becomes index 1.
        _collectionPage = Math.Clamp(_collectionPage, 0, totalPages - 1);
        if (_collectionPageLabel != null) _collectionPageLabel.text = $"PAGE {_collectionPage + 1}/{totalPages}";
        if (_collectionFilterLabel != null) _collectionFilterLabel.text = $"FILTER: {_collectionFilter}";
        if (_collectionSortLabel != null) _collectionSortLabel.text = $"SORT: {_collectionSort}";
        // Takes at most one row's worth of relics, starting after the pages before the current
        // one.
        RelicUiState[] page = filtered.Skip(_collectionPage * _collectionRows.Count).Take(_collectionRows.Count).ToArray();
        for (int i = 0; i < _collectionRows.Count; i++)
        {
            // Rows past the end of the page are hidden and their stored Id is cleared, so
            // `_collectionRowIds` only ever holds Ids of rows that are showing.
            bool active = i < page.Length;
            _collectionRows[i].SetActive(active);
            _collectionRowIds[i] = active ? page[i].Id : string.Empty;
            if (!active) continue;
            var relic = page[i];
            // Adds a mark for each state that applies: awakened, an affix other than "None", a
            // synergy colour, and corrupted.
            string statusMarks = (relic.Awakened ? " ✦" : "") + (relic.Affix != "None" ? " ⬡" : "") + (SynergyColor(state, relic.Id) is not null ? " ◈" : "") + (relic.Corrupted ? " ☠" : "");
            // Names longer than 25 characters are cut to 24 plus an ellipsis, so no more than 25
            // characters are shown.
            string displayName = relic.RelicName.Length > 25 ? relic.RelicName[..24] + "…" : relic.RelicName;
            // Name colour priority: the hovered row's glow first, then any synergy colour, then
            // the selected tint, then the default text colour.
            string color = string.Equals(_hoveredCollectionRelicId, relic.Id, StringComparison.OrdinalIgnoreCase)
                ? HoverGlowColor()
                : (SynergyColor(state, relic.Id) ?? (selected is not null && string.Equals(selected.Id, relic.Id, StringComparison.OrdinalIgnoreCase) ? "#efdcfa" : "#f0e9ed"));
            // Undiscovered relics (no copies) hide their real name and tier details.
            _collectionRowLabels[i].text = relic.Copies > 0 ? $"<color={color}><b>{Escape(displayName)}</b></color>" : "Undiscovered relic";
            _collectionRowMetaLabels[i].text = relic.Copies > 0 ? $"{Tier(relic.Tier).ToUpperInvariant()}  •  M{relic.Mastery}{(relic.Equipped ? "  •  EQUIPPED" : "")}{statusMarks}" : "LOCKED  •  DEFEAT BOSS";
            _collectionRowIcons[i].text = relic.Copies <= 0 ? "?" : RelicEmblem(relic);
            // Sprite art is used only for discovered relics; when no sprite is found, the text
            // emblem is shown in its place.
            Sprite? rowArt = relic.Copies <= 0 ? null : RelicIconArt.Get(relic.Id);
            _collectionRowIconArts[i].sprite = rowArt;
            _collectionRowIconArts[i].gameObject.SetActive(rowArt != null);
            _collectionRowIcons[i].gameObject.SetActive(rowArt == null);
            var tint = RelicCardColor(relic);
            _collectionRowIcons[i].color = relic.Copies <= 0 ? GrimoireSkin.Muted : tint;
            // The frame blends from the surface colour toward the Reliquary colour by 0.42 when
            // selected, or toward the relic tint by 0.08 when undiscovered and 0.24 otherwise.
            _collectionRowIconFrames[i].color = Color.Lerp(GrimoireSkin.Surface, (selected is not null && string.Equals(selected.Id, relic.Id, StringComparison.OrdinalIgnoreCase)) ? GrimoireSkin.Reliquary : tint, (selected is not null && string.Equals(selected.Id, relic.Id, StringComparison.OrdinalIgnoreCase)) ? .42f : relic.Copies <= 0 ? .08f : .24f);
            GrimoireSkin.CollectionTile(_collectionRows[i], tint, selected is not null && string.Equals(selected.Id, relic.Id, StringComparison.OrdinalIgnoreCase), true);
        }
        // The discovered count is taken over all relics, not just the filtered ones, so it does
        // not change with search or filter.
        _body!.text = $"<color=#dab892><b>RELIC GALLERY</b></color>   {state.Relics.Values.Count(static x => x.Copies > 0)}/{state.Relics.Count} DISCOVERED";
        RenderCollectionHero(state, selected);
    }

    /// <summary>
    /// Fills the detail panel for the selected relic; a null selection resets the panel to a prompt
    /// and disables all three action buttons.
    /// </summary>
    private void RenderCollectionHero(PlayerUiState state, RelicUiState? selected)
    {
        // Every widget listed here is required, and the panel is left as it is if any is missing;
        // the icon art and the action buttons are optional and are checked where they are used.
        if (_collectionHeroPanel == null || _collectionHeroIcon == null || _collectionHeroName == null ||
            _collectionHeroBoss == null || _collectionHeroTier == null || _collectionCopyLabel == null ||
            _collectionCopyFill == null || _collectionMasteryTrack == null || _collectionEnergyTrack == null ||
            _collectionMasteryLabel == null || _collectionEnergyLabel == null || _collectionAffixLabel == null ||
            _collectionMilestoneLabel == null || _collectionMasteryFill == null || _collectionEnergyFill == null ||
            _collectionHeroIconFrame == null) return;
        Color textColor = ThemeColors(ActiveTheme(state)).CollectionActionText;
        if (selected is null)
        {
            if (_collectionHeroIconArt != null) _collectionHeroIconArt.gameObject.SetActive(false);
            _collectionHeroIcon.gameObject.SetActive(true);
            SetCollectionAction(_collectionEquipButton, false, textColor);
            SetCollectionAction(_collectionUnequipButton, false, textColor);
            SetCollectionAction(_collectionAwakenButton, false, textColor);
            _collectionHeroIcon.text = "◇";
            _collectionHeroName.text = "Select a relic";
            _collectionHeroBoss.text = "Choose a card from the gallery.";
            _collectionHeroTier.text = string.Empty;
            _collectionCopyLabel.text = "RELIC COPIES";
            // Bars are collapsed by setting their width to zero while keeping the 9-pixel height.
            _collectionCopyFill.rectTransform.sizeDelta = new Vector2(0f, 9f);
            _collectionMasteryLabel.text = string.Empty;
            _collectionEnergyLabel.text = string.Empty;
            _collectionAffixLabel.text = string.Empty;
            _collectionMilestoneLabel.text = string.Empty;
            _collectionMasteryTrack.SetActive(false);
            _collectionEnergyTrack.SetActive(false);
            _collectionMasteryFill.rectTransform.sizeDelta = new Vector2(0f, 9f);
            _collectionEnergyFill.rectTransform.sizeDelta = new Vector2(0f, 9f);
            return;
        }
        Color tag = RelicCardColor(selected);
        // Capstone details are loaded only for relics the player owns at least one copy of.
        if (selected.Copies > 0) EnsureCapstoneDetails(selected);
        SetCollectionAction(_collectionEquipButton, selected.Copies > 0 && !selected.Equipped, textColor);
        SetCollectionAction(_collectionUnequipButton, selected.Copies > 0 && selected.Equipped, textColor);
        // The Awaken button needs tier 3, not yet awakened, all three challenge thresholds, and
        // enough Essence; NextMilestone's "Awakening Ready" text does not check Essence, so it can
        // show while this button stays disabled.
        bool awakeningReady = selected.Tier >= 3 && !selected.Awakened &&
                              selected.Mastery >= selected.AwakeningMasteryRequired &&
                              selected.Challenge >= selected.ChallengeRequired &&
                              selected.MatchingBossKills >= selected.MatchingBossKillsRequired &&
                              state.Essence >= selected.AwakeningEssenceCost;
        SetCollectionAction(_collectionAwakenButton, awakeningReady, textColor);
        GrimoireSkin.CollectionTile(_collectionHeroPanel, tag, true, false);
        _collectionHeroIconFrame.color = Color.Lerp(GrimoireSkin.Surface, tag, .30f);
        Sprite? heroArt = selected.Copies <= 0 ? null : RelicIconArt.Get(selected.Id);
        if (_collectionHeroIconArt != null)
        {
            _collectionHeroIconArt.sprite = heroArt;
            _collectionHeroIconArt.gameObject.SetActive(heroArt != null);
        }
        _collectionHeroIcon.gameObject.SetActive(heroArt == null);
        _collectionHeroIcon.text = RelicEmblem(selected);
        _collectionHeroIcon.color = tag;
        _collectionHeroName.text = ColoredRelicName(state, selected); _collectionHeroName.resizeTextForBestFit = true; _collectionHeroName.resizeTextMinSize = 15; _collectionHeroName.resizeTextMaxSize = 20;
        _collectionHeroBoss.text = Escape(selected.BossName);
        _collectionHeroBoss.color = GrimoireSkin.Muted;
        _collectionHeroTier.text = $"{Tier(selected.Tier).ToUpperInvariant()}  •  {selected.Copies}/{selected.AscendedCopiesRequired} COPIES  •  {(selected.Equipped ? "EQUIPPED" : "STORED")}";
        _collectionHeroTier.color = tag;
        // The copy target is at least 1, which keeps the fill division below from dividing by
        // zero.
        int countTarget = Math.Max(1, selected.AscendedCopiesRequired);
        _collectionCopyLabel.text = $"<color=#dab892>RELIC COPIES</color>     {selected.Copies}/{countTarget}  •  {(selected.Tier >= 3 ? "ASCENDED" : selected.Tier == 2 ? "EMPOWERED" : "BUILDING")}";
        // The bar is 330 pixels at full: 3 of 5 copies gives 330 × 0.6 = 198 pixels, and extra
        // copies are clamped to full width.
        _collectionCopyFill.rectTransform.sizeDelta = new Vector2(330f * Mathf.Clamp01(selected.Copies / (float)countTarget), 9f);
        _collectionCopyFill.color = selected.Tier >= 3 ? new Color(.20f, .77f, .70f, 1f) : new Color(.67f, .45f, .86f, 1f);
        bool growth = selected.Tier >= 3;
        _collectionMasteryTrack.SetActive(growth);
        _collectionEnergyTrack.SetActive(growth);
        // Below tier 3, the mastery and energy tracks are hidden and their labels show drop chance
        // and pity data instead.
        if (!growth)
        {
            _collectionMasteryLabel.text = $"<color=#dab892><b>NEXT COPY</b></color>\nDefeat {Escape(selected.BossName)} to advance this relic.";
            _collectionEnergyLabel.text = $"<color=#dab892><b>DROP CHANCE</b></color>  {selected.EffectiveDropChance:P2}\n{(selected.PityEnabled ? $"Pity: {selected.PityMisses} misses" : "Pity disabled")}";
            _collectionMasteryFill.rectTransform.sizeDelta = new Vector2(0f, 9f);
            _collectionEnergyFill.rectTransform.sizeDelta = new Vector2(0f, 9f);
            _collectionAffixLabel.text = $"<color=#dab892><b>UNLOCK PATH</b></color>\n{selected.EmpoweredCopiesRequired} copies  •  Empowered proc strength\n{countTarget} copies  •  Mastery, Trials & Requiem I";
            // Zero copies asks for discovery, tier 1 asks to empower, and any other tier below 3
            // asks to ascend.
            string goal = selected.Copies <= 0 ? "Discover this Relic" : selected.Tier == 1 ? "Empower the Relic" : "Ascend the Relic";
            _collectionMilestoneLabel.text = $"<color=#ffd966><b>NEXT MILESTONE</b></color>\n<color=#ffffff><b>{goal}</b></color>";
            return;
        }
        // The mastery target shown is never below 10, even when the state's evolution requirement
        // is lower.
        int mastery = Math.Max(10, state.EvolutionMasteryRequired);
        _collectionMasteryLabel.text = $"<color=#dab892>MASTERY</color>     M{selected.Mastery}/{mastery}  •  {(selected.MasteryXpForNextLevel > 0 ? $"{selected.MasteryXpIntoLevel}/{selected.MasteryXpForNextLevel} XP" : "MAX")}";
        float visualMastery = selected.Mastery;
        // Adds the fraction of the current level to the whole level count: Mastery 4 with 50/200
        // XP gives 4.25, which against a target of 10 fills 0.425 × 330 ≈ 140 pixels.
        if (selected.MasteryXpForNextLevel > 0) visualMastery += Mathf.Clamp01(selected.MasteryXpIntoLevel / (float)selected.MasteryXpForNextLevel);
        _collectionMasteryFill.rectTransform.sizeDelta = new Vector2(330f * Mathf.Clamp01(visualMastery / mastery), 9f);
        _collectionMasteryFill.color = new Color(.92f, .68f, .29f, 1f);
        // The overcharge threshold is raised to at least 1 so the energy fill never divides by
        // zero.
        int charge = Math.Max(1, state.OverchargeThreshold);
        _collectionEnergyLabel.text = $"<color=#dab892>ENERGY</color>       {selected.Energy}/{charge}";
        _collectionEnergyFill.rectTransform.sizeDelta = new Vector2(330f * Mathf.Clamp01(selected.Energy / (float)charge), 9f);
        _collectionEnergyFill.color = new Color(.57f, .35f, .90f, 1f);
        string affixText = selected.AffixDescription ?? string.Empty;
        // The affix is shown only at tier 3 or above, and only when it is neither blank nor
        // "None"; descriptions longer than 92 characters are cut to 91 plus an ellipsis.
        string affix = selected.Tier >= 3
            ? (!string.IsNullOrWhiteSpace(selected.Affix) && !selected.Affix.Equals("None", StringComparison.OrdinalIgnoreCase)
                ? $"<color=#ffd98b><b>{Escape(selected.AffixRarity + " " + selected.Affix)}  +{selected.AffixValue * 100f:0.#}%</b></color>\n{Escape(affixText.Length > 92 ? affixText[..91] + "…" : affixText)}"
                : "No affix calibrated.")
            : "Unlocks when this relic reaches Ascended.";
        _collectionAffixLabel.text = $"<color=#dab892><b>AFFIX</b></color>\n{affix}";
        // Only the first three lines of the milestone text are kept: the header, the goal, and one
        // detail line.
        string[] nextLines = NextMilestone(state, selected).Split('\n');
        _collectionMilestoneLabel.text = string.Join("\n", nextLines.Take(3));
    }

    /// <summary>
    /// Sets `interactable` only when it differs from the requested value, and colours the first
    /// child Text grey when the button is disabled.
    /// </summary>
    private static void SetCollectionAction(Button? button, bool enabled, Color activeText)
    {
        if (button == null) return;
        if (button.interactable != enabled) button.interactable = enabled;
        var label = button.GetComponentInChildren<Text>();
        if (label is not null) label.color = enabled ? activeText : new Color(.43f, .42f, .47f, 1f);
    }

    /// <summary>
    /// Builds the affix card text with a header line; the rarity prefix is left out when it is
    /// blank or "None".
    /// </summary>
    private static string AffixCardText(RelicUiState relic)
    {
        if (relic.Tier < 3)
            return "<color=#dca8ff><b>AFFIX</b></color>\n<color=#9f91aa>Locked until this Relic reaches Ascended.</color>";
        if (string.IsNullOrWhiteSpace(relic.Affix) || relic.Affix.Equals("None", StringComparison.OrdinalIgnoreCase))
            return "<color=#dca8ff><b>AFFIX</b></color>\n<color=#9f91aa>No affix calibrated.</color>";
        string rarity = string.IsNullOrWhiteSpace(relic.AffixRarity) ||
                        relic.AffixRarity.Equals("None", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : $"{relic.AffixRarity} ";
        return $"<color=#dca8ff><b>AFFIX</b></color>\n<color=#ffd966><b>{Escape(rarity + relic.Affix)}  +{relic.AffixValue * 100f:0.#}%</b></color>\n{Escape(relic.AffixDescription)}";
    }

    /// <summary>
    /// Checks progression stages in a fixed order and returns text for the first one not met:
    /// discovery, empower, ascend, challenge unlock mastery, awakening, evolution mastery, path
    /// choice, then resonance.
    /// </summary>
    private static string NextMilestone(PlayerUiState state, RelicUiState relic)
    {
        string Head(string goal) => $"<color=#ffd966><b>NEXT MILESTONE</b></color>\n<color=#ffffff><b>{Escape(goal)}</b></color>";
        string xp = relic.MasteryXpForNextLevel > 0
            ? $"XP: {relic.MasteryXpIntoLevel}/{relic.MasteryXpForNextLevel}"
            : "XP: MASTERED";
        // An active matching trial takes precedence, then another relic's active trial, then the
        // cooldown, and otherwise the trial is available now.
        string trial = relic.MatchingTrialActive
            ? "Matching Trial active"
            : relic.TrialActive
                ? "Another Relic Trial is active"
                : relic.TrialCooldownSeconds > 0
                    ? $"Trial available in {CompactTime(relic.TrialCooldownSeconds)}"
                    : "Trial available now";
        string pity = $"Next copy: {relic.EffectiveDropChance:P2}{(relic.PityEnabled ? $"  •  Pity: {relic.PityMisses} misses" : "  •  Pity disabled")}";

        if (relic.Copies <= 0)
            return $"{Head("Discover this Relic")}\nDefeat: {Escape(relic.BossName)}\nDrop chance: {relic.EffectiveDropChance:P2}{(relic.PityEnabled ? $"  •  Pity: {relic.PityMisses} misses" : "  •  Pity disabled")}\nGoal: obtain your first Fragmented Relic.";
        if (relic.Tier == 1)
            return $"{Head("Empower the Relic")}\nCopies: {relic.Copies}/{relic.EmpoweredCopiesRequired}\n{pity}\nObtain another copy from {Escape(relic.BossName)}.\nNext unlock: Empowered proc strength.";
        if (relic.Tier == 2)
            return $"{Head("Ascend the Relic")}\nCopies: {relic.Copies}/{relic.AscendedCopiesRequired}\n{pity}\nNext unlocks: Mastery, Relic Trials, and Requiem I.\nObtain another matching V Blood copy.";
        // Reached only at tier 3 or higher, because the earlier checks return for zero copies,
        // tier 1 and tier 2.
        if (relic.Mastery < relic.ChallengeUnlockMastery)
            return $"{Head($"Reach Mastery {relic.ChallengeUnlockMastery}")}\nMastery {relic.Mastery}  •  {xp}\nUnlocks: Awakening Challenge and Requiem II.\nProc +{relic.NativeProcMasteryXp} XP  •  Trial +{relic.TrialMasteryXpReward} XP  •  {trial}.";
        if (!relic.Awakened)
        {
            bool masteryReady = relic.Mastery >= relic.AwakeningMasteryRequired;
            bool challengeReady = relic.Challenge >= relic.ChallengeRequired;
            bool bossReady = relic.MatchingBossKills >= relic.MatchingBossKillsRequired;
            // Readiness here checks mastery, challenge and boss kills, but not Essence, which is
            // only reported.
            if (masteryReady && challengeReady && bossReady)
                return $"{Head("Awakening Ready")}\nMastery {relic.Mastery} ✓  •  Challenge complete ✓\nAwakening cost: {relic.AwakeningEssenceCost} Essence ({state.Essence} owned).\nAwaken this Relic to unlock its enhanced form.";
            return $"{Head(masteryReady ? "Finish the Awakening Challenge" : "Complete the Awakening Challenge")}\nMastery {relic.Mastery}/{relic.AwakeningMasteryRequired} {(masteryReady ? "✓" : $"• {xp}")}\nSignature procs: {relic.Challenge}/{relic.ChallengeRequired} {(challengeReady ? "✓" : "")}\nMatching victories: {relic.MatchingBossKills}/{relic.MatchingBossKillsRequired} {(bossReady ? "✓" : "")}";
        }
        if (relic.Mastery < state.EvolutionMasteryRequired)
            return $"{Head("Master the Relic")}\nMastery {relic.Mastery}/{state.EvolutionMasteryRequired}  •  {xp}\nUnlocks: mastery title, Requiem III, and Evolution.\nTargeted progress: complete this Relic's Trial ({trial.ToLowerInvariant()}).";
        // Path choice applies only while the relic is not corrupted and its evolution is still
        // "Unchosen"; a paid respec credit makes both costs zero, so both checks pass.
        if (!relic.Corrupted && relic.Evolution.Equals("Unchosen", StringComparison.OrdinalIgnoreCase))
        {
            int shardCost = relic.PaidRespecCredit ? 0 : state.PathShardCost;
            int essenceCost = relic.PaidRespecCredit ? 0 : state.PathEssenceCost;
            bool shardsReady = state.RequiemShards >= shardCost;
            bool essenceReady = state.Essence >= essenceCost;
            return $"{Head(shardsReady && essenceReady ? "Evolution Ready" : "Evolve the Relic")}\nMastery 10 ✓  •  Shards {state.RequiemShards}/{shardCost} {(shardsReady ? "✓" : "")}\nEssence {state.Essence}/{essenceCost} {(essenceReady ? "✓" : "")}{(relic.PaidRespecCredit ? "  •  Respec credit" : "")}\nChoose Power, Dominion, or Corruption in Requiem.";
        }
        // Takes the first resonance that lists this relic in either slot, comparing Ids without
        // regard to case.
        var partner = state.LegendaryResonances.FirstOrDefault(x =>
            x.KnownRelicA.Equals(relic.Id, StringComparison.OrdinalIgnoreCase) ||
            x.KnownRelicB.Equals(relic.Id, StringComparison.OrdinalIgnoreCase));
        if (partner is null)
            return $"{Head("Evolution Complete")}\nPath: {Escape(relic.Evolution)}\nContinue mastering Evolved partners to reveal a Legendary Resonance.";
        // Active takes precedence over the discovery state; any other discovery state is shown in
        // upper case.
        string resonanceState = partner.Active ? "ACTIVE" :
            partner.DiscoveryState.Equals("Discovered", StringComparison.OrdinalIgnoreCase) ? "DISCOVERED" :
            partner.DiscoveryState.ToUpperInvariant();
        // The partner is whichever slot does not hold this relic; a blank partner Id is shown as
        // "???".
        string partnerId = partner.KnownRelicA.Equals(relic.Id, StringComparison.OrdinalIgnoreCase)
            ? partner.KnownRelicB
            : partner.KnownRelicA;
        string partnerName = string.IsNullOrWhiteSpace(partnerId) ? "???" : RelicDisplayName(state, partnerId);
        string name = string.IsNullOrWhiteSpace(partner.Name) ? "Legendary Resonance" : partner.Name;
        return $"{Head("Evolution Complete")}\nPath: {Escape(relic.Evolution)}\n<color=#ffd966>{Escape(name)} — {Escape(resonanceState)}</color>\nPartner: {Escape(partnerName)}  •  Both equipped: {(partner.RelicAEquipped && partner.RelicBEquipped ? "✓" : "✕")}";
    }

    /// <summary>
    /// Rounds up to whole units: 3601 seconds gives "2h", 90 gives "2m", and a negative value gives
    /// "0s".
    /// </summary>
    private static string CompactTime(int seconds)
    {
        if (seconds >= 3600) return $"{Math.Ceiling(seconds / 3600d):0.#}h";
        if (seconds >= 60) return $"{Math.Ceiling(seconds / 60d):0}m";
        return $"{Math.Max(0, seconds)}s";
    }

    /// <summary>
    /// The first tag match wins, in this order: Summon, then Defense, then Spell; a relic with none
    /// of them gets the sword emblem.
    /// </summary>
    private static string RelicEmblem(RelicUiState relic) =>
        relic.Tags.Any(x => x.Contains("Summon", StringComparison.OrdinalIgnoreCase)) ? "♙" :
        relic.Tags.Any(x => x.Contains("Defense", StringComparison.OrdinalIgnoreCase)) ? "⬢" :
        relic.Tags.Any(x => x.Contains("Spell", StringComparison.OrdinalIgnoreCase)) ? "✦" : "⚔";
    /// <summary>
    /// A `maximum` of zero or less is treated as 1; the ratio is clamped to 0–1 and rounded, so 3
    /// of 8 with width 10 gives 3.75, which rounds to 4 filled squares and 6 empty.
    /// </summary>
    private static string ProgressBar(int current, int maximum, int width = 10)
    {
        maximum = Math.Max(1, maximum);
        int filled = Math.Clamp((int)MathF.Round(width * Math.Clamp(current / (float)maximum, 0f, 1f)), 0, width);
        return $"<color=#ffd966>{new string('■', filled)}</color><color=#51475b>{new string('□', width - filled)}</color>";
    }
}
