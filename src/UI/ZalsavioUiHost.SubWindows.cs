/*
 * Fills the content text and controls of several sub-windows: Abyss rewards, the weapon Aura
 * palette and its color confirmation, the depth picker, the party panel and the online-player
 * roster, plus a fixed admin text block. Each builder reads a ZalsavioUiState snapshot, writes
 * rich text into _subContent and adds most of the controls it creates to _subControls. Buttons
 * either send a chat command through CommandService.Send or change a paging or selection field and
 * call BuildSubWindow or OpenSubWindow to redraw. A palette color chip stores its class and color
 * in _pendingAuraClass and _pendingAuraColor before opening "AuraColorConfirm", which reads them
 * back and checks the live state again before sending anything.
 */
using System.Linq;
using System;
using Grimoire.Models;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
    // ---------------- Abyss Rewards ---------------- //

    private void BuildAbyssRewardsWindow(ZalsavioUiState s)
    {
        // The checks run in order: missing odds data wins over a disabled feature, and only then
        // are the bands listed. With start depth 50 and step depth 25, the first band reads "Depth
        // 50–74".
        var chanceSummary = !s.HasAbyssPerkOdds ? "Current random-drop odds are unavailable from this server. Check its AbyssPerkCurrency configuration."
            : !s.AbyssPerkEnabled ? "Random component drops are disabled on this server."
            : $"Below Depth {s.AbyssPerkStartDepth}: no random drop\nDepth {s.AbyssPerkStartDepth}–{s.AbyssPerkStartDepth + s.AbyssPerkStepDepth - 1}: {AbyssPerkChance(s, s.AbyssPerkStartDepth):P0} chance\nEvery {s.AbyssPerkStepDepth} Depths after {s.AbyssPerkStartDepth}: +{s.AbyssPerkStepChance:P0} (up to {s.AbyssPerkMaximumChance:P0})\nDepth 100: {AbyssPerkChance(s, 100):P0}   •   Depth 500: {AbyssPerkChance(s, 500):P0}   •   Depth 1000: {AbyssPerkChance(s, 1000):P0}";
        // Keeps only entries that parse as positive integers, in their trimmed original text, so
        // "10, x, -5,,25" becomes "10, 25"; an empty result selects the "none configured" message
        // below.
        var eligibleMilestones = string.Join(", ", s.AbyssPerkGuaranteedDepths.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => int.TryParse(x, out var depth) && depth > 0));
        // Follows the same order as the chance summary, so a server without odds data never shows
        // the disabled or configured wording.
        var milestoneText = !s.HasAbyssPerkOdds ? "Guaranteed milestone component rewards are not reported by this server."
            : !s.AbyssPerkEnabled ? "Component rewards are disabled on this server."
            : eligibleMilestones.Length > 0 ? "First-time milestone clears at Depths " + eligibleMilestones + " can still guarantee a component separately from the random roll."
            : "No guaranteed milestone component rewards are configured.";
        _subContent!.text = $"<color=#d7b3ff><b>EVERY ELIGIBLE CLEAR</b></color>\n1 Void Core per player. Admin test runs are rewardless.\n\n<color=#d7b3ff><b>ABYSS PERK COMPONENT — RANDOM DROP</b></color>\n{chanceSummary}\n\n<color=#ffca72><b>MILESTONE CLEARS</b></color>\n{milestoneText}\n\n<color=#9990aa>The random chance is rolled independently per eligible player on a successful production clear. If a component cannot fit, it remains pending; make space and claim it below. Failed runs consume the key and grant no clear rewards.</color>";
        // The claim button sends the command at once; it is shown whether or not any component is
        // pending.
        _subControls.Add(Button(_subWindow!.transform, "CLAIM PENDING COMPONENTS", new(24, -474), new(250, 36), () =>
            CommandService.Send(".abyss claim")));
    }
    /// <summary>
    /// Returns 0 when disabled or below the start depth; otherwise adds one step chance per full
    /// step interval past the start. With start 50, step 25, start chance 0.1, step chance 0.05 and
    /// maximum 0.3: depth 100 gives tier 2 and 0.2, and depth 1000 gives tier 38 and 2.0, clamped
    /// to 0.3.
    /// </summary>
    private static float AbyssPerkChance(ZalsavioUiState s, int depth)
    {
        if (!s.AbyssPerkEnabled || depth < s.AbyssPerkStartDepth) return 0;
        // A step depth of zero or less would make the division below fail or run backwards, so the
        // interval is at least 1.
        var interval = Math.Max(1, s.AbyssPerkStepDepth);
        var tier = (depth - s.AbyssPerkStartDepth) / interval;
        // Rounding to six places trims float noise before clamping; the ceiling is itself held to
        // 0–1, so the result stays a valid fraction even with a bad configured maximum.
        return (float)Math.Clamp(Math.Round((double)s.AbyssPerkStartChance + tier * s.AbyssPerkStepChance, 6, MidpointRounding.AwayFromZero), 0, Math.Clamp((double)s.AbyssPerkMaximumChance, 0, 1));
    }

    private void BuildAuraWindow(ZalsavioUiState s)
    {
        // Sorting gives _armoryClassIndex a stable meaning between redraws.
        var classes = Services.WeaponAuraProfile.All.Keys.OrderBy(x => x).ToArray();
        if (classes.Length == 0) { _subContent!.text = "No weapon Aura profiles are available."; return; }
        // The class list can shrink between builds, so the stored index is pulled back into range
        // before use.
        _armoryClassIndex = Math.Clamp(_armoryClassIndex, 0, classes.Length - 1);
        var cls = classes[_armoryClassIndex];
        // Takes the first appearance whose weapon class matches, ignoring case; a class with no
        // appearance leaves aura null and hides the equip and color controls.
        var aura = s.WeaponAppearances.Values.FirstOrDefault(a => a.WeaponClass.Equals(cls, StringComparison.OrdinalIgnoreCase));
        var owned = aura is not null && s.UnlockedWeaponAppearances.Contains(aura.Id);
        // Equipped means the class has a selection entry and it names this aura's id, ignoring
        // case.
        var equipped = aura is not null && s.SelectedWeaponAppearances.TryGetValue(cls, out var selected) && selected.Equals(aura.Id, StringComparison.OrdinalIgnoreCase);
        var identity = Box(_subWindow!.transform, "AuraIdentity", new(42, -106), new(426, 424), Panel, new(0, 1));
        GrimoireSkin.ZalsavioPanel(identity);
        _subControls.Add(identity);
        var palette = Box(_subWindow.transform, "AuraPalette", new(480, -106), new(510, 424), Panel, new(0, 1));
        GrimoireSkin.ZalsavioPanel(palette);
        _subControls.Add(palette);
        // The content text is moved on top of the two panels and into the identity panel's area;
        // without the sibling change the panels would cover it.
        _subContent!.transform.SetAsLastSibling(); _subContent.rectTransform.anchoredPosition = new(62, -137); _subContent.rectTransform.sizeDelta = new(384, 284);
        _subContent.text = $"<color=#e7c99f><b>VOID HEARTS  {s.VoidHearts}</b></color>\n\n<size=24><b>{cls.ToUpperInvariant()}</b></size>\n\n" + (aura is null ? "No Aura available for this weapon." : $"<size=19>{aura.Name}</size>\n" + (equipped ? "<color=#a7e5b7><b>EQUIPPED</b></color>" : owned ? "<color=#a7e5b7><b>OWNED</b></color>" : $"<color=#e6bc96><b>LOCKED  •  {aura.VoidHeartCost} VOID HEART{(aura.VoidHeartCost == 1 ? "" : "S")}</b></color>")) + $"\n\nChoose a color on the right. New colors cost {s.AuraRecolorCost} Void Heart{(s.AuraRecolorCost == 1 ? "" : "s")}. Ascendant White unlocks after the five recolors.";
        TxtAt(palette.transform, "<color=#e8c99f><b>AURA PALETTE</b></color>   <size=12>SELECT OR UNLOCK A COLOR</size>", new(20, -18), new(470, 32), 17, TextAnchor.MiddleLeft);
        // Wraps around in both directions: with three classes, index 0 goes to (0 - 1 + 3) % 3 =
        // 2.
        _subControls.Add(Button(_subWindow.transform, "◀ CLASS", new(62, -444), new(162, 38), () => { _armoryClassIndex = (_armoryClassIndex - 1 + classes.Length) % classes.Length; BuildSubWindow(); }));
        _subControls.Add(Button(_subWindow.transform, "CLASS ▶", new(234, -444), new(162, 38), () => { _armoryClassIndex = (_armoryClassIndex + 1) % classes.Length; BuildSubWindow(); }));
        if (aura is null) return;
        // The command is chosen from the owned flag captured when the window was built: owned
        // auras are selected for this class, unowned ones are bought by id.
        var select = Button(_subWindow.transform, equipped ? "EQUIPPED" : owned ? "EQUIP AURA" : "UNLOCK AURA", new(62, -486), new(202, 38), () => CommandService.Send(owned ? $".zalsavio weaponskin select {cls} {aura.Id}" : $".zalsavio weaponskin buy {aura.Id}"));
        // An equipped aura gets a disabled, selected-style button, while UNEQUIP below is enabled
        // only in that state.
        select.GetComponent<Button>().interactable = !equipped; if (equipped) StyleButton(select, ButtonStyle.Selected); _subControls.Add(select);
        var clear = Button(_subWindow.transform, "UNEQUIP", new(274, -486), new(122, 38), () => CommandService.Send($".zalsavio weaponskin clear {cls}"));
        clear.GetComponent<Button>().interactable = equipped; _subControls.Add(clear);
        // The same names appear in the confirm window's list and in both color switches, so a new
        // color has to be added to all of them.
        string[] colors = ["VoidPurple", "Red", "Blue", "Yellow", "Pink", "Green", "White"];
        for (var i = 0; i < colors.Length; i++)
        {
            var color = colors[i];
            var colorOwned = s.OwnedWeaponAuraColors.Contains($"{cls}:{color}");
            var colorSelected = s.SelectedWeaponAuraColors.TryGetValue(cls, out var selectedColor) && selectedColor.Equals(color, StringComparison.OrdinalIgnoreCase);
            // Lays chips out in two columns 244 apart and rows 80 apart; the sixth chip (i = 5)
            // lands in column 1, row 2, at (744, -328).
            var chip = Button(_subWindow.transform, (colorSelected ? "✓ " : "") + color.ToUpperInvariant(), new(500 + i % 2 * 244, -168 - i / 2 * 80), new(228, 58), () =>
            {
                // The confirm window has no other way to learn which chip was pressed, so both
                // values must be stored before it opens.
                _pendingAuraClass = cls;
                _pendingAuraColor = color;
                OpenSubWindow("AuraColorConfirm");
            });
            if (colorSelected) StyleButton(chip, ButtonStyle.Selected);
            // A chip works only when the aura itself is owned and the color is not the current
            // one; White also needs to be owned already, so it cannot be bought here.
            chip.GetComponent<Button>().interactable = owned && !colorSelected && ((color != "White") || colorOwned);
            var chipColor = color switch
            {
                "VoidPurple" => new Color(.62f, .3f, .82f, 1),
                "Red" => new Color(.88f, .22f, .26f, 1),
                "Blue" => new Color(.28f, .53f, .94f, 1),
                "Yellow" => new Color(.98f, .77f, .28f, 1),
                "Pink" => new Color(.96f, .47f, .69f, 1),
                "Green" => new Color(.32f, .78f, .45f, 1),
                _ => new Color(.9f, .92f, .96f, 1)
            };
            // The swatch ignores raycasts so clicks on it still reach the chip's button.
            Box(chip.transform, "ColorChip", new(12, -18), new(22, 22), chipColor, new(0, 1)).GetComponent<Image>().raycastTarget = false;
            _subControls.Add(chip);
        }
    }

    private void BuildAuraColorConfirmWindow(ZalsavioUiState s)
    {
        // Both pending values are set by a palette chip before this window opens.
        var cls = _pendingAuraClass!; var color = _pendingAuraColor!;
        string[] colors = ["VoidPurple", "Red", "Blue", "Yellow", "Pink", "Green", "White"];
        // Rejects a class that no longer has a profile or a color outside the fixed list; the
        // color check is case-sensitive.
        if (!Services.WeaponAuraProfile.All.ContainsKey(cls) || !colors.Contains(color, StringComparer.Ordinal))
        {
            _subContent!.text = "The selected Aura color is no longer available.";
            _subControls.Add(Button(_subWindow!.transform, "BACK TO PALETTE", new(52, -470), new(220, 40), () => OpenSubWindow("Auras")));
            return;
        }
        var aura = s.WeaponAppearances.Values.FirstOrDefault(a => a.WeaponClass.Equals(cls, StringComparison.OrdinalIgnoreCase));
        var owned = aura is not null && s.UnlockedWeaponAppearances.Contains(aura.Id);
        var colorOwned = s.OwnedWeaponAuraColors.Contains($"{cls}:{color}");
        var selected = s.SelectedWeaponAuraColors.TryGetValue(cls, out var selectedColor) && selectedColor.Equals(color, StringComparison.OrdinalIgnoreCase);
        // An owned color costs nothing, so the funds check below passes even with zero Void
        // Hearts.
        var cost = colorOwned ? 0 : s.AuraRecolorCost;
        // Repeats the palette chip rule and adds the funds check.
        var canConfirm = owned && !selected && ((color != "White") || colorOwned) && s.VoidHearts >= cost;
        var chipColor = color switch { "VoidPurple" => new Color(.62f, .3f, .82f, 1), "Red" => new Color(.88f, .22f, .26f, 1), "Blue" => new Color(.28f, .53f, .94f, 1), "Yellow" => new Color(.98f, .77f, .28f, 1), "Pink" => new Color(.96f, .47f, .69f, 1), "Green" => new Color(.32f, .78f, .45f, 1), _ => new Color(.9f, .92f, .96f, 1) };
        var chip = Box(_subWindow!.transform, "SelectedAuraColor", new(65, -135), new(132, 132), chipColor, new(0, 1)); chip.GetComponent<Image>().raycastTarget = false; _subControls.Add(chip);
        _subContent!.rectTransform.anchoredPosition = new(225, -136); _subContent.rectTransform.sizeDelta = new(736, 290);
        // The status line shows one message, chosen in priority order: already selected, aura not
        // owned, White locked, not enough hearts, then ready.
        _subContent.text = $"<size=23><b>{cls.ToUpperInvariant()}  /  {color.ToUpperInvariant()}</b></size>\n\n" + (!colorOwned ? $"Unlock and equip this color for <color=#e7c99f><b>{cost} Void Heart{(cost == 1 ? "" : "s")}</b></color>. You have {s.VoidHearts}." : "This color is already unlocked. No Void Hearts will be spent.") + "\n\n" + (selected ? "<color=#a7e5b7>Already selected.</color>" : !owned ? "<color=#ef9295>Unlock this weapon Aura first.</color>" : color == "White" && !colorOwned ? "<color=#ef9295>Ascendant White requires the five recolors.</color>" : s.VoidHearts < cost ? "<color=#ef9295>Not enough Void Hearts.</color>" : "Confirm below to apply this color to the selected weapon Aura.");
        var confirm = Button(_subWindow.transform, "CONFIRM COLOR", new(225, -471), new(208, 42), () =>
        {
            // The window may be showing an old snapshot, so the click re-reads the current state
            // and only redraws if the choice is no longer valid.
            var current = ZalsavioStateService.State;
            var currentAura = current.WeaponAppearances.Values.FirstOrDefault(a => a.WeaponClass.Equals(cls, StringComparison.OrdinalIgnoreCase));
            var currentOwned = currentAura is not null && current.UnlockedWeaponAppearances.Contains(currentAura.Id);
            var currentColorOwned = current.OwnedWeaponAuraColors.Contains($"{cls}:{color}");
            var currentSelected = current.SelectedWeaponAuraColors.TryGetValue(cls, out var currentSelectedColor) && currentSelectedColor.Equals(color, StringComparison.OrdinalIgnoreCase);
            if (!currentOwned || currentSelected || (color == "White" && !currentColorOwned) || (!currentColorOwned && current.VoidHearts < current.AuraRecolorCost)) { BuildSubWindow(); return; }
            // Already-owned colors use the plain color command; others use colorbuy. The window
            // closes after sending either one.
            CommandService.Send(currentColorOwned ? $".zalsavio weaponskin color {cls} {color}" : $".zalsavio weaponskin colorbuy {cls} {color}"); CloseSubWindow();
        });
        confirm.GetComponent<Button>().interactable = canConfirm; StyleButton(confirm, ButtonStyle.Primary); _subControls.Add(confirm);
        _subControls.Add(Button(_subWindow.transform, "BACK TO PALETTE", new(449, -471), new(208, 42), () => OpenSubWindow("Auras")));
    }

    private void BuildDepthWindow(ZalsavioUiState s)
    {
        // The highest depth comes from the viewed bracket's progress and is at least 1; a bracket
        // with no entry also gives 1.
        var max = s.AbyssProgress.TryGetValue(_abyssViewBracket!, out var p) ? Math.Max(1, p.Item2) : 1;
        const int pageSize = 16;
        // Rounds up: with max 40 there are 3 pages, and page index 2 shows depths 33–40.
        var pages = Math.Max(1, (max + pageSize - 1) / pageSize);
        _depthPage = Math.Clamp(_depthPage, 0, pages - 1);
        var first = _depthPage * pageSize + 1;
        var last = Math.Min(max, first + pageSize - 1);
        _subContent!.text = $"Available Depths: 1–{max}\nPage {_depthPage + 1}/{pages}\n\nMouse wheel or page buttons browse the unlocked range.";
        for (var depth = first; depth <= last; depth++)
        {
            var target = depth;
            var local = depth - first;
            // Four columns 184 apart and rows 48 apart; local index 5 sits in column 1, row 1.
            var button = Button(_subWindow!.transform, $"DEPTH {target}",
                new(24 + local % 4 * 184, -174 - local / 4 * 48), new(174, 38), () => { _abyssDepth = target; CloseSubWindow(); RemoveAbyssButtons(); Render(); });
            if (target == _abyssDepth) StyleButton(button, ButtonStyle.Selected);
            _subControls.Add(button);
        }
        // Both page buttons clamp instead of disabling, so clicks at either end just redraw the
        // same page.
        _subControls.Add(Button(_subWindow.transform, "PREVIOUS", new(210, -474), new(130, 32), () => { _depthPage = Math.Max(0, _depthPage - 1); BuildSubWindow(); }));
        _subControls.Add(Button(_subWindow.transform, "NEXT", new(460, -474), new(130, 32), () => { _depthPage = Math.Min(pages - 1, _depthPage + 1); BuildSubWindow(); }));
    }

    private void BuildPartyWindow(ZalsavioUiState s)
    {
        // Records which familiar revision is on screen.
        _shownFamiliarRevision = s.AbyssFamiliarRevision;
        // The leader gets a diamond marker, and members named in the blocker list (ignoring case)
        // are flagged.
        var members = s.AbyssPartyMembers.Count == 0
            ? "No party. Create one to invite players."
            : string.Join("\n", s.AbyssPartyMembers.Select(x => $"{(x.Leader ? "◆" : "•")} {x.Name} — Depth {x.Maximum}{(s.AbyssFamiliarBlockers.Contains(x.Name, StringComparer.OrdinalIgnoreCase) ? "  <color=#ff8c96>FAMILIAR OUT</color>" : "")}"));
        var invites = s.AbyssPartyInvites.Count == 0 ? "None" : string.Join(", ", s.AbyssPartyInvites);
        // A familiar check issue takes precedence over the blocker list; either one means entry is
        // blocked.
        var familiars = s.AbyssFamiliarIssue.Length > 0
            ? "<color=#ff8c96><b>FAMILIAR CHECK UNAVAILABLE</b></color>\n" + s.AbyssFamiliarIssue + "\nEntry is blocked until this is resolved."
            : s.AbyssFamiliarBlockers.Count > 0 ? "<color=#ff8c96><b>ENTRY BLOCKED — FAMILIARS ACTIVE</b></color>\n" + string.Join(", ", s.AbyssFamiliarBlockers) + " must unbind before the party can start."
            : "<color=#9effb0>Familiar check: clear.</color>";
        // The ready-check section appears only while a ready depth above zero is set.
        _subContent!.text = $"<color=#d7b3ff><b>PARTY MEMBERS</b></color>\n{members}\n\nBracket: {s.AbyssBracket}     Party Maximum: Depth {s.AbyssPartyMaximum}\nPending invitations: {invites}\n\n{familiars}" + (s.AbyssReadyDepth > 0 ? $"\n\n<color=#d7b3ff><b>READY CHECK: DEPTH {s.AbyssReadyDepth}</b></color> ({s.AbyssReadySeconds}s)\nReady: {string.Join(", ", s.AbyssReadyNames)}" : "") + "\n\n<color=#ffca72><b>ONLINE PLAYERS</b></color>\n" + $"{s.OnlinePlayers.Count} available. Open the roster to browse and invite players.";
        // The label and the command both come from whether a party existed when the window was
        // built.
        _subControls.Add(Button(_subWindow!.transform, s.AbyssPartyExists ? "LEAVE PARTY" : "CREATE PARTY", new(24, -430), new(140, 32), () => CommandService.Send(s.AbyssPartyExists ? ".abyss partyleave" : ".abyss partycreate")));
        if (s.AbyssPartyExists && s.AbyssIsLeader) _subControls.Add(Button(_subWindow.transform, "DISBAND", new(172, -430), new(110, 32), () => CommandService.Send(".abyss partydisband")));
        if (s.AbyssPartyInvites.Count > 0)
        {
            // Only the first pending invitation gets accept and decline buttons.
            var leader = s.AbyssPartyInvites[0];
            // The leader name is wrapped in quotes so names with spaces stay one argument.
            _subControls.Add(Button(_subWindow.transform, "ACCEPT " + leader, new(290, -430), new(180, 32), () => CommandService.Send(".abyss partyaccept \"" + leader + "\"")));
            _subControls.Add(Button(_subWindow.transform, "DECLINE", new(478, -430), new(110, 32), () => CommandService.Send(".abyss partydecline \"" + leader + "\"")));
        }
        _subControls.Add(Button(_subWindow.transform, $"ONLINE PLAYERS ({s.OnlinePlayers.Count})", new(596, -430), new(250, 32), () => OpenSubWindow("OnlinePlayers")));
    }

    private void BuildOnlinePlayersWindow(ZalsavioUiState s)
    {
        // Sorted ignoring case, so paging is stable regardless of the order of entries in the
        // state.
        var players = s.OnlinePlayers.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        const int pageSize = 12;
        var pages = Math.Max(1, (players.Length + pageSize - 1) / pageSize);
        _onlinePlayersPage = Math.Clamp(_onlinePlayersPage, 0, pages - 1);
        // Records which roster revision is on screen.
        _shownOnlinePlayersRevision = s.OnlinePlayersRevision;
        _subContent!.text = $"<color=#d7b3ff><b>{players.Length} ONLINE PLAYER{(players.Length == 1 ? "" : "S")}</b></color>     Page {_onlinePlayersPage + 1} of {pages}\n<color=#9990aa>{(s.AbyssPartyExists && s.AbyssIsLeader ? "Select a player to invite them to your Abyss party." : "Create an Abyss party to invite players. The roster is visible to everyone.")}</color>";
        // Takes one page: 25 players make 3 pages, and page index 2 holds only the 25th player.
        var page = players.Skip(_onlinePlayersPage * pageSize).Take(pageSize).ToArray();
        for (var i = 0; i < page.Length; i++)
        {
            var player = page[i];
            // Two columns 414 apart and rows 43 apart; the player name is quoted in the invite
            // command.
            var button = Button(_subWindow!.transform, player,
                new(24 + i % 2 * 414, -154 - i / 2 * 43), new(396, 36), () => CommandService.Send(".abyss partyinvite \"" + player + "\""));
            // Names are listed for everyone, but only a party leader can send invites.
            button.GetComponent<Button>().interactable = s.AbyssPartyExists && s.AbyssIsLeader;
            _subControls.Add(button);
        }
        _subControls.Add(Button(_subWindow!.transform, "BACK TO PARTY", new(24, -474), new(158, 34), () => OpenSubWindow("Party")));
        // Previous and Next step the page without bounds and rely on being disabled at the ends,
        // plus the clamp on rebuild.
        var previous = Button(_subWindow.transform, "PREVIOUS", new(370, -474), new(116, 34), () => { _onlinePlayersPage--; BuildSubWindow(); });
        previous.GetComponent<Button>().interactable = _onlinePlayersPage > 0; _subControls.Add(previous);
        var next = Button(_subWindow.transform, "NEXT", new(494, -474), new(116, 34), () => { _onlinePlayersPage++; BuildSubWindow(); });
        next.GetComponent<Button>().interactable = _onlinePlayersPage < pages - 1; _subControls.Add(next);
        // REFRESH sends the clienthello command with its fixed argument.
        _subControls.Add(Button(_subWindow.transform, "REFRESH", new(618, -474), new(116, 34), () => CommandService.Send(".zalsavio clienthello 4")));
    }

    /// <summary>
    /// The fixed block starts with two line breaks so it can be appended directly to existing text.
    /// </summary>
    private static string AdminText() =>
        "\n\n<color=#ffca72><b>EVENT CONTROL</b></color>\nStart, inspect, advance, or stop production breaches.\n\nActive event commands are grouped here. Use the focused pages above for site editing, encounter pools, combat systems, weapon Auras, and diagnostics.\n\n<color=#9990aa>Every action is validated again by the server. Test events remain rewardless.</color>";
}
