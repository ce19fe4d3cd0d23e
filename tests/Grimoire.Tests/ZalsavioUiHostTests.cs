/*
 * Drives the Zalsavio window by clicking labelled buttons and checks the chat commands it sends.
 * The constructor runs a frame, closes the window if an earlier test left it open, resets
 * ZalsavioStateService and replays a fixed admin state with one breach. It then clears
 * Client.Sent, so each test sees only its own commands. Open clicks the launcher and then a
 * section, in that order. Lines feeds server lines and runs one frame, so the window redraws
 * before the next check.
 */
using System.Linq;
using Grimoire;
using Grimoire.Services;
using ProjectM;
using Xunit;

namespace Grimoire.Tests;

public sealed class ZalsavioUiHostTests : IClassFixture<Client>
{
    public ZalsavioUiHostTests()
    {
        // Each test starts with the window closed and the example state of an admin with one breach.
        Client.Frames(1);
        // ToggleZalsavio flips the window, so it is called only when the window is shown.
        if (Client.Shows("Zalsavio.Window")) Plugin.ToggleZalsavio();
        ZalsavioStateService.Reset();
        // Admin=1 makes the ADMIN section available, and the breach, resources, party, progress,
        // leaderboard, codex, aura and site lines fill the other pages that the tests click
        // through.
        Lines("[ZALSAVIO:HELLO]|Protocol=4;Admin=1;Steam=76561198000000001;Compatible=1",
            "[ZALSAVIO:STATE]|Id=9f3c2a7e-portal-01;Active=1;Source=VoidKey;Tier=Cataclysmic;Region=Farbane Woods;Location=Bandit Camp;Phase=EliteAssault;Stability=64",
            "[ZALSAVIO:ACTIVE_COUNT]|Maximum=3",
            "[ZALSAVIO:TELEPORT_DESTINATION]|Portal=9f3c2a7e-portal-01;Source=VoidKey;Tier=Cataclysmic;Ready=1;Status64=UmVhZHk=",
            "[ZALSAVIO:RESOURCES]|VoidCores=12;VoidHearts=3;AbyssalKeys=4",
            "[ZALSAVIO:REWARDS]|CanEnterAbyss=1;AuraRecolorCost=1",
            "[ZALSAVIO:ABYSS_ENTRY]|Bracket=Duo;Maximum=12;IsLeader=1;CanEnter=1",
            "[ZALSAVIO:ABYSS_PARTY]|Exists=1;Leader64=VmxhZA==;IsLeader=1;Bracket=Duo;Maximum=12;Members64=VmxhZHwxMnwxO01pbmF8OXww",
            "[ZALSAVIO:ABYSS_PROGRESS]|SoloCleared=12;SoloUnlocked=13;SoloBestDepth=12;SoloBestTime=311.5;DuoCleared=6;DuoUnlocked=7",
            "[ZALSAVIO:ABYSS_LEADERBOARD_BEGIN]",
            "[ZALSAVIO:ABYSS_LEADERBOARD_ROW]|Bracket=Solo;Rank=1;Depth=12;Time=311.5;Entry=e-0001;Names64=VmxhZA==;Classes64=Qmxvb2RLbmlnaHQ=",
            "[ZALSAVIO:MUTATION_CATALOG_BEGIN]",
            "[ZALSAVIO:MUTATION_CATALOG_ROW]|Name64=VmFtcGlyaWM=;Category=Active;Status=Enabled;Description64=SGVhbHMgZnJvbSBkYW1hZ2UgZGVhbHQu",
            "[ZALSAVIO:WEAPON_APPEARANCE]|Id64=Vm9pZGZvcmdlZEdyZWF0c3dvcmQ=;Name64=Vm9pZGZvcmdlZCBHcmVhdHN3b3Jk;Class=Greatsword;Hearts=2",
            "[ZALSAVIO:WEAPON_AURA_BEGIN]|AuraProtocol=4;Revision=17;Catalog=16;Owned=1;Selected=1",
            "[ZALSAVIO:WEAPON_AURA_ROW]|Revision=17;Class=Greatsword;Id64=Vm9pZGZvcmdlZEdyZWF0c3dvcmQ=;Owned=1;Selected=1;Mode=Aura;Colors64=Vm9pZFB1cnBsZQ==;Color=VoidPurple",
            "[ZALSAVIO:WEAPON_AURA_END]|Revision=17;AuraProtocol=4",
            "[ZALSAVIO:ADMIN_PORTAL]|Id=9f3c2a7e-portal-01;Source=AdminTest;Tier=Fractured",
            "[ZALSAVIO:ADMIN_SITES_STATE]|Count=2",
            "[ZALSAVIO:ADMIN_SITE_DETAIL]|Id64=c2l0ZV9h;Name64=QQ==;Radius=35;Status=Draft",
            "[ZALSAVIO:ADMIN_SITE_DETAIL]|Id64=c2l0ZV9i;Name64=Qg==;Radius=35;Status=Draft");
        // Cleared after setup so that commands sent while the state was replayed are not counted.
        Client.Sent.Clear();
    }

