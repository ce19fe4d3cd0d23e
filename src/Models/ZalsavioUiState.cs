/*
 * Holds a mutable snapshot of the portal, abyss, admin, diagnostic and weapon-cosmetic values
 * shown in the UI, plus small data classes for the items its collections hold. Scalar fields start
 * at fixed defaults. Collection fields are readonly, so their contents are cleared or edited in
 * place and every reader keeps seeing the same instances. Dictionaries and sets keyed by string
 * compare keys ignoring case. The only computed member is the teleport cooldown, which is worked
 * out on each read from a stored end time and Unity's unscaled clock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Grimoire.Models;

internal sealed class ZalsavioUiState
{
    internal bool Supported;
    internal bool Active;
    internal bool IsAdmin;
    internal ulong LocalSteamId;
    internal int Protocol;
    internal int Stability;
    /// <summary>
    /// Gives the seconds left, rounded up and never below 0. With TeleportCooldownEndsAt at 12.2
    /// and Time.unscaledTime at 10.0 it reads 3, and once the clock passes the end time it reads 0.
    /// The unscaled clock keeps time-scale changes from stretching the wait.
    /// </summary>
    internal int TeleportCooldown => Mathf.Max(0, Mathf.CeilToInt(TeleportCooldownEndsAt - Time.unscaledTime));
    internal int VoidCores;
    internal int VoidHearts;
    internal int VoidKeys;
    internal int GreaterVoidKeys;
    internal int CataclysmicVoidKeys;
    internal int AbyssalKeys;
    internal int PendingPortalLoot;
    internal int PendingPerkCurrency;
    internal string CompatibilityError = "";
    /// <summary>
    /// Key core costs default to 3, 7 and 15 for the first three key tiers and to 3 for an abyssal
    /// key.
    /// </summary>
    internal int KeyCoreCost = 3;
    internal int GreaterKeyCoreCost = 7;
    internal int CataclysmicKeyCoreCost = 15;
    internal int AbyssalKeyCoreCost = 3;
    internal int AuraRecolorCost = 1;
    /// <summary>
    /// The four core chances start at 1 and the void heart chance at 0.05, while the abyssal key
    /// chances below go 0.2, 0.4, 0.6 and 0.8 across the tiers.
    /// </summary>
    internal float UnstableCoreChance = 1f;
    internal float FracturedCoreChance = 1f;
    internal float RupturedCoreChance = 1f;
    internal float CataclysmicCoreChance = 1f;
    internal float VoidHeartChance = 0.05f;
    internal float UnstableAbyssalKeyChance = 0.2f;
    internal float FracturedAbyssalKeyChance = 0.4f;
    internal float RupturedAbyssalKeyChance = 0.6f;
    internal float CataclysmicAbyssalKeyChance = 0.8f;
    /// <summary>
    /// Perk odds settings default to start depth 50, step 10, start chance 0.05, step chance 0.01
    /// and maximum 1; no code in this class combines them.
    /// </summary>
    internal int AbyssPerkStartDepth = 50;
    internal int AbyssPerkStepDepth = 10;
    internal float AbyssPerkStartChance = 0.05f;
    internal float AbyssPerkStepChance = 0.01f;
    internal float AbyssPerkMaximumChance = 1f;
    /// <summary>
    /// The guaranteed depths are one comma-separated string, so they must be split and parsed
    /// before they can be used as numbers; 50 appears both here and as the start depth.
    /// </summary>
    internal string AbyssPerkGuaranteedDepths = "25,50,75,100";
    internal int Clears;
    internal int Cataclysmic;
    internal int Deathless;
    internal int Solo;
    /// <summary>
    /// Portal levels rise by 20 per tier by default: 60, 80, 100 and 120.
    /// </summary>
    internal int UnstablePortalLevel = 60;
    internal int FracturedPortalLevel = 80;
    internal int RupturedPortalLevel = 100;
    internal int CataclysmicPortalLevel = 120;
    internal int AnchorsDestroyed;
    internal int ManifestationCount;
    internal bool DemonFragmentsEnabled;
    internal bool HasAbyssPerkOdds;
    internal bool AbyssPerkEnabled;
    internal bool CanCraftAbyssalKey;
    internal string AbyssEntryFailure = "";
    internal bool CanEnterAbyss;
    /// <summary>
    /// The defaults describe a lone player: bracket "Solo" and a party maximum of 1.
    /// </summary>
    internal string AbyssBracket = "Solo";
    internal string AbyssStartReason = "";
    internal string AbyssEntryArena = "";
    internal int AbyssPartyMaximum = 1;
    internal int AbyssLeaderKeys;
    internal ulong AbyssLeaderId;
    internal bool AbyssIsLeader;
    internal bool AbyssPartyExists;
    internal string AbyssPartyLeader = "";
    internal bool AbyssAlreadyReady;
    internal int AbyssReadyDepth;
    internal int AbyssReadySeconds;
    internal string AbyssFamiliarIssue = "";
    internal readonly List<string> AbyssFamiliarBlockers = new();
    internal readonly List<string> AbyssReadyNames = new();
    internal readonly List<AbyssPartyMemberUiState> AbyssPartyMembers = new();
    internal readonly List<string> AbyssPartyInvites = new();
    internal readonly List<string> OnlinePlayers = new();
    /// <summary>
    /// These are plain counters that nothing in this class changes when the party, player or
    /// familiar lists change, so a reader watching a counter sees a change only if the writer also
    /// updates it.
    /// </summary>
    internal int AbyssPartyRevision;
    internal int OnlinePlayersRevision;
    internal int AbyssFamiliarRevision;
    internal readonly List<ZalsavioBossAdminUiState> AdminBosses = new();
    internal int EligibleManifestations;
    internal string Tier = "";
    internal string Region = "";
    internal string Location = "";
    internal string Theme = "";
    internal string Phase = "";
    internal string Modifier = "";
    internal string Anchors = "";
    internal string Seals = "";
    internal string MarkerProfile = "";
    internal int MapMarkerRevision;
    internal readonly Dictionary<string, ZalsavioMapMarkerUiState> MapMarkers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tuple values are copied out on read. To change the name, level or defeated flag, write a whole
    /// new tuple back under the same key.
    /// </summary>
    internal readonly Dictionary<int, (string Name, int Level, bool Defeated)> Manifestations = new();
    internal readonly Dictionary<string, ZalsavioSiteUiState> Sites = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, ZalsavioPoolUiState> Pools = new(StringComparer.OrdinalIgnoreCase);
    internal int SiteCount;
    internal int PoolCount;
    internal bool RadiusVisible;
    internal bool SpawnExclusionsVisible;
    /// <summary>
    /// The centre defaults to the world origin and the radius to 0 until they are set.
    /// </summary>
    internal Vector3 RadiusCenter;
    internal float RadiusMeters;
    internal string ServerGameVersion = "";
    internal string FocusedSiteId = "";
    /// <summary>
    /// These tuples are also copied out on read, so a changed centre or radius needs a whole new
    /// tuple written back.
    /// </summary>
    internal readonly Dictionary<int, (Vector3 Center, float Radius)> SpawnExclusions = new();
    internal string CertificationSite = "";
    internal string CertificationStatus = "";
    internal int CertificationStepNumber;
    internal int CertificationTotal;
    internal string CertificationStep = "";
    internal string CertificationReason = "";
    internal string CertificationResults = "";
    internal string CertificationFixes = "";
    internal readonly Dictionary<string, ZalsavioActiveBreachUiState> ActiveBreaches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults to 2, but nothing in this class limits how many entries ActiveBreaches holds.
    /// </summary>
    internal int MaximumActiveBreaches = 2;
    /// <summary>
    /// Starts true while TeleportInCombat starts false, so before any update combat state counts as
    /// known and not in combat.
    /// </summary>
    internal bool TeleportCombatKnown = true;
    internal bool TeleportEnabled;
    internal bool TeleportInCombat;
    /// <summary>
    /// Holds an absolute Time.unscaledTime value. The default of 0 makes TeleportCooldown read 0
    /// from the start, and setting it to the current time plus N seconds starts an N-second wait.
    /// </summary>
    internal float TeleportCooldownEndsAt;
    internal readonly Dictionary<string, ZalsavioTeleportDestinationUiState> TeleportDestinations = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, ZalsavioAdminPortalUiState> AdminPortals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts as "Idle" rather than as an empty string.
    /// </summary>
    internal string AdminConsoleState = "Idle";
    internal string AdminConsoleReport = "";
    internal string ZalsavioVersion = "";
    internal string AdminGameVersion = "";
    internal bool MutationRunActive;
    internal string SystemHealth = "";
    internal string LastRegression = "";
    internal string LastFailure = "";
    internal string DiagnosticPortalId = "";
    internal readonly List<string> DiagnosticFailures = new();
    internal readonly List<string> DiagnosticSnapshots = new();
    internal readonly List<string> ManualChecks = new();
    internal readonly Dictionary<string, ZalsavioMutationCertificationUiState> MutationCertifications = new(StringComparer.OrdinalIgnoreCase);
    internal string MutationRunId = "";
    internal string MutationRunMutation = "";
    internal string MutationRunSubject = "";
    internal string MutationRunStage = "";
    internal int MutationRunPlayers = 1;
    internal string MutationLastRun = "";
    internal string MutationLastResult = "";
    internal readonly List<ZalsavioMutationUiState> Mutations = new();
    internal string RewardRecap = "";
    internal bool InspectionActive;
    internal string InspectionStatus = "";
    internal string InspectionClass = "";
    internal string InspectionCanonicalName = "";
    internal string InspectionPresentationName = "";
    internal string InspectionEntity = "";
    internal string InspectionPool = "";
    internal string InspectionSite = "";
    internal string InspectionTier = "";
    internal string InspectionPortal = "";
    internal int InspectionPrefabGuid;
    internal readonly Dictionary<string, VoidWeaponAppearanceUiState> WeaponAppearances = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlocked appearances, owned aura colours and completed palettes are case-insensitive sets,
    /// so each name is held once whatever its case.
    /// </summary>
    internal readonly HashSet<string> UnlockedWeaponAppearances = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, string> SelectedWeaponAppearances = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, string> WeaponAppearanceModes = new(StringComparer.OrdinalIgnoreCase);
    internal readonly HashSet<string> OwnedWeaponAuraColors = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, string> SelectedWeaponAuraColors = new(StringComparer.OrdinalIgnoreCase);
    internal readonly HashSet<string> CompletedWeaponPalettes = new(StringComparer.OrdinalIgnoreCase);
    internal string LastPaletteUnlockClass = "";
    /// <summary>
    /// Starting at -100 puts the last unlock 100 seconds before clock zero, so elapsed time
    /// measured from it on a clock that starts at 0 begins at 100 or more.
    /// </summary>
    internal float LastPaletteUnlockTime = -100f;
    /// <summary>
    /// Keyed by a ulong id, and nothing here forces the key to match the SteamId stored in the
    /// value.
    /// </summary>
    internal readonly Dictionary<ulong, ZalsavioRemoteCosmeticUiState> RemoteWeaponCosmetics = new();
    internal string AbyssArenaId = "";
    internal bool AbyssArenaOverlayVisible;
    internal bool AbyssBoundsNeedReview;
    internal bool AbyssVictoryRewardless;
    /// <summary>
    /// Half extents are half the full size, so an AbyssHalfX of 20 spans 40 along the box's X axis,
    /// which AbyssRotationY then turns.
    /// </summary>
    internal Vector3 AbyssArenaCenter;
    internal float AbyssHalfX;
    internal float AbyssHalfZ;
    internal float AbyssRotationY;
    internal string AbyssCompletion = "";
    internal string AbyssVictoryParty = "";
    internal string AbyssVictoryBracket = "";
    internal float AbyssVictoryUntil;
    internal float AbyssVictoryClearTime;
    internal float AbyssFailureUntil;
    internal float AbyssFailureElapsed;
    /// <summary>
    /// Progress and required start at 0, here and in AbyssRunProgress and AbyssRunRequired, so any
    /// fraction of the two needs a check for a required value of 0.
    /// </summary>
    internal float AbyssFailureProgress;
    internal float AbyssFailureRequired;
    internal bool AbyssFailureKeySpent;
    internal string AbyssFailureReason = "";
    internal string AbyssFailureParty = "";
    internal int AbyssFloorLevel;
    internal int AbyssVictoryDepth;
    internal int AbyssFailureDepth;
    /// <summary>
    /// Tuple values: write a whole new tuple back to change cleared, unlocked, best depth or time.
    /// </summary>
    internal readonly Dictionary<string, (int Cleared, int Unlocked, int BestDepth, float BestTime)> AbyssProgress =
        new(StringComparer.OrdinalIgnoreCase);
    internal readonly List<AbyssMilestoneUiState> AbyssMilestones = new();
    internal readonly List<AbyssLeaderboardUiState> AbyssLeaderboard = new();
    /// <summary>
    /// Not initialised, so it is null until assigned; the revision counter below is a separate
    /// plain int.
    /// </summary>
    internal AbyssLeaderboardDetailUiState AbyssLeaderboardDetail;
    internal int AbyssLeaderboardDetailRevision;
    internal int AbyssCompleted;
    internal int AbyssGuardians;
    internal int AbyssEdgeClears;
    internal int AbyssThreeAdvances;
    internal int AbyssMilestonesReached;
    internal bool AbyssRunVisible;
    internal bool AbyssRunActive;
    internal Vector3 AbyssBossPosition;
    internal float AbyssRunProgress;
    internal float AbyssRunRequired;
    internal int AbyssRunDepth;
    internal string AbyssRunPhase = "";
}

/// <summary>
/// One milestone row, holding its depth, reward and completed flag along with its name, title and
/// cosmetic strings.
/// </summary>
internal sealed class AbyssMilestoneUiState
{
    internal int Depth;
    internal int Reward;
    internal bool Completed;
    internal string Name = "";
    internal string Title = "";
    internal string Cosmetic = "";
}

/// <summary>
/// Names and Classes are single strings for a whole entry, not lists, and Time is a float.
/// </summary>
internal sealed class AbyssLeaderboardUiState
{
    internal int Rank;
    internal int Depth;
    internal float Time;
    internal string Bracket = "";
    internal string Names = "";
    internal string Classes = "";
    internal string Entry = "";
}

internal sealed class AbyssLeaderboardDetailUiState
{
    internal string Bracket = "";
    internal string Entry = "";
    internal string Pool = "";
    internal string Guardian = "";
    internal string CompletedUtc = "";
}

internal sealed class ZalsavioMapMarkerUiState
{
    internal string PortalId = "";
    internal Vector3 Position;
    internal string Profile = "";
    internal string Tier = "";
    internal string Region = "";
    internal string Theme = "";
    internal string Phase = "";
    internal int Stability;
}

/// <summary>
/// Cosmetic state for another player. PositionUpdatedAt starts at -100, so the time since the last
/// position update begins at 100 or more on a clock that starts at 0.
/// </summary>
internal sealed class ZalsavioRemoteCosmeticUiState
{
    internal ulong SteamId;
    internal uint CharacterNetwork;
    internal string EquippedClass = "";
    internal bool AuraInactive;
    internal Vector3 Position;
    internal float PositionUpdatedAt = -100f;
    /// <summary>
    /// Selection, mode and colour maps ignore case, like the local player's weapon appearance maps
    /// in ZalsavioUiState.
    /// </summary>
    internal readonly Dictionary<string, string> Selected = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, string> Modes = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, string> Colors = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class ZalsavioAdminPortalUiState
{
    internal string Id = "";
    internal string Source = "";
    internal string Tier = "";
    internal string Site = "";
    internal string Region = "";
    internal string Pool = "";
    internal string Theme = "";
    internal string Phase = "";
    internal int Stability;
    internal int Population;
    internal bool Boss;
    internal string Warnings = "";
}

/// <summary>
/// A certification record with nine separate check flags, from Controller through Production, all
/// false until set, as Enabled is.
/// </summary>
internal sealed class ZalsavioMutationCertificationUiState
{
    internal string Id = "";
    internal bool Enabled;
    internal string State = "";
    internal bool Controller;
    internal bool Logic;
    internal bool Runtime;
    internal bool Multiplayer;
    internal bool Interaction;
    internal bool Cleanup;
    internal bool Visual;
    internal bool Gameplay;
    internal bool Production;
    internal string Notes = "";
}

internal sealed class ZalsavioMutationUiState
{
    internal string Name = "";
    internal string Category = "";
    internal string Status = "";
    internal string Description = "";
    internal string Elite = "";
    internal string Boss = "";
    internal string Qualification = "";
    internal bool BossCompatible;
}

/// <summary>
/// Maximum is stored on each member, not once per party.
/// </summary>
internal sealed class AbyssPartyMemberUiState
{
    internal string Name = "";
    internal int Maximum;
    internal bool Leader;
}

internal sealed class AbyssInvitePopupUiState
{
    internal string Id = "";
    internal string Leader = "";
    internal int Seconds;
}

/// <summary>
/// Members and Ready start as empty arrays rather than null, and nothing here requires the Ready
/// names to come from Members.
/// </summary>
internal sealed class AbyssReadyPopupUiState
{
    internal string Id = "";
    internal int Depth;
    internal int Seconds;
    internal bool AlreadyReady;
    internal string[] Members = System.Array.Empty<string>();
    internal string[] Ready = System.Array.Empty<string>();
}

internal sealed class ZalsavioBossAdminUiState
{
    internal int Guid;
    internal string Name = "";
    internal int Level;
    internal bool Enabled;
    internal bool Selectable;
    internal bool PortalEnabled;
    internal bool AbyssEnabled;
    internal bool AbyssSelectable;
    internal string Status = "";
    internal string Reason = "";
}

/// <summary>
/// Primary and Secondary are ints while AuraPrimary and AuraSecondary are strings, and
/// AuraIntensity starts at 0.
/// </summary>
internal sealed class VoidWeaponAppearanceUiState
{
    internal string Id = "";
    internal string Name = "";
    internal string Description = "";
    internal string WeaponClass = "";
    internal string Requirement = "";
    internal string Status = "";
    internal string FullStatus = "";
    internal string AuraStatus = "";
    internal string AuraPrimary = "";
    internal string AuraSecondary = "";
    internal int Primary;
    internal int Secondary;
    internal int VoidHeartCost;
    internal float AuraIntensity;
    internal bool Operational;
    internal bool SupportsVfx;
}

internal sealed class ZalsavioActiveBreachUiState
{
    internal string Id = "";
    internal int Stability;
    internal string Source = "";
    internal string Tier = "";
    internal string Region = "";
    internal string Location = "";
    internal string Theme = "";
    internal string Phase = "";
    internal string Modifier = "";
    internal string Anchors = "";
    internal int Gate;
}

internal sealed class ZalsavioTeleportDestinationUiState
{
    internal string PortalId = "";
    internal bool Ready;
    internal string Source = "";
    internal string Tier = "";
    internal string Site = "";
    internal string Region = "";
    internal string Status = "";
}

/// <summary>
/// Min and Max are held as strings. Units is a string kept beside the UnitEntries list, and nothing
/// here keeps the two in step.
/// </summary>
internal sealed class ZalsavioPoolUiState
{
    internal string Id = "";
    internal string Name = "";
    internal string Status = "";
    internal int Revision;
    internal string Min = "";
    internal string Max = "";
    internal string Themes = "";
    internal string Checks = "";
    internal string Units = "";
    internal int Normal;
    internal int Elite;
    internal bool Enabled;
    internal bool PortalEnabled;
    internal bool AbyssEnabled;
    internal bool Safe;
    internal bool Compatible;
    internal readonly List<ZalsavioPoolUnitUiState> UnitEntries = new();
}

internal sealed class ZalsavioPoolUnitUiState
{
    internal string Name = "";
    internal int PrefabGuid;
    internal int Level;
    internal bool Enabled;
    internal bool PortalEnabled;
    internal bool AbyssEnabled;
    internal string Role = "";
}

/// <summary>
/// The position is kept as three separate floats rather than as a Vector3, with Radius beside them.
/// </summary>
internal sealed class ZalsavioSiteUiState
{
    internal string Id = "";
    internal string Name = "";
    internal string Region = "";
    internal string Size = "";
    internal string Tiers = "";
    internal string Themes = "";
    internal string Pools = "";
    internal string Status = "";
    internal string Tests = "";
    internal string Checks = "";
    internal float X;
    internal float Y;
    internal float Z;
    internal float Radius;
    internal int Revision;
    internal int Exclusions;
    internal bool Enabled;
    internal bool Safe;
    internal bool VersionMatch;
    internal bool Active;
    internal bool Arrival;
}
