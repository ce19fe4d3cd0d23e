/*
 * Turns tagged text lines of the form "[ZALSAVIO:KIND]|key=value;..." into updates of one shared
 * ZalsavioUiState. HandleLine reads the kind and parses the payload into a case-insensitive key
 * map with Parse. It then writes State fields through the Get, GetInt, GetFloat and B64 helpers
 * and raises Changed after each handled line. Many lists arrive as a BEGIN line that clears a
 * collection, followed by ROW lines that fill it, so those lines must come in that order. Weapon
 * aura data is staged in private pending collections and copied into State only when a matching
 * END line passes its count checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Globalization;
using Grimoire.Models;
using UnityEngine;

namespace Grimoire.Services;

internal static class ZalsavioStateService
{
    /// <summary>
    /// Raised at the end of every HandleLine call that gets past the prefix checks and the ignored
    /// visual kinds, whether or not the kind matched a case, and once by Reset.
    /// </summary>
    internal static event Action? Changed;
    /// <summary>
    /// Popup events carry a freshly built state object and do not touch State, so a listener that
    /// misses the event has no other copy of the popup data.
    /// </summary>
    internal static event Action<AbyssInvitePopupUiState>? InvitePopupReceived;
    internal static event Action<AbyssReadyPopupUiState>? ReadyPopupReceived;
    /// <summary>
    /// The single shared instance that every case writes into. It is readonly and only ever
    /// mutated, so consumers can keep the reference across Reset.
    /// </summary>
    internal static readonly ZalsavioUiState State = new();
    /// <summary>
    /// Revision of the weapon aura snapshot being staged. WEAPON_AURA_BEGIN sets it, and ROW and
    /// END lines with any other Revision value are ignored; -1 marks an unsupported aura protocol.
    /// </summary>
    private static long _auraRevision;
    /// <summary>
    /// Staging area for one weapon aura snapshot, filled by WEAPON_AURA_ROW lines and copied into
    /// State only when WEAPON_AURA_END accepts it. PendingAuraOwned holds canonical aura ids, the
    /// keyed collections are indexed by canonical weapon class, and PendingAuraColors holds
    /// "class:color" strings; all compare case-insensitively.
    /// </summary>
    private static readonly HashSet<string> PendingAuraOwned =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> PendingAuraSelected =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> PendingAuraModes =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> PendingAuraColors =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> PendingSelectedColors =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> PendingCompletedPalettes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts announced by WEAPON_AURA_BEGIN. WEAPON_AURA_END rejects the snapshot unless the
    /// staged owned and selected counts and the client catalog size equal them.
    /// </summary>
    private static int _auraExpectedCatalog;
    private static int _auraExpectedOwned;
    private static int _auraExpectedSelected;
    /// <summary>
    /// Set after the first accepted aura snapshot. Until then no palette completion is reported as
    /// new, so the initial sync does not show up as a fresh unlock.
    /// </summary>
    private static bool _receivedAuraSnapshot;

    /// <summary>
    /// Returns false only for lines without the "[ZALSAVIO:" prefix or without a closing ']'. Every
    /// other line counts as handled, unknown kinds included.
    /// </summary>
    internal static bool HandleLine(string line)
    {
        // A null or blank line returns false before StartsWith is reached, so null input returns
        // false instead of throwing; the prefix test ignores case.
        if (string.IsNullOrWhiteSpace(line) ||
            !line.StartsWith("[ZALSAVIO:", StringComparison.OrdinalIgnoreCase))
            return false;
        // The prefix contains no ']', so close is at least 10 and the Substring length is never
        // negative. For example, "[ZALSAVIO:STATE]|Id=a" gives kind "STATE" and payload "Id=a",
        // and "[ZALSAVIO:]" gives an empty kind that matches no case.
        var close = line.IndexOf(']');
        if (close < 0)
            return false;
        // 10 is the length of "[ZALSAVIO:"; kinds are compared in upper case.
        var kind = line.Substring(10, close - 10).ToUpperInvariant();
        // These visual kinds return true without parsing and without raising Changed.
        if (kind is "VISUAL" or "VISUAL_POSITIONS" or "MUTATION_STATE" or
            "PORTAL_VISUAL")
            return true;
        // Every leading '|' is trimmed before the pairs are split. A Protocol value on any kind
        // updates State.Protocol, while an unparsable one leaves it unchanged.
        var values = Parse(line[(close + 1)..].TrimStart('|'));
        if (values.TryGetValue("Protocol", out var protocol) &&
            int.TryParse(protocol, out var p))
            State.Protocol = p;
        // Kinds not listed below fall through the switch and still raise Changed.
        switch (kind)
        {
            // Marks the server as supporting this channel. CompatibilityError is filled from
            // Reason64 when Compatible is 0 or missing, since GetInt returns 0 for absent keys,
            // and any nonzero value clears it. A missing or unparsable Steam value sets
            // LocalSteamId to 0 through the TryParse out argument.
            case "HELLO":
                State.Supported = true;
                State.IsAdmin = GetInt(values, "Admin") != 0;
                _ = ulong.TryParse(Get(values, "Steam"), out State.LocalSteamId);
                State.CompatibilityError =
                    GetInt(values, "Compatible") == 0 ?
                    B64(Get(values, "Reason64")) : "";
                break;
            case "ADMIN":
                State.IsAdmin = GetInt(values, "Admin") != 0;
                break;
            // Active=0 with no Id clears every breach and all map markers. Active=0 with an Id
            // removes just that breach and its marker. A nonzero Active with an Id inserts or
            // replaces the breach, and a nonzero Active with no Id changes nothing but still
            // recomputes the summary below.
            case "STATE":
            {
                State.Supported = true;
                var id = Get(values, "Id");
                if (GetInt(values, "Active") == 0)
                {
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        State.ActiveBreaches.Clear();
                        ClearMapMarkers();
                    }
                    else
                    {
                        State.ActiveBreaches.Remove(id);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(id))
                {
                    State.ActiveBreaches[id] = new ZalsavioActiveBreachUiState
                    {
                        Id = id,
                        Source = Get(values, "Source"),
                        Tier = Get(values, "Tier"),
                        Region = Get(values, "Region"),
                        Location = Get(values, "Location"),
                        Theme = Get(values, "Theme"),
                        Phase = Get(values, "Phase"),
                        Modifier = Get(values, "Modifier"),
                        Anchors = Get(values, "Anchors"),
                        Stability = GetInt(values, "Stability"),
                        Gate = GetInt(values, "Gate")
                    };
                }
                // The marker removal for a single id uses the same Active=0-with-Id condition as
                // the breach removal above.
                if (!string.IsNullOrWhiteSpace(id) &&
                    GetInt(values, "Active") == 0)
                {
                    RemoveMapMarker(id);
                }
                // The top-level fields mirror one breach. OrderByDescending on a bool puts
                // Cataclysmic tiers first, and the sort is stable, so among equal keys the
                // dictionary's enumeration order decides. When no breach remains, those fields
                // keep their earlier values and only Active drops to false.
                State.Active = State.ActiveBreaches.Count > 0;
                var mostUrgent = State.ActiveBreaches.Values
                    .OrderByDescending(x =>
                        x.Tier.Equals("Cataclysmic",
                            StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                if (mostUrgent is not null)
                {
                    State.Tier = mostUrgent.Tier;
                    State.Region = mostUrgent.Region;
                    State.Location = mostUrgent.Location;
                    State.Theme = mostUrgent.Theme;
                    State.Phase = mostUrgent.Phase;
                    State.Modifier = mostUrgent.Modifier;
                    State.Anchors = mostUrgent.Anchors;
                    State.Stability = mostUrgent.Stability;
                }
                break;
            }
            // The maximum is held at 1 or more, so a missing or zero value reads as 1.
            case "ACTIVE_COUNT":
                State.MaximumActiveBreaches =
                    Math.Max(1, GetInt(values, "Maximum"));
                State.Active = State.ActiveBreaches.Count > 0;
                break;
            // Starts a fresh destination list that the following TELEPORT_DESTINATION lines
            // repopulate. Cooldown is a number of seconds turned into an absolute unscaled time;
            // for example, Cooldown=30 received at unscaledTime 100 gives 130. TeleportCombatKnown
            // becomes false when its key is missing.
            case "TELEPORT_STATE":
                State.TeleportDestinations.Clear();
                State.TeleportEnabled = GetInt(values, "Enabled") != 0;
                State.TeleportInCombat = GetInt(values, "InCombat") != 0;
                State.TeleportCombatKnown =
                    GetInt(values, "CombatKnown") != 0;
                State.TeleportCooldownEndsAt =
                    Time.unscaledTime + GetInt(values, "Cooldown");
                break;
            // Destinations are keyed by portal id, so a repeated portal replaces its entry, and a
            // blank Portal is dropped.
            case "TELEPORT_DESTINATION":
            {
                var portal = Get(values, "Portal");
                if (string.IsNullOrWhiteSpace(portal))
                    break;
                State.TeleportDestinations[portal] =
                    new ZalsavioTeleportDestinationUiState
                    {
                        PortalId = portal,
                        Source = Get(values, "Source"),
                        Tier = Get(values, "Tier"),
                        Site = B64(Get(values, "Site64")),
                        Region = B64(Get(values, "Region64")),
                        Ready = GetInt(values, "Ready") != 0,
                        Status = B64(Get(values, "Status64"))
                    };
                break;
            }
            // Get returns "" for a missing Id, so Remove is never given null. An unknown id leaves
            // the breaches, the markers and the marker revision unchanged.
            case "REMOVE":
            {
                var id = Get(values, "Id");
                State.ActiveBreaches.Remove(id);
                RemoveMapMarker(id);
                State.Active = State.ActiveBreaches.Count > 0;
                break;
            }
            // Action chooses the branch in this order: Reset, Reconcile, Remove. Any other value,
            // including none, adds or updates the marker for Portal.
            case "MAPMARKER":
            {
                var portal = Get(values, "Portal");
                var action = Get(values, "Action");
                if (action.Equals("Reset", StringComparison.OrdinalIgnoreCase))
                {
                    ClearMapMarkers();
                    break;
                }
                if (action.Equals("Reconcile",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Reconcile keeps only the markers named in the comma-separated Active list;
                    // for example, markers a, b and c with Active=a,c remove b. The keys are
                    // copied with ToArray first because RemoveMapMarker changes the dictionary
                    // being enumerated. An empty list removes every marker.
                    var active = Get(values, "Active")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var stale in State.MapMarkers.Keys
                        .Where(x => !active.Contains(x)).ToArray())
                    {
                        RemoveMapMarker(stale);
                    }
                    break;
                }
                if (action.Equals("Remove",
                    StringComparison.OrdinalIgnoreCase))
                {
                    RemoveMapMarker(portal);
                    break;
                }
                if (string.IsNullOrWhiteSpace(portal))
                    break;
                // MapMarkerRevision changes only when a new portal is added, not when an existing
                // marker is updated in place. MarkerProfile always follows the last marker
                // written.
                var added = !State.MapMarkers.ContainsKey(portal);
                State.MapMarkers[portal] = new ZalsavioMapMarkerUiState
                {
                    PortalId = portal,
                    Profile = Get(values, "Profile"),
                    Tier = Get(values, "Tier"),
                    Region = Get(values, "Region"),
                    Theme = Get(values, "Theme"),
                    Phase = Get(values, "Phase"),
                    Stability = GetInt(values, "Stability"),
                    Position = new Vector3(GetFloat(values, "X"),
                        GetFloat(values, "Y"), GetFloat(values, "Z"))
                };
                State.MarkerProfile = State.MapMarkers[portal].Profile;
                if (added)
                    State.MapMarkerRevision++;
                break;
            }
            // Resource counts are overwritten outright, so a missing key sets its count to 0
            // rather than keeping the old value.
            case "RESOURCES":
                State.VoidCores = GetInt(values, "VoidCores");
                State.VoidHearts = GetInt(values, "VoidHearts");
                State.VoidKeys = GetInt(values, "VoidKeys");
                State.GreaterVoidKeys = GetInt(values, "GreaterVoidKeys");
                State.CataclysmicVoidKeys =
                    GetInt(values, "CataclysmicVoidKeys");
                State.AbyssalKeys = GetInt(values, "AbyssalKeys");
                break;
            // Each key core cost is held at 1 or more. AuraRecolorCost becomes 1 for a missing,
            // zero or negative value and keeps the sent value otherwise; for example, 5 stays 5
            // and -2 becomes 1.
            case "REWARDS":
                State.KeyCoreCost = Math.Max(1, GetInt(values, "KeyCoreCost"));
                State.GreaterKeyCoreCost =
                    Math.Max(1, GetInt(values, "GreaterKeyCoreCost"));
                State.CataclysmicKeyCoreCost =
                    Math.Max(1, GetInt(values, "CataclysmicKeyCoreCost"));
                State.AbyssalKeyCoreCost =
                    Math.Max(1, GetInt(values, "AbyssalKeyCoreCost"));
                State.CanCraftAbyssalKey =
                    GetInt(values, "CanCraftAbyssalKey") != 0;
                State.CanEnterAbyss = GetInt(values, "CanEnterAbyss") != 0;
                State.AbyssEntryFailure =
                    B64(Get(values, "EntryFailure64"));
                State.PendingPortalLoot =
                    GetInt(values, "PendingPortalLoot");
                State.AuraRecolorCost = Math.Max(1,
                    GetInt(values, "AuraRecolorCost") is var rc and > 0 ?
                    rc : 1);
                break;
            // Chances are read with the invariant culture and stored as sent, with no clamping.
            // The portal level fallbacks 60, 80, 100 and 120 apply when a value is missing,
            // unparsable or not positive, and they equal the values Reset sets.
            case "REWARD_ODDS":
                State.UnstableCoreChance =
                    GetFloat(values, "Unstable");
                State.FracturedCoreChance =
                    GetFloat(values, "Fractured");
                State.RupturedCoreChance =
                    GetFloat(values, "Ruptured");
                State.CataclysmicCoreChance =
                    GetFloat(values, "Cataclysmic");
                State.VoidHeartChance = GetFloat(values, "Heart");
                State.UnstableAbyssalKeyChance =
                    GetFloat(values, "KeyUnstable");
                State.FracturedAbyssalKeyChance =
                    GetFloat(values, "KeyFractured");
                State.RupturedAbyssalKeyChance =
                    GetFloat(values, "KeyRuptured");
                State.CataclysmicAbyssalKeyChance =
                    GetFloat(values, "KeyCataclysmic");
                State.DemonFragmentsEnabled =
                    GetInt(values, "DemonEnabled") != 0;
                State.UnstablePortalLevel =
                    GetInt(values, "L1") is var l1 and > 0 ? l1 : 60;
                State.FracturedPortalLevel =
                    GetInt(values, "L2") is var l2 and > 0 ? l2 : 80;
                State.RupturedPortalLevel =
                    GetInt(values, "L3") is var l3 and > 0 ? l3 : 100;
                State.CataclysmicPortalLevel =
                    GetInt(values, "L4") is var l4 and > 0 ? l4 : 120;
                break;
            // Leader uses the same TryParse out pattern as HELLO, so a bad value sets
            // AbyssLeaderId to 0. CanEnterAbyss is also written by REWARDS, so whichever of the
            // two lines arrives later wins.
            case "ABYSS_ENTRY":
                State.AbyssBracket = Get(values, "Bracket");
                State.AbyssPartyMaximum =
                    Math.Max(1, GetInt(values, "Maximum"));
                ulong.TryParse(Get(values, "Leader"),
                    out State.AbyssLeaderId);
                State.AbyssIsLeader = GetInt(values, "IsLeader") != 0;
                State.AbyssLeaderKeys = GetInt(values, "Keys");
                State.CanEnterAbyss = GetInt(values, "CanEnter") != 0;
                State.AbyssStartReason =
                    B64(Get(values, "Reason64"));
                State.AbyssEntryArena =
                    B64(Get(values, "Arena64"));
                break;
            // Required is held at 1 or more, so a ratio of progress to Required always has a
            // nonzero divisor. The run id and the active flag are passed to DamageMeterService on
            // every state line.
            case "ABYSS_STATE":
                State.AbyssRunDepth = GetInt(values, "Depth");
                State.AbyssRunProgress = GetFloat(values, "Progress");
                State.AbyssRunRequired =
                    Math.Max(1f, GetFloat(values, "Required"));
                State.AbyssRunPhase =
                    B64(Get(values, "Phase64"));
                State.AbyssBossPosition = new Vector3(
                    GetFloat(values, "BossX"), GetFloat(values, "BossY"),
                    GetFloat(values, "BossZ"));
                State.AbyssRunVisible = GetInt(values, "Visible") != 0;
                State.AbyssRunActive = GetInt(values, "Active") != 0;
                DamageMeterService.OnAbyssState(Get(values, "Run"), State.AbyssRunActive);
                break;
            // Party damage figures go straight to DamageMeterService with Rows64 still encoded.
            // State is not touched, although Changed still fires.
            case "ABYSS_DPS":
                DamageMeterService.ReceiveParty(Get(values, "Run"), GetFloat(values, "PartyDps"), Get(values, "Rows64"));
                break;
            // Replaces the whole party view. Members64 decodes to ';'-separated rows of the form
            // name|maximum|leader. Rows with fewer than three fields are skipped, an unparsable
            // maximum becomes 1, and Leader is true only for exactly "1"; for example,
            // "A|2|1;B|2|0" gives two members with A as leader. AbyssPartyRevision increments once
            // per line.
            case "ABYSS_PARTY":
            {
                State.AbyssPartyExists = GetInt(values, "Exists") != 0;
                State.AbyssPartyLeader = B64(Get(values, "Leader64"));
                State.AbyssIsLeader = GetInt(values, "IsLeader") != 0;
                State.AbyssBracket = Get(values, "Bracket");
                State.AbyssPartyMaximum =
                    Math.Max(1, GetInt(values, "Maximum"));
                State.AbyssPartyMembers.Clear();
                foreach (var row in B64(Get(values, "Members64")).Split(
                    ';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = row.Split('|');
                    if (parts.Length >= 3)
                        State.AbyssPartyMembers.Add(
                            new AbyssPartyMemberUiState
                            {
                                Name = parts[0],
                                Maximum = int.TryParse(
                                    parts[1], out var maximum) ? maximum : 1,
                                Leader = parts[2] == "1"
                            });
                }
                State.AbyssPartyInvites.Clear();
                State.AbyssPartyInvites.AddRange(B64(
                    Get(values, "Invites64")).Split(
                    ';', StringSplitOptions.RemoveEmptyEntries));
                State.AbyssReadyDepth = GetInt(values, "ReadyDepth");
                State.AbyssReadySeconds =
                    GetInt(values, "ReadySeconds");
                State.AbyssAlreadyReady =
                    GetInt(values, "AlreadyReady") != 0;
                State.AbyssReadyNames.Clear();
                State.AbyssReadyNames.AddRange(B64(
                    Get(values, "ReadyNames64")).Split(
                    ';', StringSplitOptions.RemoveEmptyEntries));
                State.AbyssPartyRevision++;
                break;
            }
            // Popup kinds build a one-off state object and raise their event, so with no
            // subscriber the data is dropped. The ready popup splits its decoded lists on '|',
            // unlike the ';' used by ABYSS_PARTY.
            case "ABYSS_INVITE_POPUP":
                InvitePopupReceived?.Invoke(new AbyssInvitePopupUiState
                {
                    Id = Get(values, "Id"),
                    Leader = B64(Get(values, "Leader64")),
                    Seconds = GetInt(values, "Seconds")
                });
                break;
            case "ABYSS_READY_POPUP":
                ReadyPopupReceived?.Invoke(
                    new AbyssReadyPopupUiState
                    {
                        Id = Get(values, "Id"),
                        Depth = GetInt(values, "Depth"),
                        Members = B64(Get(values, "Members64")).Split(
                            '|', StringSplitOptions.RemoveEmptyEntries),
                        Ready = B64(Get(values, "Ready64")).Split(
                            '|', StringSplitOptions.RemoveEmptyEntries),
                        Seconds = GetInt(values, "Seconds"),
                        AlreadyReady = GetInt(values, "AlreadyReady") != 0
                    });
                break;
            // Replaces the blocker list and bumps AbyssFamiliarRevision on every line, even when
            // the list is unchanged.
            case "ABYSS_FAMILIARS":
                State.AbyssFamiliarBlockers.Clear();
                State.AbyssFamiliarBlockers.AddRange(B64(
                    Get(values, "Names64")).Split(
                    ';', StringSplitOptions.RemoveEmptyEntries));
                State.AbyssFamiliarIssue =
                    B64(Get(values, "Issue64"));
                State.AbyssFamiliarRevision++;
                break;
            // Online players arrive either as one ';' list in this line or as BEGIN, one ROW per
            // name, then END. Only this single-line form and END bump OnlinePlayersRevision, so a
            // reader that watches the revision sees the row form only after END.
            case "ABYSS_ONLINE_PLAYERS":
                State.OnlinePlayers.Clear();
                State.OnlinePlayers.AddRange(B64(
                    Get(values, "Names64")).Split(
                    ';', StringSplitOptions.RemoveEmptyEntries));
                State.OnlinePlayersRevision++;
                break;
            case "ABYSS_ONLINE_BEGIN":
                State.OnlinePlayers.Clear();
                break;
            case "ABYSS_ONLINE_ROW":
            {
                var name = B64(Get(values, "Name64"));
                if (!string.IsNullOrWhiteSpace(name))
                    State.OnlinePlayers.Add(name);
                break;
            }
            case "ABYSS_ONLINE_END":
                State.OnlinePlayersRevision++;
                break;
            // BEGIN clears the boss list and each ADMIN_BOSS_ROW appends to it, so a duplicated
            // row adds a second entry.
            case "ADMIN_BOSS_BEGIN":
                State.AdminBosses.Clear();
                break;
            // PortalEnabled and AbyssEnabled fall back to Enabled when absent, and AbyssSelectable
            // falls back to Selectable.
            case "ADMIN_BOSS_ROW":
                State.AdminBosses.Add(new ZalsavioBossAdminUiState
                {
                    Guid = GetInt(values, "Guid"),
                    Name = B64(Get(values, "Name64")),
                    Level = GetInt(values, "Level"),
                    Enabled = GetInt(values, "Enabled") != 0,
                    Selectable = GetInt(values, "Selectable") != 0,
                    PortalEnabled = GetContextFlag(values, "PortalEnabled"),
                    AbyssEnabled = GetContextFlag(values, "AbyssEnabled"),
                    AbyssSelectable = values.ContainsKey("AbyssSelectable")
                        ? GetInt(values, "AbyssSelectable") != 0
                        : GetInt(values, "Selectable") != 0,
                    Status = Get(values, "Status"),
                    Reason = B64(Get(values, "Reason64"))
                });
                break;
            // Seconds is split into two-digit minutes and seconds; for example, 125 gives "02:05".
            // Counts of zero or less show None, except Relic, which is always shown with a plus
            // sign.
            case "REWARD_RECAP":
                State.RewardRecap =
                    $"{Get(values, "Tier")} • {B64(Get(values, "Region64"))} • " +
                    $"{GetInt(values, "Seconds") / 60:D2}:{GetInt(values, "Seconds") % 60:D2}" +
                    $"\nVoid Core: {(GetInt(values, "Cores") > 0 ? $"+{GetInt(values, "Cores")}" : "None")}   " +
                    $"VOID HEART: {(GetInt(values, "Hearts") > 0 ? $"+{GetInt(values, "Hearts")}" : "None")}" +
                    $"\nAbyssal Key: {(GetInt(values, "AbyssalKeys") > 0 ? $"+{GetInt(values, "AbyssalKeys")}" : "None")}   " +
                    $"Demon Fragments: {(GetInt(values, "Demon") > 0 ? $"+{GetInt(values, "Demon")}" : "None")}   " +
                    $"Relic Essence: +{GetInt(values, "Relic")}";
                break;
            // The mutation catalog follows the BEGIN-clear, ROW-append order, and rows are kept in
            // arrival order without deduplication.
            case "MUTATION_CATALOG_BEGIN":
                State.Mutations.Clear();
                break;
            case "MUTATION_CATALOG_ROW":
                State.Mutations.Add(new ZalsavioMutationUiState
                {
                    Name = B64(Get(values, "Name64")),
                    Category = Get(values, "Category"),
                    Status = Get(values, "Status"),
                    Description = B64(Get(values, "Description64")),
                    Elite = B64(Get(values, "Elite64")),
                    Boss = B64(Get(values, "Boss64")),
                    BossCompatible = GetInt(values, "BossCompatible") != 0,
                    Qualification = B64(Get(values, "Qualification64"))
                });
                break;
            // Seals is stored as raw text rather than decoded.
            case "ACHIEVEMENTS":
                State.Clears = GetInt(values, "Clears");
                State.Cataclysmic = GetInt(values, "Cataclysmic");
                State.Deathless = GetInt(values, "Deathless");
                State.Solo = GetInt(values, "Solo");
                State.AnchorsDestroyed = GetInt(values, "Anchors");
                State.Seals = Get(values, "Seals");
                break;
            case "MANIFESTATIONS":
                State.ManifestationCount = GetInt(values, "Count");
                break;
            // Records the eligible count and empties the map that the following
            // MANIFESTATION_ENTRY lines fill.
            case "MANIFESTATION_CATALOG":
                State.EligibleManifestations =
                    GetInt(values, "Eligible");
                State.Manifestations.Clear();
                break;
            case "MANIFESTATION_ENTRY":
            {
                // Name64 is decoded in a single Base64 pass without B64's checks, and the raw text
                // is kept if it is not valid Base64. Entries whose Guid is 0, missing or
                // unparsable are dropped, and a repeated Guid replaces the earlier tuple.
                var guid = GetInt(values, "Guid");
                var name = Get(values, "Name64");
                try
                {
                    name = System.Text.Encoding.UTF8.GetString(
                        Convert.FromBase64String(name));
                }
                catch
                {
                }
                if (guid == 0)
                    break;
                State.Manifestations[guid] =
                    (name, GetInt(values, "Level"),
                     GetInt(values, "Defeated") != 0);
                break;
            }
            // Clears Sites so the ADMIN_SITE_DETAIL lines that follow can rebuild them. SiteCount
            // is stored as sent, not derived from the details.
            case "ADMIN_SITES_STATE":
                State.SiteCount = GetInt(values, "Count");
                State.ServerGameVersion =
                    B64(Get(values, "GameVersion64"));
                State.Sites.Clear();
                break;
            case "ADMIN_SITE_DETAIL":
            {
                var site = new ZalsavioSiteUiState
                {
                    Id = B64(Get(values, "Id64")),
                    Name = B64(Get(values, "Name64")),
                    Region = B64(Get(values, "Region64")),
                    X = GetFloat(values, "X"), Y = GetFloat(values, "Y"),
                    Z = GetFloat(values, "Z"),
                    Radius = GetFloat(values, "Radius"),
                    Size = Get(values, "Size"), Tiers = Get(values, "Tiers"),
                    Themes = Get(values, "Themes"),
                    Pools = B64(Get(values, "Pools64")),
                    Status = Get(values, "Status"),
                    Enabled = GetInt(values, "Enabled") != 0,
                    Safe = GetInt(values, "Safe") != 0,
                    Arrival = GetInt(values, "Arrival") != 0,
                    Revision = GetInt(values, "Revision"),
                    Exclusions = GetInt(values, "Exclusions"),
                    VersionMatch = GetInt(values, "VersionMatch") != 0,
                    Tests = Get(values, "Tests"),
                    Checks = Get(values, "Checks"),
                    Active = GetInt(values, "Active") != 0
                };
                // A site whose decoded id is blank is dropped; otherwise it replaces any earlier
                // site stored under the same id.
                if (string.IsNullOrWhiteSpace(site.Id))
                    break;
                State.Sites[site.Id] = site;
                break;
            }
            // RadiusVisible is true only for Action=Show. Any other value hides the radius display
            // but still updates the center and radius.
            case "ADMIN_SITE_RADIUS":
                State.RadiusVisible = Get(values, "Action")
                    .Equals("Show", StringComparison.OrdinalIgnoreCase);
                State.RadiusCenter = new Vector3(
                    GetFloat(values, "X"), GetFloat(values, "Y"),
                    GetFloat(values, "Z"));
                State.RadiusMeters = GetFloat(values, "Radius");
                break;
            // Uses the same Show rule as ADMIN_SITE_RADIUS, and the center, extents and rotation
            // are updated whether shown or hidden.
            case "ABYSS_ARENA_OVERLAY":
                State.AbyssArenaOverlayVisible =
                    Get(values, "Action").Equals(
                        "Show", StringComparison.OrdinalIgnoreCase);
                State.AbyssArenaId = B64(Get(values, "Arena64"));
                State.AbyssArenaCenter = new Vector3(
                    GetFloat(values, "X"), GetFloat(values, "Y"),
                    GetFloat(values, "Z"));
                State.AbyssHalfX = GetFloat(values, "HalfX");
                State.AbyssHalfZ = GetFloat(values, "HalfZ");
                State.AbyssRotationY =
                    GetFloat(values, "RotationY");
                State.AbyssFloorLevel =
                    GetInt(values, "Floor");
                State.AbyssBoundsNeedReview =
                    GetInt(values, "NeedsReview") != 0;
                break;
            // Four bracket names are probed with suffixed keys such as SoloCleared and
            // QuadBestTime. A missing key gives 0, so every bracket always gets an entry.
            case "ABYSS_PROGRESS":
                foreach (var bracket in new[] { "Solo", "Duo", "Trio", "Quad" })
                    State.AbyssProgress[bracket] = (
                        GetInt(values, bracket + "Cleared"),
                        GetInt(values, bracket + "Unlocked"),
                        GetInt(values, bracket + "BestDepth"),
                        GetFloat(values, bracket + "BestTime"));
                State.AbyssCompleted = GetInt(values, "Completed");
                State.AbyssGuardians = GetInt(values, "Guardians");
                State.AbyssEdgeClears =
                    GetInt(values, "EdgeClears");
                State.AbyssThreeAdvances =
                    GetInt(values, "ThreeAdvances");
                State.AbyssMilestonesReached =
                    GetInt(values, "MilestonesReached");
                State.PendingPerkCurrency =
                    GetInt(values, "PendingPerkCurrency");
                break;
            // HasAbyssPerkOdds stays true until Reset. Depths are held at 1 or more and chances
            // are clamped to the range 0 through 1; for example, StartChance=1.5 becomes 1.
            case "ABYSS_PERK_ODDS":
                State.HasAbyssPerkOdds = true;
                State.AbyssPerkEnabled = GetInt(values, "Enabled") != 0;
                State.AbyssPerkStartDepth =
                    Math.Max(1, GetInt(values, "StartDepth"));
                State.AbyssPerkStartChance =
                    Math.Clamp(GetFloat(values, "StartChance"), 0f, 1f);
                State.AbyssPerkStepDepth =
                    Math.Max(1, GetInt(values, "StepDepth"));
                State.AbyssPerkStepChance =
                    Math.Clamp(GetFloat(values, "StepChance"), 0f, 1f);
                State.AbyssPerkMaximumChance =
                    Math.Clamp(GetFloat(values, "Maximum"), 0f, 1f);
                State.AbyssPerkGuaranteedDepths =
                    B64(Get(values, "Guaranteed64"));
                break;
            // Milestones follow the BEGIN-clear, ROW-append order and are kept in arrival order.
            case "ABYSS_MILESTONES_BEGIN":
                State.AbyssMilestones.Clear();
                break;
            case "ABYSS_MILESTONE":
                State.AbyssMilestones.Add(new AbyssMilestoneUiState
                {
                    Depth = GetInt(values, "Depth"),
                    Name = B64(Get(values, "Name64")),
                    Completed = GetInt(values, "Completed") != 0,
                    Reward = GetInt(values, "Reward"),
                    Title = B64(Get(values, "Title64")),
                    Cosmetic = B64(Get(values, "Cosmetic64"))
                });
                break;
            // The leaderboard follows the same BEGIN-clear, ROW-append order. Bracket and Entry
            // are kept raw, while Names64 and Classes64 are decoded.
            case "ABYSS_LEADERBOARD_BEGIN":
                State.AbyssLeaderboard.Clear();
                break;
            case "ABYSS_LEADERBOARD_ROW":
                State.AbyssLeaderboard.Add(new AbyssLeaderboardUiState
                {
                    Bracket = Get(values, "Bracket"),
                    Rank = GetInt(values, "Rank"),
                    Depth = GetInt(values, "Depth"),
                    Time = GetFloat(values, "Time"),
                    Entry = Get(values, "Entry"),
                    Names = B64(Get(values, "Names64")),
                    Classes = B64(Get(values, "Classes64"))
                });
                break;
            // Replaces the single detail object and bumps its revision on every line.
            case "ABYSS_LEADERBOARD_DETAIL":
                State.AbyssLeaderboardDetail =
                    new AbyssLeaderboardDetailUiState
                    {
                        Bracket = Get(values, "Bracket"),
                        Entry = Get(values, "Entry"),
                        Pool = B64(Get(values, "Pool64")),
                        Guardian = B64(Get(values, "Guardian64")),
                        CompletedUtc = Get(values, "CompletedUtc")
                    };
                State.AbyssLeaderboardDetailRevision++;
                break;
            // The progression text takes one of three forms. Advance above 0 lists the new depths.
            // Advance of 0 or less with Maximum missing or 0 explains the progression edge, and
            // any other Maximum reports that the maximum was reached. For example, Advance=2 and
            // NewUnlocked=7 give "Depth Advancement: +2" and "Available Through: Depth 7".
            case "ABYSS_COMPLETE":
            {
                var advance = GetInt(values, "Advance");
                var unlocked = GetInt(values, "NewUnlocked");
                var progression = advance > 0
                    ? $"Depth Advancement: +{advance}\n" +
                      $"Newly Available: {Get(values, "NewDepths")}\n" +
                      $"Available Through: Depth {unlocked}"
                    : GetInt(values, "Maximum") == 0
                    ? $"Depth Advancement: No new Depths unlocked\n" +
                      $"Progression Edge: Depth {unlocked}\n" +
                      "Clear your highest available Depth to progress deeper."
                    : "Maximum Depth reached.";
                var records = new List<string>();
                if (GetInt(values, "NewHighest") != 0) records.Add("NEW HIGHEST DEPTH");
                if (GetInt(values, "NewFastest") != 0) records.Add("NEW FASTEST CLEAR");
                if (GetInt(values, "FirstClear") != 0) records.Add("FIRST CLEAR");
                var milestoneText = Get(values, "Milestones");
                var titles = B64(Get(values, "Titles64"));
                var cosmetics = B64(Get(values, "Cosmetics64"));
                var currencyName = B64(Get(values, "PerkCurrencyName64"));
                var currency = GetInt(
                    values, "PerkCurrency");
                // The perk currency line is left out for zero or less and gets a trailing "s"
                // except at exactly 1; for example, 3 gives "+3 " followed by the name and "s"
                // inside the purple bold markup.
                var currencyText = currency <= 0
                    ? ""
                    : $"\n<color=#c475ff><b>+{currency} {currencyName}" +
                      $"{(currency == 1 ? "" : "s")}</b></color>";
                // ClearTime is formatted as mm:ss from a TimeSpan; for example, 95.4 seconds gives
                // 01:35. Only the minutes component is shown, so 3700 seconds gives 01:40.
                // Optional sections appear only when their text is nonempty, and NextMilestone of
                // 0 or less reports that all milestones are completed.
                State.AbyssCompletion =
                    $"Depth {GetInt(values, "ClearedDepth")} • {Get(values, "Bracket")} • " +
                    $"Time {TimeSpan.FromSeconds(GetFloat(values, "ClearTime")):mm\\:ss}\n" +
                    $"{progression}\n" +
                    $"Rewards: +{GetInt(values, "Cores")} Void Core{currencyText}" +
                    $"{(records.Count > 0 ? "\nRecords: " + string.Join(" • ", records) : "")}" +
                    $"{(milestoneText.Length > 0 ? "\nMILESTONE REACHED: DEPTH " + milestoneText : "")}" +
                    $"{(titles.Length > 0 ? "\nTitle: " + titles : "")}" +
                    $"{(cosmetics.Length > 0 ? "\nCosmetic hook: " + cosmetics : "")}" +
                    $"\n" +
                    $"{(GetInt(values, "NextMilestone") > 0 ? $"Next Milestone: Depth {GetInt(values, "NextMilestone")}" : "All configured milestones completed")}";
                break;
            }
            // Victory and failure each zero the other's display deadline, so only one of the two
            // is pending at a time. Both end the run and notify DamageMeterService with an empty
            // run id. The victory deadline is Seconds of unscaled time, at least 1.
            case "ABYSS_VICTORY":
                State.AbyssRunActive = false;
                DamageMeterService.OnAbyssState("", false);
                State.AbyssFailureUntil = 0f;
                State.AbyssVictoryDepth = GetInt(values, "Depth");
                State.AbyssVictoryBracket = Get(values, "Bracket");
                State.AbyssVictoryClearTime =
                    GetFloat(values, "ClearTime");
                State.AbyssVictoryParty =
                    B64(Get(values, "Party64"));
                State.AbyssVictoryRewardless =
                    GetInt(values, "Rewardless") != 0;
                State.AbyssVictoryUntil =
                    Time.unscaledTime +
                    Math.Max(1, GetInt(values, "Seconds"));
                break;
            // The failure deadline is always 12 seconds of unscaled time after arrival, while
            // victory takes its length from the line.
            case "ABYSS_FAILURE":
                State.AbyssRunActive = false;
                DamageMeterService.OnAbyssState("", false);
                State.AbyssVictoryUntil = 0f;
                State.AbyssFailureDepth = GetInt(values, "Depth");
                State.AbyssFailureElapsed =
                    GetFloat(values, "Elapsed");
                State.AbyssFailureProgress =
                    GetFloat(values, "Progress");
                State.AbyssFailureRequired =
                    GetFloat(values, "Required");
                State.AbyssFailureReason =
                    B64(Get(values, "Reason64"));
                State.AbyssFailureParty =
                    B64(Get(values, "Party64"));
                State.AbyssFailureKeySpent =
                    GetInt(values, "KeySpent") != 0;
                State.AbyssFailureUntil = Time.unscaledTime + 12f;
                break;
            // Hide clears and hides the exclusions. Clear empties them but keeps them visible. Add
            // shows them and stores one entry keyed by Block, and any other Action changes
            // nothing. A Block of 0 or less is skipped after visibility has already been turned
            // on.
            case "ADMIN_SITE_BLOCKS":
            {
                var action = Get(values, "Action");
                if (action.Equals("Hide", StringComparison.OrdinalIgnoreCase))
                {
                    State.SpawnExclusionsVisible = false;
                    State.SpawnExclusions.Clear();
                    break;
                }
                if (action.Equals("Clear", StringComparison.OrdinalIgnoreCase))
                {
                    State.SpawnExclusionsVisible = true;
                    State.SpawnExclusions.Clear();
                    break;
                }
                if (!action.Equals("Add", StringComparison.OrdinalIgnoreCase))
                    break;
                State.SpawnExclusionsVisible = true;
                var block = GetInt(values, "Block");
                if (block <= 0)
                    break;
                State.SpawnExclusions[block] = (
                    new Vector3(
                        GetFloat(values, "X"), GetFloat(values, "Y"),
                        GetFloat(values, "Z")),
                    GetFloat(values, "Radius"));
                break;
            }
            case "ADMIN_SITE_FOCUS":
                State.FocusedSiteId = B64(Get(values, "Id64"));
                break;
            // Every certification field is overwritten by each line, so a missing text field
            // becomes an empty string and a missing number becomes 0.
            case "ADMIN_SITE_CERTIFICATION":
                State.CertificationSite = B64(Get(values, "Id64"));
                State.CertificationStatus = Get(values, "Status");
                State.CertificationStepNumber = GetInt(values, "Step");
                State.CertificationTotal = GetInt(values, "Total");
                State.CertificationStep =
                    B64(Get(values, "Current64"));
                State.CertificationReason =
                    B64(Get(values, "Reason64"));
                State.CertificationResults =
                    B64(Get(values, "Results64"));
                State.CertificationFixes =
                    B64(Get(values, "Fixes64"));
                break;
            // Clears Pools so the ADMIN_POOL_DETAIL lines that follow can rebuild them; PoolCount
            // is stored as sent.
            case "ADMIN_POOLS_STATE":
                State.PoolCount = GetInt(values, "Count");
                State.Pools.Clear();
                break;
            case "ADMIN_POOL_DETAIL":
            {
                var pool = new ZalsavioPoolUiState
                {
                    Id = B64(Get(values, "Id64")),
                    Name = B64(Get(values, "Name64")),
                    Status = Get(values, "Status"),
                    Enabled = GetInt(values, "Enabled") != 0,
                    PortalEnabled = GetContextFlag(values, "PortalEnabled"),
                    AbyssEnabled = GetContextFlag(values, "AbyssEnabled"),
                    Safe = GetInt(values, "Safe") != 0,
                    Compatible = GetInt(values, "Compatible") != 0,
                    Revision = GetInt(values, "Revision"),
                    Normal = GetInt(values, "Normal"),
                    Elite = GetInt(values, "Elite"),
                    Min = Get(values, "Min"), Max = Get(values, "Max"),
                    Themes = Get(values, "Themes"),
                    Checks = Get(values, "Checks"),
                    Units = B64(Get(values, "Units64"))
                };
                if (string.IsNullOrWhiteSpace(pool.Id))
                    break;
                State.Pools[pool.Id] = pool;
                break;
            }
            // Units attach to a pool already created by ADMIN_POOL_DETAIL, matched on the decoded
            // Pool64 id, and units for unknown pools are dropped. A later detail line for the same
            // id stores a new pool object, so units added to the earlier one are no longer
            // reachable from Pools.
            case "ADMIN_POOL_UNIT":
            {
                var poolId = B64(Get(values, "Pool64"));
                if (!State.Pools.TryGetValue(poolId, out var pool))
                    break;
                pool.UnitEntries.Add(new ZalsavioPoolUnitUiState
                {
                    PrefabGuid = GetInt(values, "PrefabGUID"),
                    Name = B64(Get(values, "Name64")),
                    Role = Get(values, "Role"),
                    Level = GetInt(values, "Level"),
                    Enabled = GetInt(values, "Enabled") != 0,
                    PortalEnabled =
                        GetContextFlag(values, "PortalEnabled"),
                    AbyssEnabled =
                        GetContextFlag(values, "AbyssEnabled")
                });
                break;
            }
            // Empties AdminPortals for the ADMIN_PORTAL lines that follow. Those lines drop
            // portals with a blank Id, and repeated ids replace earlier ones.
            case "ADMIN_CONSOLE":
                State.AdminConsoleState = Get(values, "State");
                State.ZalsavioVersion =
                    B64(Get(values, "Version64"));
                State.AdminGameVersion =
                    B64(Get(values, "Game64"));
                State.AdminConsoleReport =
                    B64(Get(values, "Report64"));
                State.AdminPortals.Clear();
                break;
            case "ADMIN_PORTAL":
            {
                var portal = new ZalsavioAdminPortalUiState
                {
                    Id = Get(values, "Id"), Source = Get(values, "Source"),
                    Tier = Get(values, "Tier"),
                    Site = B64(Get(values, "Site64")),
                    Region = B64(Get(values, "Region64")),
                    Pool = B64(Get(values, "Pool64")),
                    Theme = Get(values, "Theme"),
                    Stability = GetInt(values, "Stability"),
                    Phase = Get(values, "Phase"),
                    Population = GetInt(values, "Population"),
                    Boss = GetInt(values, "Boss") != 0,
                    Warnings = B64(Get(values, "Warnings64"))
                };
                if (string.IsNullOrWhiteSpace(portal.Id))
                    break;
                State.AdminPortals[portal.Id] = portal;
                break;
            }
            // Each inspection line overwrites every inspection field, so fields absent from the
            // line become empty or 0.
            case "ADMIN_INSPECTION":
                State.InspectionActive = GetInt(values, "Active") != 0;
                State.InspectionStatus =
                    B64(Get(values, "Status64"));
                State.InspectionClass = Get(values, "Class");
                State.InspectionCanonicalName =
                    B64(Get(values, "Canonical64"));
                State.InspectionPresentationName =
                    B64(Get(values, "Presentation64"));
                State.InspectionPrefabGuid =
                    GetInt(values, "PrefabGUID");
                State.InspectionEntity =
                    B64(Get(values, "Entity64"));
                State.InspectionPool =
                    B64(Get(values, "Pool64"));
                State.InspectionSite =
                    B64(Get(values, "Site64"));
                State.InspectionTier = Get(values, "Tier");
                State.InspectionPortal = Get(values, "Portal");
                break;
            // DiagnosticPortalId is the fourth '|' field of the decoded LastFailure; for example,
            // "a|b|c|d|e" gives "d", and fewer than four fields give an empty string. The three
            // lists are replaced by the nonempty lines of their decoded text.
            case "ADMIN_DIAGNOSTICS":
                State.SystemHealth = B64(Get(values, "Health64"));
                State.LastRegression = B64(Get(values, "LastRun64"));
                State.LastFailure = B64(Get(values, "Failure64"));
                State.DiagnosticPortalId =
                    State.LastFailure.Split('|').ElementAtOrDefault(3) ?? "";
                State.DiagnosticFailures.Clear();
                State.DiagnosticFailures.AddRange(B64(
                    Get(values, "Failures64")).Split('\n',
                    StringSplitOptions.RemoveEmptyEntries));
                State.DiagnosticSnapshots.Clear();
                State.DiagnosticSnapshots.AddRange(B64(
                    Get(values, "Snapshots64")).Split(
                    '\n', StringSplitOptions.RemoveEmptyEntries));
                State.ManualChecks.Clear();
                State.ManualChecks.AddRange(B64(
                    Get(values, "Manual64")).Split('\n',
                    StringSplitOptions.RemoveEmptyEntries));
                break;
            // Clears the certification map for the MUTATION_CERT_ROW lines that follow, which drop
            // rows with a blank Id and replace repeated ids.
            case "MUTATION_CERT_STATE":
                State.MutationCertifications.Clear();
                State.MutationRunActive = GetInt(values, "Active") != 0;
                State.MutationRunId = Get(values, "Run");
                State.MutationRunMutation = Get(values, "Mutation");
                State.MutationRunSubject = Get(values, "Subject");
                State.MutationRunPlayers = GetInt(values, "Players");
                State.MutationRunStage = B64(Get(values, "Stage64"));
                State.MutationLastRun = Get(values, "LastRun");
                State.MutationLastResult = Get(values, "LastResult");
                break;
            case "MUTATION_CERT_ROW":
            {
                var id = Get(values, "Id");
                if (string.IsNullOrWhiteSpace(id))
                    break;
                State.MutationCertifications[id] = new()
                {
                    Id = id, State = Get(values, "State"),
                    Notes = B64(Get(values, "Notes64")),
                    Enabled = GetInt(values, "Enabled") != 0,
                    Controller = GetInt(values, "Controller") != 0,
                    Logic = GetInt(values, "Logic") != 0,
                    Runtime = GetInt(values, "Runtime") != 0,
                    Multiplayer = GetInt(values, "Multi") != 0,
                    Interaction = GetInt(values, "Interaction") != 0,
                    Cleanup = GetInt(values, "Cleanup") != 0,
                    Visual = GetInt(values, "Visual") != 0,
                    Gameplay = GetInt(values, "Gameplay") != 0,
                    Production = GetInt(values, "Production") != 0
                };
                break;
            }
            // Replaces unlocked, selected and mode data at once, without the revision-checked
            // staging of the WEAPON_AURA lines. Pairs are split at their first ':'; for example,
            // "Axes:abc" maps Axes to the canonical id of abc, while pairs with no ':' or a
            // leading ':' are skipped. Class keys here are not passed through
            // CanonicalWeaponClass.
            case "WEAPON_COSMETICS":
                State.UnlockedWeaponAppearances.Clear();
                foreach (var id in B64(Get(values, "Unlocked64")).Split(
                    ',', StringSplitOptions.RemoveEmptyEntries))
                    State.UnlockedWeaponAppearances.Add(
                        WeaponAuraProfile.CanonicalAuraId(id));
                State.SelectedWeaponAppearances.Clear();
                foreach (var pair in B64(Get(values, "Selected64")).Split(
                    ',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var split = pair.IndexOf(':');
                    if (split > 0)
                        State.SelectedWeaponAppearances[pair[..split]] =
                            WeaponAuraProfile.CanonicalAuraId(pair[(split + 1)..]);
                }
                State.WeaponAppearanceModes.Clear();
                foreach (var pair in B64(Get(values, "Modes64")).Split(
                    ',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var split = pair.IndexOf(':');
                    if (split > 0)
                        State.WeaponAppearanceModes[pair[..split]] =
                            pair[(split + 1)..];
                }
                break;
            // Appearances with a blank decoded id are dropped; others replace the entry stored
            // under the same id.
            case "WEAPON_APPEARANCE":
            {
                var appearance = new VoidWeaponAppearanceUiState
                {
                    Id = B64(Get(values, "Id64")),
                    Name = B64(Get(values, "Name64")),
                    Description = B64(Get(values, "Description64")),
                    WeaponClass = Get(values, "Class"),
                    Primary = GetInt(values, "Primary"),
                    Secondary = GetInt(values, "Secondary"),
                    VoidHeartCost = GetInt(values, "Hearts"),
                    Requirement =
                        B64(Get(values, "Requirement64")),
                    Status = Get(values, "Status"),
                    Operational =
                        GetInt(values, "Operational") != 0,
                    SupportsVfx =
                        GetInt(values, "SupportsVfx") != 0,
                    FullStatus = Get(values, "FullStatus"),
                    AuraStatus = Get(values, "AuraStatus"),
                    AuraPrimary = Get(values, "AuraPrimary"),
                    AuraSecondary = Get(values, "AuraSecondary"),
                    AuraIntensity =
                        GetFloat(values, "AuraIntensity")
                };
                if (string.IsNullOrWhiteSpace(appearance.Id))
                    break;
                State.WeaponAppearances[appearance.Id] = appearance;
                break;
            }
            // Only updates an appearance that already exists, so this line must follow the
            // WEAPON_APPEARANCE or WEAPON_AURA_ROW line that created it.
            case "WEAPON_APPEARANCE_DETAIL":
                var detailId = B64(Get(values, "Id64"));
                if (!State.WeaponAppearances.TryGetValue(
                    detailId, out var detail))
                    break;
                detail.Description = B64(Get(values, "Description64"));
                detail.Requirement =
                    B64(Get(values, "Requirement64"));
                detail.Status = Get(values, "Status");
                detail.FullStatus = Get(values, "FullStatus");
                detail.AuraStatus = Get(values, "AuraStatus");
                break;
            case "WEAPON_AURA_BEGIN":
            {
                // Aura protocol versions 2 through 4 are accepted. Any other value, including a
                // missing one read as 0, sets the revision to -1 and leaves the pending
                // collections as they were, so later ROW and END lines pass only if they carry
                // Revision -1.
                var endpointProtocol = GetInt(values, "AuraProtocol");
                if (endpointProtocol is < 2 or > 4)
                {
                    _auraRevision = -1;
                    Plugin.LogSource.LogWarning(
                        $"WeaponAuraProtocolMismatch: Server=v{endpointProtocol} Client=v4 (compatible: v2-v4)");
                    break;
                }
                // A new snapshot restarts staging: the expected counts come from this line, and
                // every pending collection is emptied, which discards any earlier unfinished
                // snapshot.
                _auraRevision = GetLong(values, "Revision");
                _auraExpectedCatalog = GetInt(values, "Catalog");
                _auraExpectedOwned = GetInt(values, "Owned");
                _auraExpectedSelected = GetInt(values, "Selected");
                PendingAuraOwned.Clear();
                PendingAuraSelected.Clear();
                PendingAuraModes.Clear();
                PendingAuraColors.Clear();
                PendingSelectedColors.Clear();
                PendingCompletedPalettes.Clear();
                Plugin.LogSource.LogInfo(
                    $"[WeaponAura Protocol RX] ProtocolVersion={GetInt(values, "AuraProtocol")} Revision={_auraRevision} ExpectedCatalog={_auraExpectedCatalog} ExpectedOwned={_auraExpectedOwned} ExpectedSelected={_auraExpectedSelected}");
                break;
            }
            case "WEAPON_AURA_ROW":
            {
                // Rows carrying a different revision, such as a late row of an older snapshot, are
                // ignored.
                if (GetLong(values, "Revision") != _auraRevision)
                    break;
                var rawClass = Get(values, "Class");
                var weaponClass = CanonicalWeaponClass(rawClass);
                var id = WeaponAuraProfile.CanonicalAuraId(B64(Get(values, "Id64")));
                // A row passes only if its canonical class is a key of WeaponAuraProfile.All and
                // its canonical aura id equals the catalog id for that class. Each failure is
                // logged with its reason and the row is skipped.
                var recognized = WeaponAuraProfile.All.ContainsKey(weaponClass);
                var exactMatch = recognized &&
                    WeaponAuraProfile.CatalogIds.TryGetValue(
                        weaponClass, out var expected) &&
                    expected.Equals(id, StringComparison.OrdinalIgnoreCase);
                if (!recognized)
                {
                    Plugin.LogSource.LogWarning(
                        $"[WeaponAura Protocol RX] RX RawClass={rawClass} CanonicalClass={weaponClass} AuraId={id} Accepted=False FailureReason=UNKNOWN_WEAPON_CLASS");
                    break;
                }
                if (!exactMatch)
                {
                    Plugin.LogSource.LogWarning(
                        $"[WeaponAura Protocol RX] RX RawClass={rawClass} CanonicalClass={weaponClass} AuraId={id} Accepted=False FailureReason=UNKNOWN_AURA_ID");
                    break;
                }
                // A second selected row for a class that already has a selection is rejected, so
                // each class keeps its first selection. Unselected rows for that class still pass.
                if (PendingAuraSelected.ContainsKey(weaponClass) && GetInt(values, "Selected") != 0)
                {
                    Plugin.LogSource.LogWarning(
                        $"[WeaponAura Protocol RX] RX RawClass={Get(values, "Class")} CanonicalClass={weaponClass} AuraId={id} Accepted=False FailureReason=DUPLICATE_CLASS");
                    break;
                }
                // Accepted rows update State.WeaponAppearances immediately, before END validates
                // the snapshot. An unknown id gets a placeholder named after its id, and a known
                // one is marked operational with its class set to the canonical class.
                if (!State.WeaponAppearances.TryGetValue(
                    id,
                    out var existing))
                    State.WeaponAppearances[id] =
                        new VoidWeaponAppearanceUiState
                        {
                            Id = id,
                            Name = id,
                            WeaponClass = weaponClass,
                            Operational = true,
                            SupportsVfx = true,
                            AuraStatus = "Approved"
                        };
                else
                {
                    existing.WeaponClass = weaponClass;
                    existing.Operational = true;
                    existing.SupportsVfx = true;
                    if (string.IsNullOrWhiteSpace(existing.AuraStatus))
                        existing.AuraStatus = "Approved";
                }
                // Only these pending collections wait for END. An empty Mode or Color does not
                // overwrite an earlier row's value for the class, and each decoded color becomes a
                // "class:color" entry such as "Axes:X".
                if (GetInt(values, "Owned") != 0) PendingAuraOwned.Add(id);
                if (GetInt(values, "Selected") != 0)
                    PendingAuraSelected[weaponClass] = id;
                if (GetInt(values, "PaletteCompleted") != 0)
                    PendingCompletedPalettes.Add(weaponClass);
                var mode = Get(values, "Mode");
                if (!string.IsNullOrWhiteSpace(mode))
                    PendingAuraModes[weaponClass] = mode;
                foreach (var color in B64(Get(values, "Colors64")).Split(',',
                    StringSplitOptions.RemoveEmptyEntries))
                    PendingAuraColors.Add(weaponClass + ":" + color);
                var selectedColor = Get(values, "Color");
                if (!string.IsNullOrWhiteSpace(selectedColor))
                    PendingSelectedColors[weaponClass] = selectedColor;
                Plugin.LogSource.LogInfo(
                    $"[WeaponAura Protocol RX] RX RawClass={rawClass} CanonicalClass={weaponClass} AuraId={id} Accepted=True Owned={GetInt(values, "Owned") != 0} Selected={GetInt(values, "Selected") != 0}");
                break;
            }
            case "WEAPON_AURA_END":
                // END is matched to BEGIN by revision. A mismatch in the owned count, the selected
                // count or the client catalog size rejects the whole snapshot and leaves the aura
                // data in State as it was; for example, BEGIN with Owned=3 followed by only two
                // owned rows is rejected. The pending data stays until the next BEGIN.
                if (GetLong(values, "Revision") != _auraRevision)
                    break;
                if (PendingAuraOwned.Count != _auraExpectedOwned ||
                    PendingAuraSelected.Count != _auraExpectedSelected ||
                    WeaponAuraProfile.CatalogIds.Count != _auraExpectedCatalog)
                {
                    Plugin.LogSource.LogWarning(
                        $"[WeaponAura Protocol RX] Snapshot rejected as incomplete. Revision={_auraRevision} Owned={PendingAuraOwned.Count}/{_auraExpectedOwned} Selected={PendingAuraSelected.Count}/{_auraExpectedSelected} Catalog={WeaponAuraProfile.CatalogIds.Count}/{_auraExpectedCatalog}");
                    break;
                }
                // Computed before CompletedWeaponPalettes is replaced, this is a class completed
                // in this snapshot but not in the previous one. With several new completions only
                // one is reported, chosen by HashSet enumeration order, and before the first
                // accepted snapshot it is always null.
                var newlyCompleted = _receivedAuraSnapshot
                    ? PendingCompletedPalettes
                        .Except(State.CompletedWeaponPalettes,
                            StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault()
                    : null;
                // Each State collection is cleared and refilled from staging, so a class, id or
                // color absent from the snapshot is dropped.
                State.UnlockedWeaponAppearances.Clear();
                State.UnlockedWeaponAppearances.UnionWith(PendingAuraOwned);
                State.SelectedWeaponAppearances.Clear();
                foreach (var pair in PendingAuraSelected)
                    State.SelectedWeaponAppearances[pair.Key] = pair.Value;
                State.WeaponAppearanceModes.Clear();
                foreach (var pair in PendingAuraModes)
                    State.WeaponAppearanceModes[pair.Key] = pair.Value;
                State.OwnedWeaponAuraColors.Clear();
                State.OwnedWeaponAuraColors.UnionWith(PendingAuraColors);
                State.SelectedWeaponAuraColors.Clear();
                foreach (var pair in PendingSelectedColors)
                    State.SelectedWeaponAuraColors[pair.Key] = pair.Value;
                State.CompletedWeaponPalettes.Clear();
                State.CompletedWeaponPalettes.UnionWith(PendingCompletedPalettes);
                if (!string.IsNullOrWhiteSpace(newlyCompleted))
                {
                    State.LastPaletteUnlockClass = newlyCompleted;
                    State.LastPaletteUnlockTime = Time.unscaledTime;
                    Plugin.LogSource.LogInfo(
                        $"[WeaponAura Palette] Ascendant White unlocked for {newlyCompleted}.");
                }
                // Every class with a selected aura also owns the VoidPurple color, which becomes
                // its selected color when the snapshot named none.
                foreach (var selectedClass in PendingAuraSelected.Keys)
                {
                    State.OwnedWeaponAuraColors.Add(
                        selectedClass + ":VoidPurple");
                    if (!State.SelectedWeaponAuraColors.ContainsKey(
                        selectedClass))
                        State.SelectedWeaponAuraColors[selectedClass] =
                            "VoidPurple";
                }
                _receivedAuraSnapshot = true;
                // recognizedCount counts the catalog entries whose aura id is in WeaponAppearances
                // under the same class, and the log reports the gap against the server's count;
                // for example, 12 expected and 11 recognized gives 1 missing.
                var recognizedCount = WeaponAuraProfile.CatalogIds.Count(
                    row => State.WeaponAppearances.TryGetValue(
                        row.Value, out var appearance) &&
                        appearance.WeaponClass.Equals(
                            row.Key, StringComparison.OrdinalIgnoreCase));
                Plugin.LogSource.LogInfo(
                    $"[WeaponAura Server/Client Catalog Compatibility] ServerAuraEntries={_auraExpectedCatalog} ClientRecognized={recognizedCount} MissingOnClient={_auraExpectedCatalog - recognizedCount} ClassMismatches={WeaponAuraProfile.CatalogIds.Count - recognizedCount}");
                Plugin.LogSource.LogInfo(
                    $"[WeaponAura Resync Applied] ProtocolVersion={GetInt(values, "AuraProtocol")} Revision={_auraRevision} Owned={State.UnlockedWeaponAppearances.Count} Selected={State.SelectedWeaponAppearances.Count}");
                break;
            // Builds a fresh entry from three comma-separated "class:value" lists, each split at
            // its first ':'. The entry replaces any earlier one, so its network id, position and
            // aura flags are not carried over, and unlike the ROW path the ids are not checked
            // against the catalog.
            case "WEAPON_COSMETIC_REMOTE":
            {
                if (!ulong.TryParse(Get(values, "Steam"), out var remoteSteam))
                    break;
                var remote = new ZalsavioRemoteCosmeticUiState { SteamId = remoteSteam };
                foreach (var pair in B64(Get(values, "Selected64")).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var split = pair.IndexOf(':');
                    if (split > 0)
                        remote.Selected[pair[..split]] = WeaponAuraProfile.CanonicalAuraId(pair[(split + 1)..]);
                }
                foreach (var pair in B64(Get(values, "Modes64")).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var split = pair.IndexOf(':');
                    if (split > 0)
                        remote.Modes[pair[..split]] = pair[(split + 1)..];
                }
                foreach (var pair in B64(Get(values, "Colors64")).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var split = pair.IndexOf(':');
                    if (split > 0)
                        remote.Colors[pair[..split]] = pair[(split + 1)..];
                }
                State.RemoteWeaponCosmetics[remoteSteam] = remote;
                break;
            }
            // Starts a staged remote update. The new entry copies the character network id (unless
            // a nonzero one is sent), position, update time, equipped class and inactive flag from
            // any earlier entry, but not its selection, mode or color maps, which the ROW lines
            // refill. Without an earlier entry the update time starts at -100, the same value
            // CLEAR writes.
            case "WEAPON_COSMETIC_REMOTE_BEGIN":
            {
                if (!ulong.TryParse(Get(values, "Steam"), out var remoteSteam))
                    break;
                var existing = State.RemoteWeaponCosmetics.TryGetValue(remoteSteam, out var previous) ? previous : null;
                State.RemoteWeaponCosmetics[remoteSteam] = new ZalsavioRemoteCosmeticUiState
                {
                    SteamId = remoteSteam,
                    CharacterNetwork = uint.TryParse(Get(values, "CharacterNetwork"), out var network) && network != 0
                        ? network
                        : existing?.CharacterNetwork ?? 0,
                    Position = existing?.Position ?? default,
                    PositionUpdatedAt = existing?.PositionUpdatedAt ?? -100f,
                    EquippedClass = existing?.EquippedClass ?? "",
                    AuraInactive = existing?.AuraInactive ?? false
                };
                break;
            }
            // A row needs an entry made by BEGIN or the single-line form, and an aura id equal to
            // the catalog id of its canonical class; other rows are skipped. Mode and Color are
            // written even when empty.
            case "WEAPON_COSMETIC_REMOTE_ROW":
            {
                if (!ulong.TryParse(Get(values, "Steam"), out var remoteSteam) ||
                    !State.RemoteWeaponCosmetics.TryGetValue(remoteSteam, out var remote))
                    break;
                var weaponClass = CanonicalWeaponClass(Get(values, "Class"));
                var auraId = WeaponAuraProfile.CanonicalAuraId(B64(Get(values, "Id64")));
                if (!WeaponAuraProfile.CatalogIds.TryGetValue(weaponClass, out var expectedAura) ||
                    !expectedAura.Equals(auraId, StringComparison.OrdinalIgnoreCase))
                    break;
                remote.Selected[weaponClass] = auraId;
                remote.Modes[weaponClass] = Get(values, "Mode");
                remote.Colors[weaponClass] = Get(values, "Color");
                break;
            }
            // END only logs the result, because the rows have already been applied.
            case "WEAPON_COSMETIC_REMOTE_END":
            {
                if (!ulong.TryParse(Get(values, "Steam"), out var remoteSteam) ||
                    !State.RemoteWeaponCosmetics.TryGetValue(remoteSteam, out var remote))
                    break;
                Plugin.LogSource.LogInfo(
                    $"[WeaponAura Remote RX] Player={remoteSteam} SelectedClasses={remote.Selected.Count} Colors={string.Join(',', remote.Colors.Select(x => x.Key + ":" + x.Value))}");
                break;
            }
            // A position update revives the aura by clearing AuraInactive and stamping the current
            // unscaled time. A zero or unparsable network id keeps the stored one.
            case "WEAPON_COSMETIC_REMOTE_POSITION":
            {
                if (!ulong.TryParse(Get(values, "Steam"), out var remoteSteam) ||
                    !State.RemoteWeaponCosmetics.TryGetValue(remoteSteam, out var remote))
                    break;
                if (uint.TryParse(Get(values, "CharacterNetwork"), out var network) && network != 0)
                    remote.CharacterNetwork = network;
                remote.EquippedClass = CanonicalWeaponClass(Get(values, "Class"));
                remote.AuraInactive = false;
                remote.Position = new Vector3(GetFloat(values, "X"), GetFloat(values, "Y"), GetFloat(values, "Z"));
                remote.PositionUpdatedAt = Time.unscaledTime;
                break;
            }
            // Keeps the selections but marks the player inactive, blanks the equipped class and
            // sets the update time to -100, the value BEGIN uses when no time is known.
            case "WEAPON_COSMETIC_REMOTE_CLEAR":
                if (!ulong.TryParse(Get(values, "Steam"), out var clearedSteam) ||
                    !State.RemoteWeaponCosmetics.TryGetValue(clearedSteam, out var cleared))
                    break;
                cleared.EquippedClass = "";
                cleared.AuraInactive = true;
                cleared.PositionUpdatedAt = -100f;
                break;
            // Drops the entry completely; an unknown or unparsable Steam id changes nothing.
            case "WEAPON_COSMETIC_REMOTE_REMOVE":
                if (ulong.TryParse(Get(values, "Steam"), out var removedSteam))
                    State.RemoteWeaponCosmetics.Remove(removedSteam);
                break;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Splits on ';' and then at each part's first '=', so a value may itself contain '='; for
    /// example, "Name64=xyz==" gives the value "xyz==". Parts with no '=' or an empty key are
    /// skipped, a repeated key keeps its last value, and a value cannot contain ';' because that
    /// would split the pair.
    /// </summary>
    private static Dictionary<string, string> Parse(string payload)
    {
        var result = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var part in payload.Split(';'))
        {
            var split = part.IndexOf('=');
            if (split > 0)
                result[part[..split]] = part[(split + 1)..];
        }
        return result;
    }

    /// <summary>
    /// Missing keys read as "". Only the Tier key is rewritten: Empowered becomes Fractured and
    /// Ascendant becomes Ruptured, ignoring case, for every caller that passes "Tier", including
    /// breach, marker, destination, portal and inspection lines.
    /// </summary>
    private static string Get(Dictionary<string, string> d, string k)
    {
        if (!d.TryGetValue(k, out var value))
            return "";
        if (!k.Equals("Tier", StringComparison.OrdinalIgnoreCase))
            return value;
        return value.Equals(
            "Empowered", StringComparison.OrdinalIgnoreCase)
            ? "Fractured"
            : value.Equals(
                "Ascendant", StringComparison.OrdinalIgnoreCase)
                ? "Ruptured" : value;
    }

    /// <summary>
    /// Missing or unparsable values read as 0, so every "!= 0" flag in HandleLine reads as false
    /// when its key is absent.
    /// </summary>
    private static int GetInt(Dictionary<string, string> d, string k) =>
        int.TryParse(Get(d, k), out var v) ? v : 0;

    /// <summary>
    /// Uses the specific key when it is present and falls back to the general Enabled flag
    /// otherwise; for example, no PortalEnabled key and Enabled=1 gives true.
    /// </summary>
    private static bool GetContextFlag(
        Dictionary<string, string> d, string key) =>
        GetInt(d, d.ContainsKey(key) ? key : "Enabled") != 0;

    private static long GetLong(Dictionary<string, string> d, string k) =>
        long.TryParse(Get(d, k), out var v) ? v : 0;

    /// <summary>
    /// The invariant culture makes "1.5" parse the same on machines whose culture uses a decimal
    /// comma; failures read as 0.
    /// </summary>
    private static float GetFloat(Dictionary<string, string> d, string k) =>
        float.TryParse(Get(d, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : 0f;

    /// <summary>
    /// Maps known spelling variants to one class name; for example, "GREAT_SWORD" becomes
    /// "Greatsword". Any other value takes the casing of a matching WeaponAuraProfile.All key, or
    /// is returned unchanged if none matches.
    /// </summary>
    private static string CanonicalWeaponClass(string value) =>
        value.ToLowerInvariant() switch
        {
            "axe" or "axes" => "Axes",
            "greatsword" or "great_sword" => "Greatsword",
            "twinblades" or "twinblade" => "Twinblade",
            "slasher" or "slashers" => "Slashers",
            "cross_bow" or "crossbow" => "Crossbow",
            _ => WeaponAuraProfile.All.Keys.FirstOrDefault(
                x => x.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? value
        };

    /// <summary>
    /// Decodes up to three Base64 layers. Later layers are only tried on long,
    /// Base64-shaped text; results that are invalid, contain replacement
    /// characters or unexpected control characters are rejected.
    /// </summary>
    private static string B64(string value)
    {
        // Plain text that is not valid Base64 fails the first pass and is returned unchanged, and
        // an empty or whitespace-only value is returned as given.
        var output = value;
        for (var pass = 0; pass < 3; pass++)
        {
            var candidate = new string(output.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (candidate.Length == 0)
                break;
            // Only the first pass accepts short or non-alphabet text. Later passes need at least
            // 40 characters drawn from the Base64 alphabet, so a decoded layer shorter than that
            // stops further decoding.
            if (pass > 0 && (candidate.Length < 40 ||
                candidate.Any(c => !(char.IsLetterOrDigit(c) ||
                    c is '+' or '/' or '='))))
                break;
            try
            {
                // Missing padding is added; for example, a 6-character candidate gets two '=' to
                // reach 8. A length one past a multiple of four still fails to decode and ends the
                // loop.
                var mod = candidate.Length % 4;
                if (mod != 0)
                    candidate = candidate.PadRight(
                        candidate.Length + (4 - mod), '=');
                var text = Encoding.UTF8.GetString(
                    Convert.FromBase64String(candidate));
                // A decode that yields the UTF-8 replacement character, or a control character
                // other than tab, newline or carriage return, is treated as not Base64, and the
                // previous layer is kept.
                if (text.Contains('\uFFFD') ||
                    text.Any(c => char.IsControl(c) &&
                        c is not '\t' and not '\n' and not '\r'))
                    break;
                output = text;
            }
            catch
            {
                // Any decode failure keeps the last good layer.
                break;
            }
        }
        return output;
    }

    /// <summary>
    /// The revision moves only when markers were actually removed, while MarkerProfile is cleared
    /// in every case.
    /// </summary>
    private static void ClearMapMarkers()
    {
        if (State.MapMarkers.Count > 0)
        {
            State.MapMarkers.Clear();
            State.MapMarkerRevision++;
        }
        State.MarkerProfile = "";
    }

    /// <summary>
    /// Blank ids are ignored. The revision moves only when a marker was removed, and the profile is
    /// cleared once no markers remain.
    /// </summary>
    private static void RemoveMapMarker(string portal)
    {
        if (string.IsNullOrWhiteSpace(portal))
            return;
        if (State.MapMarkers.Remove(portal))
            State.MapMarkerRevision++;
        if (State.MapMarkers.Count == 0)
            State.MarkerProfile = "";
    }

    /// <summary>
    /// Restores defaults for a new session and raises Changed once at the end. The portal level
    /// defaults match the fallbacks REWARD_ODDS uses for missing values.
    /// </summary>
    internal static void Reset()
    {
        State.Supported = State.Active = State.IsAdmin = false;
        State.CompatibilityError = string.Empty;
        State.Protocol = 0;
        State.Stability = State.VoidCores = State.VoidHearts = State.VoidKeys =
            State.GreaterVoidKeys = State.CataclysmicVoidKeys = State.AbyssalKeys =
            0;
        State.KeyCoreCost = 3;
        State.GreaterKeyCoreCost = 7;
        State.CataclysmicKeyCoreCost = 15;
        State.AbyssalKeyCoreCost = 3;
        State.Clears = State.Cataclysmic = State.Deathless = State.Solo =
            State.AnchorsDestroyed = State.ManifestationCount =
            State.EligibleManifestations = 0;
        State.UnstablePortalLevel = 60;
        State.FracturedPortalLevel = 80;
        State.RupturedPortalLevel = 100;
        State.CataclysmicPortalLevel = 120;
        State.CanCraftAbyssalKey = State.CanEnterAbyss = false;
        State.AbyssEntryFailure = string.Empty;
        State.AbyssBracket = "Solo";
        State.AbyssStartReason = string.Empty;
        State.AbyssPartyMaximum = 1;
        State.AbyssLeaderKeys = 0;
        State.AbyssLeaderId = 0;
        State.AbyssIsLeader = State.AbyssPartyExists = false;
        State.AbyssPartyLeader = string.Empty;
        State.Tier = State.Region = State.Location = State.Theme =
            State.Phase = State.Modifier = State.Anchors = State.Seals =
            State.MarkerProfile = string.Empty;
        State.SiteCount = State.PoolCount = 0;
        State.ServerGameVersion = State.FocusedSiteId = string.Empty;
        State.RadiusVisible = State.SpawnExclusionsVisible = false;
        State.RadiusCenter = default;
        State.RadiusMeters = 0f;
        State.CertificationSite = State.CertificationStatus =
            State.CertificationStep = State.CertificationReason =
            State.CertificationResults = State.CertificationFixes =
            string.Empty;
        State.CertificationStepNumber = State.CertificationTotal = 0;
        State.MaximumActiveBreaches = 2;
        State.TeleportEnabled = State.TeleportInCombat = false;
        State.TeleportCombatKnown = true;
        State.TeleportCooldownEndsAt = 0f;
        State.AdminConsoleState = "Idle";
        State.AdminConsoleReport = State.ZalsavioVersion =
            State.AdminGameVersion = State.SystemHealth =
            State.LastRegression = State.LastFailure =
            State.DiagnosticPortalId = string.Empty;
        State.MutationRunActive = false;
        State.MutationRunId = State.MutationRunMutation =
            State.MutationRunSubject = State.MutationRunStage =
            State.MutationLastRun = State.MutationLastResult = string.Empty;
        State.MutationRunPlayers = 1;
        State.RewardRecap = string.Empty;
        State.InspectionActive = false;
        State.InspectionStatus = State.InspectionClass =
            State.InspectionCanonicalName = State.InspectionPresentationName =
            State.InspectionEntity = State.InspectionPool =
            State.InspectionSite = State.InspectionTier =
            State.InspectionPortal = string.Empty;
        State.InspectionPrefabGuid = 0;
        State.LastPaletteUnlockClass = string.Empty;
        State.LastPaletteUnlockTime = -100f;
        State.AbyssArenaOverlayVisible = State.AbyssBoundsNeedReview =
            State.AbyssVictoryRewardless = false;
        State.AbyssArenaId = State.AbyssCompletion =
            State.AbyssVictoryParty =
            State.AbyssVictoryBracket = string.Empty;
        State.AbyssArenaCenter = default;
        State.AbyssHalfX = State.AbyssHalfZ =
            State.AbyssRotationY = State.AbyssVictoryUntil =
            State.AbyssVictoryClearTime = 0f;
        State.AbyssFloorLevel = State.AbyssVictoryDepth = 0;
        State.AbyssCompleted = State.AbyssGuardians =
            State.AbyssEdgeClears = State.AbyssThreeAdvances =
            State.AbyssMilestonesReached = 0;
        State.HasAbyssPerkOdds = false;
        State.AbyssRunVisible = State.AbyssRunActive = false;
        State.AbyssBossPosition = default;
        State.AbyssRunProgress = State.AbyssRunRequired = 0f;
        State.AbyssRunDepth = 0;
        State.AbyssRunPhase = string.Empty;
        State.MapMarkers.Clear();
        State.Manifestations.Clear();
        State.Sites.Clear();
        State.Pools.Clear();
        State.SpawnExclusions.Clear();
        State.ActiveBreaches.Clear();
        State.TeleportDestinations.Clear();
        State.AdminPortals.Clear();
        State.DiagnosticFailures.Clear();
        State.DiagnosticSnapshots.Clear();
        State.ManualChecks.Clear();
        State.MutationCertifications.Clear();
        State.Mutations.Clear();
        State.LocalSteamId = 0;
        State.WeaponAppearances.Clear();
        State.UnlockedWeaponAppearances.Clear();
        State.SelectedWeaponAppearances.Clear();
        State.WeaponAppearanceModes.Clear();
        State.OwnedWeaponAuraColors.Clear();
        State.SelectedWeaponAuraColors.Clear();
        State.CompletedWeaponPalettes.Clear();
        State.RemoteWeaponCosmetics.Clear();
        State.AbyssPartyMembers.Clear();
        State.AbyssPartyInvites.Clear();
        State.AbyssFamiliarBlockers.Clear();
        State.AbyssFamiliarIssue = string.Empty;
        State.AbyssFamiliarRevision = 0;
        State.AbyssPartyRevision = 0;
        State.AbyssAlreadyReady = false;
        State.OnlinePlayers.Clear();
        State.AdminBosses.Clear();
        State.AbyssProgress.Clear();
        State.AbyssMilestones.Clear();
        State.AbyssLeaderboard.Clear();
        State.AbyssLeaderboardDetail = null;
        State.AbyssLeaderboardDetailRevision = 0;
        // Aura staging restarts as well, and with _receivedAuraSnapshot false the next accepted
        // snapshot will not report a palette unlock.
        _auraRevision = _auraExpectedSelected = _auraExpectedOwned =
            _auraExpectedCatalog = 0;
        _receivedAuraSnapshot = false;
        PendingAuraOwned.Clear();
        PendingAuraSelected.Clear();
        PendingAuraModes.Clear();
        PendingAuraColors.Clear();
        PendingSelectedColors.Clear();
        PendingCompletedPalettes.Clear();
        Changed?.Invoke();
    }
}
