/*
 * Builds the text and tile contents for the host's information popups, paged catalogs and relic
 * codex, all read from the shared state in RelicStateService.State. Trial, boss, synergy and
 * build-stat popups compose one string each and hand it to ShowInfo. The synergy, affix and
 * legendary catalogs each keep a page index that Open resets to zero, Change wraps around and
 * Render clamps before filling a fixed set of tiles and hiding the unused ones. The codex tracks a
 * relic id, a page and a capstone-focus flag: pages 0 to 3 are requested from the server with a
 * chat command and shown once they arrive, and page 4 is built locally.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Grimoire.Models;
using Grimoire.Services;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Il2CppInterop.Runtime.Attributes;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    [HideFromIl2Cpp]
    private void ShowTrialDetails()
    {
        var state = RelicStateService.State;
        // A zero or negative setting counts as no cooldown, so the sentence at the end of the
        // popup reads "starts no completion cooldown" rather than quoting a 0-hour cooldown.
        string completion = state.TrialCompletionCooldownHours <= 0f ? "no completion cooldown" : $"a {state.TrialCompletionCooldownHours:0.##}-hour cooldown for that relic only";
        string retry = state.TrialRetryCooldownMinutes <= 0 ? "no failure retry cooldown" : $"an account-wide {state.TrialRetryCooldownMinutes}-minute retry cooldown";
        var relic = Selected();
        // The reward line has three cases: no selected relic, a relic at Mastery 10 or above
        // (treated as capped, so zero XP), or the server-computed TrialMasteryXpReward for the
        // relic's current Mastery.
        string masteryReward = relic == null
            ? "Select a relic to see its current Trial Mastery reward."
            : relic.Mastery >= 10
                ? $"{relic.RelicName} is at maximum Mastery and receives 0 Mastery XP."
                : $"At Mastery {relic.Mastery}, {relic.RelicName}'s next completed Trial awards {relic.TrialMasteryXpReward} Mastery XP.";
        int breakpoint = state.MasteryVbloodXpBreakpoint;
        // The lower band ends one below the breakpoint, and Math.Max keeps that bound from going
        // negative. For example, breakpoint 5 gives the bands "Mastery 0–4" and "Mastery 5–9".
        // Breakpoint 0 gives "0–0" followed by "0–9".
        string masterySources = $"MASTERY XP SOURCES\nMastery 0–{Math.Max(0, breakpoint - 1)}: Generic V Blood +{state.MasteryVbloodXpBelowBreakpoint}; Matching V Blood +{state.MasteryMatchingVbloodXpBelowBreakpoint}.\nMastery {breakpoint}–9: Generic V Blood +{state.MasteryVbloodXpAtBreakpoint}; Matching V Blood +{state.MasteryMatchingVbloodXpAtBreakpoint}.\nA matching reward replaces the generic reward. Existing server-side Mastery modifiers apply afterward.";
        // A perfect clear earns the base reward plus all three bonuses. For example, 10 + 5 + 5 +
        // 5 = 25 Relic Essence.
        int perfectEssence = state.TrialBaseEssenceReward + state.TrialSwiftEssenceBonus + state.TrialFlawlessEssenceBonus + state.TrialTrueDevotionEssenceBonus;
        ShowInfo("RELIC TRIALS", $"A relic-specific Trial unlocks at Ascended. Keep the matching relic equipped, use no more than the configured relic limit, and defeat all three assigned V Blood targets before time expires. Targets are selected from the server's supported V Blood roster; names and reliable live levels appear in the active Trial status.\n\n{masteryReward}\n\nESSENCE REWARDS\nCompletion +{state.TrialBaseEssenceReward}\nSwift +{state.TrialSwiftEssenceBonus}\nFlawless +{state.TrialFlawlessEssenceBonus}\nTrue Devotion +{state.TrialTrueDevotionEssenceBonus}\nPerfect clear: {perfectEssence} Relic Essence\n\nTrials are the primary dedicated Mastery activity. Trial Mastery XP scales with the relic's current Mastery according to the connected server configuration. Native relic procs award 0 Mastery XP; ordinary and matching V Blood kills provide supporting XP. Requiem Hunts award no Mastery XP.\n\n{masterySources}\n\nA successful completion starts {completion}; an expired Trial starts {retry}.");
    }
    [HideFromIl2Cpp]
    private void ShowRelicBosses()
    {
        // Lists one line per relic, sorted by boss name, so a boss that drops several relics
        // appears once for each relic.
        ShowInfo("RELIC-BEARING V BLOODS", string.Join("\n", RelicStateService.State.Relics.Values.OrderBy(x => x.BossName).Select(x => $"◆ {x.BossName}  —  {x.RelicName}")));
    }
    [HideFromIl2Cpp]
    private void ShowActiveSynergies()
    {
        var state = RelicStateService.State;
        // Each active synergy becomes one block separated by a rule line. The two relic ids are
        // resolved to display names through the state, and EvolvedRelics is shown out of a fixed
        // total of two.
        string text = state.ActiveSynergies.Count == 0
            ? "No equipped synergies are active."
            : string.Join("\n\n────────────────────────\n\n", state.ActiveSynergies.Select(x => $"{x.Name}\n{(x.Resonance ? "ASCENDED RESONANCE ACTIVE" : "ORDINARY CONNECTION ACTIVE")}\n\nPARTICIPATING RELICS\n{RelicDisplayName(state, x.RelicA)} + {RelicDisplayName(state, x.RelicB)}\n\n{x.Description}\n\nEVOLUTION SCALING\n{x.EvolvedRelics}/2 relics have a selected final evolution."));
        ShowInfo("EQUIPPED SYNERGY DETAILS", text);
    }
    [HideFromIl2Cpp]
    private void ShowCombinedBuildStats()
    {
        var state = RelicStateService.State;
        // The server's combined stats text is shown as received, and an empty or whitespace-only
        // value falls back to the notice.
        string text = string.IsNullOrWhiteSpace(state.CombinedBuildStats)
            ? "Combined build statistics are unavailable. Refresh Grimoire or update the Reliquary server to protocol 32."
            : state.CombinedBuildStats;
        ShowInfo("COMBINED RELIC STATS", text);
    }
    [HideFromIl2Cpp]
    private void OpenSynergyCatalog()
    {
        // Opening always starts at the first page. The text is rendered before the panel becomes
        // visible, and SetAsLastSibling moves the panel to the end of its parent's children so
        // Unity draws it above the sibling panels.
        _synergyCatalogPage = 0;
        RenderSynergyCatalog();
        if (_synergyCatalogPanel != null)
        {
            _synergyCatalogPanel.SetActive(true);
            _synergyCatalogPanel.transform.SetAsLastSibling();
        }
    }

    [HideFromIl2Cpp]
    private void CloseSynergyCatalog()
    {
        // Closing only hides the panel, so its page index and tile contents stay as they were
        // until the next open.
        if (_synergyCatalogPanel != null)
            _synergyCatalogPanel.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void ChangeSynergyCatalogPage(int direction)
    {
        // Six synergies fit on a page. For example, 13 entries give ceil(13/6) = 3 pages, and an
        // empty catalog still counts as one page so the modulo below never divides by zero.
        int pageCount = Math.Max(1, (int)Math.Ceiling(
            RelicStateService.State.SynergyCatalog.Count / 6d));
        // Adding pageCount before the modulo keeps the result non-negative when going back. From
        // page 0 with 3 pages, direction -1 gives (0 - 1 + 3) % 3 = 2, so navigation wraps to the
        // last page.
        _synergyCatalogPage = (_synergyCatalogPage + direction + pageCount)
            % pageCount;
        RenderSynergyCatalog();
    }

    [HideFromIl2Cpp]
    private void RenderSynergyCatalog()
    {
        // The catalog text object doubles as a sign that the panel has been built, so rendering is
        // skipped until it exists.
        if (_synergyCatalogText == null)
            return;

        var state = RelicStateService.State;
        int pageCount = Math.Max(1, (int)Math.Ceiling(
            state.SynergyCatalog.Count / 6d));
        // The page is clamped again here because the catalog can shrink after a state refresh
        // while the panel stays open, which would leave the stored page past the end.
        _synergyCatalogPage = Math.Clamp(_synergyCatalogPage, 0,
            pageCount - 1);
        var visibleItems = state.SynergyCatalog
            .Skip(_synergyCatalogPage * 6)
            .Take(6)
            .ToArray();
        _synergyCatalogText.text = $"<color=#d9b983><b>SYNERGY CATALOG</b></color>   PAGE {_synergyCatalogPage + 1}/{pageCount}   •   {state.SynergyCatalog.Count} CONNECTIONS";
        for (int visualIndex = 0; visualIndex < visibleItems.Length;
             visualIndex++)
        {
            // Colours are chosen by the entry's position in the whole catalog, not its slot on the
            // page, so a synergy keeps the same colour on every page. For example, entry 7 is slot
            // 1 on page 1 and uses colour 7 modulo the palette size.
            int catalogIndex = _synergyCatalogPage * 6 + visualIndex;
            var item = visibleItems[visualIndex];
            string color = SynergyColors[
                catalogIndex % SynergyColors.Length];
            // The tile, label and both icon lists are indexed by slot, so each of them must hold
            // at least six entries.
            _synergyTiles[visualIndex].SetActive(true);
            _synergyTileLabels[visualIndex].text = $"<color={color}><b>{Escape(RelicDisplayName(state, item.RelicA))}</b></color>  +\n" + $"<color={color}><b>{Escape(RelicDisplayName(state, item.RelicB))}</b></color>\n\n" + $"{Escape(item.Name)}  →  <color=#ffd966>{Escape(item.ResonanceName)}</color>\n" + $"<color={(item.Enabled ? "#a5d9bc" : "#ff668f")}>{(item.Enabled ? "AVAILABLE" : "DISABLED")}</color>";
            foreach (var iconSlot in new[] {
                (_synergyTileIconsA[visualIndex], item.RelicA),
                (_synergyTileIconsB[visualIndex], item.RelicB)
            })
            {
                var icon = iconSlot.Item1;
                string relicIdentifier = iconSlot.Item2;
                icon.sprite = RelicIconArt.Get(relicIdentifier);
                // When no art is found for a relic, the icon gets a fixed darker tint instead of
                // white, so the empty image stays visible without showing a bright blank square.
                icon.color = icon.sprite == null
                    ? new Color(0.28f, 0.27f, 0.32f, 1f)
                    : Color.white;
            }
        }
        // Slots after the last visible entry are hidden, so a short final page leaves no stale
        // tiles from the previous page.
        for (int emptySlot = visibleItems.Length;
             emptySlot < _synergyTiles.Count; emptySlot++)
            _synergyTiles[emptySlot].SetActive(false);

        // Appended after the header is built, so an empty catalog still shows "PAGE 1/1" and a
        // count of 0 alongside the notice.
        if (visibleItems.Length == 0)
            _synergyCatalogText.text += "   •   No synergies received from Reliquary.";
    }

    [HideFromIl2Cpp]
    private void OpenLegendaryCatalog()
    {
        _legendaryCatalogPage = 0;
        RenderLegendaryCatalog();
        if (_legendaryCatalogPanel != null)
        {
            _legendaryCatalogPanel.SetActive(true);
            _legendaryCatalogPanel.transform.SetAsLastSibling();
        }
    }

    [HideFromIl2Cpp]
    private void CloseLegendaryCatalog()
    {
        if (_legendaryCatalogPanel != null)
            _legendaryCatalogPanel.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void OpenAffixCatalog()
    {
        // Mirrors the synergy catalog: the affix panel opens on the first page, is rendered first
        // and is then raised above its siblings.
        _affixCatalogPage = 0;
        RenderAffixCatalog();
        if (_affixCatalogPanel != null)
        {
            _affixCatalogPanel.SetActive(true);
            _affixCatalogPanel.transform.SetAsLastSibling();
        }
    }

    [HideFromIl2Cpp]
    private void CloseAffixCatalog()
    {
        if (_affixCatalogPanel != null)
            _affixCatalogPanel.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void ChangeAffixCatalogPage(int direction)
    {
        // AffixCatalog is a fixed array of the host rather than server state, but it is paged six
        // entries at a time with the same wrap-around arithmetic.
        int pageCount = Math.Max(
            1,
            (int)Math.Ceiling(AffixCatalog.Length / 6d));
        _affixCatalogPage = (_affixCatalogPage + direction + pageCount) %
                            pageCount;
        RenderAffixCatalog();
    }

    [HideFromIl2Cpp]
    private void RenderAffixCatalog()
    {
        if (_affixCatalogText == null)
            return;

        int pageCount = Math.Max(
            1,
            (int)Math.Ceiling(AffixCatalog.Length / 6d));
        _affixCatalogPage = Math.Clamp(_affixCatalogPage, 0, pageCount - 1);
        var visible = AffixCatalog
            .Skip(_affixCatalogPage * 6)
            .Take(6)
            .ToArray();
        _affixCatalogText.text = $"<color=#d9b983><b>ALL AFFIXES</b></color>   PAGE {_affixCatalogPage + 1}/{pageCount}  •  {AffixCatalog.Length} TOTAL   <color=#9f91aa>C = Common  /  R = Rare  /  E = Exalted</color>";

        // This loop covers every affix tile, showing the occupied slots and hiding the rest in one
        // pass. It does not need a separate loop for the empty slots like the synergy catalog
        // does.
        for (int visualIndex = 0; visualIndex < _affixTiles.Count;
             visualIndex++)
        {
            bool occupied = visualIndex < visible.Length;
            _affixTiles[visualIndex].SetActive(occupied);
            if (!occupied)
                continue;

            var entry = visible[visualIndex];
            _affixTileLabels[visualIndex].text =
                $"<color=#ffd966><size=16><b>✦  {Escape(entry.Name)}</b></size></color>\n" +
                $"<color=#72e3ff>{Escape(entry.Range)}</color>\n" +
                $"<color=#a6a0ac>{Escape(entry.Compatibility)}</color>\n\n" +
                Escape(entry.Description);
        }
    }

    [HideFromIl2Cpp]
    private void ChangeLegendaryCatalogPage(int direction)
    {
        // Legendary resonance tiles are larger, so only two fit on a page. For example, 5 records
        // give ceil(5/2) = 3 pages, and the last page holds a single tile.
        int pageCount = Math.Max(1,
            (int)Math.Ceiling(RelicStateService.State.LegendaryResonances.Count / 2d));
        _legendaryCatalogPage = (_legendaryCatalogPage + direction + pageCount) % pageCount;
        RenderLegendaryCatalog();
    }

    [HideFromIl2Cpp]
    private void RenderLegendaryCatalog()
    {
        if (_legendaryCatalogText == null) return;
        var state = RelicStateService.State;
        // Only the "Discovered" state (compared without case) counts toward the header total, so
        // resonances in the Ready or hint states are not included.
        int discoveredCount = state.LegendaryResonances.Count(x =>
            x.DiscoveryState.Equals("Discovered", StringComparison.OrdinalIgnoreCase));
        int pageCount = Math.Max(1,
            (int)Math.Ceiling(state.LegendaryResonances.Count / 2d));
        _legendaryCatalogPage = Math.Clamp(_legendaryCatalogPage, 0, pageCount - 1);
        var visible = state.LegendaryResonances
            .Skip(_legendaryCatalogPage * 2)
            .Take(2)
            .ToArray();
        _legendaryCatalogText.text = $"<color=#ffd966><b>LEGENDARY RESONANCES</b></color>   {discoveredCount}/{state.LegendaryResonances.Count} DISCOVERED" + $"   •   PAGE {_legendaryCatalogPage + 1}/{pageCount}";
        for (int visualIndex = 0; visualIndex < _legendaryTiles.Count;
             visualIndex++)
        {
            bool occupied = visualIndex < visible.Length;
            _legendaryTiles[visualIndex].SetActive(occupied);
            if (!occupied)
                continue;
            var entry = visible[visualIndex];
            string discoveryState = entry.DiscoveryState;
            string label;
            // Discovery states, compared without case, decide how much is shown. "Unknown" hides
            // both relics, "HintRevealed" shows only relic A plus the hint, and any other value
            // shows both relics with their evolved and equipped checks.
            if (discoveryState.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                label = "<color=#aaa2ad><size=18><b>UNDISCOVERED RESONANCE</b></size></color>\n\n???  +  ???\n\nA hidden connection remains undiscovered.\nMaster a relic to reveal a clue.";
            else if (discoveryState.Equals("HintRevealed", StringComparison.OrdinalIgnoreCase))
                label = "<color=#d9b983><size=18><b>HINT REVEALED</b></size></color>\n\n" +
                        Escape(RelicDisplayName(state, entry.KnownRelicA)) + "  +  ???\n\n" +
                        "<color=#cba9e1>“" + Escape(entry.HintText) + "”</color>";
            else
            {
                bool discovered = discoveryState.Equals(
                    "Discovered",
                    StringComparison.OrdinalIgnoreCase);
                string title = discovered ? entry.Name : "UNDISCOVERED LEGENDARY RESONANCE";
                // ACTIVE takes priority over DISCOVERED. Among states that are not discovered,
                // "Ready" shows READY and any other value falls through to PARTNER REVEALED.
                string status = entry.Active ? "ACTIVE" : discovered ? "DISCOVERED" :
                                discoveryState.Equals("Ready", StringComparison.OrdinalIgnoreCase) ? "READY" : "PARTNER REVEALED";
                string color = discovered ? "#ffd966" : "#d6c3a0";
                // The effect text is shown only once the resonance is discovered. The other states
                // show instructions on what the player still has to do.
                string detail = discovered
                    ? Escape(entry.EffectText)
                    : discoveryState.Equals("Ready", StringComparison.OrdinalIgnoreCase)
                        ? "Equip both Evolved Relics to reveal their Legendary Resonance."
                        : "Evolve both Relics and equip them together to discover this Legendary Resonance.";
                label = $"<color={color}><size=18><b>{Escape(title)}</b></size></color>  <color=#a5d9bc>{status}</color>\n\n" +
                        $"{Escape(RelicDisplayName(state, entry.KnownRelicA))}  +  {Escape(RelicDisplayName(state, entry.KnownRelicB))}\n" +
                        $"Evolved  {(entry.RelicAEvolved ? "✓" : "✕")} / {(entry.RelicBEvolved ? "✓" : "✕")}   •   Both equipped  {(entry.RelicAEquipped && entry.RelicBEquipped ? "✓" : "✕")}\n\n{detail}";
            }
            _legendaryTileLabels[visualIndex].text = label;

            // These identifiers follow the same masking as the label: an empty identifier replaces
            // a relic the current state should not reveal, so its icon shows no relic art. Any
            // icon whose sprite lookup returns null gets the dark tint.
            string knownA = discoveryState.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ? string.Empty : entry.KnownRelicA;
            string knownB = discoveryState.Equals("Unknown", StringComparison.OrdinalIgnoreCase) || discoveryState.Equals("HintRevealed", StringComparison.OrdinalIgnoreCase) ? string.Empty : entry.KnownRelicB;
            foreach (var icon in new[] { (_legendaryTileIconsA[visualIndex], knownA), (_legendaryTileIconsB[visualIndex], knownB) })
            {
                icon.Item1.sprite = RelicIconArt.Get(icon.Item2);
                icon.Item1.color = icon.Item1.sprite == null ? new Color(0.17f, 0.16f, 0.19f, 1f) : Color.white;
            }
        }
        // Like the synergy catalog, this appends a notice to the header when there are no records,
        // so the page counter still reads 1/1.
        if (visible.Length == 0) _legendaryCatalogText.text += "  •  No records received from Reliquary.";
    }

    [HideFromIl2Cpp]
    private void SetCodexPage(int page)
    {
        // Switching pages always leaves the capstone view, because RenderCodex checks that flag
        // before showing the regular page text.
        _codexCapstoneFocused = false;
        // Pages 0 to 3 come from the server and page 4 is the locally built Imprint page, so
        // out-of-range input is pinned to that range.
        _codexPage = Math.Clamp(page, 0, 4);
        RequestCodexPage();
        RenderCodex();
    }

    [HideFromIl2Cpp]
    private void NavigateCodex(int direction)
    {
        _codexCapstoneFocused = false;
        // Navigation only cycles through relics that have at least one copy, in order of relic
        // name.
        var unlocked = RelicStateService.State.Relics.Values
            .Where(x => x.Copies > 0).OrderBy(x => x.RelicName).ToArray();
        if (unlocked.Length == 0) return;
        int existing = Array.FindIndex(unlocked, x =>
            x.Id.Equals(_codexRelicId, StringComparison.OrdinalIgnoreCase));
        // If the current codex relic is not among the unlocked ones (FindIndex returns -1),
        // navigation counts from index 0. For example, with 3 unlocked relics, direction +1 then
        // lands on index 1 and direction -1 on index 2.
        int currentIndex = Math.Max(0, existing);
        int nextIndex = (currentIndex + direction + unlocked.Length) % unlocked.Length;
        var next = unlocked[nextIndex];
        _codexRelicId = next.Id;
        _codexPage = 0;
        // _selectedIndex uses a different ordering from the one used for navigation: owned relics
        // first, then ordered by Id. The chosen relic is located in that ordering, and the
        // selection is updated only if it is found.
        var ordered = RelicStateService.State.Relics.Values
            .OrderBy(x => x.Copies <= 0).ThenBy(x => x.Id).ToArray();
        int index = Array.FindIndex(ordered,
            x => x.Id.Equals(next.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _selectedIndex = index;
        RequestCodexPage();
        RenderCodex();
        Render();
    }

    [HideFromIl2Cpp]
    private void RequestCodexPage()
    {
        // No request is sent for the local Imprint page, for servers below protocol 12, or when no
        // relic is selected.
        if (_codexPage == 4 ||
            RelicStateService.State.ProtocolVersion < 12 ||
            string.IsNullOrWhiteSpace(_codexRelicId))
            return;

        Plugin.LogSource.LogInfo($"Requesting Reliquary codex: relic={_codexRelicId}, page={_codexPage}.");
        // The page is requested by sending a chat command. RenderCodex shows a "requesting"
        // placeholder until the matching entry of CodexPages holds text.
        CommandService.Send($".relic codex {_codexRelicId} {_codexPage}");
    }

    [HideFromIl2Cpp]
    private void RenderCodex()
    {
        if (_codexText == null) return;
        // Static codex text, when set, takes precedence over all relic-specific content.
        if (!string.IsNullOrWhiteSpace(_staticCodexText))
        {
            _codexText.text = _staticCodexText;
            return;
        }
        if (!RelicStateService.State.Relics.TryGetValue(
                _codexRelicId, out var relic))
        {
            _codexText.text = "Relic details are unavailable.";
            return;
        }
        int aspectPage = 4;
        if (_codexPage == aspectPage)
        {
            // A chosen stat that also appears in ExcludedImprintStatIds is treated as a leftover
            // duplicate. It is described as inactive and offered a free replacement.
            bool hadLegacyDuplicate = relic.AspectStat != "None" &&
                                      relic.ExcludedImprintStatIds.Contains(
                                          relic.AspectStat,
                                          StringComparer.Ordinal);
            // The status has four cases in priority order: locked, unlocked with no stat ("None"),
            // leftover duplicate, or an active selection shown with its friendly label.
            string imprintText = !relic.AspectUnlocked
                ? "LOCKED — choose a final path and clear this relic's Tier 4 Pinnacle Hunt."
                : relic.AspectStat == "None"
                    ? "UNLOCKED — no stat chosen yet; first selection is free."
                    : hadLegacyDuplicate
                        ? "Legacy " + ImprintLabel(relic.AspectStat) + " duplicates a passive or native proc stat and is inactive. Choose a replacement for free."
                        : "SELECTED — " + ImprintLabel(relic.AspectStat) + ". This stat joins the relic's native on-hit proc.";

            _codexText.text =
                $"<color=#e5c5ff><b>{Escape(relic.RelicName)} — RELIC IMPRINT</b></color>\n\n" +
                $"{Escape(imprintText)}\n\n" +
                "HOW TO UNLOCK\n" +
                "1. Ascend this relic and reach Mastery 10.\n" +
                "2. Choose its final Power, Dominion, or Corruption path.\n" +
                "3. Clear this specific relic's Tier 4 Pinnacle Requiem Hunt.\n" +
                $"4. Select a new stat in Requiem > Imprint. The first choice is free; a later change costs {RelicStateService.State.AspectRespecShardCost} Requiem Shards.\n\n" +
                "The Imprint adds one temporary stat to this relic's native on-hit proc, not its permanent passive. It follows the proc's normal scaling and duration. Stats already present on that relic's passive or native proc cannot be selected; Max Health is never an option. Shard Bearer Tier 4 bosses change level only.";
            return;
        }

        var pages = relic.CodexPages;
        // The server pages are used only when all four arrived slots exist and the current one is
        // non-blank. Otherwise the text depends on the protocol: older servers get an upgrade
        // notice and newer ones a waiting message.
        if (pages.Length < 4 ||
            string.IsNullOrWhiteSpace(pages[_codexPage]))
        {
            _codexText.text = RelicStateService.State.ProtocolVersion < 12
                ? "This feature requires Reliquary protocol 12 or newer. Update the server DLL to Reliquary 0.22.1."
                : "Requesting exact configured details from Reliquary...";
            return;
        }

        if (_codexCapstoneFocused)
        {
            // The capstone view reuses page 2's text through AscendedBuffDescription, so it needs
            // no request of its own beyond the one EnsureCapstoneDetails sends.
            string capstone = AscendedBuffDescription(relic);
            _codexText.text =
                $"<color=#e5c5ff><size=21><b>{Escape(relic.RelicName)}</b></size></color>\n" +
                $"<color=#dab892><b>ASCENDED BUFF</b></color>  •  {Tier(relic.Tier)}\n\n" +
                (capstone.Length > 0
                    ? Escape(capstone)
                    : "This server did not provide an Ascended buff description.") +
                "\n\nValues and behavior come from the connected Reliquary server. Select AWAKENED above for progression details.";
            return;
        }
        _codexText.text =
            $"<color=#e5c5ff><b>{Escape(relic.RelicName)}</b></color>  " +
            $"<color=#aaa0b5>{Tier(relic.Tier)}</color>\n\n" +
            $"{AffixCardText(relic)}\n\n" +
            "────────────────────────────────────────────────────────\n\n" +
            $"{Escape(pages[_codexPage])}";
    }

    /// <summary>
    /// Returns an empty string whenever the description cannot be found. EnsureCapstoneDetails
    /// relies on that empty result to decide whether to ask the server again.
    /// </summary>
    private static string AscendedBuffDescription(RelicUiState relic)
    {
        if (relic.CodexPages.Length <= 2)
            return string.Empty;
        string trial = relic.CodexPages[2];
        if (string.IsNullOrWhiteSpace(trial))
            return string.Empty;
        const string marker = "ASCENDED CAPSTONE\n";
        // Takes everything after the last occurrence of the marker, searched without case. For
        // example, "…\nASCENDED CAPSTONE\n Grand Hex: curses foes " yields "Grand Hex: curses
        // foes".
        int itemIndex = trial.LastIndexOf(marker,
            StringComparison.OrdinalIgnoreCase);
        if (itemIndex < 0)
            return string.Empty;
        string description = trial[(itemIndex + marker.Length)..].Trim();
        // The extra sentence is appended to a Grand Hex description only when it does not already
        // mention curse chance, so server text that already covers this is not repeated.
        if (description.StartsWith("Grand Hex:",
                StringComparison.OrdinalIgnoreCase) &&
            !description.Contains("curse chance",
                StringComparison.OrdinalIgnoreCase))
        {
            description += " While active, curse attempts need two " +
                           "fewer outgoing hits, gain 10 percentage " +
                           "points of proc chance, and request a " +
                           "shorter successful-proc cooldown. It does " +
                           "not summon minions.";
        }
        return description;
    }

    private void EnsureCapstoneDetails(RelicUiState relic)
    {
        // No request is sent to servers below protocol 12 or once page 2 already holds a capstone
        // section.
        if (RelicStateService.State.ProtocolVersion < 12 ||
            AscendedBuffDescription(relic).Length > 0)
        {
            return;
        }
        // Unscaled time keeps the throttle running even when the game's time scale is changed.
        // Each relic can trigger at most one page-2 request every 20 seconds, tracked by its Id in
        // _capstoneRequests.
        float now = UnityEngine.Time.unscaledTime;
        if (_capstoneRequests.TryGetValue(relic.Id, out float last) &&
            now - last < 20f)
        {
            return;
        }
        _capstoneRequests[relic.Id] = now;
        CommandService.Send($".relic codex {relic.Id} 2");
    }

    private static string ImprintLabel(string stat)
    {
        // AspectChoices holds value-type entries, so FirstOrDefault returns a default entry with a
        // null Label when nothing matches. In that case the raw stat id is shown instead.
        return AspectChoices.FirstOrDefault(choice => choice.Key == stat).Label ?? stat;
    }

    [HideFromIl2Cpp]
    private void BuildBuildControls(Transform parent)
    {
        // Each control is collected in _buildControls so the whole build row can be shown or
        // hidden together, and the last step of this method hides them all until the build view is
        // shown.
        _buildControls.Add(Button(parent, "Active Build",
            new Vector2(16, -42), 125, Render));
        _buildControls.Add(Button(parent, "Combined Stats",
            new Vector2(16, -84), 125, ShowCombinedBuildStats));
        _buildControls.Add(Button(parent, "All Synergies",
            new Vector2(149, -42), 135, OpenSynergyCatalog));
        _buildControls.Add(Button(parent, "Legendary Resonances",
            new Vector2(292, -84), 170, OpenLegendaryCatalog));
        _buildControls.Add(Button(parent, "Synergy Details",
            new Vector2(149, -84), 135, ShowActiveSynergies));
        _loadoutName = InputBox(parent, new Vector2(292, -42),
            new Vector2(190, 34), "Loadout name");
        // The input box is added through its GameObject so it is toggled along with the buttons.
        _buildControls.Add(_loadoutName.gameObject);
        _buildControls.Add(Button(parent, "Save", new Vector2(490, -42), 85,
            () => LoadoutCommand("loadoutsave")));
        _buildControls.Add(Button(parent, "Equip", new Vector2(583, -42), 85,
            () => LoadoutCommand("loadoutequip")));
        _buildControls.Add(Button(parent, "Delete", new Vector2(676, -42), 85,
            () => LoadoutCommand("loadoutdelete")));
        foreach (var control in _buildControls) control.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void CycleCollectionFilter()
    {
        var filters = new[] { "ALL", "EQUIPPED", "ASCENDED", "AWAKENED", "CORRUPTED" };
        // A filter value not in the list gives index -1, which advances to "ALL". The last filter,
        // "CORRUPTED", wraps back to "ALL" as well.
        int index = Array.IndexOf(filters, _collectionFilter);
        _collectionFilter = filters[(index + 1) % filters.Length];
        // The page resets because the filtered list changes length, and the old page number could
        // point past its end.
        _collectionPage = 0;
        Render();
    }
}