    private static void Lines(params string[] lines) { Client.Server(lines); Client.Frames(1); }

    private static void Open(string section)
    {
        // Opening from the launcher sends the client hello first, which is why several tests skip
        // the first sent command.
        Client.Click("ZALSAVIO");
        Assert.True(Client.Shows("Zalsavio.Window"));
        Client.Click(section);
    }

    [Fact]
    public void LauncherOpensTheWindowWithHelloAndTheBreachTeleports()
    {
        Open("VOID BREACHES");
        // One active breach out of the Maximum=3 given by the ACTIVE_COUNT line.
        Assert.Contains("ACTIVE VOID BREACHES — 1 / 3", Client.Screen());
        // The teleport command uses the breach id from the TELEPORT_DESTINATION line.
        Client.Click("TELEPORT TO KEY BREACH");
        Assert.Equal(new[] { ".zalsavio clienthello 4", ".zalsavio teleport 9f3c2a7e-portal-01" }, Client.Sent);
        Client.Click("×");
        Assert.False(Client.Shows("Zalsavio.Window"));
    }

    [Fact]
    public void AuraShopBuysTheChosenColourForTheClass()
    {
        Open("VOID ARMORY");
        Assert.Contains("Void Hearts", Client.Screen());
        Client.Click("WEAPON AURAS");
        while (!Client.Screen().Contains("GREATSWORD")) Client.Click("CLASS ▶");
        Client.Click("BLUE");
        Client.Click("CONFIRM COLOR");
        // The purchase names both the class and the colour, and confirming closes the sub window.
        Assert.Contains(".zalsavio weaponskin colorbuy Greatsword Blue", Client.Sent);
        Assert.False(Client.Shows("Zalsavio.SubWindow"));
    }

    [Fact]
    public void AbyssEntersThePartyBracketAndOffersTheUnlockedDepths()
    {
        Open("ABYSS EXPEDITION");
        Client.Click("DEPTH 1");
        // The 13 matches SoloUnlocked=13 in the progress line; the second click chooses depth 1.
        Assert.Contains("13 AVAILABLE", Client.Screen());
        Client.Click("DEPTH 1");
        Client.Click("DUO");
        Client.Click("ENTER ABYSS");
        Client.Click("CONFIRM ENTRY");
        Client.Click("PARTY");
        Client.Click("DISBAND");
        // Skip(1) drops the hello, which leaves the start of depth 1 and then the disband.
        Assert.Equal(new[] { ".abyss start 1", ".abyss partydisband" }, Client.Sent.Skip(1));
    }

    [Fact]
    public void LeaderboardDetailIsRequestedAndShownWhenItArrives()
    {
        Open("HALL OF CLEARS");
        // The detail is requested by the bracket and entry id of the leaderboard row and appears
        // only once the detail line has arrived.
        Client.Click("FULL DETAILS");
        Assert.Contains(".abyss leaderboarddetail Solo e-0001", Client.Sent);
        Lines("[ZALSAVIO:ABYSS_LEADERBOARD_DETAIL]|Bracket=Solo;Entry=e-0001;Guardian64=QWJ5c3NhbCBHdWFyZGlhbg==");
        Assert.Contains("Abyssal Guardian", Client.Screen());
    }

