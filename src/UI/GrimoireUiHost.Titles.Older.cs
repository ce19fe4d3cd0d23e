/*
 * Renders the relic evolution-path screen, the title and theme pickers, and the codex info popup
 * of the Grimoire overlay. Each render reads the shared RelicStateService.State and writes
 * rich-text strings and colors into cached UI objects, returning early when those objects are
 * missing. The equip and unequip handlers update the local state first, send a text command
 * through CommandService, call ScheduleRefresh and then redraw, so the screen shows the choice at
 * once. Title category, rarity, color and origin come from state-supplied maps where present, and
 * otherwise from the fixed tables here.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;
using Grimoire.Models;
using Grimoire.Services;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    [HideFromIl2Cpp]
    private void RenderEvolutionPaths()
    {
        // All five text targets must exist before anything is written, so a partly built panel is
        // left untouched instead of being filled halfway.
        if (_evolutionHeader is null || _powerPathText is null || _dominionPathText is null ||
            _corruptionPathText is null || _evolutionFooter is null) return;

        var p = RelicStateService.State;
        var relic = Selected();
        // With no selected relic, every text is cleared and every choice button is disabled, so no
        // stale choice can be clicked for a relic that is no longer shown.
        if (relic is null)
        {
            _evolutionHeader.text = "Select a relic before opening its paths.";
            _powerPathText.text = _dominionPathText.text = _corruptionPathText.text = _evolutionFooter.text = string.Empty;
            foreach (var obj in _evolutionChoiceButtons) obj.GetComponent<Button>().interactable = false;
            return;
        }

        // A path can only be picked once the relic is awakened and its mastery has reached the
        // threshold from state; for example, mastery 7 against a threshold of 10 is not ready.
        var ready = relic.Awakened && relic.Mastery >= p.EvolutionMasteryRequired;
        // The checks run in order: awakening first, then mastery, then whether a path is already
        // taken. A relic that is unawakened but high in mastery therefore still reports the
        // awakening lock.
        var status = !relic.Awakened ? "LOCKED — Awaken this relic first." :
            relic.Mastery < p.EvolutionMasteryRequired ? $"LOCKED — Mastery {relic.Mastery}/{p.EvolutionMasteryRequired}." :
            relic.Evolution == "Unchosen" ? "READY TO CHOOSE" : "EVOLVED — " + relic.Evolution;
        _evolutionHeader.text = $"<color=#ffd966><b>{Escape(relic.RelicName)}</b></color>\n<color={(ready ? "#8ee28e" : "#ffbf69")}>{status}</color>";

        _powerPathText.text = PathCard(relic, relic.PowerPathName, "POWER", "#ff8f9b", relic.PowerPathDescription, ready);
        _dominionPathText.text = PathCard(relic, relic.DominionPathName, "DOMINION", "#82d4ff", relic.DominionPathDescription, ready);
        // The corruption card always uses the fixed name "Profane Ascendant", and the names array
        // below uses the same string, so selection matching stays the same across all three cards.
        _corruptionPathText.text = PathCard(relic, "Profane Ascendant", "CORRUPTION", "#d188ff", relic.CorruptionPathDescription, ready);

        // Choosing is only allowed while the evolution is still "Unchosen", compared
        // case-insensitively; once a path is set, all buttons stay disabled until the evolution
        // changes back.
        var canChoose = relic.Evolution.Equals("Unchosen", StringComparison.OrdinalIgnoreCase);
        var names = new[] { relic.PowerPathName, relic.DominionPathName, "Profane Ascendant" };
        var baseColors = new[]
        {
            new Color(0.16f, 0.035f, 0.045f, 0.98f),
            new Color(0.025f, 0.095f, 0.15f, 0.98f),
            new Color(0.105f, 0.025f, 0.15f, 0.98f)
        };
        // The loop is bounded by both lists, so a missing card or button leaves the extra entries
        // alone. The index also picks from the three-entry names and baseColors arrays.
        for (var i = 0; i < _evolutionCards.Count && i < _evolutionChoiceButtons.Count; i++)
        {
            var selected = relic.Evolution.Equals(names[i], StringComparison.OrdinalIgnoreCase);
            // The card of the chosen path is blended 22% toward a warm tint, and the other cards
            // keep their own base color.
            _evolutionCards[i].GetComponent<Image>().color = selected
                ? Color.Lerp(baseColors[i], new Color(0.45f, 0.37f, 0.15f, 1f), 0.22f)
                : baseColors[i];
            _evolutionChoiceButtons[i].GetComponent<Button>().interactable = ready && canChoose;
        }

        // The notice line is appended only while it is non-blank and unscaled time has not passed
        // _confirmationUntil, so it still runs out while game time is paused.
        var confirm = !string.IsNullOrWhiteSpace(_notice) && Time.unscaledTime <= _confirmationUntil
            ? "\n<color=#ffd966>" + Escape(_notice) + "</color>" : string.Empty;
        _evolutionFooter.text =
            "<color=#d9b983><b>CHOOSE YOUR PATH</b></color>   <color=#a69cb0>One path at a time. You can respec later.</color>\n\n" +
            $"<b>PATH COST</b>   {p.PathShardCost} Shards + {p.PathEssenceCost} Essence\n" +
            $"<b>YOUR BALANCE</b>   {p.RequiemShards} Shards + {p.Essence} Essence\n" +
            $"<b>RESPEC COST</b>   {p.RespecShardCost} Shards + {p.RespecEssenceCost} Essence{confirm}";
    }

    [HideFromIl2Cpp]
    private static string PathCard(RelicUiState relic, string name, string family, string color, string description, bool ready)
    {
        // Status is decided in this order: this path is the chosen one; some other path is chosen,
        // so a respec is needed; the relic is ready; otherwise the card is locked.
        var selected = relic.Evolution.Equals(name, StringComparison.OrdinalIgnoreCase);
        var status = selected ? "◆ SELECTED" : relic.Evolution != "Unchosen" ? "LOCKED — Respec current path" :
            ready ? "◇ AVAILABLE" : "LOCKED";
        // Any family other than "POWER" or "DOMINION" gets the tradeoff label, which is how the
        // corruption card gets its tagline.
        var identity = family == "POWER" ? "BURST / PROC MAGNITUDE" : family == "DOMINION" ? "SUSTAIN / RELIC ENERGY" : "PEAK POWER / TRADEOFF";
        return $"<color={color}><size=19><b>{family}</b></size></color>\n<color={color}><b>{Escape(name)}</b></color>\n" +
            $"<size=11><color=#b3aabc>{identity}</color></size>\n\n{Escape(description)}\n\n<color={(selected ? "#ffd966" : ready ? "#8ee28e" : "#ffbf69")}><b>{status}</b></color>";
    }


    [HideFromIl2Cpp]
    private void CloseTitles()
    {
        if (_titlesPanel is not null) _titlesPanel.SetActive(false);
    }

    [HideFromIl2Cpp]
    private void UnequipTitle()
    {
        // In theme mode, or when no title is equipped, this does nothing, so no clear command is
        // sent.
        if (_showThemes || string.IsNullOrWhiteSpace(RelicStateService.State.SelectedTitle)) return;
        // The title is cleared locally before the command is sent, so the redraw below already
        // shows no title equipped.
        RelicStateService.State.SelectedTitle = string.Empty;
        CommandService.Send(".relic titleclear");
        ScheduleRefresh();
        RenderTitles();
        Render();
    }

    [HideFromIl2Cpp]
    private void SetTitleCategory(string category)
    {
        // The page is reset to the first page because the old page index may be past the end of
        // the newly filtered list.
        _titleCategoryFilter = category;
        _titlePage = 0;
        RenderTitles();
    }

    [HideFromIl2Cpp]
    private void ChangeTitlePage(int delta)
    {
        var p = RelicStateService.State;
        // The total is counted with the same distinct and category filter that RenderTitles uses,
        // so the page count here matches the one shown.
        int total = _showThemes
            ? p.AvailableThemes.Distinct(StringComparer.OrdinalIgnoreCase).Count()
            : p.AvailableTitles.Distinct(StringComparer.OrdinalIgnoreCase).Count(t =>
                _titleCategoryFilter == "ALL" || TitleCategoryName(p, t).Equals(_titleCategoryFilter, StringComparison.OrdinalIgnoreCase));
        // This is ceiling division with a floor of one page; for example, 25 titles over 10 rows
        // gives (25 + 9) / 10 = 3 pages, and 0 titles still gives 1 page.
        var pages = Math.Max(1, (total + _titleRows.Count - 1) / _titleRows.Count);
        // Adding pages before the modulo makes stepping back wrap around. With 3 pages, going back
        // from page 0 gives (0 - 1 + 3) % 3 = 2, the last page.
        _titlePage = (_titlePage + delta + pages) % pages;
        RenderTitles();
    }

    [HideFromIl2Cpp]
    private void EquipTitleRow(int row)
    {
        // Rows are resolved through _titleRowNames, which RenderTitles fills for each visible row
        // and blanks for each hidden row, so a click on an empty or out-of-range row does nothing.
        if (row < 0 || row >= _titleRowNames.Count || string.IsNullOrWhiteSpace(_titleRowNames[row])) return;
        var title = _titleRowNames[row];
        if (_showThemes)
        {
            RelicStateService.State.SelectedTheme = title;
            // Double quotes are removed from the name because it is wrapped in quotes as a single
            // command argument.
            CommandService.Send(".relic theme \"" + title.Replace("\"", string.Empty) + "\"");
            ScheduleRefresh();
            RenderTitles();
            Render();
            return;
        }
        RelicStateService.State.SelectedTitle = title;
        CommandService.Send(".relic title \"" + title.Replace("\"", string.Empty) + "\"");
        ScheduleRefresh();
        RenderTitles();
        Render();
    }

    [HideFromIl2Cpp]
    private void RenderTitles()
    {
        if (_titlesListText is null || _titleDetailText is null) return;
        var p = RelicStateService.State;
        if (_showThemes)
        {
            // Themes are de-duplicated without regard to case and then sorted by the default
            // string order, so the same theme never takes two tiles.
            var themes = p.AvailableThemes.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
            var pages = Math.Max(1, (themes.Length + _titleRows.Count - 1) / _titleRows.Count);
            // The saved page is clamped because the list may have shrunk since the last render;
            // for example, page index 4 with only 2 pages becomes index 1.
            _titlePage = Math.Clamp(_titlePage, 0, pages - 1);
            var page = themes.Skip(_titlePage * _titleRows.Count).Take(_titleRows.Count).ToArray();
            _titlesListText.text = $"MY THEMES   •   {themes.Length} OWNED   •   PAGE {_titlePage + 1}/{pages}";
            for (var row = 0; row < _titleRows.Count; row++)
            {
                var used = row < page.Length;
                // Unused rows are hidden and their stored name is blanked, which is what makes
                // EquipTitleRow ignore them.
                _titleRows[row].SetActive(used); _titleRowNames[row] = used ? page[row] : string.Empty;
                if (!used) continue;
                var selected = page[row].Equals(p.SelectedTheme, StringComparison.OrdinalIgnoreCase);
                _titleTileLabels[row].text = $"<color={(selected ? "#ffd966" : "#ddd5e4")}><b>{(selected ? "◆" : "◇")} {Escape(page[row])}</b></color>";
                _titleRows[row].GetComponent<Image>().color = selected ? new Color(.27f,.20f,.12f,.95f) : new Color(.10f,.09f,.13f,.97f);
            }
            _titleDetailText.text = "<color=#bba8ca><b>CURRENT THEME</b></color>\n\n<size=21><color=#ffd966><b>" +
                Escape(p.SelectedTheme) + "</b></color></size>\n\nYour equipped Grimoire appearance.\n\nSelect another owned tile to equip it. Shop previews return to this theme after three seconds.";
            return;
        }
        // Titles are filtered by the active category ("ALL" keeps every title), grouped by
        // TitleCategoryOrder, and then sorted by name inside each group.
        var titles = p.AvailableTitles.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(title => _titleCategoryFilter == "ALL" || TitleCategoryName(p, title).Equals(_titleCategoryFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(title => TitleCategoryOrder(TitleCategoryName(p, title))).ThenBy(x => x).ToArray();
        var pages2 = Math.Max(1, (titles.Length + _titleRows.Count - 1) / _titleRows.Count);
        _titlePage = Math.Clamp(_titlePage, 0, pages2 - 1);
        var page2 = titles.Skip(_titlePage * _titleRows.Count).Take(_titleRows.Count).ToArray();
        var categoryName = _titleCategoryFilter == "ALL" ? "ALL CATEGORIES" : _titleCategoryFilter.ToUpperInvariant();
        // These are 1-based bounds for the header. With 25 titles, 10 rows and page index 2, this
        // gives 21 and min(30, 25) = 25. An empty list shows 0-0.
        var first = titles.Length == 0 ? 0 : _titlePage * _titleRows.Count + 1;
        var last = Math.Min((_titlePage + 1) * _titleRows.Count, titles.Length);
        _titlesListText.text = $"{categoryName}   •   {first}-{last} OF {titles.Length}   •   PAGE {_titlePage + 1}/{pages2}";
        for (var row = 0; row < _titleRows.Count; row++)
        {
            var used = row < page2.Length;
            _titleRows[row].SetActive(used); _titleRowNames[row] = used ? page2[row] : string.Empty;
            if (!used) continue;
            var selected = page2[row].Equals(p.SelectedTitle, StringComparison.OrdinalIgnoreCase);
            var color = TitleColor(p, page2[row]);
            _titleTileLabels[row].text = $"<color={(selected ? "#ffd966" : "#aaa0b3")}>{(selected ? "◆" : "◇")}</color> <color={color}><b>{Escape(page2[row])}</b></color>";
            _titleRows[row].GetComponent<Image>().color = selected ? new Color(.27f,.20f,.12f,.95f) : new Color(.10f,.09f,.13f,.97f);
        }
        // The placeholder text is run through the same rarity, color and decoration path as a real
        // title, and TitleCategory and TitleOrigin each have a case for it.
        var title = string.IsNullOrWhiteSpace(p.SelectedTitle) ? "No title equipped" : p.SelectedTitle;
        var decoratedTitle = DecoratedTitle(title, TitleRarityName(p, title), TitleColor(p, title));
        _titleDetailText.text = $"<color=#bba8ca><b>EQUIPPED TITLE</b></color>\n\n<size=21>{decoratedTitle}</size>\n\n{TitleCategory(p, title)}\n<color=#b6aabf>{TitleOrigin(title)}</color>\n\n" +
            "<color=#bba8ca><b>PUBLIC DISPLAY</b></color>\n\nPlayer nameplate  •  Online Hall\n.relic profile  •  .relic showcase\n\nSelect another owned tile to equip it.";
    }

    private static string TitleCategoryName(PlayerUiState state, string title)
    {
        // A non-blank category from the state wins. The fixed lists only cover titles it lacks,
        // and anything unlisted is "Achievements". "Zalsavio" can only come from the state.
        if (state.TitleCategories.TryGetValue(title, out var category) && !string.IsNullOrWhiteSpace(category)) return category;
        // The shared RelicMasteryTitles set is checked before the fixed title lists. A title
        // listed there and also in a later list is therefore filed under "Relic Mastery".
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
    /// Categories not listed here, including the "Achievements" fallback and any other category
    /// supplied by the state, all share the last sort slot and are then ordered by title name.
    /// </summary>
    private static int TitleCategoryOrder(string category) => category switch
    {
        "Relic Mastery" => 0,
        "Trials" => 1,
        "Requiem Hunts" => 2,
        "Relic Collection" => 3,
        "Ascended Relics" => 4,
        "Ultimate Mastery" => 5,
        "Curios" => 6,
        "Zalsavio" => 7,
        _ => 8
    };

    private static string TitleRarityName(PlayerUiState state, string title)
    {
        // These three titles return before the state lookup, so a rarity supplied by the state can
        // never override them.
        if (title == "Relic Archivist") return "Blue";
        if (title == "The Grand Collector") return "Purple";
        if (title == "Reliquary Ascendant") return "Gold";
        // Next comes a non-blank rarity from the state. Only titles without one fall through to
        // the mastery set, the curio titles and the table below, where any unknown title becomes
        // "Silver".
        if (state.TitleRarities.TryGetValue(title, out var rarity) && !string.IsNullOrWhiteSpace(rarity)) return rarity;
        if (RelicMasteryTitles.Contains(title)) return "Purple";
        if (title is "Essencebound" or "Relic Seeker" or "Keeper of Curios") return "Green";
        return title switch
        {
            "The Tested" or "Requiem Hunter" or "Relic Keeper" => "Silver",
            "The Proven" or "Requiem Reaper" or "Relic Warden" or "Relic Archivist" => "Blue",
            "The Relentless" or "Requiem Slayer" or "Relic Sovereign" or "The Grand Collector" => "Purple",
            "Relic Luminary" or "The Unconquered" or "The Reliquarian" or "Reliquary Ascendant"
                or "Requiem’s End" or "Relicborn" => "Gold",
            "The Living Reliquary" => "Aurora",
            "Heir of the Fallen" or "Lord of the Deep" or "Lady of the Deep" => "Crimson",
            "King of the Deep" or "Queen of the Deep" => "Abyssal",
            _ => "Silver"
        };
    }

    /// <summary>
    /// The rarity is upper-cased before matching, so a rarity from the state in any letter case
    /// maps to the same color. An unrecognised rarity gets the same color as "SILVER".
    /// </summary>
    private static string TitleColor(PlayerUiState state, string title) => TitleRarityName(state, title).ToUpperInvariant() switch
    {
        "SILVER" => "#c0c7d1",
        "BLUE" => "#4fa3ff",
        "PURPLE" => "#c77dff",
        "GOLD" => "#ffd966",
        "GREEN" => "#65d58a",
        "CRIMSON" => "#d7264f",
        "ABYSSAL" => "#9747d9",
        "AURORA" => "#39e0c5",
        _ => "#c0c7d1",
    };

    /// <summary>
    /// This uses the same table as TitleColor but takes a rarity string directly. A null rarity
    /// becomes empty and falls to the default color.
    /// </summary>
    private static string OnlineTitleColor(string rarity) => (rarity ?? string.Empty).ToUpperInvariant() switch
    {
        "SILVER" => "#c0c7d1",
        "BLUE" => "#4fa3ff",
        "PURPLE" => "#c77dff",
        "GOLD" => "#ffd966",
        "GREEN" => "#65d58a",
        "CRIMSON" => "#d7264f",
        "ABYSSAL" => "#9747d9",
        "AURORA" => "#39e0c5",
        _ => "#c0c7d1",
    };

    /// <summary>
    /// The rarity is compared without regard to case. "Abyssal" gets a two-glyph frame on each
    /// side, "Aurora" and "Crimson" get a single diamond in an accent color, and every other rarity
    /// gets only the colored name.
    /// </summary>
    private static string DecoratedTitle(string title, string rarity, string color)
    {
        var colored = $"<color={color}><b>{Escape(title)}</b></color>";
        if (rarity.Equals("Abyssal", StringComparison.OrdinalIgnoreCase)) return "<color=#c184ff>✦</color><color=#632a9b>◆</color> " + colored + " <color=#632a9b>◆</color><color=#c184ff>✦</color>";
        if (rarity.Equals("Aurora", StringComparison.OrdinalIgnoreCase) || rarity.Equals("Crimson", StringComparison.OrdinalIgnoreCase))
        {
            var accent = rarity.Equals("Aurora", StringComparison.OrdinalIgnoreCase) ? "#b8fff4" : "#ffd966";
            return $"<color={accent}>◆</color> " + colored + $" <color={accent}>◆</color>";
        }
        return colored;
    }

    private static string TitleCategory(PlayerUiState state, string title) =>
        title == "No title equipped" ? string.Empty : $"<color={TitleColor(state, title)}>{TitleCategoryName(state, title).ToUpperInvariant()} — {TitleRarityName(state, title).ToUpperInvariant()}</color>";
    /// <summary>
    /// Matching is exact, so both the curly and the straight apostrophe spellings of one title are
    /// listed. Any title not listed gets the generic closing text.
    /// </summary>
    private static string TitleOrigin(string title) => title switch
    {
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
        "The Tested" => "Complete 10 Relic Trials.",
        "The Proven" => "Complete 25 Relic Trials.",
        "The Relentless" => "Complete 50 Relic Trials.",
        "The Unconquered" => "Complete 100 Relic Trials.",
        "Requiem Hunter" => "Complete 10 Requiem Hunts.",
        "Requiem Reaper" => "Complete 25 Requiem Hunts.",
        "Requiem Slayer" => "Complete 50 Requiem Hunts.",
        "Requiem’s End" => "Complete 100 Requiem Hunts.",
        "Relic Archivist" => "Discover 25 different relics.",
        "The Grand Collector" => "Discover all 30 relics.",
        "Relic Keeper" => "Ascend 5 different relics.",
        "Relic Warden" => "Ascend 10 different relics.",
        "Relic Sovereign" => "Ascend 15 different relics.",
        "The Reliquarian" => "Ascend 20 relics.",
        "Relic Luminary" => "Ascend 25 different relics.",
        "Reliquary Ascendant" => "Ascend all 30 relics.",
        "Relicborn" => "Reach Mastery 10 with 10 different relics.",
        "Heir of the Fallen" => "Reach Mastery 10 with 20 relics.",
        "The Living Reliquary" => "Reach Mastery 10 with all 30 relics.",
        "Void Hunter" => "Clear 10 Zalsavio portals.",
        "Voidbreaker" => "Clear 25 Zalsavio portals.",
        "Harbinger's Bane" => "Clear 50 Zalsavio portals.",
        "Scourge of the Void" => "Clear 100 Zalsavio portals.",
        "The Unbound" => "Clear a Cataclysmic Zalsavio portal.",
        "Void Sovereign" => "Clear 10 Cataclysmic Zalsavio portals.",
        "Lone Voidwalker" => "Clear a Zalsavio portal solo.",
        "Slayer of the Voidborn" => "Defeat a Zalsavio boss with at least four mutations.",
        "Delver" => "Clear Abyss Depth 10.",
        "Deepwalker" => "Clear Abyss Depth 25.",
        "Abysswalker" => "Clear Abyss Depth 50.",
        "Voidbound" => "Clear Abyss Depth 75.",
        "Lord of the Deep" or "Lady of the Deep" => "Clear Abyss Depth 100.",
        "King of the Deep" or "Queen of the Deep" => "Clear Abyss Depth 500.",
        "Keeper of Curios" or "Essencebound" or "Relic Seeker" => "Permanently purchased from the Reliquary Essence Shop.",
        "No title equipped" => "Select one of your unlocked achievement titles.",
        _ => "Reliquary achievement title."
    };


    [HideFromIl2Cpp]
    private void CloseCodex()
    {
        if (_codexPanel is not null) _codexPanel.SetActive(false);
        // The static text from ShowInfo and the capstone focus flag are reset, so the next time
        // the codex opens it does not start from the last info popup.
        _staticCodexText = string.Empty; _codexCapstoneFocused = false;
    }

    [HideFromIl2Cpp]
    private void ShowInfo(string heading, string body)
    {
        // The heading and body are both passed through Escape before being wrapped in markup, and
        // the result is stored before rendering so RenderCodex can read it.
        _staticCodexText = "<color=#e5c5ff><size=22><b>" + Escape(heading) + "</b></size></color>\n\n" + Escape(body);
        if (_codexPanel is not null)
        {
            // Making the panel the last sibling draws it above the other UI panels under the same
            // parent.
            _codexPanel.SetActive(true); _codexPanel.transform.SetAsLastSibling();
        }
        RenderCodex();
    }

    [HideFromIl2Cpp]
    private void ShowHuntDetails()
    {
        var p = RelicStateService.State;
        // If the state holds fewer than three hunt rewards, the fixed 20/35/55 set is used, so the
        // rewards[0..2] indexing below always has a value.
        var rewards = p.HuntEssenceRewards.Length >= 3 ? p.HuntEssenceRewards : new[] { 20, 35, 55 };
        // The tier-four paragraph is added only when the state's ProtocolVersion is 35 or higher;
        // for lower versions it is an empty string and the text ends after tier three.
        var relic = p.ProtocolVersion >= 35 ? $"\n\nTier 4 — Pinnacle (final path chosen)\n{p.TierFourEssenceReward} Relic Essence and {p.TierFourShardReward} Requiem Shards; first clear unlocks a Relic Imprint on that same relic. Shard Bearers become Level 140 only; other bosses gain Frenzied from activation. First stat selection is free; changing it costs {p.AspectRespecShardCost} Requiem Shards." : string.Empty;
        // The shard chance is formatted as a percentage, so 0.25 shows as about 25%. The cooldown
        // is given in hours and shown in minutes with at most one decimal, so 1.5 hours shows as
        // 90.
        ShowInfo("REQUIEM HUNTS", $"Start a Hunt near the selected relic's living boss. Nearby eligible players are registered before activation.\n\nTier 1 — Ascended\n{rewards[0]} Relic Essence; no Shards.\n\nTier 2 — Mastery 5\n{rewards[1]} Relic Essence; {p.TierTwoShardChance:P0} chance for 1 Requiem Shard.\n\nTier 3 — Mastery 10\n{rewards[2]} Relic Essence; guaranteed {p.TierThreeShardReward} Requiem Shard(s).{relic}\n\nRequiem Hunts award 0 Mastery XP. Every successful Hunt clear starts the same account-wide {p.HuntCooldownHours * 60f:0.#}-minute cooldown; failure does not.");
    }
}
