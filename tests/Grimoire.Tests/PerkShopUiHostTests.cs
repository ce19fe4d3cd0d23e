/*
 * Tests the PerkShop window against the shared Client fixture: every test opens the window from
 * the launcher strip, feeds replies to PerkShopStateService or AuraShopStateService by hand, and
 * checks both the visible text and the .perk commands sent. Dispose returns to the STATS tab,
 * closes the window and resets both services, so each test starts on the first tab with no cached
 * replies.
 */
using System;
using System.Linq;
using Grimoire;
using Grimoire.Services;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Grimoire.Tests;

public sealed class PerkShopUiHostTests : IClassFixture<Client>, IDisposable
{
    // Each test opens the window from the launcher strip, as a player does.
    public PerkShopUiHostTests()
    {
        Client.Sent.Clear();
        Client.Click("PERKSHOP");
    }

    public void Dispose()
    {
        // Returns to the first tab before closing, so the next opening requests statlist 1 again.
        Click("STATS");
        Client.Click("PERKSHOP");
        PerkShopStateService.Reset();
        AuraShopStateService.Reset();
    }

    private static GameObject Window => GameObject.AllObjects.First(g => g.name == "PerkShop.Window");

    private static string Shown() => string.Join("\n", Window.GetComponentsInChildren<Text>(false).Select(t => t.text));

    /// <summary>
    /// Matches the first active button whose text contains the label, so a short label such as "▶"
    /// must be unique on screen.
    /// </summary>
    private static void Click(string label) =>
        Window.GetComponentsInChildren<Button>(false).First(b => b.GetComponentInChildren<Text>().text.Contains(label)).onClick.Invoke();

    // The PerkShop commands sent since the last call.
    private static string[] Sent()
    {
        // One frame flushes anything the clicks queued before Sent is read and then cleared.
        Client.Frames(1);
        var sent = Client.Sent.Where(x => x.StartsWith(".perk")).ToArray();
        Client.Sent.Clear();
        return sent;
    }

    [Fact]
    public void OpeningRequestsTheTabAndItsReplyShowsInTheWindow()
    {
        Assert.Equal(new[] { ".perk statlist 1" }, Sent());
        // HandleLine returns true for a reply it takes, here the stat list the opening asked for.
        Assert.True(PerkShopStateService.HandleLine("=== Stat Keys Page 1/2 ===\nPhysicalPower [Physical Power +2%]"));
        Assert.Contains("Physical Power +2%", Shown());
        Assert.Contains("Page 1/2", Shown());
    }

    [Fact]
    public void RowsAndButtonsSendTheirCommands()
    {
        // Nine filler rows ahead of PhysicalPower push it onto a second local page, so ▶ is needed
        // before it can be clicked.
        PerkShopStateService.HandleLine("=== Stat Keys Page 1/2 ===" + string.Concat(Enumerable.Range(1, 9).Select(i => $"\nS{i} [S]")) + "\nPhysicalPower [Physical Power +2%]");
        Click("▶");
        Click("PhysicalPower");
        PerkShopStateService.HandleLine("=== Stat: PhysicalPower ===\nCost: 50 Essence");
        Click("BUY");
        Click("▶");
        Click("AURAS");
        // The first ▶ only pages through rows already received and sends nothing; the second asks
        // the server for its page 2, and the AURAS tab asks for aura status.
        Assert.Equal(new[] { ".perk statlist 1", ".perk statinfo PhysicalPower", ".perk statbuy PhysicalPower", ".perk statlist 2", ".perkaura status" }, Sent());
        Assert.True(AuraShopStateService.HandleLine("=== Perk Aura Shop ===\nlevel | Level Aura | Owned | On | Lv 3"));
        Assert.Contains("LEVEL AURA", Shown());
        Assert.Contains("Owned · On · Lv 3", Shown());
    }

    [Fact]
    public void PacksArePagedByKeyGroup()
    {
        Click("PACKS");
        // Ten p2_ keys, a p10_ key and warlord; Titan is absent from page 1 although Bruiser is on
        // it, so different key groups don't share a page, and the list spans three pages.
        PerkShopStateService.HandleLine("=== Pack Keys (1/1) ===\np2_bruiser - Bruiser\np10_titan - Titan\nwarlord - Warlord" + string.Concat(Enumerable.Range(1, 9).Select(i => $"\np2_x{i} - X")));
        Assert.Contains("Bruiser", Shown());
        Assert.DoesNotContain("Titan", Shown());
        Click("▶");
        Click("p2_x9");
        Click("BUY");
        Assert.Contains(".perk packbuy p2_x9", Sent());
        Click("▶");
        Click("▶");
        Assert.Contains("Warlord", Shown());
        Assert.Contains("Page 3/3", Shown());
    }

    [Fact]
    public void LateReplyIsLeftAlone()
    {
        // The reply comes 9 s after the opening request and is refused, so the window keeps its
        // earlier text.
        Time.Advance(9f);
        Assert.False(PerkShopStateService.HandleLine("=== Stat Keys Page 1/1 ===\nGhost [Ghost +1]"));
        Assert.DoesNotContain("Ghost", Shown());
    }

    [Fact]
    public void DraggingTheHeaderGripSavesTheWindowOffset()
    {
        // The 820x560 window sits at the centre of the 1920x1080 screen; its grip's centre is at
        // (960 + 333, 540 + 247).
        Input.SetMouse(1293, 787); Input.SetMouseButton(0, true);
        Client.Frames(1);
        Input.SetMouse(1193, 707);
        Client.Frames(1);
        Input.SetMouseButton(0, false);
        Client.Frames(1);
        Assert.Equal(-100f, Plugin.PerkShopWindowX.Value);
        Assert.Equal(-80f, Plugin.PerkShopWindowY.Value);
    }
}