    [Fact]
    public void CodexListsTheEnabledMutationsAndOpensTheirDetails()
    {
        Open("VOID CODEX");
        Assert.Contains("<b>VAMPIRIC</b>", Client.Screen());
        Client.Click("VAMPIRIC");
        // The detail shows the bold upper-case name, then the category line, a blank line and the
        // description.
        Assert.Contains("VAMPIRIC</b></color></size>\n<color=#9fa8ad>ACTIVE MUTATION</color>\n\nHeals from damage dealt.", Client.Screen());
    }

    [Fact]
    public void AdminPagesSendForAdminsAndLeaveWithTheRight()
    {
        Open("ADMIN");
        Client.Click("START HERE");
        Client.Click("STOP SELECTED");
        Assert.Contains(".zalsavio stop 9f3c2a7e-portal-01", Client.Sent);
        // Admin=0 must remove the ADMIN button and bring the window back to the breach view.
        Lines("[ZALSAVIO:ADMIN]|Admin=0");
        Assert.False(Client.Shows("Button.ADMIN"));
        Assert.Contains("ACTIVE VOID BREACHES", Client.Screen());
    }

    [Fact]
    public void SiteTogglesAskForTheOppositeOfWhatIsShownAndCaptureFollowsTheFocus()
    {
        Open("ADMIN");
        Client.Click("PORTAL SITES");
        // NEXT SITE moves to the second site, which the expected commands name site_b.
        Client.Click("NEXT SITE");
        Client.Click("SHOW RADIUS");
        // Once the server confirms the radius is shown, the button reads HIDE RADIUS; each toggle
        // asks for the opposite of what it shows.
        Lines("[ZALSAVIO:ADMIN_SITE_RADIUS]|Action=Show;Radius=35");
        Client.Click("HIDE RADIUS");
        Client.Click("BLOCK HERE 5M");
        Client.Click("SHOW BLOCKS");
        Client.Click("CAPTURE SPOT");
        // The focus line moves the selection to the first site, so the later commands name site_a.
        // RADIUS +5M turns 35 into 40 and is followed by a sites refresh.
        Lines("[ZALSAVIO:ADMIN_SITE_FOCUS]|Id64=c2l0ZV9h");
        Client.Click("RUN SAFETY TEST");
        Client.Click("RADIUS +5M");
        Assert.Equal(new[] { ".zalsavio siteradius site_b show", ".zalsavio siteradius site_b hide", ".zalsavio excludehere site_b 5",
            ".zalsavio excludeshow site_b", ".zalsavio sitecapture", ".zalsavio sitecertify site_a", ".zalsavio sitesetradius site_a 40", ".zalsavio sites" }, Client.Sent.Skip(1));
    }

    [Fact]
    public void FocusedCommandFieldHoldsTheKeyboardAndBlocksCasting()
    {
        Open("ADMIN");
        Client.Click("START HERE");
        // Activates the first visible input field, as a click on it would.
        UnityEngine.GameObject.AllObjects.Select(g => g.GetComponent<UnityEngine.UI.InputField>()).First(f => f != null && f.IsActive()).ActivateInputField();
        Client.Frames(1);
        Assert.True(ZalsavioKeyboardCaptureService.Active);
        Assert.True(CommandService.TryGetLocal(out var em, out var character));
        em.SetComponentData(character, new EntityAbilityInput { CastInput = ButtonInputAction.Primary });
        Client.Frames(1);
        // While the field holds focus, a primary cast is interrupted as well as keyboard capture
        // being on.
        Assert.True(em.GetComponentData<EntityAbilityInput>(character).Interrupt);
        // Closing the window releases the capture.
        Client.Click("×");
        Client.Frames(1);
        Assert.False(ZalsavioKeyboardCaptureService.Active);
    }

    [Fact]
    public void InviteAndReadyPopupsAnswerWithAbyssCommands()
    {
        Lines("[ZALSAVIO:ABYSS_INVITE_POPUP]|Id=inv-42;Leader64=VmxhZA==;Seconds=30");
        Client.Click("ACCEPT");
        Lines("[ZALSAVIO:ABYSS_READY_POPUP]|Id=rdy-7;Depth=7;Members64=VmxhZHxNaW5h;Seconds=45");
        Client.Click("READY UP");
        // Accepting the invite sends partyaccept with the leader's name in quotes, and READY UP
        // sends .abyss ready.
        Assert.Equal(new[] { ".abyss partyaccept \"Vlad\"", ".abyss ready" }, Client.Sent);
    }
}
