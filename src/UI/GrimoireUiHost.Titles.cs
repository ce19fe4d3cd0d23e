/*
 * Builds the rich-text content for three views from the shared RelicStateService.State: the
 * evolution-path screen for the selected relic, the paged titles or themes picker, and the codex
 * info panel. Equipping or clearing a title or theme first writes the choice into local state,
 * then sends a ".relic" command through CommandService, schedules a refresh and redraws right
 * away, so the new choice shows before any refresh arrives. Paging state lives in _titlePage and
 * is clamped on every RenderTitles call. _titleRowNames records which entry each visible row
 * shows, and EquipTitleRow uses it to turn a row click into a name. A title's category and rarity
 * come from stored dictionaries first and then from built-in name tables; they drive the sort
 * order, colors and decorations.
 */
using System;
using System.Linq;
using Grimoire.Core;
using Grimoire.Models;
using Grimoire.Services;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour {
    [HideFromIl2Cpp]
    private void RenderEvolutionPaths() {
        // Nothing is drawn until every text target for the path screen exists.
        if (_evolutionHeader == null || _powerPathText == null || _dominionPathText == null || _corruptionPathText == null || _evolutionFooter == null) return;
        var state = RelicStateService.State; var relic = Selected();
        // With no relic selected, all texts are blanked and every choice button is disabled, so no
        // stale path can be picked.
        if (relic == null) {
            _evolutionHeader.text = "Select a relic before opening its paths.";
            _powerPathText.text = _dominionPathText.text = _corruptionPathText.text = _evolutionFooter.text = string.Empty;
            foreach (var choice in _evolutionChoiceButtons) choice.GetComponent<Button>().interactable = false;
            return;
        }
        // Reaching the path choice needs both awakening and the mastery threshold. The nested
        // status checks awakening first, then mastery; for example, with 3 of 10 mastery it reads
        // "LOCKED — Mastery 3/10.". Once both are met, it shows READY while Evolution is
        // "Unchosen" and the evolved path name otherwise.
        bool ascended = relic.Awakened && relic.Mastery >= state.EvolutionMasteryRequired;
        string status = relic.Awakened ? relic.Mastery >= state.EvolutionMasteryRequired ? (relic.Evolution == "Unchosen" ? "READY TO CHOOSE" : "EVOLVED — " + relic.Evolution) : $"LOCKED — Mastery {relic.Mastery}/{state.EvolutionMasteryRequired}." : "LOCKED — Awaken this relic first.";
        _evolutionHeader.text = $"<color=#ffd966><b>{Escape(relic.RelicName)}</b></color>\n<color={(ascended ? "#8ee28e" : "#ffbf69")}>{status}</color>";
        _powerPathText.text = PathCard(relic, relic.PowerPathName, "POWER", "#ff8f9b", relic.PowerPathDescription, ascended);
        _dominionPathText.text = PathCard(relic, relic.DominionPathName, "DOMINION", "#82d4ff", relic.DominionPathDescription, ascended);
        _corruptionPathText.text = PathCard(relic, "Profane Ascendant", "CORRUPTION", "#d188ff", relic.CorruptionPathDescription, ascended);
        bool unchosen = relic.Evolution.Equals("Unchosen", StringComparison.OrdinalIgnoreCase);
        // The index order must match the card and button order: power, dominion, then corruption.
        // The corruption path is the fixed name "Profane Ascendant", the same name passed to
        // PathCard above.
        var paths = new[] { relic.PowerPathName, relic.DominionPathName, "Profane Ascendant" };
        var colors = new[] { new Color(.160f, .035f, .045f, .98f), new Color(.025f, .095f, .150f, .98f), new Color(.105f, .025f, .150f, .98f) };
        // The loop stops at whichever of the card and button lists is shorter.
        for (int i = 0; i < _evolutionCards.Count && i < _evolutionChoiceButtons.Count; i++) {
            bool selected = relic.Evolution.Equals(paths[i], StringComparison.OrdinalIgnoreCase);
            // The chosen path's card is blended 22% toward a fixed highlight color; the other
            // cards keep their base tint.
            _evolutionCards[i].GetComponent<Image>().color = selected ? Color.Lerp(colors[i], new Color(.45f, .37f, .15f, 1f), .22f) : colors[i];
            // Choice buttons are enabled only while the relic is ascended and no path has been
            // picked. Once a path is chosen, every button stays disabled.
            _evolutionChoiceButtons[i].GetComponent<Button>().interactable = ascended && unchosen;
        }
        // The notice is appended only while the unscaled clock is still within _confirmationUntil,
        // so changes to the time scale do not stretch or shrink how long it shows.
        string confirmation = !string.IsNullOrWhiteSpace(_notice) && Time.unscaledTime <= _confirmationUntil ? "\n<color=#ffd966>" + Escape(_notice) + "</color>" : string.Empty;
        _evolutionFooter.text = $"<color=#d9b983><b>CHOOSE YOUR PATH</b></color>   <color=#a69cb0>One path at a time. You can respec later.</color>\n\n" +
            $"<b>PATH COST</b>   {state.PathShardCost} Shards + {state.PathEssenceCost} Essence\n" +
            $"<b>YOUR BALANCE</b>   {state.RequiemShards} Shards + {state.Essence} Essence\n" +
            $"<b>RESPEC COST</b>   {state.RespecShardCost} Shards + {state.RespecEssenceCost} Essence{confirmation}";
    }

    [HideFromIl2Cpp]
    private static string PathCard(RelicUiState relic, string name, string family, string color, string description, bool ready) {
        // The status precedence is: this card's path is chosen, then some other path is chosen
        // (respec needed), then ready, then locked. For example, with Evolution "Unchosen" and
        // ready false, the card reads "LOCKED".
        bool selected = relic.Evolution.Equals(name, StringComparison.OrdinalIgnoreCase);
        string status = selected ? "◆ SELECTED" : relic.Evolution != "Unchosen" ? "LOCKED — Respec current path" : ready ? "◇ AVAILABLE" : "LOCKED";
        // Any family other than POWER or DOMINION gets the tradeoff focus line, which is what the
        // CORRUPTION card receives.
        string focus = family switch { "POWER" => "BURST / PROC MAGNITUDE", "DOMINION" => "SUSTAIN / RELIC ENERGY", _ => "PEAK POWER / TRADEOFF" };
        // The status line is colored one way for selected, another for ready, and a third for
        // locked.
        return $"<color={color}><size=19><b>{family}</b></size></color>\n<color={color}><b>{Escape(name)}</b></color>\n" +
            $"<size=11><color=#b3aabc>{focus}</color></size>\n\n{Escape(description)}\n\n" +
            $"<color={(selected ? "#ffd966" : ready ? "#8ee28e" : "#ffbf69")}><b>{status}</b></color>";
    }

    [HideFromIl2Cpp] private void CloseTitles() { if (_titlesPanel != null) _titlesPanel.SetActive(false); }

    [HideFromIl2Cpp]
    private void UnequipTitle() {
        // This does nothing in theme mode or when no title is equipped, so it never sends a clear
        // command without a reason.
        if (_showThemes || string.IsNullOrWhiteSpace(RelicStateService.State.SelectedTitle)) return;
        // The local title is cleared before the command is sent, so both re-renders already show
        // no title.
        RelicStateService.State.SelectedTitle = string.Empty; CommandService.Send(".relic titleclear"); ScheduleRefresh(); RenderTitles(); Render();
    }
    [HideFromIl2Cpp]
    private void SetTitleCategory(string category) { _titleCategoryFilter = category; _titlePage = 0; RenderTitles(); }
    [HideFromIl2Cpp] private void ChangeTitlePage(int delta) {
        var state = RelicStateService.State;
        // This count must use the same dedupe and category filter as RenderTitles, or the page
        // wrap would disagree with what is drawn.
        int total = _showThemes
            ? state.AvailableThemes.Distinct(StringComparer.OrdinalIgnoreCase).Count()
            : state.AvailableTitles.Distinct(StringComparer.OrdinalIgnoreCase)
                .Count(x => _titleCategoryFilter == "ALL" || TitleCategoryName(state, x).Equals(_titleCategoryFilter, StringComparison.OrdinalIgnoreCase));
        // This is a ceiling division; for example, 13 entries with 6 rows gives (13+5)/6 = 3
        // pages. An empty list still counts as one page. It needs at least one row.
        int pages = Math.Max(1, (total + _titleRows.Count - 1) / _titleRows.Count);
        // Adding pages before the modulo keeps the result non-negative. For example, stepping back
        // from page 0 of 3 gives (0-1+3)%3 = 2, so it wraps to the last page.
        _titlePage = (_titlePage + delta + pages) % pages; RenderTitles();
    }
    [HideFromIl2Cpp] private void EquipTitleRow(int row) {
        // Hidden rows hold an empty name, so clicks on them are ignored, as are out-of-range
        // indexes.
        if (row < 0 || row >= _titleRowNames.Count || string.IsNullOrWhiteSpace(_titleRowNames[row])) return;
        string selected = _titleRowNames[row];
        if (_showThemes) {
            RelicStateService.State.SelectedTheme = selected;
            // Double quotes are removed from the name so it stays one quoted argument in the
            // command text.
            CommandService.Send($".relic theme \"{selected.Replace("\"", string.Empty)}\"");
            ScheduleRefresh(); RenderTitles(); Render(); return;
        }
        RelicStateService.State.SelectedTitle = selected;
        CommandService.Send($".relic title \"{selected.Replace("\"", string.Empty)}\"");
        ScheduleRefresh(); RenderTitles(); Render();
    }

    [HideFromIl2Cpp]
    private void RenderTitles() {
        if (_titlesListText == null || _titleDetailText == null) return;
        var state = RelicStateService.State;
        if (_showThemes) {
            // Themes are deduped ignoring case, then sorted by name before paging.
            var themes = state.AvailableThemes.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
            int themePages = Math.Max(1, (themes.Length + _titleRows.Count - 1) / _titleRows.Count);
            // The page is clamped here because the list may have shrunk since the page was last
            // set.
            _titlePage = Math.Clamp(_titlePage, 0, themePages - 1);
            var themePage = themes.Skip(_titlePage * _titleRows.Count).Take(_titleRows.Count).ToArray();
            _titlesListText.text = $"MY THEMES   •   {themes.Length} OWNED   •   PAGE {_titlePage + 1}/{themePages}";
            for (int i = 0; i < _titleRows.Count; i++) {
                bool exists = i < themePage.Length;
                _titleRows[i].SetActive(exists);
                // Rows that have no entry store an empty name, which EquipTitleRow treats as not
                // clickable.
                _titleRowNames[i] = exists ? themePage[i] : string.Empty;
                if (!exists) continue;
                bool equipped = themePage[i].Equals(state.SelectedTheme, StringComparison.OrdinalIgnoreCase);
                _titleTileLabels[i].text = $"<color={(equipped ? "#ffd966" : "#ddd5e4")}><b>{(equipped ? "◆" : "◇")} {Escape(themePage[i])}</b></color>";
                _titleRows[i].GetComponent<Image>().color = equipped ? new Color(.27f, .20f, .12f, .95f) : new Color(.10f, .09f, .13f, .97f);
            }
            _titleDetailText.text = $"<color=#bba8ca><b>CURRENT THEME</b></color>\n\n<size=21><color=#ffd966><b>{Escape(state.SelectedTheme)}</b></color></size>\n\nYour equipped Grimoire appearance.\n\nSelect another owned tile to equip it. Shop previews return to this theme after three seconds.";
            return;
        }
        // Titles sort by category rank first and then by name, so each category forms a contiguous
        // block across pages.
        var titles = state.AvailableTitles.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => _titleCategoryFilter == "ALL" || TitleCategoryName(state, x).Equals(_titleCategoryFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => TitleCategoryOrder(TitleCategoryName(state, x))).ThenBy(x => x).ToArray();
        int pages = Math.Max(1, (titles.Length + _titleRows.Count - 1) / _titleRows.Count);
        _titlePage = Math.Clamp(_titlePage, 0, pages - 1);
        var page = titles.Skip(_titlePage * _titleRows.Count).Take(_titleRows.Count).ToArray();
        string filter = _titleCategoryFilter == "ALL" ? "ALL CATEGORIES" : _titleCategoryFilter.ToUpperInvariant();
        // These form the visible range label. For example, page index 1 with 6 rows and 10 titles
        // gives "7-10 OF 10"; an empty list gives "0-0 OF 0".
        int first = titles.Length == 0 ? 0 : _titlePage * _titleRows.Count + 1;
        int last = Math.Min((_titlePage + 1) * _titleRows.Count, titles.Length);
        _titlesListText.text = $"{filter}   •   {first}-{last} OF {titles.Length}   •   PAGE {_titlePage + 1}/{pages}";
        for (int i = 0; i < _titleRows.Count; i++) {
            bool exists = i < page.Length;
            _titleRows[i].SetActive(exists);
            _titleRowNames[i] = exists ? page[i] : string.Empty;
            if (!exists) continue;
            bool selected = page[i].Equals(state.SelectedTitle, StringComparison.OrdinalIgnoreCase);
            string rarity = TitleColor(state, page[i]);
            _titleTileLabels[i].text = $"<color={(selected ? "#ffd966" : "#aaa0b3")}>{(selected ? "◆" : "◇")}</color> <color={rarity}><b>{Escape(page[i])}</b></color>";
            _titleRows[i].GetComponent<Image>().color = selected ? new Color(.27f, .20f, .12f, .95f) : new Color(.10f, .09f, .13f, .97f);
        }
        // The placeholder "No title equipped" goes through the same helpers. TitleCategory returns
        // nothing for it, and TitleOrigin has its own text for it.
        string current = string.IsNullOrWhiteSpace(state.SelectedTitle) ? "No title equipped" : state.SelectedTitle;
        string decorated = DecoratedTitle(current, TitleRarityName(state, current), TitleColor(state, current));
        _titleDetailText.text = $"<color=#bba8ca><b>EQUIPPED TITLE</b></color>\n\n<size=21>{decorated}</size>\n\n{TitleCategory(state, current)}\n<color=#b6aabf>{TitleOrigin(current)}</color>\n\n<color=#bba8ca><b>PUBLIC DISPLAY</b></color>\n\nPlayer nameplate  •  Online Hall\n.relic profile  •  .relic showcase\n\nSelect another owned tile to equip it.";
    }

    private static string TitleCategoryName(PlayerUiState state, string title) {
        // A stored non-blank category wins. After that, the mastery title set is checked, then the
        // fixed name groups. Anything left over falls into "Achievements".
        if (state.TitleCategories.TryGetValue(title, out string stored) && !string.IsNullOrWhiteSpace(stored)) return stored;
        if (RelicMasteryTitles.Contains(title)) return "Relic Mastery";
        if (title is "The Tested" or "The Proven" or "The Relentless" or "The Unconquered" or "Relic Trialmaster") return "Trials";
        if (title is "Requiem Hunter" or "Requiem Reaper" or "Requiem Slayer" or "Requiem’s End") return "Requiem Hunts";
        if (title is "Relic Archivist" or "The Grand Collector") return "Relic Collection";
        if (title is "Relic Keeper" or "Relic Warden" or "Relic Sovereign" or "The Reliquarian" or "Relic Luminary" or "Reliquary Ascendant") return "Ascended Relics";
        if (title is "Relicborn" or "Heir of the Fallen" or "The Living Reliquary") return "Ultimate Mastery";
        if (title is "Essencebound" or "Relic Seeker" or "Keeper of Curios") return "Curios";
        return "Achievements";
    }
    /// <summary>
    /// These ranks set the category order in the list. Any category not named here gets 8, so it
    /// sorts after all the others.
    /// </summary>
    private static int TitleCategoryOrder(string category) => category switch { "Relic Mastery" => 0, "Trials" => 1, "Requiem Hunts" => 2, "Relic Collection" => 3, "Ascended Relics" => 4, "Ultimate Mastery" => 5, "Curios" => 6, "Zalsavio" => 7, _ => 8 };
    /// <summary>
    /// The first three names are matched before the stored-rarity lookup, so stored values cannot
    /// change them. All other titles use a stored value first, then Purple for mastery titles, then
    /// the name table, and Silver when nothing matches.
    /// </summary>
    private static string TitleRarityName(PlayerUiState state, string title) => title switch {
        "Relic Archivist" => "Blue", "The Grand Collector" => "Purple", "Reliquary Ascendant" => "Gold",
        _ when state.TitleRarities.TryGetValue(title, out string stored) && !string.IsNullOrWhiteSpace(stored) => stored,
        _ when RelicMasteryTitles.Contains(title) => "Purple",
        "Essencebound" or "Relic Seeker" or "Keeper of Curios" => "Green",
        "The Tested" or "Requiem Hunter" or "Relic Keeper" => "Silver",
        "The Proven" or "Requiem Reaper" or "Relic Warden" or "Relic Archivist" => "Blue",
        "The Relentless" or "Requiem Slayer" or "Relic Sovereign" or "The Grand Collector" => "Purple",
        "Relic Luminary" or "The Unconquered" or "The Reliquarian" or "Reliquary Ascendant" or "Requiem’s End" or "Relicborn" => "Gold",
        "The Living Reliquary" => "Aurora", "Heir of the Fallen" or "Lord of the Deep" or "Lady of the Deep" => "Crimson", "King of the Deep" or "Queen of the Deep" => "Abyssal",
        _ => "Silver" };
    /// <summary>
    /// The rarity name is matched without regard to case. An unknown rarity gets the same hex as
    /// Silver.
    /// </summary>
    private static string TitleColor(PlayerUiState state, string title) => TitleRarityName(state, title).ToUpperInvariant() switch {
        "SILVER" => "#c0c7d1", "BLUE" => "#4fa3ff", "PURPLE" => "#c77dff", "GOLD" => "#ffd966", "GREEN" => "#65d58a", "CRIMSON" => "#d7264f", "ABYSSAL" => "#9747d9", "AURORA" => "#39e0c5", _ => "#c0c7d1" };
    /// <summary>
    /// Same color table as TitleColor, but it takes a rarity string directly; null is treated as
    /// empty and so gets the default color.
    /// </summary>
    private static string OnlineTitleColor(string rarity) => (rarity ?? string.Empty).ToUpperInvariant() switch { "SILVER" => "#c0c7d1", "BLUE" => "#4fa3ff", "PURPLE" => "#c77dff", "GOLD" => "#ffd966", "GREEN" => "#65d58a", "CRIMSON" => "#d7264f", "ABYSSAL" => "#9747d9", "AURORA" => "#39e0c5", _ => "#c0c7d1" };
    /// <summary>
    /// Only the top rarities get framing symbols. Abyssal gets a two-symbol frame on each side,
    /// Aurora and Crimson get one accented diamond on each side, and every other rarity returns the
    /// plain colored name.
    /// </summary>
    private static string DecoratedTitle(string title, string rarity, string color) {
        string core = $"<color={color}><b>{Escape(title)}</b></color>";
        if (rarity.Equals("Abyssal", StringComparison.OrdinalIgnoreCase)) return "<color=#c184ff>✦</color><color=#632a9b>◆</color> " + core + " <color=#632a9b>◆</color><color=#c184ff>✦</color>";
        if (rarity.Equals("Aurora", StringComparison.OrdinalIgnoreCase) || rarity.Equals("Crimson", StringComparison.OrdinalIgnoreCase)) {
            string accent = rarity.Equals("Aurora", StringComparison.OrdinalIgnoreCase) ? "#b8fff4" : "#ffd966";
            return $"<color={accent}>◆</color> {core} <color={accent}>◆</color>";
        }
        return core;
    }
    /// <summary>
    /// The placeholder gets no category line. Real titles show "CATEGORY — RARITY" in their rarity
    /// color.
    /// </summary>
    private static string TitleCategory(PlayerUiState state, string title) => title == "No title equipped" ? string.Empty : $"<color={TitleColor(state, title)}>{TitleCategoryName(state, title).ToUpperInvariant()} — {TitleRarityName(state, title).ToUpperInvariant()}</color>";
    /// <summary>
    /// Origin text is chosen by exact title. One title is listed with both apostrophe forms so
    /// either spelling matches, and unknown titles get a generic line.
    /// </summary>
    private static string TitleOrigin(string title) => title switch {
        "Dracula’s Chosen" or "Dracula's Chosen" => "Reach Mastery 10 with Dracula's relic.",
        "The Firstborn" => "Reach Mastery 10 with Adam the Firstborn's relic.",
        "Serpent Archmage" => "Reach Mastery 10 with Megara's relic.",
        "Avatar of Light" => "Reach Mastery 10 with Solarus's relic.",
        "Grave Commander" => "Reach Mastery 10 with Kriig's relic.",
        "The Unyielding" => "Reach Mastery 10 with Terrorclaw's relic.",
        "Master Carver" => "Reach Mastery 10 with Stavros's relic.",
        "The Faithbreaker" => "Reach Mastery 10 with Azariel's relic.",
        "The Shadow" => "Reach Mastery 10 with Bane's relic.",
        "Soul Reaper" => "Reach Mastery 10 with Foulrot's relic.",
        "Heart of Winter" => "Reach Mastery 10 with Frostmaw's relic.",
        "The Unbroken" => "Reach Mastery 10 with Gorecrusher's relic.",
        "Arcane Sovereign" => "Reach Mastery 10 with Mairwyn's relic.",
        "Curseweaver" => "Reach Mastery 10 with Matka's relic.",
        "Hunter of Hunters" => "Reach Mastery 10 with Simon Belmont's relic.",
        "The Nightstalker" => "Reach Mastery 10 with Styx's relic.",
        "The Dreadwing" => "Reach Mastery 10 with Talzur's relic.",
        "Broodlord" => "Reach Mastery 10 with Ungora's relic.",
        "Bloodblade" => "Reach Mastery 10 with Valencia's relic.",
        "Stormforged" => "Reach Mastery 10 with Voltatia's relic.",
        "Steelbound" => "Reach Mastery 10 with Octavian's relic.",
        "The Razor Waltz" => "Reach Mastery 10 with Domina's relic.",
        "Veilweaver" => "Reach Mastery 10 with Leandra's relic.",
        "Anvilheart" => "Reach Mastery 10 with Dantos's relic.",
        "Predator’s Shadow" => "Reach Mastery 10 with Jakira's relic.",
        "The Last Antidote" => "Reach Mastery 10 with Lucile's relic.",
        "Warbringer" => "Reach Mastery 10 with General Cassius's relic.",
        "Arcane Vanguard" => "Reach Mastery 10 with General Elena's relic.",
        "The Volatile Mind" => "Reach Mastery 10 with Henry Blackbrew's relic.",
        "Tempestborn" => "Reach Mastery 10 with Morian's relic.",
        "Relic Trialmaster" => "Complete ten Relic Trials.",
        "The Tested" => "Complete 10 Relic Trials.", "The Proven" => "Complete 25 Relic Trials.", "The Relentless" => "Complete 50 Relic Trials.", "The Unconquered" => "Complete 100 Relic Trials.",
        "Requiem Hunter" => "Complete 10 Requiem Hunts.", "Requiem Reaper" => "Complete 25 Requiem Hunts.", "Requiem Slayer" => "Complete 50 Requiem Hunts.", "Requiem’s End" => "Complete 100 Requiem Hunts.",
        "Relic Archivist" => "Discover 25 different relics.", "The Grand Collector" => "Discover all 30 relics.",
        "Relic Keeper" => "Ascend 5 different relics.", "Relic Warden" => "Ascend 10 different relics.", "Relic Sovereign" => "Ascend 15 different relics.", "The Reliquarian" => "Ascend 20 relics.", "Relic Luminary" => "Ascend 25 different relics.", "Reliquary Ascendant" => "Ascend all 30 relics.",
        "Relicborn" => "Reach Mastery 10 with 10 different relics.", "Heir of the Fallen" => "Reach Mastery 10 with 20 relics.", "The Living Reliquary" => "Reach Mastery 10 with all 30 relics.",
        "Void Hunter" => "Clear 10 Zalsavio portals.", "Voidbreaker" => "Clear 25 Zalsavio portals.", "Harbinger's Bane" => "Clear 50 Zalsavio portals.", "Scourge of the Void" => "Clear 100 Zalsavio portals.", "The Unbound" => "Clear a Cataclysmic Zalsavio portal.", "Void Sovereign" => "Clear 10 Cataclysmic Zalsavio portals.", "Lone Voidwalker" => "Clear a Zalsavio portal solo.", "Slayer of the Voidborn" => "Defeat a Zalsavio boss with at least four mutations.",
        "Delver" => "Clear Abyss Depth 10.", "Deepwalker" => "Clear Abyss Depth 25.", "Abysswalker" => "Clear Abyss Depth 50.", "Voidbound" => "Clear Abyss Depth 75.", "Lord of the Deep" or "Lady of the Deep" => "Clear Abyss Depth 100.", "King of the Deep" or "Queen of the Deep" => "Clear Abyss Depth 500.",
        "Keeper of Curios" or "Essencebound" or "Relic Seeker" => "Permanently purchased from the Reliquary Essence Shop.",
        "No title equipped" => "Select one of your unlocked achievement titles.", _ => "Reliquary achievement title." };

    /// <summary>
    /// The static text and capstone focus are cleared on close so the next opening does not keep
    /// the old content.
    /// </summary>
    [HideFromIl2Cpp] private void CloseCodex() { if (_codexPanel != null) _codexPanel.SetActive(false); _staticCodexText = string.Empty; _codexCapstoneFocused = false; }

    [HideFromIl2Cpp]
    private void ShowInfo(string heading, string body) {
        // Heading and body both go through Escape, and the field is set before RenderCodex runs.
        _staticCodexText = $"<color=#e5c5ff><size=22><b>{Escape(heading)}</b></size></color>\n\n{Escape(body)}";
        // SetAsLastSibling moves the panel to the end of its parent's children so it draws above
        // its siblings.
        if (_codexPanel != null) { _codexPanel.SetActive(true); _codexPanel.transform.SetAsLastSibling(); }
        RenderCodex();
    }
    [HideFromIl2Cpp]
    private void ShowHuntDetails() {
        var state = RelicStateService.State;
        // If fewer than three stored rewards exist, fixed defaults are used, so the indexes 0 to 2
        // below always exist.
        int[] rewards = state.HuntEssenceRewards.Length >= 3 ? state.HuntEssenceRewards : new[] { 20, 35, 55 };
        // The tier-four section appears only when ProtocolVersion is 35 or higher; otherwise it
        // adds nothing.
        string tierFour = state.ProtocolVersion >= 35 ?
            $"\n\nTier 4 — Pinnacle (final path chosen)\n{state.TierFourEssenceReward} Relic Essence; first clear unlocks a Relic Imprint on that same relic. Shard Bearers become Level 140 only; other bosses gain Frenzied from activation. First stat selection is free; changing it costs {state.AspectRespecShardCost} Requiem Shards." : string.Empty;
        // :P0 prints the shard chance as a whole percentage, for example 0.25 as 25%. :0.## prints
        // up to two decimals, so 24 shows as "24" and 20.5 as "20.5".
        ShowInfo("REQUIEM HUNTS", $"Start a Hunt near the selected relic's living boss. Nearby eligible players are registered before activation.\n\nTier 1 — Ascended\n{rewards[0]} Relic Essence; no Shards.\n\nTier 2 — Mastery 5\n{rewards[1]} Relic Essence; {state.TierTwoShardChance:P0} chance for 1 Requiem Shard.\n\nTier 3 — Mastery 10\n{rewards[2]} Relic Essence; guaranteed {state.TierThreeShardReward} Requiem Shard(s).{tierFour}\n\nRequiem Hunts award 0 Mastery XP. Every successful Hunt clear starts the same account-wide {state.HuntCooldownHours:0.##}-hour cooldown; failure does not.");
    }
}
