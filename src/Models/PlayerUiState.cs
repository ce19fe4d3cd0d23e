/*
 * Holds the player's progression, economy, title, loadout and shop values as settable properties,
 * several starting at non-zero defaults, plus get-only collections that are filled in place.
 * Dictionaries keyed by relic or title name compare keys ignoring case. The Expected* counts and
 * Received* flags are plain values kept beside the collections and metadata they name, and nothing
 * in this class ties them together.
 */
using System;
using System.Collections.Generic;

namespace Grimoire.Models;

/// <summary>
/// The defaults below hold until the server sends its own values. The collections are get-only and
/// each complete frame brings a new state, so a reference a reader holds keeps the older frame.
/// </summary>
internal sealed class PlayerUiState
{
    public int ProtocolVersion { get; set; }
    public int Essence { get; set; }
    /// <summary>
    /// OverchargeThreshold and ChallengeRequired both start at 100, while the other plain counters
    /// from here down to RespecEssenceCost start at 0.
    /// </summary>
    public int OverchargeThreshold { get; set; } = 100;
    public int Slots { get; set; }
    public int ChallengeRequired { get; set; } = 100;
    public long Sequence { get; set; }
    public bool IsAdmin { get; set; }
    /// <summary>
    /// Defaults to DateTime.MinValue until it is assigned.
    /// </summary>
    public DateTime ReceivedUtc { get; set; }
    public string ServerVersion { get; set; } = "";
    public string SelectedTitle { get; set; } = "";
    public int LoadoutSwitchCost { get; set; }
    public int LoadoutSwitchCooldown { get; set; }
    public bool HuntPreparationArmed { get; set; }
    public string HuntStatus { get; set; } = "";
    public string TrialStatus { get; set; } = "";
    public int RequiemShards { get; set; }
    public int SoulBank { get; set; }
    public int PathShardCost { get; set; }
    public int PathEssenceCost { get; set; }
    public int RespecShardCost { get; set; }
    public int RespecEssenceCost { get; set; }
    public int EvolutionMasteryRequired { get; set; } = 10;
    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated before any value is set.
    /// </summary>
    public string[] Capabilities { get; set; } = Array.Empty<string>();
    public string PlayerName { get; set; } = "";
    public int ExpectedRelics { get; set; }
    public int ExpectedSynergyCatalog { get; set; }
    public int ExpectedTitles { get; set; }
    public int ExpectedThemes { get; set; }
    public int ExpectedShopOffers { get; set; }
    public int ExpectedActiveSynergies { get; set; }
    public int ExpectedActiveSets { get; set; }
    public int ExpectedArchetypes { get; set; }
    public int ExpectedLegendaryResonances { get; set; }
    public int ExpectedOnlineTitles { get; set; }
    public int ExpectedLoadouts { get; set; }
    public bool ReceivedPathMetadata { get; set; }
    public bool ReceivedHuntMetadata { get; set; }
    public bool ReceivedTrialMetadata { get; set; }
    public bool ReceivedMasteryMetadata { get; set; }
    public bool ReceivedLoadoutMetadata { get; set; }
    public bool ReceivedCombinedBuildStats { get; set; }
    /// <summary>
    /// Each instance gets its own three-element array, but a replacement array may have any length,
    /// so readers should not assume three entries.
    /// </summary>
    public int[] HuntEssenceRewards { get; set; } = [10, 20, 35];
    public int TierFourEssenceReward { get; set; } = 50;
    public int AspectRespecShardCost { get; set; } = 5;
    public float TierTwoShardChance { get; set; } = 0.15f;
    public int TierThreeShardReward { get; set; } = 1;
    /// <summary>
    /// Hunt and trial completion cooldowns are float hours, while the trial retry cooldown below is
    /// in whole minutes.
    /// </summary>
    public float HuntCooldownHours { get; set; } = 1f;
    public float TrialCompletionCooldownHours { get; set; } = 1f;
    public int TrialRetryCooldownMinutes { get; set; } = 10;
    public int TrialBaseEssenceReward { get; set; } = 10;
    public int TrialSwiftEssenceBonus { get; set; } = 5;
    public int TrialFlawlessEssenceBonus { get; set; } = 5;
    public int TrialTrueDevotionEssenceBonus { get; set; } = 5;
    /// <summary>
    /// With the defaults the breakpoint is 5, the below-breakpoint amounts are 3, or 5 for a
    /// matching one, and the at-breakpoint amounts are 5, or 10 for a matching one.
    /// </summary>
    public int MasteryVbloodXpBelowBreakpoint { get; set; } = 3;
    public int MasteryMatchingVbloodXpBelowBreakpoint { get; set; } = 5;
    public int MasteryVbloodXpAtBreakpoint { get; set; } = 5;
    public int MasteryMatchingVbloodXpAtBreakpoint { get; set; } = 10;
    public int MasteryVbloodXpBreakpoint { get; set; } = 5;
    /// <summary>
    /// Keys ignore case, so "Ember" and "ember" address one entry: calling Add with both throws,
    /// while the indexer overwrites.
    /// </summary>
    public Dictionary<string, RelicUiState> Relics { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> ActiveSets { get; } = new();
    public List<SynergyUiState> ActiveSynergies { get; } = new();
    public List<SynergyCatalogUiState> SynergyCatalog { get; } = new();
    public List<ArchetypeUiState> Archetypes { get; } = new();
    public List<LegendaryResonanceUiState> LegendaryResonances { get; } = new();
    /// <summary>
    /// This is a plain list, so titles here may repeat or differ in case, while the two maps below
    /// ignore case on lookup.
    /// </summary>
    public List<string> AvailableTitles { get; } = new();
    public Dictionary<string, string> TitleCategories { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> TitleRarities { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<LoadoutUiState> Loadouts { get; } = new();
    public string CombinedBuildStats { get; set; } = "";
    public List<ShopOfferUiState> ShopOffers { get; } = new();
    public List<string> AvailableThemes { get; } = new();
    /// <summary>
    /// Starts with a theme name even though AvailableThemes starts empty, so the selected name need
    /// not be in that list.
    /// </summary>
    public string SelectedTheme { get; set; } = "Reliquary Violet";
    public List<OnlineTitleUiState> OnlineTitles { get; } = new();
}
