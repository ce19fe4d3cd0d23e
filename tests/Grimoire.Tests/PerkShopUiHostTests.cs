using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Grimoire;
using Grimoire.Services;
using Grimoire.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Grimoire.Tests;

public sealed class PerkShopUiHostTests : IDisposable
{
    private readonly CommandWorld _world;
    private readonly PerkShopUiHost _host;

    public PerkShopUiHostTests()
    {
        Plugin.LogSource ??= new ManualLogSource("PerkShopUiHostTests");
        var config = new ConfigFile(Path.Combine(Path.GetTempPath(), "perkshop-tests-" + Guid.NewGuid() + ".cfg"), false);
        Plugin.PerkShopWindowX = config.Bind("Appearance", "PerkShopWindowX", 0f);
        Plugin.PerkShopWindowY = config.Bind("Appearance", "PerkShopWindowY", 0f);
        _world = new CommandWorld();
        _host = new GameObject("Grimoire.Host").AddComponent<PerkShopUiHost>();
        _host.Initialize();
        _host.ToggleWindow();
    }

    public void Dispose()
    {
        _host.Shutdown();
        CommandService.Reset();
        PerkShopStateService.Reset();
        AuraShopStateService.Reset();
    }

    private static GameObject Window => GameObject.AllObjects.First(g => g.name == "PerkShop.Window");

    private static string Shown() => string.Join("\n", Window.GetComponentsInChildren<Text>(false).Select(t => t.text));

    private static void Click(string label) =>
        Window.GetComponentsInChildren<Button>(false).First(b => b.GetComponentInChildren<Text>().text.Contains(label)).onClick.Invoke();

    private string[] Sent() => _world.Sent();

    [Fact]
    public void OpeningRequestsTheTabAndItsReplyShowsInTheWindow()
    {
        Assert.Equal(new[] { ".perk statlist 1" }, Sent());
        Assert.True(PerkShopStateService.HandleLine("=== Stat Keys Page 1/2 ===\nPhysicalPower [Physical Power +2%]"));
        Assert.Contains("Physical Power +2%", Shown());
        Assert.Contains("Page 1/2", Shown());
    }

    [Fact]
    public void RowsAndButtonsSendTheirCommands()
    {
        PerkShopStateService.HandleLine("=== Stat Keys Page 1/2 ===" + string.Concat(Enumerable.Range(1, 9).Select(i => $"\nS{i} [S]")) + "\nPhysicalPower [Physical Power +2%]");
        Click("▶");
        Click("PhysicalPower");
        PerkShopStateService.HandleLine("=== Stat: PhysicalPower ===\nCost: 50 Essence");
        Click("BUY");
        Click("▶");
        Click("AURAS");
        Assert.Equal(new[] { ".perk statlist 1", ".perk statinfo PhysicalPower", ".perk statbuy PhysicalPower", ".perk statlist 2", ".perkaura status" }, Sent());
        Assert.True(AuraShopStateService.HandleLine("=== Perk Aura Shop ===\nlevel | Level Aura | Owned | On | Lv 3"));
        Assert.Contains("LEVEL AURA", Shown());
        Assert.Contains("Owned · On · Lv 3", Shown());
    }

    [Fact]
    public void PacksArePagedByKeyGroup()
    {
        Click("PACKS");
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
    public void ForeignOrLateReplyIsLeftAlone()
    {
        Assert.False(PerkShopStateService.HandleLine("=== Buff Keys Page 1/1 ===\nswift [Swiftness]"));
        Time.Advance(9f);
        Assert.False(PerkShopStateService.HandleLine("=== Stat Keys Page 1/1 ===\nGhost [Ghost +1]"));
        Assert.DoesNotContain("Swiftness", Shown());
        Assert.DoesNotContain("Ghost", Shown());
    }

    [Fact]
    public void DraggingTheHeaderGripSavesTheWindowOffset()
    {
        // The 820x560 window sits at the centre of the 1920x1080 screen; its grip's centre is at
        // (960 + 333, 540 + 247).
        Input.SetMouse(1293, 787); Input.SetMouseButton(0, true);
        _host.Tick(); Input.EndFrame();
        Input.SetMouse(1193, 707);
        _host.Tick();
        Input.SetMouseButton(0, false);
        _host.Tick();
        Assert.Equal(-100f, Plugin.PerkShopWindowX.Value);
        Assert.Equal(-80f, Plugin.PerkShopWindowY.Value);
    }
}
