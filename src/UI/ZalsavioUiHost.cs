/*
 * Drives the reward and Abyss sub-window of a partial MonoBehaviour UI host. The reward buttons
 * and other buttons call OpenSubWindow with a mode string. OpenSubWindow stores the mode, tears
 * down the other button groups and calls BuildSubWindow. BuildSubWindow styles the header for that
 * mode and dispatches to one builder. Each builder writes rich text into _subContent and registers
 * every control it creates in _subControls, so the next rebuild or close can destroy them. Most
 * buttons act by sending chat commands through CommandService.Send. Display values come from the
 * ZalsavioStateService.State snapshot and from selection fields such as the tier, weapon and depth
 * indexes.
 */
using Grimoire.Models;
using Grimoire.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Grimoire.Patches;
using Object = UnityEngine.Object;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost : MonoBehaviour
{
    /// <summary>
    /// Builds the two reward buttons once; the Count check turns repeated calls into no-ops until
    /// RemoveRewardButtons empties the list. _window is dereferenced with the null-forgiving
    /// operator, so it must already exist.
    /// </summary>
    void EnsureRewardButtons()
    {
        if (_rewardControls.Count > 0) return;
        // Both buttons sit on the row at y -622; the first spans x 48 to 258, so the second starts
        // at 270, leaving a 12-unit gap.
        _rewardControls.Add(Button(_window!.transform, "WEAPON AURAS", new(48, -622), new(210, 42), () => OpenSubWindow("Auras")));
        _rewardControls.Add(Button(_window.transform, "PORTAL LOOT CATALOG", new(270, -622), new(230, 42), () => OpenSubWindow("PortalLoot")));
    }

    /// <summary>
    /// Builds the reward summary shown on the main window from the state snapshot: core and heart
    /// balances, pending portal loot, and each key's count with its core crafting cost.
    /// </summary>
    string WeaponRewardsText(ZalsavioUiState s)
    {
        var classes = WeaponAuraProfile.All.Keys.ToArray();
        if (classes.Length > 0) _ = classes[Math.Clamp(_armoryClassIndex, 0, classes.Length - 1)];

        // Each entry becomes one line after the newline join, so the empty strings produce blank
        // separator lines; the color and bold tags are Unity rich-text markup.
        var sections = new List<string>
        {
            "<color=#d7b3ff><b>ZALSAVIO REWARDS</b></color>",
            "",
            $"Void Cores     <color=#c475ff><b>{s.VoidCores}</b></color>",
            $"Void Hearts    <color=#ff66d9><b>{s.VoidHearts}</b></color>",
            $"Pending portal loot: {s.PendingPortalLoot} reward(s)",
            "",
            "<color=#ffca72><b>KEYS</b></color>",
            $"Void Key          {s.VoidKeys}     Craft: {s.KeyCoreCost} Cores",
            $"Greater Key       {s.GreaterVoidKeys}     Craft: {s.GreaterKeyCoreCost} Cores",
            $"Cataclysmic Key   {s.CataclysmicVoidKeys}     Craft: {s.CataclysmicKeyCoreCost} Cores",
            $"Abyssal Key       {s.AbyssalKeys}     Craft: {s.AbyssalKeyCoreCost} Cores",
            "",
            "<color=#9990aa>Open PORTAL LOOT for the full tier-by-tier clear pool.</color>"
        };

        return string.Join("\n", sections);
    }

    /// <summary>
    /// Destroys every tracked reward button and empties the list, which lets EnsureRewardButtons
    /// build them again later; the null check skips entries Unity already reports as destroyed.
    /// </summary>
    void RemoveRewardButtons()
    {
        foreach (var button in _rewardControls) if (button != null) Destroy(button);
        _rewardControls.Clear();
    }

    /// <summary>
    /// Switches the sub-window to a mode and rebuilds it, hiding the main window's other control
    /// groups first so they are not left clickable over the sheet.
    /// </summary>
    void OpenSubWindow(string mode)
    {
        // Gauntlet and Artifacts requests return here before any field changes, so this method
        // never enters those two modes.
        if (mode is "Gauntlet" or "Artifacts") return;
        _subMode = mode;
        // Depth pages hold 16 depths each: depth 17 gives (17 - 1) / 16 = 1, the second page,
        // while depths 1 to 16 give page 0; Max keeps zero or negative depths on page 0. Other
        // modes keep the current page.
        _depthPage = mode == "Depth" ? Math.Max(0, (_abyssDepth - 1) / 16) : _depthPage;
        // The online player list always restarts at its first page when opened.
        if (mode == "OnlinePlayers") _onlinePlayersPage = 0;
        if (_subBackdrop != null) _subBackdrop.SetActive(true);
        // SetAsLastSibling moves the sub-window to the end of its parent's children, so it draws
        // above the other children of that parent.
        if (_subWindow != null) { _subWindow.SetActive(true); _subWindow.transform.SetAsLastSibling(); }
        RemoveRewardButtons();
        RemoveTeleportButtons();
        RemoveAbyssButtons();
        RemoveLeaderboardButtons();
        RemoveMutationCards();
        HideAdminControls();
        // BuildSubWindow reads _subMode, so it has to run after the mode is stored.
        BuildSubWindow();
    }

    /// <summary>
    /// Closes only the sub-window: destroys its controls, clears the mode and hides the sheet and
    /// backdrop, then calls Render to redraw the main window beneath.
    /// </summary>
    void CloseSubWindow()
    {
        foreach (var b in _subControls) if (b != null) Destroy(b);
        _subControls.Clear();
        // An empty mode makes BuildSubWindow return early until a new mode is opened.
        _subMode = "";
        if (_subWindow != null) _subWindow.SetActive(false);
        if (_subBackdrop != null) _subBackdrop.SetActive(false);
        Render();
    }

    /// <summary>
    /// Shuts the whole UI. Unlike CloseSubWindow it also closes the depth dropdown, hides the main
    /// window, and skips Render because nothing stays visible.
    /// </summary>
    void CloseWindow()
    {
        CloseDepthDropdown();
        foreach (var b in _subControls) if (b != null) Destroy(b);
        _subControls.Clear();
        _subMode = "";
        if (_subWindow != null) _subWindow.SetActive(false);
        if (_subBackdrop != null) _subBackdrop.SetActive(false);
        if (_window != null) _window.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the sub-window for the current mode. Builders call it again after changing a
    /// selection index, so it destroys the previous controls before any builder adds new ones. It
    /// does nothing without the sheet, the content text or a non-blank mode.
    /// </summary>
    void BuildSubWindow()
    {
        if (_subWindow == null || _subContent == null || string.IsNullOrWhiteSpace(_subMode)) return;
        foreach (var b in _subControls) if (b != null) Destroy(b);
        _subControls.Clear();
        // The ready and leave builders shrink and move the content area. Position and size are
        // reset on every build so those values do not carry into the next mode. Portal loot uses
        // the smaller font to fit its longer table.
        _subContent.fontSize = _subMode == "PortalLoot" ? 15 : 17;
        _subContent.rectTransform.anchoredPosition = new(32, -84);
        _subContent.rectTransform.sizeDelta = new(968, 450);
        // One state snapshot is read per build and passed to every builder that takes state.
        var s = ZalsavioStateService.State;
        // Modes without their own case show the raw mode string in upper case as the title.
        if (_subTitle != null) _subTitle.text = _subMode switch
        {
            "Auras" => "WEAPON AURAS",
            "AuraColorConfirm" => "CONFIRM AURA COLOR",
            "Depth" => $"SELECT DEPTH — {_abyssViewBracket.ToUpperInvariant()}",
            "Party" => "ABYSS PARTY",
            "OnlinePlayers" => "ONLINE PLAYERS",
            "PortalLoot" => "PORTAL LOOT",
            "AbyssRewards" => "ABYSS REWARDS",
            "AbyssLeave" => "LEAVE ABYSS RUN",
            "LeaderboardDetail" => "ABYSS CLEAR DETAILS",
            "MutationDetail" => _selectedMutationName.ToUpperInvariant(),
            _ => _subMode.ToUpperInvariant()
        };
        // The category label groups modes by section; unlisted modes such as OnlinePlayers fall
        // back to RIFT DOSSIER.
        if (_subCategory != null) _subCategory.text = _subMode switch
        {
            "Depth" or "Party" or "AbyssReady" or "AbyssLeave" or "Gauntlet" => "ABYSS EXPEDITION",
            "Auras" or "PortalLoot" or "AuraColorConfirm" or "AbyssRewards" or "Artifacts" => "VOID ARMORY",
            "LeaderboardDetail" => "HALL OF CLEARS",
            "MutationDetail" => "VOID CODEX",
            _ => "RIFT DOSSIER"
        };
        // One accent color tints both the title and the accent bar: red for leaving, gold for
        // armory modes, and violet for anything unlisted.
        var modeAccent = _subMode switch
        {
            "AbyssLeave" => new Color(0.90f, 0.36f, 0.38f, 1f),
            "PortalLoot" or "Auras" or "AuraColorConfirm" or "AbyssRewards" or "Artifacts" => new Color(0.87f, 0.72f, 0.49f, 1f),
            "MutationDetail" => new Color(0.55f, 0.78f, 0.79f, 1f),
            "LeaderboardDetail" => new Color(0.83f, 0.74f, 0.57f, 1f),
            _ => new Color(0.68f, 0.55f, 0.78f, 1f)
        };
        if (_subTitle != null) _subTitle.color = modeAccent;
        if (_subAccentBar != null) _subAccentBar.color = modeAccent;
        // Only the leave confirmation gets a reddish sheet background; every other mode uses the
        // neutral dark tone.
        if (_subSheetImage != null) _subSheetImage.color = _subMode == "AbyssLeave"
            ? new(0.112f, 0.070f, 0.076f, .99f)
            : new(0.084f, 0.088f, 0.100f, .99f);
        // At most one builder runs per mode. A mode that matches none keeps the styled header, but
        // no controls are added.
        if (_subMode == "Auras") { BuildAuraWindow(s); }
        else if (_subMode == "AuraColorConfirm") { BuildAuraColorConfirmWindow(s); }
        else if (_subMode == "Depth") { BuildDepthWindow(s); }
        else if (_subMode == "Party") { BuildPartyWindow(s); }
        else if (_subMode == "OnlinePlayers") { BuildOnlinePlayersWindow(s); }
        else if (_subMode == "AbyssReady") { BuildAbyssReadyWindow(s); }
        else if (_subMode == "AbyssLeave") { BuildAbyssLeaveWindow(s); }
        else if (_subMode == "AbyssRewards") { BuildAbyssRewardsWindow(s); }
        else if (_subMode == "Gauntlet") { BuildGauntletWindow(s); }
        else if (_subMode == "Artifacts") { BuildArtifactWindow(); }
        else if (_subMode == "PortalLoot") { BuildPortalLootWindow(s); }
        else if (_subMode == "LeaderboardDetail") { BuildLeaderboardDetailWindow(s); }
        else if (_subMode == "MutationDetail") { BuildMutationDetailWindow(); }
    }

    /// <summary>
    /// Shows the codex entry held in the _selectedMutation fields, so those must be set before this
    /// mode is opened.
    /// </summary>
    void BuildMutationDetailWindow()
    {
        _subContent!.text = $"<size=22><color=#e7c69c><b>{_selectedMutationName.ToUpperInvariant()}</b></color></size>\n" +
            $"<color=#9fa8ad>{_selectedMutationCategory.ToUpperInvariant()} MUTATION</color>\n\n{_selectedMutationDescription}\n\n" +
            "<color=#aaa9ae>Mutations appear on eligible Zalsavio elites and guardians. Actual stat scaling is determined by the encounter tier and server configuration.</color>";
        // Back closes the sub-window instead of switching modes, which returns to the codex on the
        // main window.
        _subControls.Add(Button(_subWindow!.transform, "BACK TO CODEX", new(24, -474), new(184, 36), CloseSubWindow));
    }

    void BuildGauntletWindow(ZalsavioUiState s)
    {
        int[] tiers = [25, 50, 75, 100];
        // Clamping keeps an out-of-range index on the nearest tier; for example, index 7 maps to
        // tier 100 and index -1 maps to tier 25.
        int tier = tiers[Math.Clamp(_gauntletTierIndex, 0, tiers.Length - 1)];
        _subContent!.text = $"<color=#d7b3ff><b>ABYSS: GAUNTLET — TEST PREVIEW</b></color>\n\n" +
            "20 waves, with two different Abyss-approved bosses per wave. Choose a temporary boon after waves 3, 6, 9, 12, 15, and 18. The combat timer is 60 minutes and pauses during boon selection.\n\n" +
            $"Selected tier: <color=#ffca72>{tier}</color>   Party limit: {s.AbyssPartyMaximum}\n\n" +
            "A full wave-20 clear gives each player a separate Artifact Fragment roll: 10% / 20% / 30% / 40% at tiers 25 / 50 / 75 / 100. Wipes and timeouts give no roll.\n\n" +
            "<color=#9990aa>The server owns all entry checks, boss pairing, rewards, and Artifact purchases. Status and boon choices currently reply in chat. Admin tests are rewardless.</color>";
        // Each tier button stores its index and rebuilds the whole window, so the Selected style
        // moves to the chosen button.
        for (int i = 0; i < tiers.Length; i++)
        {
            // The lambda captures the copy. A for-loop variable is shared by all iterations, so
            // capturing i directly would leave every button with the final value 4, which is
            // outside the array.
            var capture = i;
            var b = Button(_subWindow!.transform, $"TIER {tiers[i]}",
                new(24 + i * 184, -326), new(174, 34), () => { _gauntletTierIndex = capture; BuildSubWindow(); });
            if (i == _gauntletTierIndex) StyleButton(b, ButtonStyle.Selected);
            _subControls.Add(b);
        }
        _subControls.Add(Button(_subWindow!.transform, "STATUS", new(24, -388), new(138, 34), () =>
            CommandService.Send(".abyss gauntletstatus")));
        // The three boon buttons send choices 1 to 3 at x positions 174, 320 and 466, which is 146
        // units apart.
        for (int i = 1; i <= 3; i++)
        {
            var choice = i;
            _subControls.Add(Button(_subWindow.transform, $"BOON {i}", new(174 + (i - 1) * 146, -388), new(136, 34), () =>
                CommandService.Send($".abyss gauntletpick {choice}")));
        }
        // The tier is fixed when the window is built. The click closes the sheet before sending
        // the start command.
        var enter = Button(_subWindow.transform, "ENTER GAUNTLET", new(24, -474), new(190, 36), () =>
        {
            CloseSubWindow();
            CommandService.Send($".abyss gauntletstart {tier}");
        });
        // Entry is enabled only when no run is active, the player leads the party, and the tier
        // does not exceed the party's maximum depth.
        enter.GetComponent<Button>().interactable = !s.AbyssRunActive && s.AbyssIsLeader && tier <= s.AbyssPartyMaximum;
        _subControls.Add(enter);
        // Only admins get the test button, which sends a separate gauntlettest command for the
        // same tier.
        if (s.IsAdmin)
        {
            _subControls.Add(Button(_subWindow.transform, "REWARDLESS TEST", new(226, -474), new(190, 36), () =>
            {
                CloseSubWindow();
                CommandService.Send($".abyss gauntlettest {tier}");
            }));
        }
        _subControls.Add(Button(_subWindow.transform, "ARTIFACTS", new(606, -474), new(130, 36), () => OpenSubWindow("Artifacts")));
    }

    /// <summary>
    /// Artifact preview. The selected weapon is an index into 14 names, clamped for display and
    /// wrapped by the arrow buttons.
    /// </summary>
    void BuildArtifactWindow()
    {
        string[] weapons = [
            "Sword", "Axes", "Mace", "Spear", "Crossbow", "Greatsword", "Slashers",
            "Pistols", "Reaper", "Longbow", "Whip", "Twinblade", "Daggers", "Claws"];
        var weapon = weapons[Math.Clamp(_artifactWeaponIndex, 0, weapons.Length - 1)];
        _subContent!.text = "<color=#d7b3ff><b>ARTIFACTS — TEST PREVIEW</b></color>\n\n" +
            "A completed Gauntlet gives each player a personal Artifact Fragment roll. Each fragment purchases one chosen copy. " +
            "Armor and weapons ascend at three copies.\n\n" +
            "Armor gains 50% / 75% / 100% of its class stats at copies 1 / 2 / 3. Weapon copy 1 unlocks a Physical or Spell augment and its power stat; copies 2 and 3 unlock one support-stat choice each.\n\n" +
            $"Selected weapon: <color=#ffca72>{weapon}</color>\n\n" +
            "<color=#9990aa>Purchases, ownership, and failure responses are server-authoritative and currently shown in chat. Do not enable Artifact purchases on a live server until the test carrier has been validated.</color>";
        // The four armor buttons each send their slot name, 184 units apart starting at x 24.
        var slots = new[] { "Chest", "Legs", "Gloves", "Boots" };
        for (int i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            _subControls.Add(Button(_subWindow!.transform, $"BUY {slot.ToUpperInvariant()}",
                new(24 + i * 184, -296), new(174, 34), () => CommandService.Send($".artifact buyarmor {slot}")));
        }
        // Adding length - 1 before the modulo steps backward without going negative: with 14
        // weapons, index 0 becomes (0 + 13) % 14 = 13.
        _subControls.Add(Button(_subWindow!.transform, "◀ WEAPON", new(24, -344), new(140, 34), () =>
        { _artifactWeaponIndex = (_artifactWeaponIndex + weapons.Length - 1) % weapons.Length; BuildSubWindow(); }));
        // Stepping forward wraps at the end: index 13 becomes (13 + 1) % 14 = 0.
        _subControls.Add(Button(_subWindow.transform, "WEAPON ▶", new(172, -344), new(140, 34), () =>
        { _artifactWeaponIndex = (_artifactWeaponIndex + 1) % weapons.Length; BuildSubWindow(); }));
        // These lambdas capture the weapon name at build time; changing the index rebuilds the
        // window, so new buttons carry the new name.
        _subControls.Add(Button(_subWindow.transform, "BUY COPY", new(320, -344), new(140, 34), () =>
            CommandService.Send($".artifact buyweapon {weapon}")));
        _subControls.Add(Button(_subWindow.transform, "PHYSICAL", new(468, -344), new(120, 34), () =>
            CommandService.Send($".artifact augment {weapon} Physical")));
        _subControls.Add(Button(_subWindow.transform, "SPELL", new(596, -344), new(120, 34), () =>
            CommandService.Send($".artifact augment {weapon} Spell")));
        // Support stat names are sent exactly as written. The buttons are 142 units apart, so the
        // fifth starts at x 24 + 4 * 142 = 592.
        var supports = new[] { "CritChance", "CritDamage", "AttackSpeed", "WeaponCooldown", "SpellCooldown" };
        for (int i = 0; i < supports.Length; i++)
        {
            var support = supports[i];
            _subControls.Add(Button(_subWindow!.transform, support.ToUpperInvariant(),
                new(24 + i * 142, -394), new(134, 32), () => CommandService.Send($".artifact support {weapon} {support}")));
        }
        _subControls.Add(Button(_subWindow.transform, "STATUS", new(24, -474), new(140, 36), () =>
            CommandService.Send(".artifact status")));
        _subControls.Add(Button(_subWindow.transform, "CATALOG", new(172, -474), new(140, 36), () =>
            CommandService.Send(".artifact catalog")));
        _subControls.Add(Button(_subWindow.transform, "BACK TO GAUNTLET", new(320, -474), new(200, 36), () => OpenSubWindow("Gauntlet")));
    }

    /// <summary>
    /// Shows one leaderboard clear from the row stored in _selectedLeaderboardRow. The snapshot's
    /// detail revision is recorded in _shownLeaderboardDetailRevision before any early return.
    /// </summary>
    void BuildLeaderboardDetailWindow(ZalsavioUiState s)
    {
        _shownLeaderboardDetailRevision = s.AbyssLeaderboardDetailRevision;
        var row = _selectedLeaderboardRow;
        if (row is null)
        {
            _subContent!.text = "No clear selected.";
            return;
        }

        // The server detail is used only if it belongs to the selected row: the entry must be
        // equal and the bracket must match ignoring case. Otherwise it is treated as not loaded
        // yet.
        AbyssLeaderboardDetailUiState? detail =
            s.AbyssLeaderboardDetail is { } candidate
            && candidate.Entry == row.Entry
            && candidate.Bracket.Equals(row.Bracket, StringComparison.OrdinalIgnoreCase)
                ? candidate
                : null;
        // Separates "Loading..." (no matching detail yet) from a loaded record whose pool or
        // guardian is blank.
        var pool = detail is null ? "Loading..." : string.IsNullOrWhiteSpace(detail.Pool) ? "Not recorded for this clear" : detail.Pool;
        var guardian = detail is null ? "Loading..." : string.IsNullOrWhiteSpace(detail.Guardian) ? "Not recorded for this clear" : detail.Guardian;
        var date = detail is null ? "Loading..." : detail.CompletedUtc;
        // Time is read as seconds and formatted as mm:ss; for example, 754 seconds displays as
        // 12:34.
        _subContent!.text =
            $"<color=#d7b3ff><b>ABYSS CLEAR — {row.Bracket.ToUpperInvariant()} #{row.Rank}</b></color>\n\n" +
            $"Depth <b>{row.Depth}</b>    Time <b>{TimeSpan.FromSeconds(row.Time):mm\\:ss}</b>\n\n" +
            $"<color=#ffca72>PARTY AT CLEAR</color>\n{LeaderboardParty(row)}\n\n" +
            $"Enemy pool    {pool}\n" +
            $"Guardian      {guardian}\n" +
            $"Completed     {date}\n\n" +
            "<color=#9990aa>Classes are saved when the run is cleared. Older records may not have a class, pool, or guardian snapshot.</color>";
    }

    /// <summary>
    /// Entry confirmation for the depth picked in _abyssDepth. It lists the party and arena and
    /// explains the key cost before the start command is sent.
    /// </summary>
    void BuildAbyssReadyWindow(ZalsavioUiState s)
    {
        // An empty member list is shown as a solo run rather than as an empty party section.
        var party = s.AbyssPartyMembers.Count == 0
            ? "• You — solo"
            : string.Join("\n", s.AbyssPartyMembers.Select(x => $"• {x.Name} — available through Depth {x.Maximum}"));
        // Max(1, ...) counts a solo player as one, which also keeps the PLAYER label singular.
        var people = Math.Max(1, s.AbyssPartyMembers.Count);
        _subContent!.rectTransform.anchoredPosition = new(42, -98);
        _subContent.rectTransform.sizeDelta = new(520, 330);
        _subContent.text = $"<size=29><b>DEPTH {_abyssDepth}</b></size>\n" +
                           $"<color=#aaaeb6>{s.AbyssBracket.ToUpperInvariant()}  •  {people} PLAYER{(people == 1 ? "" : "S")}</color>\n\n" +
                           $"<color=#dfc399><b>PARTY</b></color>\n{party}\n\n" +
                           $"<color=#dfc399><b>ARENA</b></color>\n{(string.IsNullOrWhiteSpace(s.AbyssEntryArena) ? "Unavailable" : s.AbyssEntryArena)}";

        // The cost notice sits in its own panel to the right of the narrowed content area and is
        // registered in _subControls so the next rebuild destroys it.
        var notice = Box(_subWindow!.transform, "EntryNotice", new(590, -104), new(272, 310),
            Panel, new(0, 1));
        GrimoireSkin.ZalsavioPanel(notice);
        _subControls.Add(notice);
        TxtAt(notice.transform,
            "<color=#dfc399><b>ENTRY COST</b></color>\n" +
            "<size=24>1 ABYSSAL KEY</size>\n\n" +
            "The leader pays once the run begins. A wipe or timeout does not refund it.\n\n" +
            "Party entry starts a 45-second ready check. Make room for physical rewards before entering.",
            new(18, -22), new(236, 272), 14, TextAnchor.UpperLeft, Color.white);

        // The depth is copied at build time, so the command sends the depth shown on screen even
        // if _abyssDepth changes before the click.
        var confirmedDepth = _abyssDepth;
        var enter = Button(_subWindow.transform, "CONFIRM ENTRY", new(24, -474), new(180, 36), () =>
        {
            CloseSubWindow();
            CommandService.Send($".abyss start {confirmedDepth}");
        });
        // Confirm requires the server's entry flag, party leadership, and a depth no higher than
        // the party maximum.
        enter.GetComponent<Button>().interactable = s.CanEnterAbyss && s.AbyssIsLeader && confirmedDepth <= s.AbyssPartyMaximum;
        _subControls.Add(enter);
        _subControls.Add(Button(_subWindow.transform, "CANCEL", new(212, -474), new(130, 36), CloseSubWindow));
    }

    /// <summary>
    /// Confirmation for abandoning the current run. It shows the depth and what is forfeited, and
    /// only sends the leave command after confirmation.
    /// </summary>
    void BuildAbyssLeaveWindow(ZalsavioUiState s)
    {
        _subContent!.rectTransform.anchoredPosition = new(42, -100);
        _subContent.rectTransform.sizeDelta = new(510, 310);
        _subContent.text = s.AbyssRunActive
            ? $"<size=28><color=#ef9295><b>ABANDON DEPTH {s.AbyssRunDepth}?</b></color></size>\n\n" +
              "Leaving ends the run for the entire party and returns everyone to their saved locations.\n\n" +
              "Items already in your inventory are kept."
            : "There is no active Abyss run to leave.";

        var notice = Box(_subWindow!.transform, "LeaveNotice", new(590, -104), new(272, 310),
            new(0.075f, 0.041f, 0.047f, .99f), new(0, 1));
        _subControls.Add(notice);
        TxtAt(notice.transform,
            "<color=#ef9295><b>YOU WILL FORFEIT</b></color>\n\n" +
            "• Clear rewards\n" +
            "• Leaderboard record\n" +
            "• Depth progression\n" +
            "• The spent Abyssal Key\n\n" +
            "Uncollected ground drops are cleared with the arena.",
            new(18, -22), new(236, 272), 15, TextAnchor.UpperLeft, Color.white);

        var confirm = Button(_subWindow.transform, "CONFIRM LEAVE", new(24, -474), new(180, 36), () =>
        {
            // The click re-reads live state instead of the snapshot s, so no leave command is sent
            // if the run ended while the window was open.
            if (ZalsavioStateService.State.AbyssRunActive) CommandService.Send(".abyss leave");
            CloseSubWindow();
        });
        // Confirm is disabled when the snapshot shows no active run; the text above then explains
        // there is nothing to leave.
        confirm.GetComponent<Button>().interactable = s.AbyssRunActive;
        _subControls.Add(confirm);
        _subControls.Add(Button(_subWindow.transform, "STAY", new(212, -474), new(130, 36), CloseSubWindow));
    }

    /// <summary>
    /// Reference table for the four portal tiers. Quantities and roll counts are fixed text; portal
    /// levels and reward chances come from the state snapshot.
    /// </summary>
    void BuildPortalLootWindow(ZalsavioUiState s)
    {
        // The fragment wording depends on whether the state reports demon fragments as enabled.
        var fragments = s.DemonFragmentsEnabled ? "guaranteed on eligible clear*" : "requires Bloodcraft integration";
        // The P0 format shows a fraction as a whole percentage; for example, a chance of 0.25
        // displays as 25 percent in the current culture's style.
        _subContent!.text =
            $"<color=#d7b3ff><b>UNSTABLE — LEVEL {s.UnstablePortalLevel}</b></color>  •  2 standard-loot rolls\n" +
            $"Silk 12–30  •  Radium Alloy 6–18  •  Crystal 30\n" +
            $"Void Core: 1 ({s.UnstableCoreChance:P0})  •  Abyssal Key: {s.UnstableAbyssalKeyChance:P0}  •  Fragments: none\n\n" +

            $"<color=#d7b3ff><b>FRACTURED — LEVEL {s.FracturedPortalLevel}</b></color>  •  3 standard-loot rolls\n" +
            $"Silk 18–36  •  Alloy 12–24  •  Ghost Yarn 18–36  •  Crystal 36\n" +
            $"Void Cores: 2 ({s.FracturedCoreChance:P0})  •  Abyssal Key: {s.FracturedAbyssalKeyChance:P0}  •  Fragments: none\n\n" +

            $"<color=#d7b3ff><b>RUPTURED — LEVEL {s.RupturedPortalLevel}</b></color>  •  4 standard-loot rolls\n" +
            $"Silk 24–42  •  Alloy 18–30  •  Ghost Yarn 24–42  •  Power Core 18–24\n" +
            $"Dark Silver Ingot 18–24  •  Crystal 42  •  Void Cores: 3 ({s.RupturedCoreChance:P0})\n" +
            $"Demon Fragment: 1 ({fragments})  •  Abyssal Key: {s.RupturedAbyssalKeyChance:P0}\n\n" +

            $"<color=#d7b3ff><b>CATACLYSMIC — LEVEL {s.CataclysmicPortalLevel}</b></color>  •  5 standard-loot rolls\n" +
            $"Silk 30–48  •  Alloy 24–36  •  Ghost Yarn 30–48  •  Power Core 24–30\n" +
            $"Dark Silver Ingot 24–30  •  Onyx Tear 4–5  •  Crystal 48\n" +
            $"Void Cores: none  •  Demon Fragments: 2 ({fragments})\n" +
            $"<color=#c475ff><b>Abyssal Key: {s.CataclysmicAbyssalKeyChance:P0}  •  Void Heart: {s.VoidHeartChance:P0}</b></color>\n\n" +

            $"<color=#9990aa>Standard-loot rolls can repeat. Cores, Abyssal Keys, Hearts, Fragments and Essence are separate rewards per eligible player on successful clears. Keys go to your saved balance. *Fragments require Bloodcraft. Reliquary Essence by tier: 5–8 / 10–15 / 20–30 / 35–50.</color>";
    }
}
