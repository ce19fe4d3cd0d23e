/*
 * Tests the parsers that turn server chat into client state without any UI: ZalsavioStateService
 * for [ZALSAVIO:...] lines, PerkShopStateService (aliased Perk) and AuraShopStateService for the
 * PerkShop text replies, plus ZalsavioKeyboardCaptureService. CommandWorld records the commands
 * each request sends, and Sent returns them. The services are static, so the constructor resets
 * them before a test and Dispose after it. Perk requests open a wait: a reply is taken only while
 * one is pending and not yet ended by an action, a terminal line or the time limit.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Grimoire;
using Grimoire.Models;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Perk = Grimoire.Services.PerkShopStateService;

namespace Grimoire.Tests;

public sealed class ServerLineTests : IDisposable
{
    private readonly CommandWorld _world;
    private static ZalsavioUiState State => ZalsavioStateService.State;

    public ServerLineTests()
    {
        Plugin.LogSource ??= new ManualLogSource("ServerLineTests");
        // Resets first, so state left by any earlier test class can't affect this one.
        Dispose();
        _world = new CommandWorld();
    }

    public void Dispose()
    {
        ZalsavioStateService.Reset();
        Perk.Reset();
        AuraShopStateService.Reset();
        ZalsavioKeyboardCaptureService.Release();
        CommandService.Reset();
    }

    private static string B(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static void Z(params string[] lines)
    {
        foreach (var line in lines) Assert.True(ZalsavioStateService.HandleLine(line));
    }

    private string[] Sent() => _world.Sent();

    [Fact]
    public void AuraSnapshotReachesStateOnlyThroughACompleteEndOfItsRevision()
    {
        // Revision 5 is announced with one owned aura and one selected.
        Z("[ZALSAVIO:WEAPON_AURA_BEGIN]|AuraProtocol=4;Revision=5;Catalog=16;Owned=1;Selected=1",
            "[ZALSAVIO:WEAPON_AURA_ROW]|Revision=5;Class=Greatsword;Id64=" + B("VoidforgedGreatsword") + ";Owned=1;Selected=1",
            "[ZALSAVIO:WEAPON_AURA_ROW]|Revision=4;Class=Spear;Id64=" + B("VoidforgedSpear") + ";Owned=1");
        // Rows are held back until the END of the same revision.
        Assert.Empty(State.UnlockedWeaponAppearances);
        Z("[ZALSAVIO:WEAPON_AURA_END]|Revision=5");
        Assert.Equal(new[] { "VoidforgedGreatsword" }, State.UnlockedWeaponAppearances);
        // A snapshot announcing two owned auras but carrying one is dropped whole.
        Z("[ZALSAVIO:WEAPON_AURA_BEGIN]|AuraProtocol=4;Revision=6;Catalog=16;Owned=2;Selected=1",
            "[ZALSAVIO:WEAPON_AURA_ROW]|Revision=6;Class=Spear;Id64=" + B("VoidforgedSpear") + ";Owned=1;Selected=1",
            "[ZALSAVIO:WEAPON_AURA_END]|Revision=6");
        // The selection from revision 5 survives the discarded snapshot.
        Assert.Equal("VoidforgedGreatsword", Assert.Single(State.SelectedWeaponAppearances).Value);
    }

    [Fact]
    public void HeaderLinesEmptyTheirListBeforeTheRowsRefillIt()
    {
        Z("[ZALSAVIO:TELEPORT_DESTINATION]|Portal=a", "[ZALSAVIO:ABYSS_LEADERBOARD_ROW]|Entry=e-1");
        // TELEPORT_STATE empties the destinations and ABYSS_LEADERBOARD_BEGIN empties the
        // leaderboard, so only b and e-2 remain.
        Z("[ZALSAVIO:TELEPORT_STATE]|Enabled=1", "[ZALSAVIO:TELEPORT_DESTINATION]|Portal=b",
            "[ZALSAVIO:ABYSS_LEADERBOARD_BEGIN]", "[ZALSAVIO:ABYSS_LEADERBOARD_ROW]|Entry=e-2");
        Assert.Equal("b", Assert.Single(State.TeleportDestinations).Key);
        Assert.Equal("e-2", Assert.Single(State.AbyssLeaderboard).Entry);
    }

    [Fact]
    public void OnlyWellFormedZalsavioLinesAreClaimed()
    {
        var changed = 0;
        Action onChanged = () => changed++;
        ZalsavioStateService.Changed += onChanged;
        Assert.False(ZalsavioStateService.HandleLine("[RELIC:END]"));
        Assert.False(ZalsavioStateService.HandleLine("[ZALSAVIO:ADMIN|Admin=1"));
        // The tag is matched case-insensitively, and the kind too; this is the only claimed line,
        // hence one Changed.
        Assert.True(ZalsavioStateService.HandleLine("[zalsavio:admin]|Admin=1"));
        ZalsavioStateService.Changed -= onChanged;
        Assert.Equal(1, changed);
        Assert.True(State.IsAdmin);
    }

    [Fact]
    public void Base64FieldsDecodeUnpaddedAndLayeredTextAndKeepPlainText()
    {
        // Site64 is unpadded Base64, Region64 is encoded twice and decodes through both layers,
        // and Status64 isn't valid Base64 and is kept as it is.
        Z("[ZALSAVIO:TELEPORT_DESTINATION]|Portal=p;Site64=QmFuZGl0IENhbXA;Region64=" + B(B("Farbane Woods by Dunley Farmlands")) + ";Status64=Ready");
        var destination = State.TeleportDestinations["p"];
        Assert.Equal(("Bandit Camp", "Farbane Woods by Dunley Farmlands", "Ready"), (destination.Site, destination.Region, destination.Status));
    }

    [Fact]
    public void ReadyPopupSplitsItsNamesOnBars()
    {
        AbyssReadyPopupUiState popup = null;
        Action<AbyssReadyPopupUiState> onReady = x => popup = x;
        ZalsavioStateService.ReadyPopupReceived += onReady;
        // Names arrive as one bar-separated string and come out as separate array entries.
        Z("[ZALSAVIO:ABYSS_READY_POPUP]|Members64=" + B("Vlad|Mina") + ";Ready64=" + B("Mina"));
        ZalsavioStateService.ReadyPopupReceived -= onReady;
        Assert.Equal(new[] { "Vlad", "Mina" }, popup.Members);
        Assert.Equal("Mina", Assert.Single(popup.Ready));
    }

    [Fact]
    public void PackListFollowsItsNextPageOnceAndSkipsRepeatedKeys()
    {
        Perk.RequestPackCatalog();
        Assert.True(Perk.HandleLine("=== Pack Keys (1/2) ===\np2_bruiser - Bruiser"));
        // The reply for page 1 of 2 requests page 2 once; HTML bold tags around the header are
        // stripped, and P2_BRUISER matches an existing key ignoring case and is skipped.
        Assert.True(Perk.HandleLine("<b>=== Pack Keys (2/2) ===</b>\nP2_BRUISER - Bruiser\nwarlord - Warlord"));
        // With both pages in and no request pending, a further page is refused.
        Assert.False(Perk.HandleLine("=== Pack Keys (2/2) ===\nghost - Ghost"));
        Assert.Equal(new[] { ".perk packlist 1", ".perk packlist 2" }, Sent());
        Assert.Equal(new[] { "p2_bruiser", "warlord" }, Perk.Packs.Select(p => p.Key));
    }

    [Fact]
    public void StatusPagesFillTheirSectionsUntilTheNextSnapshotIsRequested()
    {
        Perk.RequestStatusSnapshot();
        // Each section heading starts a list filled by the lines below it; page 1 of 2 triggers
        // the request for page 2.
        Perk.HandleLine("=== PerkShop Status Page 1/2 ===\nBuff Slots: 1/3\nActive Packs:\np2_bruiser\nStat Slots:\n2/5\nPurchased Stats:\nPhysicalPower +4%");
        Perk.HandleLine("=== PerkShop Status Page 2/2 ===\nAdmin Flat Stats:\nnone\nCurrent Combined Stat Totals:\nPhysicalPower +4%");
        Assert.Equal(new[] { ".perk status 1", ".perk status 2" }, Sent());
        Assert.Equal(("1/3", "2/5"), (Perk.BuffSlots, Perk.StatSlots));
        Assert.Equal(new[] { "p2_bruiser" }, Perk.ActivePacks);
        // A section reading only "none" stays empty.
        Assert.Empty(Perk.AdminStats);
        Assert.Equal(new[] { "PhysicalPower +4%", "PhysicalPower +4%" }, Perk.PurchasedStats.Concat(Perk.CombinedStats));
        // A new snapshot request clears the sections before any reply arrives.
        Perk.RequestStatusSnapshot();
        Assert.Empty(Perk.PurchasedStats);
    }

    [Fact]
    public void ATerminalReplyAnActionOrADetailReplyEndsTheWait()
    {
        Perk.RequestBuffCatalog();
        // A plain line with no table ends the wait and becomes Feedback.
        Assert.True(Perk.HandleLine("No buffs configured."));
        Assert.Equal("No buffs configured.", Perk.Feedback);
        Perk.RequestBuffCatalog();
        Perk.Request("statlist 1", "stats");
        // The action request ends the wait for the stat list, so its reply below is refused.
        Perk.Request("statbuy PhysicalPower", "action");
        Assert.False(Perk.HandleLine("=== Stat Keys Page 1/1 ===\nPhysicalPower [Physical Power +2%]"));
        Perk.Request("packinfo p2_bruiser", "packdetail");
        // A detail reply is taken and ends the wait, so the stat detail that follows is refused.
        Assert.True(Perk.HandleLine("Pack: p2_bruiser\nStats: Physical Power"));
        Assert.False(Perk.HandleLine("=== Stat: PhysicalPower ==="));
        Assert.Equal(new[] { ".perk bufflist 1", ".perk statlist 1", ".perk statbuy PhysicalPower", ".perk packinfo p2_bruiser" }, Sent());
        Assert.StartsWith("Pack: p2_bruiser", Perk.Detail);
    }

    [Fact]
    public void AuraShopTakesOneTimelyReplyAndOnlyItsLevelAndInkRows()
    {
        const string Ink = "=== Perk Aura Shop ===\nink | Ink Aura | Owned | On | Lv 1";
        AuraShopStateService.Refresh();
        Assert.False(AuraShopStateService.HandleLine("Welcome back"));
        // Only the level and ink rows are kept, and only with all five columns, so this ink row
        // without On and Lv is dropped too.
        Assert.True(AuraShopStateService.HandleLine("=== Perk Aura Shop ===\nlevel | Level Aura | Locked | Off | Lv 0\nshadow | Shadow Aura | Owned | On | Lv 2\nink | Ink Aura | Owned"));
        // One reply per Refresh: a second table after the first is refused.
        Assert.False(AuraShopStateService.HandleLine(Ink));
        Assert.Equal("level", Assert.Single(AuraShopStateService.Auras).Key);
        AuraShopStateService.Refresh();
        // Nine seconds after Refresh the reply is too late, and the shop counts as unavailable.
        Time.Advance(9f);
        Assert.False(AuraShopStateService.HandleLine(Ink));
        Assert.False(AuraShopStateService.Available);
    }

    [Fact]
    public void KeyboardCaptureHoldsOnlyNonMovementKeyboardActionsAndGivesThemBack()
    {
        var move = new InputActionMap("Movement").AddAction("Strafe", "<Keyboard>/a");
        var interact = new InputActionMap("Gameplay").AddAction("Interact", "<Keyboard>/f");
        var attack = interact.actionMap.AddAction("Attack", "<Mouse>/leftButton");
        foreach (var action in new[] { move, interact, attack }) action.Enable();
        // Capturing disables only keyboard actions outside the Movement map; the mouse action
        // stays enabled.
        ZalsavioKeyboardCaptureService.Tick(true);
        Assert.Equal((true, false, true), (move.enabled, interact.enabled, attack.enabled));
        // Releasing enables again the actions the capture disabled.
        ZalsavioKeyboardCaptureService.Tick(false);
        Assert.True(interact.enabled);
        foreach (var action in new[] { move, interact, attack }) action.Disable();
    }
}
