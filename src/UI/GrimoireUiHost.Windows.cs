/*
 * Builds and drives the host's secondary windows: collection search and paging controls, the
 * artifact slot gallery and inspector, and pop-up panels for the codex, titles, themes, online
 * titles, title achievements, evolution paths and relic Imprints. Most buttons either change a
 * page or selection field and re-render, or pass a prompt to Confirm whose action sends a
 * dot-command through CommandService. The render methods read RelicStateService.State and clamp
 * their page fields before slicing, so page handlers can step without bounds checks. Opening a
 * panel renders it first, then activates it and moves it to the last sibling so it draws above the
 * others. Controls made by the build methods start inactive.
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
    /// Three title offers map fixed ids to display names, checked case-insensitively against
    /// AvailableTitles. Any id starting with "theme_" strips "Theme:" from the offer name and trims
    /// it before checking AvailableThemes, so "Theme: Ember" is looked up as "Ember". Every other
    /// id counts as not owned.
    /// </summary>
    private static bool OfferOwned(PlayerUiState state, ShopOfferUiState offer) => offer.Id switch
    {
        "title_essencebound" => state.AvailableTitles.Contains("Essencebound", StringComparer.OrdinalIgnoreCase),
        "title_relicseeker" => state.AvailableTitles.Contains("Relic Seeker", StringComparer.OrdinalIgnoreCase),
        "title_keeper" => state.AvailableTitles.Contains("Keeper of Curios", StringComparer.OrdinalIgnoreCase),
        _ when offer.Id.StartsWith("theme_", StringComparison.OrdinalIgnoreCase) => state.AvailableThemes.Contains(offer.Name.Replace("Theme:", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), StringComparer.OrdinalIgnoreCase),
        _ => false
    };
    /// <summary>
    /// Null, blank or text of at most 52 characters is returned unchanged. Longer text keeps its
    /// first 51 characters, drops trailing spaces and gains "…", so the result is at most 52
    /// characters; a 60-character description becomes 51 characters plus the ellipsis.
    /// </summary>
    private static string CompactShopDescription(string description) => string.IsNullOrWhiteSpace(description) || description.Length <= 52 ? description : description[..51].TrimEnd() + "…";

    [HideFromIl2Cpp]
    private void BuildCollectionControls(Transform parent)
    {
        _collectionSearch = InputBox(parent, new Vector2(14, -4), new Vector2(340, 34), "Search relics"); _collectionControls.Add(_collectionSearch.gameObject);
        // Each keystroke resets the page to 0 before rendering, so a narrowed search starts on its
        // first page.
        _collectionSearch.onValueChanged.AddListener((UnityEngine.Events.UnityAction<string>)(_ => { _collectionPage = 0; Render(); }));
        _collectionControls.Add(Button(parent, "◀", new Vector2(364, -4), 44, () => ChangeCollectionPage(-1)));
        _collectionControls.Add(Button(parent, "▶", new Vector2(414, -4), 44, () => ChangeCollectionPage(1)));
        _collectionPageLabel = Txt(parent, "PAGE 1/1", 12, new Vector2(467, -9), new Vector2(105, 24)); _collectionPageLabel.alignment = TextAnchor.MiddleCenter; _collectionControls.Add(_collectionPageLabel.gameObject);
        var filter = Button(parent, "FILTER: ALL", new Vector2(580, -4), 170, CycleCollectionFilter);
        var sort = Button(parent, "SORT: NAME", new Vector2(758, -4), 180, CycleCollectionSort);
        // The Text components inside the filter and sort buttons are kept in fields so their
        // captions can be rewritten after creation.
        _collectionFilterLabel = filter.GetComponentInChildren<UnityEngine.UI.Text>(); _collectionSortLabel = sort.GetComponentInChildren<UnityEngine.UI.Text>();
        _collectionControls.Add(filter); _collectionControls.Add(sort);
        foreach(var child in _collectionControls) child.SetActive(false);
    }
    [HideFromIl2Cpp]
    private void BuildArtifactSlots(Transform gallery, Transform inspector)
    {
        _artifactGalleryHeading = Txt(gallery, "ARTIFACT SLOTS", 15, new Vector2(17, -16), new Vector2(525, 28)); _artifactGalleryHeading.color = GrimoireSkin.PerkShop; _artifactGalleryHeading.gameObject.SetActive(false);
        _artifactInspectorText = Txt(inspector, string.Empty, 14, new Vector2(18, -18), new Vector2(334, 308)); _artifactInspectorText.alignment = TextAnchor.UpperLeft; _artifactInspectorText.gameObject.SetActive(false);
        // One clickable tile per ArtifactSlotNames entry, stacked 65 units apart (55 high plus a
        // 10 gap): slot 0 sits at y -62 and slot 1 at -127.
        for(var i=0;i<ArtifactSlotNames.Length;i++)
        {
            // The index is copied because a for-loop variable is shared across iterations; without
            // the copy every tile's click would select the same final slot.
            var slot=i;
            var tile = HitArea(gallery, new Vector2(16, -62 - i * 65), new Vector2(538, 55), () => { _artifactSelectedSlot = slot; Render(); }, true);
            GrimoireSkin.CollectionTile(tile, GrimoireSkin.Reliquary, false, true);
            var label = Txt(tile.transform, ArtifactSlotNames[i], 15, new Vector2(17, -8), new Vector2(505, 38)); label.alignment = TextAnchor.MiddleLeft;
            _artifactSlots.Add(tile); _artifactSlotLabels.Add(label);
            tile.SetActive(false);
        }
        // Inspector buttons form two columns at x 18 and 202, with rows 40 units apart starting at
        // y -338.
        _artifactControls.Add(Button(inspector, "◀ WEAPON", new Vector2(18, -338), 150, () => ChangeArtifactWeapon(-1)));
        _artifactControls.Add(Button(inspector, "WEAPON ▶", new Vector2(202, -338), 150, () => ChangeArtifactWeapon(1)));
        _artifactControls.Add(Button(inspector, "BUY COPY", new Vector2(18, -378), 150, BuyArtifactCopy));
        _artifactControls.Add(Button(inspector, "SERVER STATUS", new Vector2(202, -378), 150, RequestArtifactStatus));
        _artifactControls.Add(Button(inspector, "PHYSICAL", new Vector2(18, -418), 150, () => ChooseArtifactAugment("Physical")));
        _artifactControls.Add(Button(inspector, "SPELL", new Vector2(202, -418), 150, () => ChooseArtifactAugment("Spell")));
        _artifactControls.Add(Button(inspector, "CATALOG", new Vector2(18, -458), 150, () => CommandService.Send(".artifact catalog")));
        _artifactControls.Add(Button(inspector, "SUPPORT CHOICES", new Vector2(202, -458), 150, OpenArtifactSupports));
        // These ids are sent verbatim in the support command; the conditional below maps each to a
        // caption, and any id not matched earlier falls through to "SPELL CD".
        var supports = new[] {"CritChance", "CritDamage", "AttackSpeed", "WeaponCooldown", "SpellCooldown"};
        for(var i=0;i<supports.Length;i++)
        {
            var support=supports[i];
            var label = support == "CritChance" ? "CRIT CHANCE" : support == "CritDamage" ? "CRIT DAMAGE" : support == "AttackSpeed" ? "ATTACK SPEED" : support == "WeaponCooldown" ? "WEAPON CD" : "SPELL CD";
            // Three columns 180 apart and rows 42 apart: index 4 lands in column 1 (x 196) on row
            // 1 (y -441).
            var control = Button(gallery, label, new Vector2(16 + i % 3 * 180, -399 - i / 3 * 42), 170, () => ConfirmArtifactSupport(support));
            _artifactSupportControls.Add(control); control.SetActive(false);
        }
        foreach(var control in _artifactControls) control.SetActive(false);
    }
    [HideFromIl2Cpp]
    private void RequestArtifactStatus() => CommandService.Send(".artifact status");
    [HideFromIl2Cpp]
    private void ChangeArtifactWeapon(int delta)
    {
        // Changing weapon also resets the selection to slot 0, the slot that the buy, augment and
        // support handlers treat as the weapon.
        _artifactSelectedSlot = 0;
        // Adding the array length before the modulo keeps the index non-negative when stepping
        // back: with n weapons, index 0 with delta -1 becomes n-1.
        _artifactWeaponIndex = (_artifactWeaponIndex + delta + ArtifactWeapons.Length) % ArtifactWeapons.Length;
        Render();
    }
    [HideFromIl2Cpp]
    private void BuyArtifactCopy() { var command = _artifactSelectedSlot == 0 ? ".artifact buyweapon " + ArtifactWeapons[_artifactWeaponIndex] : ".artifact buyarmor " + ArtifactSlotNames[_artifactSelectedSlot]; var label = _artifactSelectedSlot == 0 ? ArtifactWeapons[_artifactWeaponIndex] : ArtifactSlotNames[_artifactSelectedSlot]; Confirm("artifact:buy:" + label, $"Spend 1 Artifact Fragment on a {label} copy?", () => CommandService.Send(command)); }
    [HideFromIl2Cpp]
    private void ChooseArtifactAugment(string augment) { if(_artifactSelectedSlot != 0) return; var weapon = ArtifactWeapons[_artifactWeaponIndex]; Confirm("artifact:augment:" + weapon, $"Choose {augment} for {weapon}? This choice cannot be changed yet.", () => CommandService.Send(".artifact augment " + weapon + " " + augment)); }
    [HideFromIl2Cpp]
    private void ConfirmArtifactSupport(string support) { var weapon = ArtifactWeapons[_artifactWeaponIndex]; Confirm("artifact:support:" + weapon + ":" + support, $"Set {support} on {weapon}? Support choices are currently permanent.", () => CommandService.Send(".artifact support " + weapon + " " + support)); }
    [HideFromIl2Cpp]
    private void OpenArtifactSupports() { if(_artifactSelectedSlot == 0) CommandService.Send(".artifact support " + ArtifactWeapons[_artifactWeaponIndex] + " options"); }
    [HideFromIl2Cpp]
    private void OpenCodex()
    {
        // Needs a selected relic. Clears any static codex text and capstone focus, starts at page
        // 0, requests that page and renders before showing the panel.
        var relic = Selected(); if(relic==null) return; _staticCodexText = string.Empty; _codexCapstoneFocused = false;
        _codexRelicId = relic.Id; _codexPage = 0; RequestCodexPage(); RenderCodex();
        if(_codexPanel != null) {_codexPanel.SetActive(true); _codexPanel.transform.SetAsLastSibling();}
    }
    [HideFromIl2Cpp]
    private void OpenAscendedBuffDetails()
    {
        // Same flow as OpenCodex, but it opens on page 2 with capstone focus and calls
        // EnsureCapstoneDetails instead of requesting a page.
        var relic = Selected(); if(relic==null) return; _staticCodexText=string.Empty; _codexCapstoneFocused=true;
        _codexRelicId=relic.Id; _codexPage=2; EnsureCapstoneDetails(relic); RenderCodex();
        if(_codexPanel!=null) {_codexPanel.SetActive(true); _codexPanel.transform.SetAsLastSibling();}
    }
    [HideFromIl2Cpp]
    private void OpenTitles() { _showThemes = false; _titlePage = 0; RenderTitles(); if(_titlesPanel != null) { _titlesPanel.SetActive(true); _titlesPanel.transform.SetAsLastSibling(); } }
    [HideFromIl2Cpp]
    private void OpenThemes() { _showThemes = true; _titlePage = 0; RenderTitles(); if(_titlesPanel != null) { _titlesPanel.SetActive(true); _titlesPanel.transform.SetAsLastSibling(); } }
    [HideFromIl2Cpp]
    private void OpenOnlineTitles()
    {
        _onlineTitlesPage = 0;
        RenderOnlineTitles();
        if(_onlineTitlesPanel != null) { _onlineTitlesPanel.SetActive(true); _onlineTitlesPanel.transform.SetAsLastSibling(); }
    }
    [HideFromIl2Cpp]
    private void OpenTitleAchievements() { _titleAchievementsFilter = "ALL"; _titleAchievementsPage = 0; RenderTitleAchievements(); if(_titleAchievementsPanel != null) { _titleAchievementsPanel.SetActive(true); _titleAchievementsPanel.transform.SetAsLastSibling(); } }
    [HideFromIl2Cpp]
    private void CloseTitleAchievements() { if(_titleAchievementsPanel != null) _titleAchievementsPanel.SetActive(false); }
    [HideFromIl2Cpp]
    private void SetTitleAchievementsFilter(string filter) { _titleAchievementsFilter = filter; _titleAchievementsPage = 0; RenderTitleAchievements(); }
    /// <summary>
    /// The page may go out of range here; RenderTitleAchievements clamps it and stores the clamped
    /// value back.
    /// </summary>
    [HideFromIl2Cpp]
    private void ChangeTitleAchievementsPage(int offset) { _titleAchievementsPage += offset; RenderTitleAchievements(); }
    [HideFromIl2Cpp]
    private void RenderTitleAchievements()
    {
        if(_titleAchievementsText == null) return;
        var state = RelicStateService.State;
        // Known achievement names are merged with titles the server reports, without
        // case-sensitive duplicates. Under a filter, a title counts as ZALSAVIO if its category is
        // Zalsavio or it sits at or after ZalsavioAchievementStart in the name table (only when
        // that index is not negative); every other title counts as RELIQUARY.
        var allTitles = TitleAchievementNames.Concat(state.AvailableTitles).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(t => _titleAchievementsFilter == "ALL" || (TitleCategoryName(state, t).Equals("Zalsavio", StringComparison.OrdinalIgnoreCase) || Array.IndexOf(TitleAchievementNames,t)>=ZalsavioAchievementStart && ZalsavioAchievementStart>=0 ? "ZALSAVIO" : "RELIQUARY") == _titleAchievementsFilter)
            .OrderBy(t => TitleCategoryOrder(TitleCategoryName(state, t))).ThenBy(t => t).ToArray();
        // Eight titles per page, rounded up, with at least one page: 17 titles give 3 pages and 0
        // titles give 1.
        var pageCount = Math.Max(1, (allTitles.Length + 8 - 1) / 8);
        _titleAchievementsPage = Math.Clamp(_titleAchievementsPage, 0, pageCount-1);
        var lines = new List<string> { $"{_titleAchievementsFilter}  //  PAGE {_titleAchievementsPage+1}/{pageCount}  //  {allTitles.Length} TITLES", "" };
        // Each title takes three lines: the decorated name with rarity and lock status, its origin
        // text, and a blank spacer.
        foreach(var title in allTitles.Skip(_titleAchievementsPage*8).Take(8))
        {
            var unlocked = state.AvailableTitles.Contains(title, StringComparer.OrdinalIgnoreCase);
            // Unlocked titles use the rarity reported by the state; locked ones use the fixed
            // table in TitleAchievementRarity, which falls back to that same reported rarity.
            var rarity = unlocked ? TitleRarityName(state, title) : TitleAchievementRarity(title, TitleRarityName(state, title));
            var color = OnlineTitleColor(rarity);
            lines.Add($"{DecoratedTitle(title, rarity, color)}  <color=#9a92a8>{Escape(rarity.ToUpperInvariant())}  •  {(unlocked ? "UNLOCKED" : "LOCKED")}</color>");
            lines.Add("   " + Escape(TitleOrigin(title)));
            lines.Add("");
        }
        _titleAchievementsText.text = string.Join("\n", lines);
    }
    /// <summary>
    /// Fixed rarity tiers for known achievement names; any other name returns the caller's
    /// fallback.
    /// </summary>
    private static string TitleAchievementRarity(string title, string fallbackRarity) => title switch
    {
        "Void Hunter" or "Lone Voidwalker" or "Delver" => "Silver",
        "Voidbreaker" or "The Unbound" or "Deepwalker" => "Blue",
        "Abysswalker" or "Harbinger's Bane" or "Slayer of the Voidborn" => "Purple",
        "Scourge of the Void" or "Void Sovereign" or "Voidbound" => "Gold",
        "Lord of the Deep" or "Lady of the Deep" => "Crimson",
        "King of the Deep" or "Queen of the Deep" => "Abyssal",
        _ => fallbackRarity
    };
    [HideFromIl2Cpp]
    private void CloseOnlineTitles() { if(_onlineTitlesPanel != null) _onlineTitlesPanel.SetActive(false); }
    [HideFromIl2Cpp]
    private void RenderOnlineTitles()
    {
        if(_onlineTitlesText == null) return;
        // Players are sorted by name and shown ten per page.
        var displays = RelicStateService.State.OnlineTitles.OrderBy(x => x.PlayerName).ToArray();
        // The page is clamped before the empty check, so an empty list leaves the page at 0.
        _onlineTitlesPage = ClampOnlineTitlePage(_onlineTitlesPage, displays.Length);
        if(displays.Length == 0)
        {
            _onlineTitlesText.text = "ONLINE PLAYERS  //  0     No one is displaying a title right now.";
            foreach(var card in _onlineTitleCards) card.SetActive(false);
            return;
        }
        _onlineTitlesText.text = OnlinePageHeading($"ONLINE HALL  //  {displays.Length} PLAYERS", _onlineTitlesPage, displays.Length);
        var visible = displays.Skip(_onlineTitlesPage * 10).Take(10).ToArray();
        for(var i=0;i<_onlineTitleCards.Count;i++)
        {
            // Cards past the visible entries are hidden, so the last page can show fewer than ten.
            var has = i < visible.Length;
            _onlineTitleCards[i].SetActive(has);
            if(!has) continue;
            var display = visible[i];
            var color = OnlineTitleColor(display.Rarity);
            var decoratedTitle = DecoratedTitle(display.Title, display.Rarity, color);
            _onlineTitleCardLabels[i].text =
                $"<color=white><b>{Escape(display.PlayerName)}</b></color>   <size=11><color=#a99db3>{Escape(display.Category)}  /  {Escape(display.Rarity)}</color></size>\n" +
                $"{decoratedTitle}";
            if(ColorUtility.TryParseHtmlString(color, out var parsed))
            {
                var card=_onlineTitleCards[i].GetComponent<Image>();
                // The card background takes 16% of the title color over a dark base, with blue
                // raised slightly more: pure white gives (0.215, 0.215, 0.225) at alpha 0.99. If
                // the color string fails to parse, the card keeps its previous tint.
                card.color=new Color(parsed.r*0.16f+0.055f,parsed.g*0.16f+0.055f,parsed.b*0.16f+0.065f,0.99f);
            }
        }
    }
    private static int ClampOnlineTitlePage(int page, int count)
    {
        if (count <= 0) return 0;
        // The last page index is (count-1)/10: 25 players allow pages 0 to 2. A count of zero or
        // less always gives page 0.
        return Math.Clamp(page, 0, (count - 1) / 10);
    }
    /// <summary>
    /// The page total is count/10 rounded up, with at least 1: 25 players give "PAGE 1/3" on the
    /// first page.
    /// </summary>
    private static string OnlinePageHeading(string title, int page, int count) => $"{title}  //  PAGE {page + 1}/{Math.Max(1, (count + 9) / 10)}";
    [HideFromIl2Cpp]
    private void PreviousOnlineTitlePage() { _onlineTitlesPage--; RenderOnlineTitles(); }
    [HideFromIl2Cpp]
    private void NextOnlineTitlePage() { _onlineTitlesPage++; RenderOnlineTitles(); }

    [HideFromIl2Cpp]
    private void OpenEvolutionPaths()
    {
        // The evolution panel opens only while a relic is selected.
        if(Selected() == null) return;
        RenderEvolutionPaths();
        if(_evolutionPanel != null) { _evolutionPanel.SetActive(true); _evolutionPanel.transform.SetAsLastSibling(); }
    }
    [HideFromIl2Cpp]
    private void CloseEvolutionPaths() { if(_evolutionPanel != null) _evolutionPanel.SetActive(false); }

    [HideFromIl2Cpp]
    private void OpenAspectWindow()
    {
        if (Selected()==null) return;
        RenderAspectWindow();
        if (_aspectPanel!=null) { _aspectPanel.SetActive(true); _aspectPanel.transform.SetAsLastSibling(); }
    }
    [HideFromIl2Cpp]
    private void CloseAspectWindow() { if(_aspectPanel!=null) _aspectPanel.SetActive(false); }
    [HideFromIl2Cpp]
    private void RenderAspectWindow()
    {
        // Nothing is drawn unless both the header and footer text exist.
        if (_aspectHeader==null || _aspectFooter==null) return;
        var state=RelicStateService.State;
        var relic=Selected();
        if(relic==null) { _aspectHeader.text="Select a relic to inspect its Imprint."; return; }
        // A current stat that appears in the relic's excluded list marks a legacy choice; the
        // "None" placeholder never counts as excluded.
        var excluded=relic.AspectStat!="None" && relic.ExcludedImprintStatIds.Contains(relic.AspectStat,StringComparer.Ordinal);
        // The first matching case wins: protocol below 36, then locked, then no stat chosen, then
        // a legacy excluded stat, then the selected stat.
        var status=state.ProtocolVersion<36
            ? "Relic Imprints require an updated Reliquary server."
            : !relic.AspectUnlocked ? "LOCKED — Clear this relic's Tier 4 Hunt after choosing a final path."
            : relic.AspectStat=="None" ? "UNLOCKED — First stat choice is free."
            : excluded ? "LEGACY CHOICE — "+Escape(ImprintLabel(relic.AspectStat))+" duplicates a relic stat; choose a free replacement."
            : "SELECTED — "+Escape(ImprintLabel(relic.AspectStat));
        _aspectHeader.text=$"<color=#ffd966><b>{Escape(relic.RelicName)}</b></color>  •  {Escape(relic.Evolution)}\n{status}\nThe chosen stat joins this relic's native on-hit proc; existing passive/proc stats and Max Health are excluded.";
        foreach(var entry in _imprintChoiceButtons)
        {
            // Stats in the excluded list are made non-interactable; null button entries are
            // skipped.
            var stat=entry.Key; var button=entry.Value; if(button!=null) button.GetComponent<Button>().interactable=!relic.ExcludedImprintStatIds.Contains(stat,StringComparer.Ordinal);
        }
        // The cost shown is 0 when no stat is chosen or the current one is a legacy excluded stat;
        // otherwise it is the state's respec cost.
        _aspectFooter.text=$"CHANGE COST  {(relic.AspectStat=="None"||excluded ? 0 : state.AspectRespecShardCost)} Requiem Shards     YOUR BALANCE  {state.RequiemShards} Shards\n"+
            "Clear this relic's Tier 4 Pinnacle Hunt to unlock its Imprint. Dimmed stats already exist on this relic.";
    }
    [HideFromIl2Cpp]
    private void ChooseAspect(string stat)
    {
        var state=RelicStateService.State; var relic=Selected();
        // The choice is ignored without relic support, an unlocked Imprint and a chosen evolution,
        // or when the stat is already set or excluded.
        if(relic==null || state.ProtocolVersion<36 || !relic.AspectUnlocked || relic.Evolution=="Unchosen" || relic.AspectStat==stat || relic.ExcludedImprintStatIds.Contains(stat,StringComparer.Ordinal)) return;
        // Same cost rule as the footer: free from "None" or a legacy stat, otherwise
        // AspectRespecShardCost.
        var cost=relic.AspectStat=="None" || relic.ExcludedImprintStatIds.Contains(relic.AspectStat,StringComparer.Ordinal)?0:state.AspectRespecShardCost;
        // With too few shards the call returns without any prompt or message.
        if(state.RequiemShards<cost) return;
        // The Confirm key is built from the relic id and the stat, so each pairing gets its own
        // key.
        var id=relic.Id; var key="aspect:"+id+":"+stat;
        Confirm(key,$"Choose {ImprintLabel(stat)} for {relic.RelicName}{(cost>0 ? $" for {cost} Shards" : " for free")}?",() => {
            // After sending the choice command, ScheduleRefresh is called so the window can pick
            // up the server's updated relic state.
            CommandService.Send(".relic imprintchoose "+id+" "+stat); ScheduleRefresh();
        });
    }
}
