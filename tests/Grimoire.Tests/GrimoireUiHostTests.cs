/*
 * Drives the whole plug-in through a simulated client, one frame at a time, and checks what its
 * windows show and which chat commands they send. The Client fixture loads the plug-in once for
 * the class and creates the client world, its systems and the local user and character. Server
 * lines go in as system chat events, and key presses and button clicks are followed by frames, so
 * the plug-in's patches parse, redraw and send in the same order as in play. Each test reads the
 * result back from the texts on screen, named window objects and the Client.Sent list of outgoing
 * commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Grimoire;
using Grimoire.Models;
using Grimoire.Services;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Grimoire.Tests;

/// <summary>
/// The plug-in loaded as the loader does, with the client world and local player the game holds;
/// frames run the systems, so the plug-in's patches tick the UI and bind the commands. It is
/// unloaded after the tests that use it.
/// </summary>
public sealed class Client : IDisposable
{
    /// <summary>
    /// Static so the static helpers below (Frames, Server, Key, Click) can reach the plug-in and
    /// world without a fixture instance; a second fixture would replace them.
    /// </summary>
    private static Plugin _plugin;
    /// <summary>
    /// Ticked in this order on every frame; the plug-in's patches hook these systems, so a frame
    /// with none of them would parse no chat and redraw nothing.
    /// </summary>
    private static ComponentSystemBase[] Systems;
    private static EntityManager Em;
    /// <summary>
    /// Every command the plug-in sends lands here in send order, because Frames passes Sent.Add as
    /// the sink; tests clear it before acting so they compare only their own commands.
    /// </summary>
    internal static readonly List<string> Sent = new();

    public Client()
    {
        // A fresh directory per run keeps saved values such as window offsets and toggles from
        // leaking between runs and starts every config entry at its default.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "grimoire-tests-" + Guid.NewGuid().ToString("N"));
        _plugin = new Plugin();
        _plugin.Load();
        // A managed world named as the game's first client world, built by hand so the tests
        // control which systems exist.
        var world = new World("Client_0");
        Systems = new ComponentSystemBase[]
        {
            world.CreateSystemManaged<ClientBootstrapSystem>(), world.CreateSystemManaged<CommonClientDataSystem>(),
            world.CreateSystemManaged<ClientChatSystem>(), world.CreateSystemManaged<AbilityInputSystem>(),
        };
        Em = world.EntityManager;
        // The local user entity that outgoing commands and the admin tab work from; the character
        // below points back to it through UserEntity.
        var user = Em.CreateEntity();
        Em.AddComponentData(user, new LocalUser());
        Em.AddComponentData(user, new User { PlatformId = 76561190000000001UL });
        Em.AddComponentData(user, new NetworkId());
        // The local character carries EntityAbilityInput so the imprint test can watch the plug-in
        // set Interrupt on a cast made while the pointer is over a window.
        var character = Em.CreateEntity();
        Em.AddComponentData(character, new LocalCharacter());
        Em.AddComponentData(character, new PlayerCharacter { UserEntity = user });
        Em.AddComponentData(character, new NetworkId());
        Em.AddComponentData(character, new LocalToWorld());
        Em.AddComponentData(character, new EntityAbilityInput());
        // Two frames let the plug-in finish binding and build its launcher strip before any test
        // looks for buttons.
        Frames(2);
    }

    /// <summary>
    /// Unloads once, after the last test in each class that uses this fixture.
    /// </summary>
    public void Dispose() => _plugin.Unload();

    /// <summary>
    /// Each frame runs every system once and routes anything sent to Sent; a count of zero runs
    /// nothing.
    /// </summary>
    internal static void Frames(int count)
    {
        for (var i = 0; i < count; i++)
            HostActions.Frame(Systems, Em, Sent.Add);
    }

    /// <summary>
    /// Each line becomes a separate System-type chat event entity, so a multi-line frame arrives in
    /// order; one frame then lets the chat system hand all of them to the plug-in together.
    /// </summary>
    internal static void Server(params string[] lines)
    {
        foreach (var line in lines)
            Em.AddComponentData(Em.CreateEntity(), new ChatMessageServerEvent { MessageText = line, MessageType = ServerChatMessageType.System });
        Frames(1);
    }

    /// <summary>
    /// Thirty frames give the press time to be read and for windows to open or close before the
    /// test inspects them.
    /// </summary>
    internal static void Key(KeyCode key)
    {
        Input.PressKey(key);
        Frames(30);
    }

    /// <summary>
    /// Clicks the active, interactable button labelled so, else the first whose label contains it.
    /// </summary>
    internal static void Click(string label)
    {
        // FindButton returns null when nothing matches, and the assert turns that into a failure
        // that names the label.
        var button = HostActions.FindButton(label);
        Assert.True(button != null, $"no button \"{label}\"");
        // Invokes the handler directly, without pointer events; the frame after it lets the window
        // redraw and any command reach Sent.
        button.onClick.Invoke();
        Frames(1);
    }

    /// <summary>Every text on screen, one per line.</summary>
    internal static string Screen() => string.Join("\n", GameObject.AllObjects
        .Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Text>()).Where(t => t != null && t.enabled).Select(t => t.text));

    /// <summary>
    /// Matches on the object name, so it answers for windows and overlays such as Grimoire.Window
    /// or Grimoire.Confirmation.
    /// </summary>
    internal static bool Shows(string name) => GameObject.AllObjects.Any(g => g.name == name && g.activeInHierarchy);
}

public sealed class GrimoireUiHostTests : IClassFixture<Client>
{
    /// <summary>
    /// The server sends names and messages as UTF-8 text in Base64 inside the 64-suffixed fields;
    /// this builds them the same way.
    /// </summary>
    private static string B(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    public GrimoireUiHostTests()
    {
        // Each test starts with the window closed, the strip shown and a fresh state frame.
        Client.Frames(1);
        // F7 toggles the window, so it is pressed only when a previous test left the window open.
        if (Client.Shows("Grimoire.Window")) Client.Key(KeyCode.F7);
        Plugin.LauncherVisible.Value = true;
        Plugin.HudEnabled.Value = true;
        // Clears the parsed state before the snapshot so no relic from an earlier test survives.
        RelicStateService.Reset();
        Snapshot(admin: false);
        // Cleared last so commands sent while the snapshot was applied, or while the window
        // closed, don't count against the test.
        Client.Sent.Clear();
    }

    /// <summary>
    /// A complete frame whose announced counts match the rows it carries (Relics=2 with two RELIC
    /// rows; Themes, ShopOffers and Loadouts 1 each; all others 0); ember_crown is equipped with 60
    /// energy, frost_heart is awakened, and admin sets IsAdmin to 1 or 0.
    /// </summary>
    private static void Snapshot(bool admin) => Client.Server(
        "[RELIC:BEGIN]|Protocol=36;Sequence=1;PlayerName64=" + B("Vlad") + $";IsAdmin={(admin ? 1 : 0)};Essence=140;RequiemShards=6;Slots=3;" +
            "SelectedTheme64=" + B("Blood Moon") + ";Relics=2;ActiveSets=0;ActiveSynergies=0;SynergyCatalog=0;Archetypes=0;LegendaryResonances=0;Titles=0;Themes=1;ShopOffers=1;OnlineTitles=0;Loadouts=1",
        "[RELIC:RELIC]|Id=ember_crown;RelicName64=" + B("Ember Crown") + ";Tier=2;Copies=2;Equipped=1;Energy=60",
        "[RELIC:RELIC]|Id=frost_heart;RelicName64=" + B("Frost Heart") + ";Tier=3;Copies=3;Awakened=1;Mastery=10;Evolution64=" + B("Glacial Tyrant"),
        "[RELIC:THEME]|Name64=" + B("Blood Moon"),
        "[RELIC:OFFER]|Id=theme_bloodmoon;Name64=" + B("Theme: Blood Moon") + ";Category=Grimoire;Cost=40;Eligible=1",
        "[RELIC:LOADOUT]|Name64=" + B("Frost Build") + ";RelicIds=frost_heart,ember_crown",
        "[RELIC:END]");

    /// <summary>
    /// Fails at once if F7 did not open the window, so a later click failure points to the tab and
    /// not to the key.
    /// </summary>
    private static void Open(string tab)
    {
        Client.Key(KeyCode.F7);
        Assert.True(Client.Shows("Grimoire.Window"));
        Client.Click(tab);
    }

    [Fact]
    public void CollectionListsRelicsAndEquipsTheSelectedOne()
    {
        Open("COLLECTION");
        Assert.Contains("2/2 DISCOVERED", Client.Screen());
        Client.Click("Frost Heart");
        Client.Click("EQUIP");
        Client.Click("Ember Crown");
        Client.Click("UNEQUIP");
        Assert.Equal(new[] { ".relic equip frost_heart", ".relic unequip ember_crown" }, Client.Sent.Where(x => x.Contains("equip")));
        // Types into the first active input field, the collection search; Ember Crown's button is
        // gone before any further frame runs.
        GameObject.AllObjects.Select(g => g.GetComponent<InputField>()).First(f => f != null && f.IsActive()).TypeText("frost");
        Assert.Null(HostActions.FindButton("Ember Crown"));   // the search filters at once
    }

    [Fact]
    public void BuildcraftEquipsTheClickedLoadout()
    {
        Open("BUILDCRAFT");
        Client.Click("Frost Build");
        Client.Click("EQUIP");
        Assert.Contains(".relic loadoutequip \"Frost Build\"", Client.Sent);
    }

    [Fact]
    public void RequiemStartsTheChosenHuntTierAndTheTrialForTheSelectedRelic()
    {
        Open("COLLECTION");
        Client.Click("Frost Heart");
        Client.Click("REQUIEM");
        // The arrow opens the hunt tier list, and the chosen tier 3 appears as the last argument
        // of the hunt command.
        Client.Click("▾");
        Client.Click("TIER 3 MYTHIC");
        Client.Click("START HUNT");
        Client.Click("START TRIAL");
        // Codex commands are filtered out, since selecting a relic may also request its codex
        // text.
        Assert.Equal(new[] { ".relic hunt frost_heart 3", ".relic trial frost_heart" }, Client.Sent.Where(x => !x.Contains("codex")));
    }

    [Fact]
    public void JournalRecordsNoticesNewestFirst()
    {
        Open("JOURNAL");
        // Clears the journal first, so the count covers only the two notices sent here.
        Client.Click("CLEAR");
        Client.Server("[RELIC:NOTICE]|Major=1;RelicName64=" + B("Frost Heart") + ";Message64=" + B("Frost Heart — Glacial state"));
        Client.Server("[RELIC:NOTICE]|Major=0;RelicName64=" + B("Ember Crown") + ";Message64=" + B("Ember Crown — Overcharged proc"));
        var screen = Client.Screen();
        Assert.Contains("2 ALL EVENTS", screen);
        // The minor notice arrived second and must be drawn above the major one that came first.
        Assert.True(screen.IndexOf("Overcharged proc", StringComparison.Ordinal) < screen.IndexOf("Glacial state", StringComparison.Ordinal));
    }

    [Fact]
    public void ArtifactPurchaseSendsOnlyAfterConfirmationAndEscapeCancelsIt()
    {
        Open("ARTIFACTS");
        Client.Click("BUY COPY");
        Assert.True(Client.Shows("Grimoire.Confirmation"));
        // Nothing is sent while the prompt is open; the command goes out only on CONFIRM.
        Assert.Empty(Client.Sent);
        // Escape closes only the topmost layer, the prompt, and leaves the main window open.
        Client.Key(KeyCode.Escape);
        Assert.False(Client.Shows("Grimoire.Confirmation"));
        Assert.True(Client.Shows("Grimoire.Window"));
        Client.Click("BUY COPY");
        // The prompt closes on its own once its time runs out, again without sending.
        Client.Frames(481);   // the prompt's 8 s run out
        Assert.False(Client.Shows("Grimoire.Confirmation"));
        Client.Click("BUY COPY");
        // A press and release in the top-right corner, away from the prompt, leaves the prompt
        // open.
        Input.SetMouse(1900, 20); Input.SetMouseButton(0, true); Client.Frames(1); Input.SetMouseButton(0, false);
        Assert.True(Client.Shows("Grimoire.Confirmation"));   // a press on the backdrop closes nothing
        Client.Click("CONFIRM");
        Assert.Equal(new[] { ".artifact buyweapon Sword" }, Client.Sent.Where(x => x.StartsWith(".artifact")));
        // With no prompt left, Escape now closes the main window itself.
        Client.Key(KeyCode.Escape);
        Assert.False(Client.Shows("Grimoire.Window"));
    }

    [Fact]
    public void ImprintChoiceAsksAboveTheImprintWindowBeforeSending()
    {
        // A snapshot with a single relic whose aspect is unlocked, so the IMPRINT button is
        // offered.
        Client.Server("[RELIC:BEGIN]|Protocol=36;Sequence=2;Relics=1;ActiveSets=0;ActiveSynergies=0;SynergyCatalog=0;Archetypes=0;LegendaryResonances=0;Titles=0;Themes=0;ShopOffers=0;OnlineTitles=0;Loadouts=0",
            "[RELIC:RELIC]|Id=frost_heart;RelicName64=" + B("Frost Heart") + ";Tier=3;Copies=3;Awakened=1;Mastery=10;Evolution64=" + B("Glacial Tyrant") + ";AspectUnlocked=1",
            "[RELIC:END]");
        Open("REQUIEM");
        Client.Click("IMPRINT");
        // Drags the main window from x 1000 to x 652, 348 px to the left, so the imprint window
        // beside it is no longer covered.
        Input.SetMouse(1000, 880); Input.SetMouseButton(0, true); Client.Frames(1);
        Input.SetMouse(652, 880); Client.Frames(1); Input.SetMouseButton(0, false);
        Input.SetMouse(1350, 540);   // over the imprint window, beside the main window dragged left
        Client.Frames(40);
        CommandService.TryGetLocal(out var em, out var character);
        // A primary cast issued while the pointer is over the imprint window; the next frame must
        // mark it interrupted so the click does not also cast in the world.
        em.SetComponentData(character, new EntityAbilityInput { CastInput = ButtonInputAction.Primary });
        Client.Frames(1);
        Assert.True(em.GetComponentData<EntityAbilityInput>(character).Interrupt);
        Client.Click("Spell Power +11%");
        int Sibling(string name) => GameObject.AllObjects.First(g => g.name == name).transform.GetSiblingIndex();
        // A higher sibling index draws later, so the prompt sits above the imprint window and
        // receives the click.
        Assert.True(Sibling("Grimoire.Confirmation") > Sibling("Grimoire.Imprint"));
        Assert.DoesNotContain(Client.Sent, x => x.Contains("imprintchoose"));
        Client.Click("CONFIRM");
        Assert.Contains(".relic imprintchoose frost_heart SpellPower", Client.Sent);
    }

    [Fact]
    public void ShopEquipsAnOwnedThemeWithoutBuyingIt()
    {
        Open("SHOP");
        // The theme is already in AvailableThemes, so the offer's button equips it by quoted name
        // and sends no purchase.
        Client.Click("EQUIP THEME");
        Assert.Equal(new[] { ".relic theme \"Blood Moon\"" }, Client.Sent);
    }

    [Fact]
    public void AdminTabShowsOnlyForAdminsAndTargetsTheTypedPlayer()
    {
        Client.Key(KeyCode.F7);
        // Splits into whole lines, so the ADMIN tab label is checked on its own and not as part of
        // a longer text.
        Assert.DoesNotContain("ADMIN", Client.Screen().Split('\n'));
        Snapshot(admin: true);
        // After the admin snapshot the tab appears without reopening the window.
        Client.Click("ADMIN");
        Client.Click("+100 Essence");
        // The target player's name is quoted, as other commands quote names with spaces.
        Assert.Contains(".relic grantessence \"Vlad\" 100", Client.Sent);
    }

    [Fact]
    public void HudShowsEquippedRelicsAndDropsNoticesAfterTheirTime()
    {
        // Notices received 11 s ago: a minor one has expired (10 s), a major one stays (14 s).
        var raise = (Action<RelicNoticeUiState>)typeof(RelicStateService).GetField("NoticeReceived", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var old = DateTime.UtcNow.AddSeconds(-11);
        raise(new RelicNoticeUiState(0, false, "", "Ember Crown", "Ember Crown — Minor spark", null, 0, old));
        raise(new RelicNoticeUiState(0, true, "", "Frost Heart", "Frost Heart — Major surge", null, 0, old));
        // Both notices still show, since expiry is checked only when a frame runs.
        Assert.Contains("Minor spark", Client.Screen());
        Assert.Contains("60%", Client.Screen());   // Ember Crown's energy bar
        Client.Frames(1);
        Assert.DoesNotContain("Minor spark", Client.Screen());
        Assert.Contains("Major surge", Client.Screen());
        // A new frame in which ember_crown reports a 2 s secondary cooldown.
        Client.Server("[RELIC:BEGIN]|Protocol=36;Relics=1", "[RELIC:RELIC]|Id=ember_crown;Equipped=1;SecondaryCooldownSeconds=2", "[RELIC:END]");
        Client.Frames(60);
        // Moving the receive time 2 s back makes the countdown already over, so the next frames
        // must redraw it as ready.
        RelicStateService.State.Relics["ember_crown"].CooldownReceivedUtc = DateTime.UtcNow.AddSeconds(-2);
        Client.Frames(60);
        Assert.Contains("Cooldown READY", Client.Screen());   // redrawn once after the last countdown
        // The COMBAT HUD button hides the combat HUD that showed the relics above.
        Client.Click("COMBAT HUD");
        Assert.False(Client.Shows("Grimoire.CombatHud"));
    }

    [Fact]
    public void ActionRepliesShowAsToasts()
    {
        // Each action reply appears as its own toast; a success and an error may show together.
        Client.Server("[RELIC:ACTION]|Severity=SUCCESS;Message64=" + B("Frost Heart equipped."));
        Client.Server("[RELIC:ACTION]|Severity=ERROR;Message64=" + B("Not enough Essence."));
        Assert.Contains("Frost Heart equipped.", Client.Screen());
        Assert.Contains("Not enough Essence.", Client.Screen());
    }

    [Fact]
    public void ATrialStartReplyOpensTheTrialPopupUntilClosed()
    {
        Client.Server("[RELIC:ACTION]|Severity=SUCCESS;Message64=" + B("Frostmaw Trial started. Defeat Wolf, Bear before 12:04 UTC. Keep it."));
        // The trial reply's enemy names, split on commas, become bullet rows, and its time follows
        // as an expiry line.
        Assert.Contains("• Wolf\n• Bear\n\nExpires 12:04 UTC", Client.Screen());
        Client.Click("CLOSE");
        Assert.DoesNotContain("• Wolf", Client.Screen());
    }

    [Fact]
    public void LauncherKeyHidesTheStripWhoseButtonsOpenTheWindows()
    {
        // F8 toggles only the strip; both presses run through Key so the strip is redrawn each
        // time.
        Client.Key(KeyCode.F8);
        Assert.False(Client.Shows("Grimoire.Launcher"));
        Client.Key(KeyCode.F8);
        Assert.True(Client.Shows("Grimoire.Launcher"));
        Client.Click("GRIMOIRE");
        Assert.True(Client.Shows("Grimoire.Window"));
        // Opening the PerkShop window at once requests its first tab with a .perk command.
        Client.Click("PERKSHOP");
        Assert.Contains(Client.Sent, x => x.StartsWith(".perk "));
        // Clicking the launcher button again closes the PerkShop window, so the next test starts
        // with it closed.
        Client.Click("PERKSHOP");
    }
}
