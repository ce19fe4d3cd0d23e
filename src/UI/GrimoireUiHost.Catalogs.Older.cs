/*
 * Builds the text and tile contents for the Grimoire's information panels from
 * RelicStateService.State. These cover the trial and Mastery explanation, the relic-bearing boss
 * list, active synergies, combined stats, the paged synergy, affix and legendary catalogs, and the
 * per-relic codex. The three paged catalogs share one pattern: Open resets the page to 0 and
 * renders before showing the panel, Change wraps the page index modulo the page count, and Render
 * clamps the page and fills a fixed tile set, hiding unused tiles. Codex navigation asks the
 * server for page text with a ".relic codex" command through CommandService, and RenderCodex shows
 * whatever text the state already holds, or a waiting message until it arrives.
 */
using System;
using BepInEx.Core.Logging.Interpolation;
using Grimoire.Models;
using Grimoire.Services;
using Il2CppInterop.Runtime.Attributes;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// Composes one long info text entirely from server-configured values in the shared state. A
    /// zero or negative cooldown is shown as having no cooldown.
    /// </summary>
    [HideFromIl2Cpp]
    private void ShowTrialDetails()
    {
        var state=RelicStateService.State;
        // The completion cooldown is stored in hours and shown in minutes. For example, 0.5 hours
        // becomes "a 30-minute cooldown", and 1.25 hours becomes "75-minute".
        string cooldown=state.TrialCompletionCooldownHours<=0f?"no completion cooldown":$"a {state.TrialCompletionCooldownHours*60f:0.#}-minute cooldown for that relic only";
        string retry=state.TrialRetryCooldownMinutes<=0?"no failure retry cooldown":$"an account-wide {state.TrialRetryCooldownMinutes}-minute retry cooldown";
        var selected=Selected();
        // There are three cases. With no selected relic the text is a prompt. At Mastery 10 or
        // above it states 0 XP. Otherwise it shows the server-reported TrialMasteryXpReward for
        // the current Mastery level.
        string masteryReward=selected==null?"Select a relic to see its current Trial Mastery reward.":selected.Mastery>=10?selected.RelicName+" is at maximum Mastery and receives 0 Mastery XP.":$"At Mastery {selected.Mastery}, {selected.RelicName}'s next completed Trial awards {selected.TrialMasteryXpReward} Mastery XP.";
        int scheduleBreakpoint=state.MasteryVbloodXpBreakpoint;
        // The breakpoint splits Mastery into two ranges. With a breakpoint of 5, the text reads
        // "Mastery 0–4" and "Mastery 5–9". Math.Max keeps the upper end of the first range from
        // going below zero when the breakpoint is 0.
        string masterySources=$"MASTERY XP SOURCES\nMastery 0–{Math.Max(0,scheduleBreakpoint-1)}: Generic V Blood +{state.MasteryVbloodXpBelowBreakpoint}; Matching V Blood +{state.MasteryMatchingVbloodXpBelowBreakpoint}.\nMastery {scheduleBreakpoint}–9: Generic V Blood +{state.MasteryVbloodXpAtBreakpoint}; Matching V Blood +{state.MasteryMatchingVbloodXpAtBreakpoint}.\nA matching reward replaces the generic reward. Existing server-side Mastery modifiers apply afterward.";
        // A perfect clear is the sum of all four essence parts. For example, base 10 with bonuses
        // 5, 5 and 5 gives 25.
        int perfectReward=state.TrialBaseEssenceReward+state.TrialSwiftEssenceBonus+state.TrialFlawlessEssenceBonus+state.TrialTrueDevotionEssenceBonus;
        ShowInfo("RELIC TRIALS",$"A relic-specific Trial unlocks at Ascended. Keep the matching relic equipped, use no more than the configured relic limit, and defeat all three assigned V Blood targets before time expires. Targets are selected from the server's supported V Blood roster; names and reliable live levels appear in the active Trial status.\n\n{masteryReward}\n\nESSENCE REWARDS\nCompletion +{state.TrialBaseEssenceReward}\nSwift +{state.TrialSwiftEssenceBonus}\nFlawless +{state.TrialFlawlessEssenceBonus}\nTrue Devotion +{state.TrialTrueDevotionEssenceBonus}\nPerfect clear: {perfectReward} Relic Essence\n\nTrials are the primary dedicated Mastery activity. Trial Mastery XP scales with the relic's current Mastery according to the connected server configuration. Native relic procs award their server-reported Mastery XP; ordinary and matching V Blood kills provide supporting XP. Requiem Hunts award no Mastery XP.\n\n{masterySources}\n\nA successful completion starts {cooldown}; an expired Trial starts {retry}.");
    }
    [HideFromIl2Cpp]
    private void ShowRelicBosses()
    {
        // Writes one line per relic, sorted by boss name, so a boss that carries two relics
        // appears on two lines.
        ShowInfo("RELIC-BEARING V BLOODS",
            string.Join("\n",RelicStateService.State.Relics.Values.OrderBy(static x=>x.BossName)
                .Select(static x=>"◆ "+x.BossName+"  —  "+x.RelicName)));
    }
    [HideFromIl2Cpp]
    private void ShowActiveSynergies()
    {
        var state=RelicStateService.State;
        // Each active synergy becomes a block separated by a divider line. Resonance picks which
        // connection label is shown, and EvolvedRelics is shown out of 2.
        string text=state.ActiveSynergies.Count==0
            ? "No equipped synergies are active."
            : string.Join("\n\n────────────────────────\n\n",
                state.ActiveSynergies.Select(x=>$"{x.Name}\n{(x.Resonance?"ASCENDED RESONANCE ACTIVE":"ORDINARY CONNECTION ACTIVE")}\n\nPARTICIPATING RELICS\n{RelicDisplayName(state,x.RelicA)} + {RelicDisplayName(state,x.RelicB)}\n\n{x.Description}\n\nEVOLUTION SCALING\n{x.EvolvedRelics}/2 relics have a selected final evolution."));
        ShowInfo("EQUIPPED SYNERGY DETAILS",text);
    }
    [HideFromIl2Cpp]
    private void ShowCombinedBuildStats()
    {
        var state=RelicStateService.State;
        // A null, empty or whitespace stats string falls back to the explanatory message rather
        // than showing a blank panel.
        string text=string.IsNullOrWhiteSpace(state.CombinedBuildStats)
            ? "Combined build statistics are unavailable. Refresh Grimoire or update the Reliquary server to protocol 32."
            : state.CombinedBuildStats;
        ShowInfo("COMBINED RELIC STATS",text);
    }
    [HideFromIl2Cpp]
    private void OpenSynergyCatalog()
    {
        // Resetting to page 0 and rendering before activation means the panel never appears
        // showing a stale page. SetAsLastSibling moves it to the end of its parent's children so
        // it draws over the other panels.
        _synergyCatalogPage=0;
        RenderSynergyCatalog();
        if(_synergyCatalogPanel!=null){_synergyCatalogPanel.SetActive(true);_synergyCatalogPanel.transform.SetAsLastSibling();}
    }
    [HideFromIl2Cpp]
    private void CloseSynergyCatalog()
    {
        // The null check lets this run safely before the panel has been built.
        if(_synergyCatalogPanel!=null)_synergyCatalogPanel.SetActive(false);
    }
    [HideFromIl2Cpp]
    private void ChangeSynergyCatalogPage(int direction)
    {
        // The page count is ceil(count/6) with a minimum of 1. Adding pages before the modulo
        // keeps a step backward from page 0 non-negative. For example, with 13 synergies there are
        // 3 pages, and from page 0 with −1 the result is (0−1+3)%3 = 2.
        int pages=Math.Max(1,(int)Math.Ceiling(RelicStateService.State.SynergyCatalog.Count/6d));
        _synergyCatalogPage=(_synergyCatalogPage+direction+pages)%pages;
        RenderSynergyCatalog();
    }
    [HideFromIl2Cpp]
    private void RenderSynergyCatalog()
    {
        // Returns early until the catalog UI exists. Callers rely on this when they render before
        // the panel is built.
        if(_synergyCatalogText==null)return;
        var state=RelicStateService.State;
        int pages=Math.Max(1,(int)Math.Ceiling(state.SynergyCatalog.Count/6d));
        // The clamp keeps the page in range if the catalog count changed since the page was last
        // set.
        _synergyCatalogPage=Math.Clamp(_synergyCatalogPage,0,pages-1);
        var visible=state.SynergyCatalog.Skip(_synergyCatalogPage*6).Take(6).ToArray();
        _synergyCatalogText.text=$"<color=#d9b983><b>SYNERGY CATALOG</b></color>   PAGE {_synergyCatalogPage+1}/{pages}   •   {state.SynergyCatalog.Count} CONNECTIONS";
        for(int i=0;i<visible.Length;i++)
        {
            // Colors come from the entry's index in the whole catalog rather than its slot, so the
            // color cycle continues across pages. For example, page 1 slot 1 is entry 7 and uses
            // SynergyColors[7 % length].
            int catalogIndex=_synergyCatalogPage*6+i;
            var entry=visible[i];
            string color=SynergyColors[catalogIndex%SynergyColors.Length];
            _synergyTiles[i].SetActive(true);
            // Relic names, synergy names and resonance names pass through Escape before they are
            // embedded between the rich-text color and bold tags.
            _synergyTileLabels[i].text=
                $"<color={color}><b>{Escape(RelicDisplayName(state,entry.RelicA))}</b></color>  +\n"+
                $"<color={color}><b>{Escape(RelicDisplayName(state,entry.RelicB))}</b></color>\n\n"+
                $"{Escape(entry.Name)}  →  <color=#ffd966>{Escape(entry.ResonanceName)}</color>\n"+
                $"<color={(entry.Enabled?"#a5d9bc":"#ff668f")}>{(entry.Enabled?"AVAILABLE":"DISABLED")}</color>";
            // Both relic icons on a tile take the same treatment. When no sprite is found, the
            // icon gets a dark gray tint as a placeholder; otherwise it is white so the sprite
            // shows uncolored.
            foreach(var reference in new[]{
                (_synergyTileIconsA[i],entry.RelicA),
                (_synergyTileIconsB[i],entry.RelicB)})
            {
                var icon=reference.Item1;
                string relicId=reference.Item2;
                icon.sprite=RelicIconArt.Get(relicId);
                icon.color=(icon.sprite==null)
                    ?new Color(.28f,.27f,.32f,1f)
                    :Color.white;
            }
        }
        // Tiles left over from a fuller previous page are hidden here. The fill loop above only
        // touches the visible count.
        for(int i=visible.Length;i<_synergyTiles.Count;i++)_synergyTiles[i].SetActive(false);
        // For an empty catalog, the notice is appended to the header text, since every tile is
        // hidden.
        if(visible.Length==0)_synergyCatalogText.text+="   •   No synergies received from Reliquary.";
    }
    [HideFromIl2Cpp]
    private void OpenLegendaryCatalog()
    {
        // Follows the same open sequence as the synergy catalog: reset to the first page, render,
        // then activate and raise the panel.
        _legendaryCatalogPage=0;
        RenderLegendaryCatalog();
        if(_legendaryCatalogPanel!=null){_legendaryCatalogPanel.SetActive(true);_legendaryCatalogPanel.transform.SetAsLastSibling();}
    }
    [HideFromIl2Cpp]
    private void CloseLegendaryCatalog()
    {
        if(_legendaryCatalogPanel!=null)_legendaryCatalogPanel.SetActive(false);
    }
    [HideFromIl2Cpp]
    private void OpenAffixCatalog()
    {
        // The same open sequence again, this time for the affix catalog.
        _affixCatalogPage=0;
        RenderAffixCatalog();
        if(_affixCatalogPanel!=null){_affixCatalogPanel.SetActive(true);_affixCatalogPanel.transform.SetAsLastSibling();}
    }
    [HideFromIl2Cpp]
    private void CloseAffixCatalog()
    {
        if(_affixCatalogPanel!=null)_affixCatalogPanel.SetActive(false);
    }
    [HideFromIl2Cpp]
    private void ChangeAffixCatalogPage(int direction)
    {
        // The affix catalog is a fixed array rather than server state, but it pages six per view
        // with the same wrap-around arithmetic.
        int pages=Math.Max(1,(int)Math.Ceiling(AffixCatalog.Length/6d));
        _affixCatalogPage=(_affixCatalogPage+direction+pages)%pages;
        RenderAffixCatalog();
    }
    [HideFromIl2Cpp]
    private void RenderAffixCatalog()
    {
        if(_affixCatalogText==null)return;
        int pages=Math.Max(1,(int)Math.Ceiling(AffixCatalog.Length/6d));
        _affixCatalogPage=Math.Clamp(_affixCatalogPage,0,pages-1);
        var visible=AffixCatalog.Skip(_affixCatalogPage*6).Take(6).ToArray();
        _affixCatalogText.text=$"<color=#d9b983><b>ALL AFFIXES</b></color>   PAGE {_affixCatalogPage+1}/{pages}  •  {AffixCatalog.Length} TOTAL   <color=#9f91aa>C = Common  /  R = Rare  /  E = Exalted</color>";
        // A single loop over every tile both fills and hides, so no separate cleanup pass is
        // needed.
        for(int i=0;i<_affixTiles.Count;i++)
        {
            bool exists=i<visible.Length;
            _affixTiles[i].SetActive(exists);
            if(!exists)continue;
            var entry=visible[i];
            _affixTileLabels[i].text=
                $"<color=#ffd966><size=16><b>✦  {Escape(entry.Name)}</b></size></color>\n"+
                $"<color=#72e3ff>{Escape(entry.Range)}</color>\n"+
                $"<color=#a6a0ac>{Escape(entry.Compatibility)}</color>\n\n"+
                $"{Escape(entry.Description)}";
        }
    }
    [HideFromIl2Cpp]
    private void ChangeLegendaryCatalogPage(int direction)
    {
        // Legendary resonances show two per page. For example, 5 records give ceil(2.5) = 3 pages.
        int pages=Math.Max(1,(int)Math.Ceiling(
            RelicStateService.State.LegendaryResonances.Count/2d));
        _legendaryCatalogPage=(_legendaryCatalogPage+direction+
                               pages)%pages;
        RenderLegendaryCatalog();
    }
    [HideFromIl2Cpp]
    private void RenderLegendaryCatalog()
    {
        if(_legendaryCatalogText==null)return;
        var state=RelicStateService.State;
        // Discovery states are matched case-insensitively throughout this method, so "discovered"
        // and "Discovered" count the same.
        int discoveredCount=state.LegendaryResonances.Count(x=>
            x.DiscoveryState.Equals("Discovered",StringComparison.OrdinalIgnoreCase));
        int pages=Math.Max(1,(int)Math.Ceiling(
            state.LegendaryResonances.Count/2d));
        _legendaryCatalogPage=Math.Clamp(_legendaryCatalogPage,0,
                                         pages-1);
        var visible=state.LegendaryResonances.Skip(_legendaryCatalogPage*2)
            .Take(2).ToArray();
        _legendaryCatalogText.text=
            $"<color=#ffd966><b>LEGENDARY RESONANCES</b></color>   "+
            $"{discoveredCount}/{state.LegendaryResonances.Count} DISCOVERED   •   "+
            $"PAGE {_legendaryCatalogPage+1}/{pages}";
        for(int i=0;i<_legendaryTiles.Count;i++)
        {
            bool exists=i<visible.Length;
            _legendaryTiles[i].SetActive(exists);
            if(!exists)continue;
            var entry=visible[i];
            string title;string body;
            // Tiles reveal progressively by DiscoveryState. "Unknown" hides both relics,
            // "HintRevealed" shows relic A plus the hint text, and every other state shows both
            // relics with their evolved and equipped checks.
            if(entry.DiscoveryState.Equals("Unknown",StringComparison.OrdinalIgnoreCase))
            {
                title="<color=#aaa2ad><size=18><b>UNDISCOVERED RESONANCE</b></size></color>";
                body="???  +  ???\n\nA hidden connection remains undiscovered.\n"+
                     "Master a relic to reveal a clue.";
            }
            else if(entry.DiscoveryState.Equals("HintRevealed",StringComparison.OrdinalIgnoreCase))
            {
                title="<color=#d9b983><size=18><b>HINT REVEALED</b></size></color>";
                body=$"{Escape(RelicDisplayName(state,entry.KnownRelicA))}  +  ???\n\n"+
                     $"<color=#cba9e1>“{Escape(entry.HintText)}”</color>";
            }
            else
            {
                bool discovered=entry.DiscoveryState.Equals(
                    "Discovered",StringComparison.OrdinalIgnoreCase);
                string name=discovered
                    ?entry.Name
                    :"UNDISCOVERED LEGENDARY RESONANCE";
                // The status uses a fixed precedence: Active first, then Discovered, then Ready,
                // and anything else shows as "PARTNER REVEALED". An active but undiscovered entry
                // therefore still reads "ACTIVE".
                string status=entry.Active
                    ?"ACTIVE"
                    :discovered
                        ?"DISCOVERED"
                        :entry.DiscoveryState.Equals(
                            "Ready",StringComparison.OrdinalIgnoreCase)
                            ?"READY"
                            :"PARTNER REVEALED";
                string nameColor=discovered?"#ffd966":"#d6c3a0";
                // Only a discovered entry shows its real effect text. A Ready entry tells the
                // player to equip both evolved relics, and any other state tells them to evolve
                // and equip both.
                string effect=discovered
                    ?Escape(entry.EffectText)
                    :entry.DiscoveryState.Equals(
                        "Ready",StringComparison.OrdinalIgnoreCase)
                        ?"Equip both Evolved Relics to reveal their Legendary Resonance."
                        :"Evolve both Relics and equip them together to discover this Legendary Resonance.";
                title=$"<color={nameColor}><size=18><b>{Escape(name)}</b></size></color>"+
                      $"  <color=#a5d9bc>{status}</color>";
                body=$"{Escape(RelicDisplayName(state,entry.KnownRelicA))}  +  "+
                     $"{Escape(RelicDisplayName(state,entry.KnownRelicB))}\n"+
                     $"Evolved  {(entry.RelicAEvolved?"✓":"✕")} / "+
                     $"{(entry.RelicBEvolved?"✓":"✕")}   •   "+
                     $"Both equipped  {(entry.RelicAEquipped&&entry.RelicBEquipped?"✓":"✕")}\n\n"+
                     effect;
            }
            _legendaryTileLabels[i].text=title+"\n\n"+body;
            // The icon ids follow the same reveal rules as the text. An Unknown entry passes empty
            // ids for both icons, and HintRevealed passes only relic A. Whenever RelicIconArt
            // yields no sprite, the icon gets a dark tint.
            string relicA=entry.DiscoveryState.Equals("Unknown",StringComparison.OrdinalIgnoreCase)
                ?string.Empty
                :entry.KnownRelicA;
            string relicB=entry.DiscoveryState.Equals("Unknown",StringComparison.OrdinalIgnoreCase)
                ||entry.DiscoveryState.Equals("HintRevealed",StringComparison.OrdinalIgnoreCase)
                ?string.Empty
                :entry.KnownRelicB;
            foreach(var reference in new[]{
                (_legendaryTileIconsA[i],relicA),
                (_legendaryTileIconsB[i],relicB)})
            {
                var icon=reference.Item1;
                string relicId=reference.Item2;
                icon.sprite=RelicIconArt.Get(relicId);
                icon.color=(icon.sprite==null)
                    ?new Color(.17f,.16f,.19f,1f)
                    :Color.white;
            }
        }
        // As in the synergy catalog, the empty notice goes into the header because all tiles are
        // hidden.
        if(visible.Length==0)
            _legendaryCatalogText.text+="  •  No records received from Reliquary.";
    }
    [HideFromIl2Cpp]
    private void SetCodexPage(int page)
    {
        // Changing pages always leaves the capstone view. The page is clamped to 0–4, and page 4
        // is the locally built Imprint page that is never requested from the server.
        _codexCapstoneFocused=false;
        _codexPage=Math.Clamp(page,0,4);
        RequestCodexPage();RenderCodex();
    }
    [HideFromIl2Cpp]
    private void NavigateCodex(int direction)
    {
        _codexCapstoneFocused=false;
        // Navigation cycles only through owned relics (Copies above 0), sorted by name.
        var relics=RelicStateService.State.Relics.Values
            .Where(static x=>x.Copies>0).OrderBy(static x=>x.RelicName).ToArray();
        if(relics.Length==0)return;
        int current=Array.FindIndex(relics,x=>x.Id.Equals(_codexRelicId,StringComparison.OrdinalIgnoreCase));
        // If the current id is not in the list, FindIndex returns −1, which Math.Max turns into 0.
        // The step then counts from the first relic, so +1 lands on relics[1]. Adding
        // relics.Length keeps −1 from going negative.
        var next=relics[(Math.Max(0,current)+direction+relics.Length)%relics.Length];
        _codexRelicId=next.Id;_codexPage=0;
        // _selectedIndex is set to the relic's position in a different ordering, owned relics
        // first and then by Id. A match is required before it is assigned, and the main view is
        // re-rendered afterwards.
        int sortedIndex=Array.FindIndex(
            RelicStateService.State.Relics.Values.OrderBy(static x=>x.Copies<=0).ThenBy(static x=>x.Id).ToArray(),
            x=>x.Id.Equals(next.Id,StringComparison.OrdinalIgnoreCase));
        if(sortedIndex>=0)_selectedIndex=sortedIndex;
        RequestCodexPage();RenderCodex();Render();
    }
    [HideFromIl2Cpp]
    private void RequestCodexPage()
    {
        // No request is sent for the local Imprint page, for servers below protocol 12, or when no
        // relic is chosen.
        if(_codexPage==4||RelicStateService.State.ProtocolVersion<12||string.IsNullOrWhiteSpace(_codexRelicId))return;
        // Each codex request is logged with its relic id and page before the command is sent.
        Plugin.LogSource.LogInfo($"Requesting Reliquary codex: relic={_codexRelicId}, page={_codexPage}.");
        CommandService.Send($".relic codex {_codexRelicId} {_codexPage}");
    }
    [HideFromIl2Cpp]
    private void RenderCodex()
    {
        if(_codexText==null)return;
        // Non-empty static codex text overrides every other codex view.
        if(!string.IsNullOrWhiteSpace(_staticCodexText)){_codexText.text=_staticCodexText;return;}
        if(!RelicStateService.State.Relics.TryGetValue(_codexRelicId,out var relic)){_codexText.text="Relic details are unavailable.";return;}
        if(_codexPage==4)
        {
            // A chosen stat counts as a duplicate when it appears, by exact ordinal match, among
            // the relic's excluded imprint stat ids. "None" never counts.
            bool duplicate=relic.AspectStat!="None"&&relic.ExcludedImprintStatIds.Contains(relic.AspectStat,StringComparer.Ordinal);
            // The status checks run in order: locked, then no stat chosen yet, then a duplicate
            // stat, then a valid selection.
            string status=!relic.AspectUnlocked
                ?"LOCKED — choose a final path and clear this relic's Tier 4 Pinnacle Hunt."
                :relic.AspectStat=="None"
                    ?"UNLOCKED — no stat chosen yet; first selection is free."
                    :duplicate
                        ?"Legacy "+ImprintLabel(relic.AspectStat)+" duplicates a passive or native proc stat and is inactive. Choose a replacement for free."
                        :"SELECTED — "+ImprintLabel(relic.AspectStat)+". This stat joins the relic's native on-hit proc.";
            _codexText.text=$"<color=#e5c5ff><b>{Escape(relic.RelicName)} — RELIC IMPRINT</b></color>\n\n"+
                $"{Escape(status)}\n\n"+
                $"HOW TO UNLOCK\n1. Ascend this relic and reach Mastery 10.\n2. Choose its final Power, Dominion, or Corruption path.\n3. Clear this specific relic's Tier 4 Pinnacle Requiem Hunt.\n4. Select a new stat in Requiem > Imprint. The first choice is free; a later change costs {RelicStateService.State.AspectRespecShardCost} Requiem Shards.\n\nThe Imprint adds one temporary stat to this relic's native on-hit proc, not its permanent passive. It follows the proc's normal scaling and duration. Stats already present on that relic's passive or native proc cannot be selected; Max Health is never an option. Shard Bearer Tier 4 bosses change level only.";
            return;
        }
        string[] pages=relic.CodexPages;
        // A codex page needs at least four pages and non-blank text at the current index.
        // Otherwise, below protocol 12 it shows an update notice, and at 12 or above it shows a
        // waiting message until the requested page arrives.
        if(pages.Length<4||string.IsNullOrWhiteSpace(pages[_codexPage])){_codexText.text=RelicStateService.State.ProtocolVersion<12
            ?"This feature requires Reliquary protocol 12 or newer. Update the server DLL to Reliquary 0.22.1."
            :"Requesting exact configured details from Reliquary...";return;}
        // The capstone view takes its text from page 2 through AscendedBuffDescription and falls
        // back to a notice when none is found.
        if(_codexCapstoneFocused)
        {
            string buff=AscendedBuffDescription(relic);
            _codexText.text=$"<color=#e5c5ff><size=21><b>{Escape(relic.RelicName)}</b></size></color>\n"+
                $"<color=#dab892><b>ASCENDED BUFF</b></color>  •  {Tier(relic.Tier)}\n\n"+
                (buff.Length>0?Escape(buff):"This server did not provide an Ascended buff description.")+
                "\n\nValues and behavior come from the connected Reliquary server. Select AWAKENED above for progression details.";
            return;
        }
        // The normal view puts the affix card above a divider and then the escaped server text for
        // the current page.
        _codexText.text=$"<color=#e5c5ff><b>{Escape(relic.RelicName)}</b></color>  <color=#aaa0b5>{Tier(relic.Tier)}</color>\n\n"+
            $"{AffixCardText(relic)}\n\n"+
            "────────────────────────────────────────────────────────\n\n"+
            Escape(pages[_codexPage]);
    }

    /// <summary>
    /// Takes the text after the last "ASCENDED CAPSTONE\n" marker in codex page 2. For example,
    /// "…ASCENDED CAPSTONE\n  Storm Crown  " yields "Storm Crown". A missing page, blank page or
    /// missing marker returns an empty string.
    /// </summary>
    private static string AscendedBuffDescription(RelicUiState relic)
    {
        if(relic.CodexPages.Length<3)return string.Empty;
        string capstone=relic.CodexPages[2];
        if(string.IsNullOrWhiteSpace(capstone))return string.Empty;
        int marker=capstone.LastIndexOf("ASCENDED CAPSTONE\n",StringComparison.OrdinalIgnoreCase);
        string buff=marker>=0?capstone[(marker+"ASCENDED CAPSTONE\n".Length)..].Trim():string.Empty;
        // A Grand Hex description that does not mention curse chance gets the extra curse
        // behaviour text appended. Text that already mentions curse chance is left as it is.
        if(buff.StartsWith("Grand Hex:",StringComparison.OrdinalIgnoreCase)&&
           !buff.Contains("curse chance",StringComparison.OrdinalIgnoreCase))
        {
            buff+=" While active, curse attempts need two fewer outgoing hits, gain 10"+
                  " percentage points of proc chance, and request a shorter successful-proc"+
                  " cooldown. It does not summon minions.";
        }
        return buff;
    }

    private void EnsureCapstoneDetails(RelicUiState relic)
    {
        // Nothing is requested below protocol 12, or once a buff description can already be
        // extracted.
        if(RelicStateService.State.ProtocolVersion<12||AscendedBuffDescription(relic).Length>0)return;
        float now=Time.unscaledTime;
        // Do not request the same exact detail repeatedly before it exists.
        if(_capstoneRequests.TryGetValue(relic.Id,out float last)&&now-last<20f)return;
        // The time is recorded before sending, so repeated calls within 20 seconds of unscaled
        // time for the same relic id are throttled.
        _capstoneRequests[relic.Id]=now;
        // Page 2 is requested because that is the page AscendedBuffDescription reads.
        CommandService.Send(".relic codex "+relic.Id+" 2");
    }

    /// <summary>
    /// Returns the display label paired with the stat id in AspectChoices, or the raw stat id
    /// itself when that label comes back null.
    /// </summary>
    private static string ImprintLabel(string stat)
        => AspectChoices.FirstOrDefault(choice=>choice.Item1==stat).Item2??stat;

    [HideFromIl2Cpp]
    private void BuildBuildControls(Transform parent)
    {
        // The controls sit at fixed anchored positions in two rows, at y −42 and y −84. Every
        // created control is collected in _buildControls so the build view can toggle them
        // together.
        _buildControls.Add(Button(parent,"Active Build",new Vector2(16f,-42f),125,Render));
        _buildControls.Add(Button(parent,"Combined Stats",new Vector2(16f,-84f),125,ShowCombinedBuildStats));
        _buildControls.Add(Button(parent,"All Synergies",new Vector2(149f,-42f),135,OpenSynergyCatalog));
        _buildControls.Add(Button(parent,"Legendary Resonances",new Vector2(292f,-84f),170,OpenLegendaryCatalog));
        _buildControls.Add(Button(parent,"Synergy Details",new Vector2(149f,-84f),135,ShowActiveSynergies));
        // The loadout name box is created here so the Save, Equip and Delete buttons can pass
        // their command names to LoadoutCommand.
        _loadoutName=InputBox(parent,new Vector2(292f,-42f),new Vector2(190f,34f),"Loadout name");_buildControls.Add(_loadoutName.gameObject);
        _buildControls.Add(Button(parent,"Save",new Vector2(490f,-42f),85,()=>LoadoutCommand("loadoutsave")));
        _buildControls.Add(Button(parent,"Equip",new Vector2(583f,-42f),85,()=>LoadoutCommand("loadoutequip")));
        _buildControls.Add(Button(parent,"Delete",new Vector2(676f,-42f),85,()=>LoadoutCommand("loadoutdelete")));
        // All build controls start hidden.
        foreach(var c in _buildControls)c.SetActive(false);
    }
    [HideFromIl2Cpp]
    private void CycleCollectionFilter()
    {
        // The filter cycles in a fixed order. An unrecognized current value gives IndexOf −1,
        // which wraps to index 0, "ALL". Resetting the page avoids landing past the end of a
        // shorter filtered list.
        string[] values={"ALL","EQUIPPED","ASCENDED","AWAKENED","CORRUPTED"};
        int index=Array.IndexOf(values,_collectionFilter);
        _collectionFilter=values[(index+1)%values.Length];
        _collectionPage=0;
        Render();
    }
}
