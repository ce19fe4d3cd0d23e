/*
 * Drives the damage meter through the shared Client fixture. Each test creates entities carrying
 * ScrollingCombatTextMessage, one per hit, then runs frames so the meter picks them up. It then
 * checks the screen text, DamageMeterService.Current or the commands in Client.Sent. The
 * constructor runs before every test. It finds the local character, registers names for a dummy
 * prefab and the Slash ability, and spawns a dummy. It also clears leftover combat text, the meter
 * and the sent log, so no test sees another test's hits.
 */
using System.Linq;
using Grimoire.Services;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace Grimoire.Tests;

public sealed class DamageMeterTests : IClassFixture<Client>
{
    /// <summary>
    /// These are the damage-type GUIDs written into a hit's Type, and the meter counts a hit of
    /// type Crit as a crit.
    /// </summary>
    private const int Physical = 1185773513, Crit = 71612833;
    private static readonly PrefabGUID Slash = new(-328302080);
    private readonly EntityManager _em;
    private readonly Entity _character, _dummy;

    public DamageMeterTests()
    {
        CommandService.TryGetLocal(out _em, out _character);
        CommandService.TryGetWorld(out var world);
        // The meter reads prefab names from this map, and the system is created if the world does
        // not have it yet.
        var names = (world.GetExistingSystemManaged<PrefabCollectionSystem>() ?? world.CreateSystemManaged<PrefabCollectionSystem>())._PrefabLookupMap.Names;
        var dummy = new PrefabGUID(-1749304196);
        names[dummy] = "CHAR_TargetDummy_Footman";
        names[Slash] = "AB_Vampire_GreatSword_Primary_Moving_Hit";
        _dummy = _em.CreateEntity();
        _em.AddComponentData(_dummy, dummy);
        // The game removes combat text soon after showing it; the meter then forgets it too.
        foreach (var text in _em.CreateEntityQuery(ComponentType.ReadOnly<ScrollingCombatTextMessage>()).ToEntityArray(Unity.Collections.Allocator.Temp))
            _em.DestroyEntity(text);
        DamageMeterService.Reset();
        Client.Sent.Clear();
    }

    // The combat text the game shows for one hit.
    private void Hit(Entity source, Entity target, float value, int type = Physical) =>
        _em.AddComponentData(_em.CreateEntity(), new ScrollingCombatTextMessage
        {
            Source = new NetworkedEntity { _Entity = source }, Target = new NetworkedEntity { _Entity = target },
            SourceObjectType = Slash, Type = new PrefabGUID(type), Value = value,
        });

    [Fact]
    public void HitsOnATargetShowALiveFightThatResetClears()
    {
        Client.Key(KeyCode.F9);
        Hit(_character, _dummy, 120);
        Hit(_character, _dummy, 300, Crit);
        Client.Frames(30);
        Assert.Contains("LIVE FIGHT", Client.Screen());
        // One of the two hits used the Crit type, which gives one crit, and the ability line shows
        // the name registered for Slash.
        Assert.Contains("2 hits  •  1 crits", Client.Screen());
        Assert.Contains("Primary Moving Hit", Client.Screen());

        Client.Click("RESET");
        Assert.Contains("Waiting for your next hit", Client.Screen());
        Client.Key(KeyCode.F9);
    }

    [Fact]
    public void OnlyOwnDamageOnCombatTargetsCountsEachTextOnceAndMinionsShareALine()
    {
        var player = _em.CreateEntity();
        _em.AddComponentData(player, new PlayerCharacter());
        _em.AddComponentData(player, new PrefabGUID(1));
        var minion = _em.CreateEntity();
        _em.AddComponentData(minion, new EntityOwner { Owner = _character });
        _em.AddComponentData(minion, new Minion());
        // The hit on another player's character and the hit of an unknown type are both left out.
        // Only the minion's 40 counts, because the minion is owned by the character.
        Hit(_character, player, 100);
        Hit(_character, _dummy, 50, type: 12345);
        Hit(minion, _dummy, 40);
        Client.Frames(10);

        Assert.Equal((40d, 1), (DamageMeterService.Current.Damage, DamageMeterService.Current.Hits));
        Assert.Equal(new[] { "Familiars / minions" }, DamageMeterService.Current.Sources.Keys);
    }

    [Fact]
    public void AbyssRunReportsEveryTwoSecondsShowsThePartyAndEndsWithTheRun()
    {
        Client.Server("[ZALSAVIO:ABYSS_STATE]|Run=run-77;Depth=7;Active=1");
        Client.Frames(1);
        Hit(_character, _dummy, 500);
        Client.Frames(125);
        // The expected list holds a report of 0 before the hit is counted and a report of 500
        // after it.
        Assert.Equal(new[] { ".abyss dpsreport run-77 0", ".abyss dpsreport run-77 500" },
            Client.Sent.Where(x => x.StartsWith(".abyss dpsreport")));

        // Rows "Vlad|52000|1733.3" and "Mina|31000|1033".
        Client.Server("[ZALSAVIO:ABYSS_DPS]|Run=run-77;PartyDps=2766.3;Rows64=VmxhZHw1MjAwMHwxNzMzLjMKTWluYXwzMTAwMHwxMDMz");
        Client.Frames(30);
        Assert.Contains("<b>Vlad</b>", Client.Screen());
        Assert.Contains("<b>Mina</b>", Client.Screen());

        Client.Server("[ZALSAVIO:ABYSS_VICTORY]|Depth=7;Bracket=Duo;ClearTime=185.5");
        Client.Frames(1);
        Assert.DoesNotContain("LIVE ABYSS RUN", Client.Screen());
    }
}
