/*
 * Builds the reward panel's buttons and text, and manages a modal sub-window whose content is
 * chosen by the string field _subMode. OpenSubWindow sets that mode and shows the sub-window,
 * removes the main page's button groups, then calls BuildSubWindow. BuildSubWindow destroys the
 * previous sub-window controls, sets the title, category and accent colours, and hands off to one
 * mode-specific builder. Each builder writes rich text into _subContent and adds its buttons to
 * _subControls, so the next rebuild or close can destroy them. Most buttons either send a chat
 * command through CommandService or change a selection field and rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grimoire.Models;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class ZalsavioUiHost
{
    /// <summary>
    /// Adds the two reward buttons at most once and assumes _window has already been created. Both
    /// buttons open a sub-window rather than acting directly.
    /// </summary>
    private void EnsureRewardButtons()
    {
        // Non-empty list means the buttons already exist, so repeated calls add no duplicates.
        // RemoveRewardButtons empties the list, which lets a later call recreate them.
        if (_rewardControls.Count > 0) return;
        _rewardControls.Add(Button(_window!.transform, "WEAPON AURAS",
            new Vector2(48f, -622f), new Vector2(210f, 42f), () => OpenSubWindow("Auras")));
        _rewardControls.Add(Button(_window.transform, "PORTAL LOOT CATALOG",
            new Vector2(270f, -622f), new Vector2(230f, 42f), () => OpenSubWindow("PortalLoot")));
    }

    /// <summary>
    /// Reads counts and craft costs from the state snapshot and returns Unity rich text with colour
    /// and bold tags. Each key line shows the owned count followed by its craft cost in Void Cores.
    /// </summary>
    private string WeaponRewardsText(ZalsavioUiState s)
    {
        var lines = new List<string>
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
        // Each empty entry in the list becomes a blank line between sections.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Destroys every tracked reward button and then empties the list, so EnsureRewardButtons will
    /// rebuild them on its next call.
    /// </summary>
    private void RemoveRewardButtons()
    {
        foreach (var button in _rewardControls) if (button is not null) UnityEngine.Object.Destroy(button);
        _rewardControls.Clear();
    }

    /// <summary>
    /// Requests for "Gauntlet" or "Artifacts" return before anything changes, so the current mode
    /// and visibility stay as they were. Every other mode replaces the current one.
    /// </summary>
    private void OpenSubWindow(string mode)
    {
        if (mode is "Gauntlet" or "Artifacts") return;
        _subMode = mode;
        // Opening the depth picker jumps to the page containing the current depth, 16 depths per
        // page. Depth 16 gives (15)/16 = 0, the first page, and depth 17 gives 16/16 = 1, the
        // second page. Depth 0 gives -1/16, which truncates to 0, and the Max keeps the page at
        // zero or above. Other modes leave the stored page unchanged.
        _depthPage = mode == "Depth" ? Math.Max(0, (_abyssDepth - 1) / 16) : _depthPage;
        // The online players list always opens on its first page.
        if (mode == "OnlinePlayers") _onlinePlayersPage = 0;
        if (_subBackdrop is not null) _subBackdrop.SetActive(true);
        if (_subWindow is not null)
        {
            _subWindow.SetActive(true);
            // Moving the sub-window to the end of its parent's children makes Unity draw it above
            // its siblings.
            _subWindow.transform.SetAsLastSibling();
        }
        // Main-page button groups are torn down before the sub-window is built. The reward buttons
        // come back through EnsureRewardButtons.
        RemoveRewardButtons();
        RemoveTeleportButtons();
        RemoveAbyssButtons();
        RemoveLeaderboardButtons();
        HideAdminControls();
        // Must run after _subMode is assigned, because BuildSubWindow chooses everything from that
        // field.
        BuildSubWindow();
    }

    /// <summary>
    /// Destroys the sub-window's controls, clears the mode, hides the sub-window and its backdrop,
    /// then calls Render to redraw the main window.
    /// </summary>
    private void CloseSubWindow()
    {
        foreach (var button in _subControls) { if (button is not null) UnityEngine.Object.Destroy(button); }
        _subControls.Clear();
        _subMode = "";
        if (_subWindow is not null) _subWindow.SetActive(false);
        if (_subBackdrop is not null) _subBackdrop.SetActive(false);
        Render();
    }

    /// <summary>
    /// Performs the same sub-window teardown as CloseSubWindow, but first closes the depth dropdown
    /// and finally hides the main window. It does not call Render.
    /// </summary>
    private void CloseWindow()
    {
        CloseDepthDropdown();
        foreach (var button in _subControls) { if (button is not null) UnityEngine.Object.Destroy(button); }
        _subControls.Clear();
        _subMode = "";
        if (_subWindow is not null) _subWindow.SetActive(false);
        if (_subBackdrop is not null) _subBackdrop.SetActive(false);
        if (_window is not null) _window.SetActive(false);
    }

    /// <summary>
    /// Nothing is built unless the sub-window, its text and a non-blank mode all exist. Because of
    /// this, a call made after CloseSubWindow has cleared the mode does nothing.
    /// </summary>
    private void BuildSubWindow()
    {
        if (_subWindow is null || _subContent is null || string.IsNullOrWhiteSpace(_subMode)) return;
        // Earlier controls are destroyed first, so buttons that change a selection and call
        // BuildSubWindow again do not pile up duplicates.
        foreach (var button in _subControls) { if (button is not null) UnityEngine.Object.Destroy(button); }
        _subControls.Clear();
        // Portal loot has the longest text and gets the smaller font size.
        _subContent.fontSize = _subMode == "PortalLoot" ? 15 : 17;
        // Position and size are reset on every build because the ready and leave builders move and
        // shrink the text area. Without the reset, the next mode would inherit that layout.
        _subContent.rectTransform.anchoredPosition = new Vector2(32f, -84f);
        _subContent.rectTransform.sizeDelta = new Vector2(968f, 450f);
        var s = ZalsavioStateService.State;
        // A mode without its own title falls back to its uppercased name, so "Gauntlet" shows
        // "GAUNTLET" and "AbyssReady" shows "ABYSSREADY".
        if (_subTitle is not null) _subTitle.text = _subMode switch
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
        // Groups the modes under a small category label. Any mode not listed, such as
        // "OnlinePlayers", is labelled "RIFT DOSSIER".
        if (_subCategory is not null) _subCategory.text = _subMode switch
        {
            "Depth" or "Party" or "AbyssReady" or "AbyssLeave" or "Gauntlet" => "ABYSS EXPEDITION",
            "Auras" or "PortalLoot" or "AuraColorConfirm" or "AbyssRewards" or "Artifacts" => "VOID ARMORY",
            "LeaderboardDetail" => "HALL OF CLEARS",
            "MutationDetail" => "VOID CODEX",
            _ => "RIFT DOSSIER"
        };
        // One accent colour is chosen per mode group and applied to both the title and the accent
        // bar. Leaving an Abyss run uses a red tone, and unlisted modes use the default purple.
        var accent = _subMode switch
        {
            "AbyssLeave" => new Color(0.9f, .36f, .38f, 1f),
            "PortalLoot" or "Auras" or "AuraColorConfirm" or "AbyssRewards" or "Artifacts" => new Color(.87f, .72f, .49f, 1f),
            "MutationDetail" => new Color(.55f, .78f, .79f, 1f),
            "LeaderboardDetail" => new Color(.83f, .74f, .57f, 1f),
            _ => new Color(.68f, .55f, .78f, 1f)
        };
        if (_subTitle is not null) _subTitle.color = accent;
        if (_subAccentBar is not null) _subAccentBar.color = accent;
        // The sheet behind the content turns a darker red only for the leave confirmation.
        if (_subSheetImage is not null)
            _subSheetImage.color = _subMode == "AbyssLeave"
                ? new Color(0.112f, 0.070f, 0.076f, 0.99f)
                : new Color(0.084f, 0.088f, 0.100f, 0.99f);
        // The first matching mode builds its content and returns. A mode with no branch still gets
        // a title and colours, but its content text is never set here, so it keeps whatever the
        // previous build wrote.
        if (_subMode == "Auras") { BuildAuraWindow(s); return; }
        if (_subMode == "AuraColorConfirm") { BuildAuraColorConfirmWindow(s); return; }
        if (_subMode == "Depth") { BuildDepthWindow(s); return; }
        if (_subMode == "Party") { BuildPartyWindow(s); return; }
        if (_subMode == "OnlinePlayers") { BuildOnlinePlayersWindow(s); return; }
        if (_subMode == "AbyssReady") { BuildAbyssReadyWindow(s); return; }
        if (_subMode == "AbyssLeave") { BuildAbyssLeaveWindow(s); return; }
        if (_subMode == "AbyssRewards") { BuildAbyssRewardsWindow(s); return; }
        if (_subMode == "Gauntlet") { BuildGauntletWindow(s); return; }
        if (_subMode == "Artifacts") { BuildArtifactWindow(); return; }
        if (_subMode == "PortalLoot") { BuildPortalLootWindow(s); return; }
        if (_subMode == "LeaderboardDetail") { BuildLeaderboardDetailWindow(s); return; }
        if (_subMode == "MutationDetail") { BuildMutationDetailWindow(); return; }
    }

    /// <summary>
    /// Reads the mutation name, category and description from the _selectedMutation fields, which
    /// must be set before this mode is opened.
    /// </summary>
    private void BuildMutationDetailWindow()
    {
        _subContent!.text =
            $"<size=22><color=#e7c69c><b>{_selectedMutationName.ToUpperInvariant()}</b></color></size>\n" +
            $"<color=#9fa8ad>{_selectedMutationCategory.ToUpperInvariant()} MUTATION</color>\n\n{_selectedMutationDescription}\n\n" +
            "<color=#aaa9ae>Mutations appear on eligible Zalsavio elites and guardians. Actual stat scaling is determined by the encounter tier and server configuration.</color>";
        // The back button calls CloseSubWindow, so it closes the sub-window and returns to the
        // main window rather than reopening another sub-window.
        _subControls.Add(Button(_subWindow!.transform, "BACK TO CODEX", new Vector2(24f, -474f), new Vector2(184f, 36f), CloseSubWindow));
    }

    /// <summary>
    /// Shows the Gauntlet description for the selected tier and adds buttons for tier selection,
    /// status, boon picks and entry.
    /// </summary>
    private void BuildGauntletWindow(ZalsavioUiState s)
    {
        var tiers = new[] { 25, 50, 75, 100 };
        // The stored index is clamped before indexing. Index 7 becomes 3, giving tier 100, and
        // index -1 becomes 0, giving tier 25.
        int tier = tiers[Math.Clamp(_gauntletTierIndex, 0, tiers.Length - 1)];
        _subContent!.text =
            "<color=#d7b3ff><b>ABYSS: GAUNTLET — TEST PREVIEW</b></color>\n\n" +
            "20 waves, with two different Abyss-approved bosses per wave. Choose a temporary boon after waves 3, 6, 9, 12, 15, and 18. The combat timer is 60 minutes and pauses during boon selection.\n\n" +
            $"Selected tier: <color=#ffca72>{tier}</color>   Party limit: {s.AbyssPartyMaximum}\n\n" +
            "A full wave-20 clear gives each player a separate Artifact Fragment roll: 10% / 20% / 30% / 40% at tiers 25 / 50 / 75 / 100. Wipes and timeouts give no roll.\n\n" +
            "<color=#9990aa>The server owns all entry checks, boss pairing, rewards, and Artifact purchases. Status and boon choices currently reply in chat. Admin tests are rewardless.</color>";
        for (int i = 0; i < tiers.Length; i++)
        {
            // A for-loop variable is shared by all lambdas created in the loop, so each button
            // captures its own copy. Without the copy, every button would see i after the loop
            // ended, which is 4.
            int index = i;
            // Buttons step 184 units to the right, so the four tiers sit at x = 24, 208, 392 and
            // 576.
            var tierButton = Button(_subWindow!.transform, "TIER " + tiers[i], new Vector2(24f + i * 184f, -326f), new Vector2(174f, 34f),
                () => { _gauntletTierIndex = index; BuildSubWindow(); });
            // The highlight compares against the raw stored index, so an index outside 0 to 3
            // leaves no tier highlighted.
            if (i == _gauntletTierIndex) StyleButton(tierButton, ButtonStyle.Selected);
            _subControls.Add(tierButton);
        }

        _subControls.Add(Button(_subWindow!.transform, "STATUS", new Vector2(24f, -388f), new Vector2(138f, 34f),
            () => CommandService.Send(".abyss gauntletstatus")));
        for (int choice = 1; choice <= 3; choice++)
        {
            // Same per-iteration copy as the tier loop, so each boon button sends its own number,
            // 1, 2 or 3.
            int c = choice;
            _subControls.Add(Button(_subWindow.transform, "BOON " + c, new Vector2(174f + (c - 1) * 146f, -388f),
                new Vector2(136f, 34f), () => CommandService.Send(".abyss gauntletpick " + c)));
        }
        // The tier is captured when the window is built. Choosing another tier rebuilds the window
        // and creates a new button with the new value.
        var enter = Button(_subWindow.transform, "ENTER GAUNTLET", new Vector2(24f, -474f), new Vector2(190f, 36f),
            () => { CloseSubWindow(); CommandService.Send(".abyss gauntletstart " + tier); });
        // Entry is enabled only when no run is active, the player leads the party, and the tier
        // does not exceed the party maximum from state.
        enter.GetComponent<Button>().interactable = !s.AbyssRunActive && s.AbyssIsLeader && tier <= s.AbyssPartyMaximum;
        _subControls.Add(enter);
        if (s.IsAdmin) _subControls.Add(Button(_subWindow.transform, "REWARDLESS TEST", new Vector2(226f, -474f), new Vector2(190f, 36f),
            () => { CloseSubWindow(); CommandService.Send(".abyss gauntlettest " + tier); }));
        _subControls.Add(Button(_subWindow.transform, "ARTIFACTS", new Vector2(606f, -474f), new Vector2(130f, 36f),
            () => OpenSubWindow("Artifacts")));
    }

    /// <summary>
    /// Shows the Artifact description and adds buttons that buy armor, cycle through weapons, buy a
    /// weapon copy, and choose an augment or support stat for the selected weapon.
    /// </summary>
    private void BuildArtifactWindow()
    {
        var weapons = new[] { "Sword", "Axes", "Mace", "Spear", "Crossbow", "Greatsword", "Slashers", "Pistols",
            "Reaper", "Longbow", "Whip", "Twinblade", "Daggers", "Claws" };
        // Clamped like the Gauntlet tier, so an out-of-range index shows the first or last weapon.
        string weapon = weapons[Math.Clamp(_artifactWeaponIndex, 0, weapons.Length - 1)];
        _subContent!.text =
            "<color=#d7b3ff><b>ARTIFACTS — TEST PREVIEW</b></color>\n\n" +
            "A completed Gauntlet gives each player a personal Artifact Fragment roll. Each fragment purchases one chosen copy. Armor and weapons ascend at three copies.\n\n" +
            "Armor gains 50% / 75% / 100% of its class stats at copies 1 / 2 / 3. Weapon copy 1 unlocks a Physical or Spell augment and its power stat; copies 2 and 3 unlock one support-stat choice each.\n\n" +
            $"Selected weapon: <color=#ffca72>{weapon}</color>\n\n" +
            "<color=#9990aa>Purchases, ownership, and failure responses are server-authoritative and currently shown in chat. Do not enable Artifact purchases on a live server until the test carrier has been validated.</color>";

        var slots = new[] { "Chest", "Legs", "Gloves", "Boots" };
        for (int i = 0; i < slots.Length; i++)
        {
            // Copied into a loop-local variable so that each buy button's lambda sends its own
            // slot name.
            string slot = slots[i];
            _subControls.Add(Button(_subWindow!.transform, "BUY " + slot.ToUpperInvariant(), new Vector2(24f + i * 184f, -296f), new Vector2(174f, 34f),
                () => CommandService.Send(".artifact buyarmor " + slot)));
        }
        // Adding the array length before subtracting one keeps the modulo non-negative. From index
        // 0 with 14 weapons, (0 + 13) % 14 = 13, which wraps to "Claws".
        _subControls.Add(Button(_subWindow!.transform, "◀ WEAPON", new Vector2(24f, -344f), new Vector2(140f, 34f),
            () => { _artifactWeaponIndex = (_artifactWeaponIndex + weapons.Length - 1) % weapons.Length; BuildSubWindow(); }));
        // Moving forward from the last index wraps to the first: (13 + 1) % 14 = 0, which is
        // "Sword".
        _subControls.Add(Button(_subWindow.transform, "WEAPON ▶", new Vector2(172f, -344f), new Vector2(140f, 34f),
            () => { _artifactWeaponIndex = (_artifactWeaponIndex + 1) % weapons.Length; BuildSubWindow(); }));
        // This button and the augment and support buttons use the weapon name captured at build
        // time. The arrow buttons rebuild the window, so the name stays in step with the display.
        _subControls.Add(Button(_subWindow.transform, "BUY COPY", new Vector2(320f, -344f), new Vector2(140f, 34f),
            () => CommandService.Send(".artifact buyweapon " + weapon)));
        _subControls.Add(Button(_subWindow.transform, "PHYSICAL", new Vector2(468f, -344f), new Vector2(120f, 34f),
            () => CommandService.Send(".artifact augment " + weapon + " Physical")));
        _subControls.Add(Button(_subWindow.transform, "SPELL", new Vector2(596f, -344f), new Vector2(120f, 34f),
            () => CommandService.Send(".artifact augment " + weapon + " Spell")));
        var supports = new[] { "CritChance", "CritDamage", "AttackSpeed", "WeaponCooldown", "SpellCooldown" };
        for (int i = 0; i < supports.Length; i++)
        {
            string support = supports[i];
            // Five support buttons are spaced 142 units apart, from x = 24 to x = 592.
            _subControls.Add(Button(_subWindow.transform, support.ToUpperInvariant(), new Vector2(24f + i * 142f, -394f), new Vector2(134f, 32f),
                () => CommandService.Send(".artifact support " + weapon + " " + support)));
        }
        _subControls.Add(Button(_subWindow.transform, "STATUS", new Vector2(24f, -474f), new Vector2(140f, 36f), () => CommandService.Send(".artifact status")));
        _subControls.Add(Button(_subWindow.transform, "CATALOG", new Vector2(172f, -474f), new Vector2(140f, 36f), () => CommandService.Send(".artifact catalog")));
        _subControls.Add(Button(_subWindow.transform, "BACK TO GAUNTLET", new Vector2(320f, -474f), new Vector2(200f, 36f), () => OpenSubWindow("Gauntlet")));
    }

    /// <summary>
    /// Shows the selected leaderboard row together with detail fetched from the server, or
    /// "Loading..." until a matching detail arrives.
    /// </summary>
    private void BuildLeaderboardDetailWindow(ZalsavioUiState s)
    {
        // Stores the detail revision this view was built from.
        _shownLeaderboardDetailRevision = s.AbyssLeaderboardDetailRevision;
        var entry = _selectedLeaderboardRow;
        if (entry is null)
        {
            _subContent!.text = "No clear selected.";
            return;
        }

        // Fetched detail is used only when its entry id matches the selected row and its bracket
        // matches ignoring case. Detail left over from another row is treated as still loading.
        var detail = s.AbyssLeaderboardDetail is { } fetched &&
            fetched.Entry == entry.Entry &&
            string.Equals(fetched.Bracket, entry.Bracket, StringComparison.OrdinalIgnoreCase)
                ? fetched
                : null;
        // Pool and guardian each have three states: "Loading..." with no matching detail, a fixed
        // note when the recorded value is blank, and otherwise the recorded text.
        string pool = detail is null
            ? "Loading..."
            : string.IsNullOrWhiteSpace(detail.Pool) ? "Not recorded for this clear" : detail.Pool;
        string guardian = detail is null
            ? "Loading..."
            : string.IsNullOrWhiteSpace(detail.Guardian) ? "Not recorded for this clear" : detail.Guardian;
        // The completion time is shown as received and has no blank-value fallback.
        string completed = detail is null ? "Loading..." : detail.CompletedUtc;

        // Time is in seconds and uses the custom minutes:seconds format, where the backslash
        // escapes the colon. For example, 754 seconds shows as 12:34. Hours are not part of the
        // format, so 3700 seconds shows as 01:40.
        _subContent!.text =
            $"<color=#d7b3ff><b>ABYSS CLEAR — {entry.Bracket.ToUpperInvariant()} #{entry.Rank}</b></color>\n\n" +
            $"Depth <b>{entry.Depth}</b>    Time <b>{TimeSpan.FromSeconds(entry.Time):mm\\:ss}</b>\n\n" +
            $"<color=#ffca72>PARTY AT CLEAR</color>\n{LeaderboardParty(entry)}\n\n" +
            $"Enemy pool    {pool}\nGuardian      {guardian}\nCompleted     {completed}\n\n" +
            "<color=#9990aa>Classes are saved when the run is cleared. Older records may not have a class, pool, or guardian snapshot.</color>";
    }

    /// <summary>
    /// Confirmation page for starting a run at _abyssDepth. It lists the party, the arena and the
    /// entry cost, and offers confirm and cancel buttons.
    /// </summary>
    private void BuildAbyssReadyWindow(ZalsavioUiState s)
    {
        // An empty member list is shown as the player alone. Otherwise there is one bullet per
        // member with that member's maximum depth.
        string party = s.AbyssPartyMembers.Count == 0
            ? "• You — solo"
            : string.Join("\n", s.AbyssPartyMembers.Select(x => $"• {x.Name} — available through Depth {x.Maximum}"));
        // The count is never below 1, so a solo player reads "1 PLAYER", and a party of three
        // reads "3 PLAYERS".
        int playerCount = Math.Max(1, s.AbyssPartyMembers.Count);
        // Narrows the text area to the left column so that it sits beside the notice box.
        // BuildSubWindow restores the default layout on the next build.
        _subContent!.rectTransform.anchoredPosition = new Vector2(42f, -98f);
        _subContent.rectTransform.sizeDelta = new Vector2(520f, 330f);
        _subContent.text =
            $"<size=29><b>DEPTH {_abyssDepth}</b></size>\n" +
            $"<color=#aaaeb6>{s.AbyssBracket.ToUpperInvariant()}  •  {playerCount} PLAYER{(playerCount == 1 ? "" : "S")}</color>\n\n" +
            $"<color=#dfc399><b>PARTY</b></color>\n{party}\n\n" +
            $"<color=#dfc399><b>ARENA</b></color>\n{(string.IsNullOrWhiteSpace(s.AbyssEntryArena) ? "Unavailable" : s.AbyssEntryArena)}";

        // Adds the notice panel to _subControls so that it is destroyed with the buttons on
        // rebuild or close.
        var notice = Box(_subWindow!.transform, "EntryNotice", new Vector2(590f, -104f), new Vector2(272f, 310f),
            Panel, new Vector2(0f, 1f));
        GrimoireSkin.ZalsavioPanel(notice);
        _subControls.Add(notice);
        TxtAt(notice.transform,
            "<color=#dfc399><b>ENTRY COST</b></color>\n<size=24>1 ABYSSAL KEY</size>\n\n" +
            "The leader pays once the run begins. A wipe or timeout does not refund it.\n\n" +
            "Party entry starts a 45-second ready check. Make room for physical rewards before entering.",
            new Vector2(18f, -22f), new Vector2(236f, 272f), 14, TextAnchor.UpperLeft, Color.white);

        // Copies the depth at build time, so the command sent always matches the depth shown on
        // the page.
        int confirmedDepth = _abyssDepth;
        var enter = Button(_subWindow.transform, "CONFIRM ENTRY", new Vector2(24f, -474f), new Vector2(180f, 36f),
            () => { CloseSubWindow(); CommandService.Send($".abyss start {confirmedDepth}"); });
        // Confirmation is allowed only when state says entry is possible, the player leads the
        // party, and the depth is within the party maximum.
        enter.GetComponent<Button>().interactable = s.CanEnterAbyss && s.AbyssIsLeader && confirmedDepth <= s.AbyssPartyMaximum;
        _subControls.Add(enter);
        _subControls.Add(Button(_subWindow.transform, "CANCEL", new Vector2(212f, -474f), new Vector2(130f, 36f), CloseSubWindow));
    }

    /// <summary>
    /// Confirmation page for abandoning the active run. The text and the enabled state follow
    /// AbyssRunActive at build time.
    /// </summary>
    private void BuildAbyssLeaveWindow(ZalsavioUiState s)
    {
        _subContent!.rectTransform.anchoredPosition = new Vector2(42f, -100f);
        _subContent.rectTransform.sizeDelta = new Vector2(510f, 310f);
        _subContent.text = s.AbyssRunActive
            ? $"<size=28><color=#ef9295><b>ABANDON DEPTH {s.AbyssRunDepth}?</b></color></size>\n\n" +
              "Leaving ends the run for the entire party and returns everyone to their saved locations.\n\n" +
              "Items already in your inventory are kept."
            : "There is no active Abyss run to leave.";

        var notice = Box(_subWindow!.transform, "LeaveNotice", new Vector2(590f, -104f), new Vector2(272f, 310f),
            new Color(0.075f, 0.041f, 0.047f, 0.99f), new Vector2(0f, 1f));
        _subControls.Add(notice);
        TxtAt(notice.transform,
            "<color=#ef9295><b>YOU WILL FORFEIT</b></color>\n\n" +
            "• Clear rewards\n• Leaderboard record\n• Depth progression\n• The spent Abyssal Key\n\n" +
            "Uncollected ground drops are cleared with the arena.",
            new Vector2(18f, -22f), new Vector2(236f, 272f), 15, TextAnchor.UpperLeft, Color.white);

        var leave = Button(_subWindow.transform, "CONFIRM LEAVE", new Vector2(24f, -474f), new Vector2(180f, 36f),
            () => { if (ZalsavioStateService.State.AbyssRunActive) CommandService.Send(".abyss leave"); CloseSubWindow(); });
        // Disabled when no run was active at the moment the page was built.
        leave.GetComponent<Button>().interactable = s.AbyssRunActive;
        _subControls.Add(leave);
        _subControls.Add(Button(_subWindow.transform, "STAY", new Vector2(212f, -474f), new Vector2(130f, 36f), CloseSubWindow));
    }

    /// <summary>
    /// Text-only catalogue of the four portal tiers. Levels and chances come from state; the
    /// material ranges are written into the text.
    /// </summary>
    private void BuildPortalLootWindow(ZalsavioUiState s)
    {
        // The fragment note depends on the DemonFragmentsEnabled flag. The Unstable and Fractured
        // lines always say "none".
        string fragments = s.DemonFragmentsEnabled ? "guaranteed on eligible clear*" : "requires Bloodcraft integration";
        // The P0 format prints a fraction as a whole percentage, so a chance of 0.25 appears as 25
        // percent with no decimals, using the current culture's percent style.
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

            "<color=#9990aa>Standard-loot rolls can repeat. Cores, Abyssal Keys, Hearts, Fragments and Essence are separate rewards per eligible player on successful clears. Keys go to your saved balance. *Fragments require Bloodcraft. Reliquary Essence by tier: 5–8 / 10–15 / 20–30 / 35–50.</color>";
    }
}
