/*
 * Builds the sections of the Zalsavio window: rich text listing active void breaches and teleport
 * status, the teleport buttons, the Abyss controls with bracket tabs and a scrollable depth
 * dropdown, and the Abyss leaderboard with row cards, a preview panel and bracket tabs. Each
 * Ensure method builds a signature string from ZalsavioStateService.State and returns early when
 * it matches the stored one, so controls are rebuilt only when the shown data changes. Each Remove
 * method destroys its controls, clears the list and empties the signature, which forces the next
 * Ensure call to rebuild. Click handlers change view fields such as bracket, depth or selected
 * row, then remove the controls and call Render; server actions are sent as commands through
 * CommandService.Send.
 */
using System;
using System.Linq;
using ProjectM.UI;
using Grimoire.Models;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost
{
    /// <summary>
    /// Returns one rich-text block: a header with the breach count against the maximum, one
    /// paragraph per breach, then a teleport status line.
    /// </summary>
    static string ActiveBreachesText(ZalsavioUiState s)
    {
        // OrderByDescending on a bool puts Cataclysmic breaches first; the rest keep tier-blind
        // order by source.
        var breaches = s.ActiveBreaches.Values
            .OrderByDescending(x => x.Tier.Equals("Cataclysmic", System.StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => x.Source)
            .Select(x =>
            {
                // VoidKey becomes KEY BREACH and Automatic becomes WORLD BREACH; any other source
                // is upper-cased, so "Event" shows as EVENT BREACH.
                string source = x.Source.Equals("VoidKey", System.StringComparison.OrdinalIgnoreCase)
                    ? "KEY BREACH"
                    : x.Source.Equals("Automatic", System.StringComparison.OrdinalIgnoreCase)
                        ? "WORLD BREACH"
                        : $"{x.Source.ToUpperInvariant()} BREACH";
                // Several phases share one label; any phase not listed, including unknown names,
                // shows as ACTIVE WAVES.
                string state = x.Phase switch
                {
                    "PortalScheduled" or "VoidBreachSpawned" => "FORMING",
                    "WaitingForPlayers" => "AWAITING PLAYERS",
                    "VoidManifestation" => "BOSS ACTIVE",
                    "EliteAssault" => "ELITE ASSAULT",
                    "Completed" or "Failed" or "Cleanup" => "CLOSING",
                    _ => "ACTIVE WAVES"
                };
                // Same tier table as PortalLevel: either a name or a digit is accepted,
                // case-insensitively, and an unrecognized tier shows LEVEL 0.
                var level = x.Tier.ToLowerInvariant() switch
                {
                    "unstable" or "1" => s.UnstablePortalLevel,
                    "empowered" or "fractured" or "2" => s.FracturedPortalLevel,
                    "ruptured" or "ascendant" or "3" => s.RupturedPortalLevel,
                    "cataclysmic" or "4" => s.CataclysmicPortalLevel,
                    _ => 0
                };
                // A gate above zero adds a paused note; Gate 50 reads "PAUSED: CLEAR 50% WAVE". At
                // zero nothing is added.
                string gate = x.Gate > 0 ? $"   <color=#ffca72>PAUSED: CLEAR {x.Gate}% WAVE</color>" : "";
                // The ID is cut to at most its first 8 characters; Min keeps a shorter ID whole
                // instead of the range throwing.
                return $"<color=#d7b3ff><b>{source} — {x.Tier.ToUpperInvariant()} — LEVEL {level}</b></color>  " +
                    $"<color=#ffca72><b>{state}</b></color>\n{x.Location} • {x.Region}\nPhase: {x.Phase}\nStability: <color=#c475ff>{x.Stability}%</color>{gate}\nID: {x.Id[..System.Math.Min(8, x.Id.Length)]}";
            });
        // Checks run in priority order, so the first match wins. With combat known, not in combat
        // and a 12 s cooldown, the line reads "Teleport available in 12s" even when no breach
        // exists.
        string status = !s.TeleportCombatKnown ? "Combat state unavailable."
            : s.TeleportInCombat ? "Unavailable while in combat."
            : s.TeleportCooldown > 0 ? $"Teleport available in {s.TeleportCooldown}s"
            : s.TeleportDestinations.Count == 0 ? "No active Void Breach."
            : s.TeleportDestinations.Values.Any(x => x.Ready) ? "Choose an active breach below."
            : "Arrival point not configured.";
        return $"<color=#ffca72><b>ACTIVE VOID BREACHES — {s.ActiveBreaches.Count} / {s.MaximumActiveBreaches}</b></color>\n\n{string.Join("\n\n", breaches)}\n\n<color=#ffca72><b>BREACH TELEPORT</b></color>\n{status}";
    }

    /// <summary>
    /// Lower-cases the tier, so "Fractured", "empowered" and "2" all map to the fractured level.
    /// Unknown tiers give 0.
    /// </summary>
    static int PortalLevel(ZalsavioUiState s, string tier) => tier.ToLowerInvariant() switch
    {
        "unstable" or "1" => s.UnstablePortalLevel,
        "empowered" or "fractured" or "2" => s.FracturedPortalLevel,
        "ruptured" or "ascendant" or "3" => s.RupturedPortalLevel,
        "cataclysmic" or "4" => s.CataclysmicPortalLevel,
        _ => 0
    };


    /// <summary>
    /// Rebuilds the row of teleport buttons only when the sorted destinations change. It always
    /// leaves at least one button, using a disabled placeholder when nothing is available.
    /// </summary>
    private void EnsureTeleportButtons()
    {
        // Sorting by source keeps button positions stable between calls, so the signature only
        // changes when the data does.
        var destinations = ZalsavioStateService.State.TeleportDestinations.Values.OrderBy(x => x.Source).ToArray();
        string signature = string.Join("|", destinations.Select(x => $"{x.PortalId}:{x.Source}:{x.Ready}:{x.Status}"));
        // Math.Max(1, …) matches the placeholder case: zero destinations still yield one control.
        // A count mismatch, for example after controls were destroyed elsewhere, forces a rebuild.
        if (signature == _teleportButtonSignature && _teleportControls.Count == Math.Max(1, destinations.Length)) return;
        RemoveTeleportButtons();
        int i = 0;
        foreach (var destination in destinations)
        {
            string origin = destination.Source.Equals("VoidKey", StringComparison.OrdinalIgnoreCase) ? "KEY" : "WORLD";
            // Ready destinations offer a teleport. Others show their status upper-cased, or
            // UNAVAILABLE when the status is blank, e.g. "WORLD — LOCKED".
            string label = destination.Ready ? $"TELEPORT TO {origin} BREACH" : $"{origin} — {(string.IsNullOrWhiteSpace(destination.Status) ? "UNAVAILABLE" : destination.Status.ToUpperInvariant())}";
            // Buttons sit 310 px apart from x 48, so the third starts at 668. Each click sends the
            // portal ID of its own destination.
            var button = Button(_window.transform, label, new Vector2(48f + (i * 310f), -646f),
                new Vector2(292f, 40f), () => CommandService.Send($".zalsavio teleport {destination.PortalId}"));
            // Destinations that are not ready still get a button so their status shows, but it
            // cannot be clicked.
            button.GetComponent<Button>().interactable = destination.Ready;
            _teleportControls.Add(button);
            i += 1;
        }
        // With no destinations, a disabled placeholder with a no-op action fills the slot.
        if (destinations.Length == 0)
        {
            var button = Button(_window.transform, "NO BREACH TO TELEPORT", new Vector2(48f, -646f),
                new Vector2(292f, 40f), () => { });
            button.GetComponent<Button>().interactable = false;
            _teleportControls.Add(button);
        }
        // Stored only after building, so the early return above matches this exact layout.
        _teleportButtonSignature = signature;
    }

    private void RemoveTeleportButtons()
    {
        // The null check skips controls Unity has already destroyed.
        foreach (var control in _teleportControls) if (control != null) Destroy(control);
        _teleportControls.Clear();
        // Clearing the signature makes the next EnsureTeleportButtons rebuild unconditionally.
        _teleportButtonSignature = "";
    }

    private void EnsureAbyssButtons()
    {
        var state = ZalsavioStateService.State;
        // The depth unlocked in the viewed bracket (the tuple's second item) caps the choice. With no progress, or a
        // zero, only depth 1 is offered.
        int maximum = state.AbyssProgress.TryGetValue(_abyssViewBracket, out var progress) ? Math.Max(1, progress.Item2) : 1;
        // Keeps the selected depth inside 1..maximum; a depth of 7 with 5 unlocked becomes 5.
        _abyssDepth = Math.Clamp(_abyssDepth, 1, maximum);
        // A non-leader whose party has a ready depth gets a ready-up button instead of the enter
        // flow.
        bool memberReady = state.AbyssReadyDepth > 0 && !state.AbyssIsLeader;
        // Holds every value that changes a label, a selection or an interactable flag, so any of
        // them changing triggers a rebuild.
        string signature = $"{_abyssViewBracket}|{_abyssDepth}|{state.AbyssRunActive}|{memberReady}|{state.AbyssReadyDepth}|{state.CanEnterAbyss}|{state.AbyssIsLeader}|{state.AbyssPartyMaximum}|{state.CanCraftAbyssalKey}";
        // Requires existing controls as well, so a matching signature never leaves the section
        // empty.
        if (_abyssControls.Count > 0 && signature == _abyssButtonSignature) return;
        RemoveAbyssButtons();
        _abyssButtonSignature = signature;
        string[] brackets = { "Solo", "Duo", "Trio", "Quad" };
        // Four bracket tabs, 78 px apart from x 714. The tab for the viewed bracket gets the
        // selected style.
        for (int i = 0; i < 4; i++)
        {
            string bracket = brackets[i];
            var tab = Button(_window.transform, bracket.ToUpperInvariant(),
                new Vector2(714f + (i * 78f), -566f), new Vector2(72f, 32f), () =>
                {
                    _abyssViewBracket = bracket;
                    // Depth resets to 1 because the new bracket may have fewer depths unlocked.
                    _abyssDepth = 1;
                    RemoveAbyssButtons();
                    Render();
                });
            if (bracket == _abyssViewBracket) StyleButton(tab, ButtonStyle.Selected);
            _abyssControls.Add(tab);
        }
        _depthButton = Button(_window.transform, $"DEPTH {_abyssDepth}  ▾", new Vector2(48f, -644f),
            new Vector2(144f, 42f), ToggleDepthDropdown);
        _abyssControls.Add(_depthButton);
        _abyssControls.Add(Button(_window.transform, "PARTY", new Vector2(202f, -644f),
            new Vector2(106f, 42f), () => OpenSubWindow("Party")));
        var craft = Button(_window.transform, "CRAFT KEY", new Vector2(318f, -644f),
            new Vector2(130f, 42f), () => CommandService.Send(".zalsavio abyssalkey"));
        craft.GetComponent<Button>().interactable = state.CanCraftAbyssalKey;
        _abyssControls.Add(craft);
        _abyssControls.Add(Button(_window.transform, "REWARDS", new Vector2(458f, -644f),
            new Vector2(118f, 42f), () => OpenSubWindow("AbyssRewards")));
        // Label priority: an active run offers leaving, then a ready member sees the ready depth,
        // otherwise ENTER ABYSS.
        string runText = state.AbyssRunActive ? "LEAVE RUN"
            : memberReady ? $"READY: DEPTH {state.AbyssReadyDepth}"
            : "ENTER ABYSS";
        // The click follows the same priority as the label. memberReady is the value computed when
        // the button was built.
        var enter = Button(_window.transform, runText, new Vector2(586f, -644f), new Vector2(442f, 42f),
            () =>
            {
                if (state.AbyssRunActive) OpenSubWindow("AbyssLeave");
                else if (memberReady) CommandService.Send(".abyss ready");
                else OpenSubWindow("AbyssReady");
            });
        // Leaving and readying are always allowed. Entering needs a leader who can enter, viewing
        // the party's own bracket, with the chosen depth no higher than the party maximum; depth 8
        // against a maximum of 6 disables it.
        enter.GetComponent<Button>().interactable = state.AbyssRunActive || memberReady || (state.CanEnterAbyss && state.AbyssIsLeader &&
            _abyssViewBracket.Equals(state.AbyssBracket, StringComparison.OrdinalIgnoreCase) &&
            _abyssDepth <= state.AbyssPartyMaximum);
        _abyssControls.Add(enter);
    }

    private void RemoveAbyssButtons()
    {
        // The dropdown is parented to the content root, not kept in _abyssControls, so it is
        // closed explicitly here.
        CloseDepthDropdown();
        foreach (var control in _abyssControls) if (control != null) Destroy(control);
        _abyssControls.Clear();
        _depthButton = null;
        _abyssButtonSignature = "";
    }


    /// <summary>
    /// Opens or closes the depth list. A second click on the depth button closes it.
    /// </summary>
    private void ToggleDepthDropdown()
    {
        if (_depthDropdown != null) { CloseDepthDropdown(); return; }
        // Opens only while the Abyss tab is showing and a content root exists to parent to.
        if (_contentRoot == null || _tab != "Abyss") return;
        // Uses the same maximum as EnsureAbyssButtons so the list and the clamp agree.
        int maximum = ZalsavioStateService.State.AbyssProgress.TryGetValue(_abyssViewBracket, out var value)
            ? Math.Max(1, value.Item2) : 1;
        _depthDropdown = Box(_contentRoot.transform, "Abyss.DepthDropdown", new Vector2(48f, -207f),
            new Vector2(272f, 425f), Panel, new Vector2(0f, 1f));
        GrimoireSkin.ZalsavioPanel(_depthDropdown);
        TxtAt(_depthDropdown.transform, $"SELECT DEPTH  <size=12>{maximum} AVAILABLE</size>", new Vector2(16f, -13f),
            new Vector2(236f, 30f), 16, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
        var viewport = Box(_depthDropdown.transform, "Viewport", new Vector2(14f, -50f), new Vector2(244f, 354f),
            new Color(0.105f, 0.108f, 0.12f), new Vector2(0f, 1f));
        GrimoireSkin.ZalsavioInset(viewport);
        // The mask hides rows scrolled outside the 354 px viewport without drawing the mask image.
        viewport.AddComponent<Mask>().showMaskGraphic = false;
        var content = new GameObject("DepthList");
        content.transform.SetParent(viewport.transform, false);
        var contentRect = content.AddComponent<RectTransform>();
        contentRect.anchorMin = contentRect.anchorMax = contentRect.pivot = new Vector2(0f, 1f);
        contentRect.anchoredPosition = Vector2.zero;
        // Each row takes 41 px (38 px button plus 3 px gap), so 20 depths give an 820 px list.
        contentRect.sizeDelta = new Vector2(244f, maximum * 41f);
        var scroll = _depthDropdown.AddComponent<ScrollRect>();
        scroll.viewport = viewport.GetComponent<RectTransform>(); scroll.content = contentRect;
        scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 32f;
        for (int d = 1; d <= maximum; d++)
        {
            // Copied per iteration so each button's handler keeps its own depth rather than the
            // final loop value.
            int depth = d;
            var selection = Button(content.transform, $"DEPTH {depth}", new Vector2(0f, -((d - 1) * 41f)),
                new Vector2(244f, 38f), () =>
                {
                    // Selecting a depth closes the list and rebuilds the Abyss controls so the
                    // depth button shows the new value.
                    _abyssDepth = depth;
                    CloseDepthDropdown();
                    RemoveAbyssButtons();
                    Render();
                });
            if (depth == _abyssDepth) StyleButton(selection, ButtonStyle.Selected);
        }
        // Scrolls so the selected depth sits about four rows down, clamped to the scrollable
        // range. For depth 10 of 20 the offset is 6×41 = 246, within the limit 820−354 = 466.
        // Depth 2 gives a negative value, clamped to 0, and lists shorter than the viewport always
        // stay at 0.
        float target = Mathf.Clamp((_abyssDepth - 4) * 41f, 0f, Mathf.Max(0f, (maximum * 41f) - 354f));
        contentRect.anchoredPosition = new Vector2(0f, target);
        TxtAt(_depthDropdown.transform, "SCROLL TO BROWSE  •  CLICK TO SELECT", new Vector2(16f, -407f),
            new Vector2(238f, 16f), 11, TextAnchor.MiddleLeft, new Color(.79f, .80f, .84f)).raycastTarget = false;
        // Moved last among its siblings so it draws over the other content.
        _depthDropdown.transform.SetAsLastSibling();
    }

    private void CloseDepthDropdown()
    {
        if (_depthDropdown != null) Destroy(_depthDropdown);
        _depthDropdown = null;
    }

    /// <summary>
    /// Shows the top ten entries of the viewed bracket, matched case-insensitively and ordered by
    /// rank, beside a preview of the selected entry.
    /// </summary>
    private void EnsureLeaderboardButtons()
    {
        var rows = ZalsavioStateService.State.AbyssLeaderboard.Where(x => x.Bracket.Equals(_leaderboardBracket,
            StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Rank).Take(10).ToArray();
        // The bracket is part of the signature, so switching between two empty brackets still
        // rebuilds.
        string signature = _leaderboardBracket + "|" + string.Join("|", rows.Select(x => $"{x.Entry}:{x.Rank}:{x.Depth}:{x.Time}:{x.Names}:{x.Classes}"));
        if (_leaderboardControls.Count > 0 && signature == _leaderboardSignature) return;
        RemoveLeaderboardButtons();
        _leaderboardSignature = signature;
        // The selection is kept while an entry with the same Entry is still listed; otherwise it
        // moves to the first row, or null when the bracket is empty.
        if (_selectedLeaderboardRow == null || !rows.Any(x => x.Entry == _selectedLeaderboardRow.Entry))
            _selectedLeaderboardRow = rows.FirstOrDefault();
        var columns = Box(_contentRoot.transform, "Leaderboard.Columns", new Vector2(48f, -202f),
            new Vector2(702f, 27f), new Color(.16f, .16f, .18f, .99f), new Vector2(0f, 1f));
        GrimoireSkin.ZalsavioInset(columns); _leaderboardControls.Add(columns);
        TxtAt(columns.transform, "RANK", new Vector2(16f, -2f), new Vector2(58f, 23f), 12, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
        TxtAt(columns.transform, "DEPTH", new Vector2(82f, -2f), new Vector2(112f, 23f), 12, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
        TxtAt(columns.transform, "TIME", new Vector2(208f, -2f), new Vector2(74f, 23f), 12, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
        TxtAt(columns.transform, "PLAYER  /  CLASS", new Vector2(300f, -2f), new Vector2(380f, 23f), 12, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
        for (int idx = 0; idx < rows.Length; idx++)
        {
            var row = rows[idx];
            // Rows start just under the column header and step 41 px down; the tenth row sits at y
            // −604.
            float y = -235f - idx * 41f;
            bool selected = _selectedLeaderboardRow?.Entry == row.Entry;
            var card = Box(_contentRoot.transform, "Leaderboard.Entry", new Vector2(48f, y), new Vector2(702f, 38f),
                selected ? new Color(.23f, .19f, .27f, .99f) : new Color(.112f, .116f, .13f, .99f), new Vector2(0f, 1f));
            GrimoireSkin.ZalsavioInset(card);
            // Clicking anywhere on a row card selects that row.
            UnityAction action = (Action)(() => SelectLeaderboardRow(row));
            var cardButton = card.AddComponent<Button>();
            cardButton.targetGraphic = card.GetComponent<Image>(); cardButton.onClick.AddListener(action);
            _leaderboardControls.Add(card);
            // Highlight colors follow the position in the list, not the rank value.
            Color rankColor = idx switch { 0 => new Color(.94f, .76f, .43f), 1 => new Color(.78f, .83f, .87f), 2 => new Color(.85f, .60f, .42f), _ => Color.white };
            TxtAt(card.transform, $"<b>#{row.Rank}</b>", new Vector2(16f, -2f), new Vector2(58f, 34f), 15, TextAnchor.MiddleLeft, rankColor).raycastTarget = false;
            TxtAt(card.transform, $"<b>{row.Depth}</b>", new Vector2(82f, -2f), new Vector2(112f, 34f), 15, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
            // Time is in seconds, shown as minutes and seconds; 125 s reads 02:05.
            TxtAt(card.transform, TimeSpan.FromSeconds(row.Time).ToString("mm\\:ss"), new Vector2(208f, -2f), new Vector2(74f, 34f), 14, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
            var participants = TxtAt(card.transform, LeaderboardParty(row), new Vector2(300f, -2f), new Vector2(384f, 34f),
                14, TextAnchor.MiddleLeft, Color.white);
            // Best fit shrinks long party lists from 14 down to 11 points to fit the cell.
            participants.resizeTextForBestFit = true; participants.resizeTextMinSize = 11; participants.resizeTextMaxSize = 14;
            participants.raycastTarget = false;
        }
        var preview = Box(_contentRoot.transform, "Leaderboard.Preview", new Vector2(764f, -202f),
            new Vector2(264f, 440f), Panel, new Vector2(0f, 1f));
        GrimoireSkin.ZalsavioPanel(preview); _leaderboardControls.Add(preview);
        _leaderboardPreview = TxtAt(preview.transform, "", new Vector2(18f, -22f), new Vector2(228f, 328f), 15, TextAnchor.UpperLeft, Color.white);
        var current = _selectedLeaderboardRow;
        // The preview text is built here from the selection, so changing the selection needs a
        // rebuild.
        if (current != null) _leaderboardPreview.text = $"<color=#e0c298><b>CLEAR DOSSIER</b></color>\n\nRank #{current.Rank}  •  Depth {current.Depth}\nTime {TimeSpan.FromSeconds(current.Time):mm\\:ss}\n\n{LeaderboardParty(current)}";
        else _leaderboardPreview.text = "<color=#e0c298><b>CLEAR DOSSIER</b></color>\n\nNo clear recorded for this bracket.";
        var detailsButton = Button(preview.transform, "FULL DETAILS", new Vector2(18f, -382f), new Vector2(228f, 40f), () =>
        {
            // Acts only when a row is selected; the button is also disabled otherwise.
            if (_selectedLeaderboardRow != null) OpenLeaderboardDetail(_selectedLeaderboardRow);
        });
        detailsButton.GetComponent<Button>().interactable = _selectedLeaderboardRow != null; _leaderboardControls.Add(detailsButton);
        string[] brackets = { "Solo", "Duo", "Trio", "Quad" };
        for (int i = 0; i < 4; i++)
        {
            string bracket = brackets[i];
            var tab = Button(_window.transform, bracket.ToUpperInvariant(), new Vector2(48 + i * 166, -664),
                new Vector2(154, 38), () => { _leaderboardBracket = bracket; _selectedLeaderboardRow = null; RemoveLeaderboardButtons(); Render(); });
            if (bracket == _leaderboardBracket) StyleButton(tab, ButtonStyle.Selected);
            _leaderboardControls.Add(tab);
        }
    }

    /// <summary>
    /// The highlight and preview are drawn at build time, so selecting a row tears down and
    /// re-renders the leaderboard.
    /// </summary>
    private void SelectLeaderboardRow(AbyssLeaderboardUiState row)
    {
        _selectedLeaderboardRow = row;
        RemoveLeaderboardButtons();
        Render();
    }

    static string LeaderboardParty(AbyssLeaderboardUiState row)
    {
        // Names split on " + " and classes on '|' are paired by index. A name with no matching
        // class gets an empty class, shown grey as "Class not recorded".
        var names = row.Names.Split(new[] { " + " }, StringSplitOptions.None);
        var classes = row.Classes.Split('|');
        // Angle brackets in names are replaced so a player name is not read as rich-text markup.
        return string.Join(" + ", names.Select((name, i) => $"{name.Replace("<", "&lt;").Replace(">", "&gt;")} <color={ClassColor(i < classes.Length ? classes[i] : "")}>{ClassName(i < classes.Length ? classes[i] : "")}</color>"));
    }
    /// <summary>
    /// Spaces out the known class identifiers; NoClass and Unavailable get their own wording, and
    /// anything else reads "Class not recorded".
    /// </summary>
    static string ClassName(string value) => value switch
    {
        "DemonHunter" => "Demon Hunter", "ArcaneSorcerer" => "Arcane Sorcerer",
        "DeathMage" => "Death Mage", "BloodKnight" => "Blood Knight",
        "ShadowBlade" => "Shadow Blade", "VampireLord" => "Vampire Lord",
        "NoClass" => "No Class", "Unavailable" => "Class unavailable",
        _ => "Class not recorded"
    };
    /// <summary>
    /// Only the six playable classes get a color; all other values, NoClass included, use the grey
    /// default.
    /// </summary>
    static string ClassColor(string value) => value switch
    {
        "DemonHunter" => "#FFD84D", "ArcaneSorcerer" => "#49D5CC",
        "DeathMage" => "#65D989", "BloodKnight" => "#FF6B6B",
        "ShadowBlade" => "#B878F4", "VampireLord" => "#6AA9FF",
        _ => "#9990AA"
    };

    /// <summary>
    /// Clears the old detail before opening the sub-window and sending the request, so the window
    /// never shows a previous entry while the new one is awaited.
    /// </summary>
    void OpenLeaderboardDetail(AbyssLeaderboardUiState row)
    {
        _selectedLeaderboardRow = row;
        ZalsavioStateService.State.AbyssLeaderboardDetail = null;
        OpenSubWindow("LeaderboardDetail");
        CommandService.Send($".abyss leaderboarddetail {row.Bracket} {row.Entry}");
    }

    private void RemoveLeaderboardButtons()
    {
        foreach (var control in _leaderboardControls) if (control != null) Destroy(control);
        _leaderboardControls.Clear();
        // The preview text lives under the destroyed preview box, so only the reference is dropped
        // here.
        _leaderboardPreview = null;
        _leaderboardSignature = "";
    }
}
