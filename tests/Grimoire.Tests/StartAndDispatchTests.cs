/*
 * Exercises the plug-in from loading its settings through to routing server chat lines. StartTests
 * point the static Paths.ConfigPath at a new temporary folder and run Plugin.Load then Unload, so
 * each case reads only the file it wrote. CommandServiceTests and the Client-fixture classes share
 * static services, so Dispose resets CommandService and RelicStateService between tests.
 * Client.Server feeds lines as the server would, and any line that no service claims reaches the
 * console as game chat. UnloadTests disposes the fixture to check that path once the plug-in is
 * gone.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Grimoire;
using Grimoire.Services;
using ProjectM;
using UnityEngine;
using Xunit;

namespace Grimoire.Tests;

public sealed class StartTests
{
    // Loads the plug-in as the loader does, with the config folder holding one file, then unloads it.
    private static string Start(string file, string text)
    {
        // Each call gets its own folder, named with a GUID, so repeated starts never read a config
        // file left by another test.
        var folder = Path.Combine(Path.GetTempPath(), "grimoire-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, file), text);
        // Paths.ConfigPath is static and must be set before Load, because Load binds its settings
        // from whatever folder it points at.
        Paths.ConfigPath = folder;
        var plugin = new Plugin();
        plugin.Load();
        // After Unload the bound values can still be read through Plugin's static entries, which
        // is what the tests assert on.
        plugin.Unload();
        return folder;
    }

    [Fact]
    public void LegacySettingsAreCopiedAndUsedAndTheLegacyFileIsLeftAlone()
    {
        // The settings sit in the legacy file name. After start they must show through ToggleKey
        // and HudScale, be written into io.grimoire.cfg, and the legacy text must be left exactly
        // as written.
        const string legacy = "[Interface]\nToggleKey = F5\n[Appearance]\nHudScale = 1.2\n";
        var folder = Start("io.vrelics.ui.cfg", legacy);
        Assert.Equal((KeyCode.F5, 1.2f), (Plugin.ToggleKey.Value, Plugin.HudScale.Value));
        Assert.Contains("ToggleKey = F5", File.ReadAllText(Path.Combine(folder, "io.grimoire.cfg")));
        Assert.Equal(legacy, File.ReadAllText(Path.Combine(folder, "io.vrelics.ui.cfg")));
    }

    [Fact]
    public void APanelKeyOnTheLauncherKeyMovesBelowIt()
    {
        // With both keys on F8 the panel key drops one step to F7 and the launcher key keeps F8.
        // With both on F7 it drops to F6, so the step follows the launcher key rather than a fixed
        // fallback.
        Start("io.grimoire.cfg", "[Interface]\nToggleKey = F8\nLauncherToggleKey = F8\n");
        Assert.Equal((KeyCode.F7, KeyCode.F8), (Plugin.ToggleKey.Value, Plugin.LauncherToggleKey.Value));
        Start("io.grimoire.cfg", "[Interface]\nToggleKey = F7\nLauncherToggleKey = F7\n");
        Assert.Equal((KeyCode.F6, KeyCode.F7), (Plugin.ToggleKey.Value, Plugin.LauncherToggleKey.Value));
    }
}

public sealed class CommandServiceTests : IDisposable
{
    private readonly CommandWorld _world;

    public CommandServiceTests()
    {
        // LogSource is static and may already be set by an earlier test; ??= creates a source only
        // when none exists.
        Plugin.LogSource ??= new ManualLogSource("CommandServiceTests");
        _world = new CommandWorld();
    }

    public void Dispose()
    {
        // Both services keep static state, including the timing and answer tracking that the
        // refresh test depends on, so resetting here stops one test's history from leaking into
        // the next.
        CommandService.Reset();
        RelicStateService.Reset();
    }

    private string[] Sent() => _world.Sent();

    [Fact]
    public void SendLetsOnlyAllowedSingleLineCommandsOfUpTo240CharactersThrough()
    {
        // ".relic " is 7 characters, so with 233 x's this is exactly 240; the same text plus "x"
        // is 241.
        var longest = ".relic " + new string('x', 233);
        // Expected outcomes: the padded abyss command is trimmed and sent, .perk and .help are
        // refused, the two-line text is refused whole, 241 characters is refused and exactly 240
        // passes.
        foreach (var text in new[] { "  .abyss ready ", ".perk", ".help", ".relic equip a\n.help", longest + "x", longest })
            CommandService.Send(text);
        Assert.Equal(new[] { ".abyss ready", longest }, Sent());
    }

    [Fact]
    public void RefreshWaitsTenSecondsAndStopsAfterThreeUnansweredUntilASnapshot()
    {
        // The first Refresh sends ".relic ui 36" at once. The second, after 9.5 s, falls inside
        // the ten-second wait and sends nothing.
        CommandService.Refresh();
        Time.Advance(9.5f);
        CommandService.Refresh();
        Assert.Equal(new[] { ".relic ui 36" }, Sent());
        // Of the three refreshes spaced 10.5 s apart, only one more command goes out, for two in
        // all. The service then stays quiet while its requests go unanswered.
        for (var i = 0; i < 3; i++) { Time.Advance(10.5f); CommandService.Refresh(); }
        Assert.Equal(2, Sent().Length);
        // A minimal BEGIN/END frame with every count at zero is an answered snapshot; HandleLine
        // returns true for both lines because it claims them.
        Assert.True(RelicStateService.HandleLine("[RELIC:BEGIN]|Protocol=36;Sequence=1;Relics=0;ActiveSets=0;ActiveSynergies=0;SynergyCatalog=0;" +
            "Archetypes=0;LegendaryResonances=0;Titles=0;Themes=0;ShopOffers=0;OnlineTitles=0;Loadouts=0"));
        Assert.True(RelicStateService.HandleLine("[RELIC:END]"));
        // With the snapshot answered, Refresh may send again, and the test expects exactly one
        // command in the log.
        CommandService.Refresh();
        Assert.Single(Sent());
    }
}

public sealed class StartAndDispatchTests : IClassFixture<Client>
{
    [Fact]
    public void ClaimedChatLinesReachTheirServicesAndOnlyTheRestReachTheGameChat()
    {
        // The stat-page request and the aura-shop refresh are opened first, so the replies sent
        // below have something to answer.
        PerkShopStateService.Request("statlist 1", "stats");
        AuraShopStateService.Refresh();
        // The game's chat system prints each line that reaches it as "[Chat] text".
        var (console, output) = (Console.Out, new StringWriter());
        // Console output is captured to see which lines reached game chat; the finally block
        // restores it even if Server throws.
        Console.SetOut(output);
        try
        {
            // Five lines, one for each service plus one of plain text; only the plain welcome line
            // is expected on chat.
            Client.Server("[RELIC:ERROR]|Message64=T2xk",   // "Old"
                "=== Stat Keys Page 1/1 ===\nPhysicalPower [Physical Power +2%]",
                "=== Perk Aura Shop ===\nlevel | Level Aura | Owned | On | Lv 3",
                "[ZALSAVIO:RESOURCES]|VoidCores=12;VoidHearts=3;AbyssalKeys=4",
                "Welcome to the server!");
        }
        finally { Console.SetOut(console); }
        // Only lines beginning "[Chat]" are compared, so other console logging during dispatch
        // does not change the result.
        Assert.Equal(new[] { "[Chat] Welcome to the server!" }, output.ToString().Split('\n').Where(x => x.StartsWith("[Chat]")).Select(x => x.TrimEnd()));
        Assert.Equal("Old", RelicStateService.LastError);
        Assert.Equal(("PhysicalPower", "Physical Power +2%"), Assert.Single(PerkShopStateService.Stats));
        // The shop row "level | Level Aura | Owned | On | Lv 3" is stored under "level" as owned,
        // switched on, level 3.
        Assert.Equal((true, true, 3), AuraShopStateService.Auras["level"]);
        Assert.Equal(12, ZalsavioStateService.State.VoidCores);
    }

    [Fact]
    public void CastingStaysBlockedBrieflyAfterThePointerLeavesAPanelAndLongerWhileTheButtonIsHeld()
    {
        // Blocked runs frames minus one idle frames, asks for a primary cast, runs one more frame
        // and reads Interrupt, which the plug-in sets when it suppresses the cast.
        CommandService.TryGetLocal(out var em, out var character);
        // A cast asked for in one frame: true when the plug-in suppressed it.
        bool Blocked(int frames)
        {
            Client.Frames(frames - 1);
            em.SetComponentData(character, new EntityAbilityInput { CastInput = ButtonInputAction.Primary });
            Client.Frames(1);
            return em.GetComponentData<EntityAbilityInput>(character).Interrupt;
        }
        // F7 opens the Grimoire window; the second press at the end closes it again for the other
        // tests.
        Client.Key(KeyCode.F7);
        Assert.True(Client.Shows("Grimoire.Window"));
        // The screen centre is over the panel, and 1900,20 is away from it.
        Input.SetMouse(960, 540);
        Assert.True(Blocked(1));
        Input.SetMouse(1900, 20);
        Assert.True(Blocked(7));     // 0.1 s after leaving
        Assert.False(Blocked(6));    // 0.2 s
        Input.SetMouse(960, 540);
        Assert.True(Blocked(1));
        // Holding the button lengthens the block: 31 frames after leaving the cast is still
        // stopped, and after 18 more it is not.
        Input.SetMouseButton(0, true);
        Input.SetMouse(1900, 20);
        Assert.True(Blocked(31));    // 0.5 s with the button held
        Assert.False(Blocked(18));   // 0.8 s
        Input.SetMouseButton(0, false);
        Client.Key(KeyCode.F7);
    }
}

public sealed class UnloadTests : IClassFixture<Client>
{
    private readonly Client _client;

    public UnloadTests(Client client) => _client = client;

    [Fact]
    public void AfterUnloadFramesRebuildNothingAndServerLinesReachTheGameChat()
    {
        _client.Dispose();   // Plugin.Unload
        var (console, output) = (Console.Out, new StringWriter());
        Console.SetOut(output);
        try { Client.Server("[RELIC:ERROR]|Message64=T2xk"); }
        finally { Console.SetOut(console); }
        // Once unloaded, the relic error line is no longer claimed and reaches chat unchanged.
        Assert.Contains("[Chat] [RELIC:ERROR]|Message64=T2xk", output.ToString());
        // A frame that ran Plugin.TickUi would have built the Grimoire host and its canvases again.
        Assert.DoesNotContain(GameObject.AllObjects, g => g.name.StartsWith("Grimoire") && g.GetComponent<Canvas>() != null);
    }
}
