/*
 * Checks two world visuals that server lines drive: player titles on name plates and on screen,
 * and a portal effect with its minimap badge. Each test builds only the scene objects the plug-in
 * looks for, feeds state lines through Client.Server, runs frames, checks the results, and
 * destroys what it built so the shared Client fixture stays clean. B base64-encodes UTF-8 text,
 * the form in which the protocol carries names and titles.
 */
using System;
using System.Text;
using Grimoire.Services;
using ProjectM.UI;
using Stunlock.Core;
using TMPro;
using UnityEngine;
using Xunit;

namespace Grimoire.Tests;

public sealed class WorldVisualTests : IClassFixture<Client>
{
    private static string B(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    // A state frame in which the local player Vlad and Mina both wear the title.
    private static void Snapshot(int sequence, string title) => Client.Server(
        $"[RELIC:BEGIN]|Protocol=36;Sequence={sequence};PlayerName64={B("Vlad")};Relics=0;ActiveSets=0;ActiveSynergies=0;SynergyCatalog=0;" +
            "Archetypes=0;LegendaryResonances=0;Titles=0;Themes=0;ShopOffers=0;OnlineTitles=2;Loadouts=0",
        $"[RELIC:ONLINE_TITLE]|Player64={B("Vlad")};Title64={B(title)};Category=Ascended Relics;Rarity=Blue",
        $"[RELIC:ONLINE_TITLE]|Player64={B("Mina")};Title64={B(title)};Category=Ascended Relics;Rarity=Blue",
        "[RELIC:END]");

    /// <summary>
    /// Reads the label the plug-in adds under the name text; Find returns null and this throws if
    /// no label was made.
    /// </summary>
    private static string Title(CharacterHUD_NameComponent name) =>
        name.Text.transform.Find("Grimoire_TitleLabel").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void TitlesOverPlayersFollowEachSnapshot()
    {
        // The game's camera behind the local player and its name plate over another player.
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        // The camera sits 12 up and 10 back and is turned to look at the origin.
        camera.transform.position = new Vector3(0f, 12f, -10f);
        camera.transform.rotation = Quaternion.LookRotation(-camera.transform.position);
        var plate = new GameObject("CharacterHUDEntry");
        plate.transform.SetParent(new GameObject("HUDCanvas").AddComponent<Canvas>().transform, false);
        var name = plate.AddComponent<CharacterHUD_NameComponent>();
        name.Text = new GameObject("Name").AddComponent<TextMeshProUGUI>();
        name.Text.transform.SetParent(plate.transform, false);
        // Both the shown text and _CachedName carry Mina, the player the second title line is for.
        name.Text.text = name._CachedName = "Mina";

        // Each snapshot is a full BEGIN/END frame whose OnlineTitles=2 matches its two title
        // lines, with a new sequence number for each frame.
        Snapshot(1, "Relic Warden");
        Client.Frames(150);
        Assert.Contains("Relic Warden", Title(name));
        Assert.Contains("Relic Warden", Client.Screen());

        // The second snapshot changes the title, and both the plate label and the screen must
        // follow it instead of keeping the first.
        Snapshot(2, "Keeper of Ash");
        Client.Frames(150);
        Assert.Contains("Keeper of Ash", Title(name));
        Assert.Contains("Keeper of Ash", Client.Screen());
        // Destroying the canvas also removes the plate, which is its child.
        UnityEngine.Object.Destroy(plate.transform.parent.gameObject);
        UnityEngine.Object.Destroy(camera.gameObject);
    }

    [Fact]
    public void PortalLinesNearThePlayerBuildItsEffectAndMapBadgeUntilRemoved()
    {
        // The minimap with the game's fallback icon, which the game shows for the portal.
        CommandService.TryGetWorld(out var world);
        var marker = new GameObject("MinimapMarker").AddComponent<MinimapMarkerInstance>();
        marker.RectTransform = marker.gameObject.AddComponent<RectTransform>();
        marker.Key = new MapIconKey { MapIconDataPrefabGuid = new PrefabGUID(-1443504104) };
        var miniMap = new GameObject("MiniMap").AddComponent<MiniMapParent>();
        miniMap.MinimapMarkerInstances.Add(marker.Key, marker);
        (world.GetExistingSystemManaged<MiniMapHUDSystem>() ?? world.CreateSystemManaged<MiniMapHUDSystem>())._MiniMapParent = miniMap;

        // The lines give a HELLO, the state of breach p1, a visual at 8,0,8, a portal visual
        // event, and a map marker upsert at the same spot.
        Client.Server("[ZALSAVIO:HELLO]|Protocol=4;Admin=0;Steam=76561198000000001;Compatible=1",
            "[ZALSAVIO:STATE]|Id=p1;Active=1;Tier=Cataclysmic;Stability=64",
            "[ZALSAVIO:VISUAL]|Action=Apply;NetworkId=4021;Kind=Portal;Portal=p1;Prefab=-1278961409;X=8;Y=0;Z=8;IntensityTier=Cataclysmic",
            "[ZALSAVIO:PORTAL_VISUAL]|Portal=p1;Event=Threshold;Revision=5;Stability=50;Tier=Cataclysmic",
            "[ZALSAVIO:MAPMARKER]|Action=Upsert;Portal=p1;Tier=Cataclysmic;X=8;Y=0;Z=8");
        Client.Frames(60);
        Assert.True(Client.Shows("Grimoire.ZalsavioPortal"));
        Assert.NotNull(marker.transform.Find("Grimoire.ZalsavioTierIcon"));

        // REMOVE by id must take down both the effect and the badge within 180 frames.
        Client.Server("[ZALSAVIO:REMOVE]|Id=p1");
        Client.Frames(180);
        Assert.False(Client.Shows("Grimoire.ZalsavioPortal"));
        Assert.Null(marker.transform.Find("Grimoire.ZalsavioTierIcon"));
        UnityEngine.Object.Destroy(miniMap.gameObject);
        UnityEngine.Object.Destroy(marker.gameObject);
    }
}
