/*
 * Tests how RelicStateService builds its state from the [RELIC:...] lines of a frame: BEGIN opens
 * a frame and announces counts, the rows fill it, and END commits it only when the rows match
 * those counts. A committed frame raises Changed once, which the tests count in _changed. Notices,
 * action replies and errors go to their own events or LastError, and codex parts are kept across
 * frames. Each test starts and ends with Reset and unsubscribes, because the service is static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Grimoire;
using Grimoire.Models;
using Grimoire.Services;
using Xunit;

namespace Grimoire.Tests;

public sealed class RelicStateServiceTests : IDisposable
{
    private static string B(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    // A frame as the server sends it: frost_heart's values span two lines.
    private static readonly string[] Frame =
    {
        "[RELIC:BEGIN]|Protocol=36;Sequence=1;PlayerName64=" + B("Vlad") + ";IsAdmin=0;Capabilities=codex,zalsavio;Essence=140;Slots=3;" +
            "Relics=2;ActiveSets=0;ActiveSynergies=0;SynergyCatalog=0;Archetypes=0;LegendaryResonances=0;Titles=1;Themes=1;ShopOffers=1;OnlineTitles=1;Loadouts=1",
        "[RELIC:PLAYER]|HuntEssenceRewards=10,20,35",
        "[RELIC:RELIC]|Id=ember_crown;RelicName64=" + B("Ember Crown") + ";Tier=2;Copies=2;Equipped=1;AffixValue=0.08",
        "[RELIC:RELIC]|Id=frost_heart;RelicName64=" + B("Frost Heart") + ";Tier=3;Evolution64=" + B("Glacial Tyrant"),
        "[RELIC:RELIC]|Id=frost_heart;AspectUnlocked=1;AspectStat=SpellPower;ExcludedImprintStatIds=PhysicalPower,MovementSpeed",
        "[RELIC:TITLE]|Title64=" + B("Relic Keeper") + ";Category=Ascended Relics;Rarity=Silver",
        "[RELIC:THEME]|Name64=" + B("Blood Moon"),
        "[RELIC:OFFER]|Id=theme_bloodmoon;Name64=" + B("Theme: Blood Moon") + ";Category=Grimoire;Cost=40;Eligible=1",
        "[RELIC:ONLINE_TITLE]|Player64=" + B("Mina") + ";Title64=" + B("Relic Warden") + ";Category=Ascended Relics;Rarity=Blue",
        "[RELIC:LOADOUT]|Name64=" + B("Frost Build") + ";RelicIds=frost_heart,ember_crown",
        "[RELIC:END]",
    };

    /// <summary>
    /// How many times Changed fired during the current test.
    /// </summary>
    private int _changed;

    public RelicStateServiceTests()
    {
        // Set only if no earlier test set it, since the service logs through this shared source.
        Plugin.LogSource ??= new ManualLogSource("RelicStateServiceTests");
        RelicStateService.Reset();
        RelicStateService.Changed += OnChanged;
    }

    public void Dispose()
    {
        RelicStateService.Changed -= OnChanged;
        RelicStateService.Reset();
    }

    private void OnChanged() => _changed++;

    private static void Feed(IEnumerable<string> lines)
    {
        // Every line of a frame must be claimed, including rows that end up ignored.
        foreach (var line in lines)
            Assert.True(RelicStateService.HandleLine(line));
    }

    [Fact]
    public void SnapshotFrameFillsTheStateTheScreensRead()
    {
        Feed(Frame);

        var state = RelicStateService.State;
        // One complete frame raises Changed once, not once per line.
        Assert.Equal(1, _changed);
        Assert.Equal(36, state.ProtocolVersion);
        Assert.Equal(2, state.ExpectedRelics);
        Assert.Equal("Vlad", state.PlayerName);
        Assert.False(state.IsAdmin);
        Assert.Contains("zalsavio", state.Capabilities);
        Assert.Equal(new[] { 10, 20, 35 }, state.HuntEssenceRewards);
        Assert.Equal(2, state.Relics.Count);
        // Relic ids are looked up case-insensitively, so EMBER_CROWN finds ember_crown.
        Assert.True(state.Relics["EMBER_CROWN"].Equipped);
        Assert.Equal(0.08f, state.Relics["ember_crown"].AffixValue);
        var frost = state.Relics["frost_heart"];
        Assert.Equal("Glacial Tyrant", frost.Evolution);
        Assert.Equal("SpellPower", frost.AspectStat);
        // The second frost_heart row adds these fields to the first without clearing its name,
        // tier or evolution.
        Assert.Equal(new[] { "PhysicalPower", "MovementSpeed" }, frost.ExcludedImprintStatIds);
        Assert.Equal("Ascended Relics", state.TitleCategories["Relic Keeper"]);
        Assert.Equal("Silver", state.TitleRarities["Relic Keeper"]);
        Assert.Equal("Blood Moon", Assert.Single(state.AvailableThemes));
        Assert.Equal("Theme: Blood Moon", Assert.Single(state.ShopOffers).Name);
        Assert.Equal(new OnlineTitleUiState("Mina", "Relic Warden", "Ascended Relics", "Blue"), Assert.Single(state.OnlineTitles));
        Assert.Equal(new[] { "frost_heart", "ember_crown" }, Assert.Single(state.Loadouts).RelicIds);
    }

    [Fact]
    public void FrameWhoseCountsDoNotMatchChangesNothing()
    {
        Feed(Frame);
        // One relic line lost: the frame announces two relics but carries one.
        Feed(Frame.Select(x => x.Replace("Essence=140", "Essence=999"))
            .Where(x => !x.Contains("Id=ember_crown")));
        // Rows outside an open frame and an END without a BEGIN are consumed and ignored.
        Feed(new[] { "[RELIC:THEME]|Name64=" + B("Solar"), "[RELIC:END]" });

        Assert.Equal(1, _changed);
        Assert.Equal(140, RelicStateService.State.Essence);
        Assert.Equal(2, RelicStateService.State.Relics.Count);
        Assert.Equal("Blood Moon", Assert.Single(RelicStateService.State.AvailableThemes));
    }

    [Fact]
    public void OnlyRelicLinesAreClaimed()
    {
        Assert.False(RelicStateService.HandleLine("[ZALSAVIO:ADMIN]|Admin=1"));
        Assert.False(RelicStateService.HandleLine("=== Perk Aura Shop ==="));
        // Without "]|" the line is not a relic line; the tag is matched case-insensitively, and
        // unknown kinds are still claimed so they don't reach other handlers.
        Assert.False(RelicStateService.HandleLine("[RELIC:BEGIN|Relics=0"));
        Assert.True(RelicStateService.HandleLine("[relic:SOMETHING_NEW]|X=1"));
    }

    [Fact]
    public void NoticeActionAndErrorLinesReachTheirListeners()
    {
        RelicNoticeUiState notice = null;
        (string Message, string Severity) action = default;
        Action<RelicNoticeUiState> onNotice = x => notice = x;
        Action<string, string> onAction = (m, s) => action = (m, s);
        RelicStateService.NoticeReceived += onNotice;
        RelicStateService.ActionMessageReceived += onAction;
        // Listeners are removed in finally so a failing line can't leave them attached to the
        // static events.
        try
        {
            Feed(new[]
            {
                "[RELIC:NOTICE]|Major=1;RelicName64=" + B("Frost Heart") + ";Message64=" + B("Frost Heart — Overcharged proc"),
                "[RELIC:ACTION]|Severity=SUCCESS;Message64=" + B("Frostmaw Trial started. Defeat Wolf, Bear before 12:04 UTC. Keep it."),
                "[RELIC:ERROR]|Message64=" + B("Reliquary protocol 40 needs a newer Grimoire."),
            });
        }
        finally
        {
            RelicStateService.NoticeReceived -= onNotice;
            RelicStateService.ActionMessageReceived -= onAction;
        }

        Assert.True(notice.Major);
        Assert.Equal("Frost Heart — Overcharged proc", notice.Message);
        // The action message and its severity reach the listener as sent, with no parsing of the
        // trial text.
        Assert.Equal(("Frostmaw Trial started. Defeat Wolf, Bear before 12:04 UTC. Keep it.", "SUCCESS"), action);
        Assert.Equal("Reliquary protocol 40 needs a newer Grimoire.", RelicStateService.LastError);
        // Of the three lines, only one raises Changed.
        Assert.Equal(1, _changed);
    }

    [Fact]
    public void CodexPartsJoinIntoOnePageThatOutlivesTheNextFrame()
    {
        Feed(Frame);
        Feed(new[]
        {
            "[RELIC:CODEX]|Id=frost_heart;Page=2;Part=1;Text64=" + B("TRIAL\nASCENDED CAP"),
            "[RELIC:CODEX]|Id=frost_heart;Page=2;Part=2;Text64=" + B("STONE\nRime Crown: frost armour."),
            "[RELIC:CODEX]|Id=frost_heart;Page=4;Part=1;Text64=" + B("out of range"),
        });
        // A full frame after the codex parts must keep the joined page rather than replace the
        // relic's pages.
        Feed(Frame);

        var pages = RelicStateService.State.Relics["frost_heart"].CodexPages;
        Assert.Equal("TRIAL\nASCENDED CAPSTONE\nRime Crown: frost armour.", pages[2]);
        Assert.Equal(4, pages.Length);
    }
}
