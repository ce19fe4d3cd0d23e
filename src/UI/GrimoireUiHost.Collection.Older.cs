/*
 * Builds the relic gallery screen from a player's UI state. RenderCollection filters relics by
 * search text, narrows them by the selected filter, orders them by the selected sort, splits them
 * into pages the size of the row widget pool, and writes each visible row's text, icon and tint.
 * It also stores each row's relic id in _collectionRowIds, or a blank id for hidden rows. It then
 * calls RenderCollectionHero, which fills the detail panel in one of three ways: nothing selected,
 * below Ascended (Tier under 3), or Ascended with live mastery and energy bars. NextMilestone,
 * CompactTime, RelicEmblem and ProgressBar are formatting helpers that produce rich-text strings
 * and glyphs for these widgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost
{
    [HideFromIl2Cpp]
    private void RenderCollection(PlayerUiState state, RelicUiState selected)
    {
        // A missing search field or missing text gives an empty string, so no search filter is
        // applied.
        string search = _collectionSearch?.text?.Trim() ?? string.Empty;
        IEnumerable<RelicUiState> query = state.Relics.Values;
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A relic matches when the search text appears in either its relic name or its boss
            // name, ignoring case.
            query = query.Where(x => x.RelicName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.BossName.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Any filter value other than these four leaves the list unchanged. ASCENDED means Tier 3
        // or higher, not a separate flag.
        query = _collectionFilter switch
        {
            "EQUIPPED" => query.Where(x => x.Equipped),
            "ASCENDED" => query.Where(x => x.Tier >= 3),
            "AWAKENED" => query.Where(x => x.Awakened),
            "CORRUPTED" => query.Where(x => x.Corrupted),
            _ => query
        };

        // The default sort lists discovered relics first because false orders before true for
        // `Copies <= 0`. Ties are then ordered by name.
        query = _collectionSort switch
        {
            "TIER" => query.OrderByDescending(x => x.Tier).ThenByDescending(x => x.Mastery).ThenBy(x => x.RelicName),
            "MASTERY" => query.OrderByDescending(x => x.Mastery).ThenByDescending(x => x.Tier).ThenBy(x => x.RelicName),
            "EQUIPPED" => query.OrderByDescending(x => x.Equipped).ThenBy(x => x.RelicName),
            _ => query.OrderBy(x => x.Copies <= 0).ThenBy(x => x.RelicName)
        };

        // The query is turned into an array once, so the page count and the page slice both use
        // the same ordered result.
        RelicUiState[] all = query.ToArray();
        // This is ceiling division, and it expects at least one row widget. For example, 23 relics
        // with 8 rows gives (23 + 7) / 8 = 3 pages. An empty result still counts as 1 page.
        int pages = Math.Max(1, (all.Length + _collectionRows.Count - 1) / _collectionRows.Count);
        // When a new filter or search shrinks the result, an old page index past the end moves
        // back to the last valid page.
        _collectionPage = Math.Clamp(_collectionPage, 0, pages - 1);

        if (_collectionPageLabel is not null)
            _collectionPageLabel.text = $"PAGE {_collectionPage + 1}/{pages}";
        if (_collectionFilterLabel is not null)
            _collectionFilterLabel.text = "FILTER: " + _collectionFilter;
        if (_collectionSortLabel is not null)
            _collectionSortLabel.text = "SORT: " + _collectionSort;

        RelicUiState[] page = all.Skip(_collectionPage * _collectionRows.Count).Take(_collectionRows.Count).ToArray();
        for (int i = 0; i < _collectionRows.Count; i++)
        {
            // Rows past the end of the page slice are hidden and their id is cleared, so no row
            // keeps the id of a relic it showed earlier.
            bool active = i < page.Length;
            _collectionRows[i].SetActive(active);
            _collectionRowIds[i] = active ? page[i].Id : string.Empty;
            if (!active) continue;

            RelicUiState relic = page[i];
            // Each flag glyph is added only when its condition holds: awakened, any affix other
            // than exactly "None", a synergy colour, or corrupted.
            string flags = (relic.Awakened ? " ✦" : "") + (relic.Affix != "None" ? " ⬡" : "") + (SynergyColor(state, relic.Id) is not null ? " ◈" : "") + (relic.Corrupted ? " ☠" : "");
            // Names longer than 25 characters are cut to 24 characters plus an ellipsis. A
            // 30-character name therefore shows as 25 characters.
            string name = relic.RelicName.Length > 25 ? string.Concat(relic.RelicName.AsSpan(0, 24), "…") : relic.RelicName;
            bool hovered = string.Equals(_hoveredCollectionRelicId, relic.Id, StringComparison.OrdinalIgnoreCase);
            bool selectedRelic = selected is not null && string.Equals(selected.Id, relic.Id, StringComparison.OrdinalIgnoreCase);
            // The name colour is chosen in this order: hover glow first, then the synergy colour,
            // then the selected tint, then the default colour.
            string nameColor = hovered ? HoverGlowColor() : SynergyColor(state, relic.Id) ?? (selectedRelic ? "#efdcfa" : "#f0e9ed");
            // Undiscovered relics (zero or fewer copies) show a placeholder instead of their name.
            _collectionRowLabels[i].text = relic.Copies > 0 ? $"<color={nameColor}><b>{Escape(name)}</b></color>" : "Undiscovered relic";
            _collectionRowMetaLabels[i].text = relic.Copies > 0
                ? $"{Tier(relic.Tier).ToUpperInvariant()}  •  M{relic.Mastery}{(relic.Equipped ? "  •  EQUIPPED" : "")}{flags}"
                : "LOCKED  •  DEFEAT BOSS";
            _collectionRowIcons[i].text = relic.Copies <= 0 ? "?" : RelicEmblem(relic);
            // Only discovered relics look up icon art. The image and the text glyph are switched
            // so that exactly one of them is visible.
            Sprite? rowArt = relic.Copies <= 0 ? null : RelicIconArt.Get(relic.Id);
            _collectionRowIconArts[i].sprite = rowArt;
            _collectionRowIconArts[i].gameObject.SetActive(rowArt is not null);
            _collectionRowIcons[i].gameObject.SetActive(rowArt is null);
            Color rowArtAccent = RelicCardColor(relic);
            _collectionRowIcons[i].color = relic.Copies <= 0 ? GrimoireSkin.Muted : rowArtAccent;
            // The frame blends from the surface colour: 0.42 toward the reliquary colour when
            // selected, 0.08 toward the accent when undiscovered, and 0.24 toward the accent
            // otherwise.
            _collectionRowIconFrames[i].color = Color.Lerp(GrimoireSkin.Surface, selectedRelic ? GrimoireSkin.Reliquary : rowArtAccent, selectedRelic ? 0.42f : relic.Copies <= 0 ? 0.08f : 0.24f);
            GrimoireSkin.CollectionTile(_collectionRows[i], rowArtAccent, selectedRelic, true);
        }

        // The discovered count uses every relic in the state, not the filtered list, so searching
        // does not change it.
        _body.text = $"<color=#dab892><b>RELIC GALLERY</b></color>   {state.Relics.Values.Count(x => x.Copies > 0)}/{state.Relics.Count} DISCOVERED";
        RenderCollectionHero(state, selected);
    }

    private void RenderCollectionHero(PlayerUiState state, RelicUiState? selected)
    {
        // If any required hero widget is missing, the panel is skipped. The hero art image and the
        // action buttons can be missing; they are null-checked where they are used.
        if (_collectionHeroPanel is null || _collectionHeroIcon is null || _collectionHeroName is null || _collectionHeroBoss is null || _collectionHeroTier is null || _collectionCopyLabel is null || _collectionCopyFill is null || _collectionMasteryTrack is null || _collectionEnergyTrack is null || _collectionMasteryLabel is null || _collectionEnergyLabel is null || _collectionAffixLabel is null || _collectionMilestoneLabel is null || _collectionMasteryFill is null || _collectionEnergyFill is null || _collectionHeroIconFrame is null) return;
        Color primary = ThemeColors(ActiveTheme(state)).Primary;
        // With no selection, all three buttons are disabled, the bars are reset to zero width and
        // the mastery and energy tracks are hidden.
        if (selected is null)
        {
            if (_collectionHeroIconArt is not null) _collectionHeroIconArt.gameObject.SetActive(false);
            _collectionHeroIcon.gameObject.SetActive(true);
            SetCollectionAction(_collectionEquipButton, false, primary);
            SetCollectionAction(_collectionUnequipButton, false, primary);
            SetCollectionAction(_collectionAwakenButton, false, primary);
            _collectionHeroIcon.text = "◇";
            _collectionHeroName.text = "Select a relic";
            _collectionHeroBoss.text = "Choose a card from the gallery.";
            _collectionHeroTier.text = string.Empty;
            _collectionCopyLabel.text = "RELIC COPIES";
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

        Color accent = RelicCardColor(selected);
        if (selected.Copies > 0)
        {
            // Capstone details are loaded only for relics the player owns.
            EnsureCapstoneDetails(selected);
        }
        SetCollectionAction(_collectionEquipButton, selected.Copies > 0 && !selected.Equipped, primary);
        SetCollectionAction(_collectionUnequipButton, selected.Copies > 0 && selected.Equipped, primary);
        // Awakening needs every condition at once: Ascended, not yet awakened, mastery, challenge
        // progress and matching boss kills all at their thresholds, and enough essence.
        bool awakenAvailable = selected.Tier >= 3 &&
                               !selected.Awakened &&
                               selected.Mastery >= selected.AwakeningMasteryRequired &&
                               selected.Challenge >= selected.ChallengeRequired &&
                               selected.MatchingBossKills >= selected.MatchingBossKillsRequired &&
                               state.Essence >= selected.AwakeningEssenceCost;
        SetCollectionAction(_collectionAwakenButton, awakenAvailable, primary);
        GrimoireSkin.CollectionTile(_collectionHeroPanel, accent, true, false);
        _collectionHeroIconFrame.color = Color.Lerp(GrimoireSkin.Surface, accent, 0.30f);
        Sprite? heroArt = selected.Copies <= 0 ? null : RelicIconArt.Get(selected.Id);
        if (_collectionHeroIconArt is not null)
        {
            _collectionHeroIconArt.sprite = heroArt;
            _collectionHeroIconArt.gameObject.SetActive(heroArt is not null);
        }
        _collectionHeroIcon.gameObject.SetActive(heroArt is null);
        _collectionHeroIcon.text = RelicEmblem(selected);
        _collectionHeroIcon.color = accent;
        _collectionHeroName.text = ColoredRelicName(state, selected);
        _collectionHeroName.resizeTextForBestFit = true;
        _collectionHeroName.resizeTextMinSize = 15;
        _collectionHeroName.resizeTextMaxSize = 20;
        _collectionHeroBoss.text = Escape(selected.BossName);
        _collectionHeroBoss.color = GrimoireSkin.Muted;
        _collectionHeroTier.text = $"{Tier(selected.Tier).ToUpperInvariant()}  •  {selected.Copies}/{selected.AscendedCopiesRequired} COPIES  •  {(selected.Equipped ? "EQUIPPED" : "STORED")}";
        _collectionHeroTier.color = accent;
        // The copy goal is at least 1, which prevents division by zero. For example, 3 copies of 5
        // gives a fill of 330 × 0.6 = 198 units wide.
        int copyGoal = Math.Max(1, selected.AscendedCopiesRequired);
        _collectionCopyLabel.text = $"<color=#dab892>RELIC COPIES</color>     {selected.Copies}/{copyGoal}  •  {(selected.Tier >= 3 ? "ASCENDED" : selected.Tier == 2 ? "EMPOWERED" : "BUILDING")}";
        _collectionCopyFill.rectTransform.sizeDelta = new Vector2(330f * Mathf.Clamp01(selected.Copies / (float)copyGoal), 9f);
        // The copy bar is teal once the relic is Ascended and violet before that.
        _collectionCopyFill.color = selected.Tier >= 3 ? new Color(0.20f, 0.77f, 0.70f, 1f) : new Color(0.67f, 0.45f, 0.86f, 1f);

        // Mastery and energy tracks appear only from Ascended (Tier 3) upward. Below that the
        // panel shows copy progress and drop odds instead.
        bool live = selected.Tier >= 3;
        _collectionMasteryTrack.SetActive(live);
        _collectionEnergyTrack.SetActive(live);
        if (!live)
        {
            _collectionMasteryLabel.text = "<color=#dab892><b>NEXT COPY</b></color>\nDefeat " + Escape(selected.BossName) + " to advance this relic.";
// P2 formats the drop chance as a percentage with two decimals, using the current culture's
// percent format.
_collectionEnergyLabel.text = $"<color=#dab892><b>DROP CHANCE</b></color>  {selected.EffectiveDropChance:P2}\n" + (selected.PityEnabled ? $"Pity: {selected.PityMisses} misses" : "Pity disabled");
            _collectionMasteryFill.rectTransform.sizeDelta = new Vector2(0f, 9f);
            _collectionEnergyFill.rectTransform.sizeDelta = new Vector2(0f, 9f);
            _collectionAffixLabel.text = $"<color=#dab892><b>UNLOCK PATH</b></color>\n{selected.EmpoweredCopiesRequired} copies  •  Empowered proc strength\n{copyGoal} copies  •  Mastery, Trials & Requiem I";
            // At Tier 2 the milestone becomes Ascend; at Tier 1 it is Empower; with no copies it
            // is Discover.
            string milestone = selected.Copies <= 0 ? "Discover this Relic" : selected.Tier == 1 ? "Empower the Relic" : "Ascend the Relic";
            _collectionMilestoneLabel.text = "<color=#ffd966><b>NEXT MILESTONE</b></color>\n<color=#ffffff><b>" + milestone + "</b></color>";
            return;
        }

        // The mastery goal is never below 10, even if the state reports a lower evolution
        // requirement.
        int masteryGoal = Math.Max(10, state.EvolutionMasteryRequired);
        _collectionMasteryLabel.text = $"<color=#dab892>MASTERY</color>     M{selected.Mastery}/{masteryGoal}  •  {(selected.MasteryXpForNextLevel > 0 ? $"{selected.MasteryXpIntoLevel}/{selected.MasteryXpForNextLevel} XP" : "MAX")}";
        float masteryUnits = selected.Mastery;
        // Progress within the current level is added as a fraction of a level. For example, M4
        // with 30/120 XP gives 4.25 units; against a goal of 10 the fill is 330 × 0.425 = 140.25.
        if (selected.MasteryXpForNextLevel > 0) masteryUnits += Mathf.Clamp01(selected.MasteryXpIntoLevel / (float)selected.MasteryXpForNextLevel);
        _collectionMasteryFill.rectTransform.sizeDelta = new Vector2(330f * Mathf.Clamp01(masteryUnits / masteryGoal), 9f);
        _collectionMasteryFill.color = new Color(0.92f, 0.68f, 0.29f, 1f);
        // The overcharge threshold is treated as at least 1 so the energy ratio never divides by
        // zero.
        int capstone = Math.Max(1, state.OverchargeThreshold);
        _collectionEnergyLabel.text = $"<color=#dab892>ENERGY</color>       {selected.Energy}/{capstone}";
        _collectionEnergyFill.rectTransform.sizeDelta = new Vector2(330f * Mathf.Clamp01(selected.Energy / (float)capstone), 9f);
        _collectionEnergyFill.color = new Color(0.57f, 0.35f, 0.90f, 1f);
        string affixHelp = selected.AffixDescription ?? string.Empty;
        // The affix description is cut to 91 characters plus an ellipsis when it is longer than 92
        // characters.
        string affixEffect = selected.Tier < 3 ? "Unlocks when this relic reaches Ascended." :
            string.IsNullOrWhiteSpace(selected.Affix) || selected.Affix.Equals("None", StringComparison.OrdinalIgnoreCase) ? "No affix calibrated." :
            $"<color=#ffd98b><b>{Escape($"{selected.AffixRarity} {selected.Affix}")}  +{selected.AffixValue * 100f:0.#}%</b></color>\n{Escape(affixHelp.Length > 92 ? affixHelp.Substring(0, 91) + "…" : affixHelp)}";
        _collectionAffixLabel.text = $"<color=#dab892><b>AFFIX</b></color>\n{affixEffect}";
        // Head() already takes two lines, so keeping three lines shows the heading, the goal and
        // only the first detail line of the milestone text.
        string[] milestoneLines = NextMilestone(state, selected).Split('\n');
        _collectionMilestoneLabel.text = string.Join("\n", milestoneLines.Take(3));
    }

    /// <summary>
    /// The button's interactable flag is written only when it changes. Its first child Text gets
    /// the given colour when enabled and grey when disabled; a button with no Text child is left as
    /// is.
    /// </summary>
    private static void SetCollectionAction(Button? button, bool enabled, Color activeText)
    {
        if (button is null) return;
        if (button.interactable != enabled) button.interactable = enabled;
        Text target = button.GetComponentInChildren<Text>();
        if (target is not null) target.color = enabled ? activeText : new Color(0.43f, 0.42f, 0.47f, 1f);
    }

    /// <summary>
    /// The rarity prefix is left out when it is blank or "None". Tiers below 3 and relics with no
    /// affix get fixed locked or empty messages.
    /// </summary>
    private static string AffixCardText(RelicUiState relic) =>
        relic.Tier < 3 ? "<color=#dca8ff><b>AFFIX</b></color>\n<color=#9f91aa>Locked until this Relic reaches Ascended.</color>" :
        string.IsNullOrWhiteSpace(relic.Affix) || relic.Affix.Equals("None", StringComparison.OrdinalIgnoreCase) ?
            "<color=#dca8ff><b>AFFIX</b></color>\n<color=#9f91aa>No affix calibrated.</color>" :
            $"<color=#dca8ff><b>AFFIX</b></color>\n" +
            $"<color=#ffd966><b>{Escape($"{(string.IsNullOrWhiteSpace(relic.AffixRarity) || relic.AffixRarity.Equals("None", StringComparison.OrdinalIgnoreCase) ? string.Empty : relic.AffixRarity + " ")}{relic.Affix}")}  +{relic.AffixValue * 100f:0.#}%</b></color>\n" +
            $"{Escape(relic.AffixDescription)}";

    /// <summary>
    /// Progression stages are checked in a fixed order, and the text for the first unmet stage is
    /// returned. The order is: discover, empower, ascend, reach challenge mastery, awaken, master,
    /// evolve, then the resonance status.
    /// </summary>
    private static string NextMilestone(PlayerUiState state, RelicUiState relic)
    {
        string Head(string goal) => "<color=#ffd966><b>NEXT MILESTONE</b></color>\n<color=#ffffff><b>" + Escape(goal) + "</b></color>";

        // A next-level requirement of zero or less means no further levels, so the text reports
        // the relic as mastered.
        string xp = relic.MasteryXpForNextLevel <= 0 ? "XP: MASTERED" : $"XP: {relic.MasteryXpIntoLevel}/{relic.MasteryXpForNextLevel}";

        // Trial status is chosen in this order: this relic's trial is active, another trial is
        // active, a cooldown is running, or the trial is available now.
        string trial = relic.MatchingTrialActive ? "Matching Trial active" :
            relic.TrialActive ? "Another Relic Trial is active" :
            relic.TrialCooldownSeconds > 0 ? "Trial available in " + CompactTime(relic.TrialCooldownSeconds) : "Trial available now";
        string drop = $"Next copy: {relic.EffectiveDropChance:P2}" + (relic.PityEnabled ? $"  •  Pity: {relic.PityMisses} misses" : "  •  Pity disabled");

        if (relic.Copies <= 0)
        {
            return Head("Discover this Relic") +
                   $"\nDefeat: {Escape(relic.BossName)}" +
$"\nDrop chance: {relic.EffectiveDropChance:P2}" +
                   (relic.PityEnabled ? $"  •  Pity: {relic.PityMisses} misses" : "  •  Pity disabled") +
                   "\nGoal: obtain your first Fragmented Relic.";
        }

        if (relic.Tier == 1)
        {
            return Head("Empower the Relic") +
                   $"\nCopies: {relic.Copies}/{relic.EmpoweredCopiesRequired}" +
                   $"\n{drop}" +
                   $"\nObtain another copy from {Escape(relic.BossName)}." +
                   "\nNext unlock: Empowered proc strength.";
        }

        if (relic.Tier == 2)
        {
            return Head("Ascend the Relic") +
                   $"\nCopies: {relic.Copies}/{relic.AscendedCopiesRequired}" +
                   $"\n{drop}" +
                   $"\nNext unlocks: Mastery, Relic Trials, and Requiem I." +
                   "\nObtain another matching V Blood copy.";
        }

        // Past the Tier 1 and Tier 2 checks, every remaining owned relic is handled by the mastery
        // and awakening stages below.
        if (relic.Mastery < relic.ChallengeUnlockMastery)
        {
            return Head($"Reach Mastery {relic.ChallengeUnlockMastery}") +
                   $"\nMastery {relic.Mastery}  •  {xp}" +
                   "\nUnlocks: Awakening Challenge and Requiem II." +
                   $"\nProc +{relic.NativeProcMasteryXp} XP  •  Trial +{relic.TrialMasteryXpReward} XP  •  {trial}.";
        }

        if (!relic.Awakened)
        {
            bool masteryReady = relic.Mastery >= relic.AwakeningMasteryRequired;
            bool challengeReady = relic.Challenge >= relic.ChallengeRequired;
            bool bossReady = relic.MatchingBossKills >= relic.MatchingBossKillsRequired;
            bool canAwaken = masteryReady && challengeReady && bossReady;
            if (canAwaken)
            {
                return Head("Awakening Ready") +
                       $"\nMastery {relic.Mastery} ✓  •  Challenge complete ✓" +
                       $"\nAwakening cost: {relic.AwakeningEssenceCost} Essence ({state.Essence} owned)." +
                       "\nAwaken this Relic to unlock its enhanced form.";
            }
            // The checkmarks come from the same three tests as canAwaken. The heading changes only
            // with mastery readiness.
            return Head(masteryReady ? "Finish the Awakening Challenge" : "Complete the Awakening Challenge") +
                   $"\nMastery {relic.Mastery}/{relic.AwakeningMasteryRequired} {(masteryReady ? "✓" : "• " + xp)}" +
                   $"\nSignature procs: {relic.Challenge}/{relic.ChallengeRequired} {(challengeReady ? "✓" : "")}" +
                   $"\nMatching victories: {relic.MatchingBossKills}/{relic.MatchingBossKillsRequired} {(bossReady ? "✓" : "")}";
        }

        if (relic.Mastery < state.EvolutionMasteryRequired)
        {
            return Head("Master the Relic") +
                   $"\nMastery {relic.Mastery}/{state.EvolutionMasteryRequired}  •  {xp}" +
                   "\nUnlocks: mastery title, Requiem III, and Evolution." +
                   $"\nTargeted progress: complete this Relic's Trial ({trial.ToLowerInvariant()}).";
        }

        if (!relic.Corrupted && relic.Evolution.Equals("Unchosen", StringComparison.OrdinalIgnoreCase))
        {
            // A paid respec credit makes both evolution costs zero, so both readiness checks pass.
            int shardCost = relic.PaidRespecCredit ? 0 : state.PathShardCost;
            int essenceCost = relic.PaidRespecCredit ? 0 : state.PathEssenceCost;
            bool shardReady = state.RequiemShards >= shardCost;
            bool essenceReady = state.Essence >= essenceCost;
            return Head(shardReady && essenceReady ? "Evolution Ready" : "Evolve the Relic") +
                   $"\nMastery 10 ✓  •  Shards {state.RequiemShards}/{shardCost} {(shardReady ? "✓" : "")}" +
                   $"\nEssence {state.Essence}/{essenceCost} {(essenceReady ? "✓" : "")}" +
                   (relic.PaidRespecCredit ? "  •  Respec credit" : "") +
                   "\nChoose Power, Dominion, or Corruption in Requiem.";
        }

        // The relic's resonance is the first one that lists it as either relic A or relic B.
        LegendaryResonanceUiState? linked = state.LegendaryResonances.FirstOrDefault(x =>
            x.KnownRelicA.Equals(relic.Id, StringComparison.OrdinalIgnoreCase) ||
            x.KnownRelicB.Equals(relic.Id, StringComparison.OrdinalIgnoreCase));
        if (linked is null)
        {
            return Head("Evolution Complete") +
                   "\nPath: " + Escape(relic.Evolution) +
                   "\nContinue mastering Evolved partners to reveal a Legendary Resonance.";
        }

        string discovery = linked.Active ? "ACTIVE" : linked.DiscoveryState.Equals("Discovered", StringComparison.OrdinalIgnoreCase) ? "DISCOVERED" : linked.DiscoveryState.ToUpperInvariant();
        // The partner is whichever side of the resonance is not this relic.
        string partnerId = linked.KnownRelicA.Equals(relic.Id, StringComparison.OrdinalIgnoreCase) ? linked.KnownRelicB : linked.KnownRelicA;
        string partner = string.IsNullOrWhiteSpace(partnerId) ? "???" : RelicDisplayName(state, partnerId);
        string resonance = string.IsNullOrWhiteSpace(linked.Name) ? "Legendary Resonance" : linked.Name;
        // The resonance counts as ready only when both linked relics are equipped.
        string ready = linked.RelicAEquipped && linked.RelicBEquipped ? "✓" : "✕";
        return Head("Evolution Complete") +
               "\nPath: " + Escape(relic.Evolution) +
               $"\n<color=#ffd966>{Escape(resonance)} — {Escape(discovery)}</color>" +
               $"\nPartner: {Escape(partner)}  •  Both equipped: {ready}";
    }

    /// <summary>
    /// Times are rounded up to the next whole unit. For example, 5400 s becomes ceil(1.5) = "2h",
    /// 90 s becomes "2m", and negative input becomes "0s".
    /// </summary>
    private static string CompactTime(int seconds)
    {
        if (seconds >= 3600) return $"{Math.Ceiling(seconds / 3600d):0.#}h";
        if (seconds >= 60) return $"{Math.Ceiling(seconds / 60d):0}m";
        return $"{Math.Max(0, seconds)}s";
    }

    private static string RelicEmblem(RelicUiState relic)
    {
        // Tags are checked in order of priority: Summon, then Defense, then Spell. A relic with
        // none of these tags gets the sword glyph.
        if (relic.Tags.Any(x => x.Contains("Summon", StringComparison.OrdinalIgnoreCase))) return "♙";
        if (relic.Tags.Any(x => x.Contains("Defense", StringComparison.OrdinalIgnoreCase))) return "⬢";
        return relic.Tags.Any(x => x.Contains("Spell", StringComparison.OrdinalIgnoreCase)) ? "✦" : "⚔";
    }

    private static string ProgressBar(int current, int maximum, int width = 10)
    {
        // A maximum below 1 is raised to 1, so a zero or negative maximum does not divide by zero.
        maximum = Math.Max(1, maximum);
        // The ratio is clamped to 0–1 before scaling. For example, 3 of 8 with width 10 gives
        // round(3.75) = 4 filled squares and 6 empty ones.
        int filled = Math.Clamp((int)MathF.Round(width * Math.Clamp(current / (float)maximum, 0f, 1f)), 0, width);
        return $"<color=#ffd966>{new string('■', filled)}</color><color=#51475b>{new string('□', width - filled)}</color>";
    }
}
