/*
 * Holds relic display state as plain mutable properties with no behavior of their own, next to
 * three immutable positional records for synergy, synergy catalog and archetype entries. Every
 * string and array property starts initialized, so a new instance has no null strings or arrays
 * except the four codex slots.
 */
using System;

namespace Grimoire.Models;

/// <summary>
/// Callers set properties directly; nothing here checks ranges or keeps related values, such as
/// Mastery, MasteryXp and the per-level XP figures, consistent with each other.
/// </summary>
internal sealed class RelicUiState
{
        public string Id { get; set; } = "";
public string RelicName { get; set; } = "";
        public string BossName { get; set; } = "";
        /// <summary>
        /// These requirement and cost values are only starting values that apply until a caller
        /// assigns them; the class itself never reads them.
        /// </summary>
        public int AwakeningMasteryRequired { get; set; } = 7;
        public int ChallengeUnlockMastery { get; set; } = 5;
        public int AwakeningEssenceCost { get; set; } = 25;
        public int EmpoweredCopiesRequired { get; set; } = 2;
        public int AscendedCopiesRequired { get; set; } = 3;
        public int NativeProcMasteryXp { get; set; } = 2;
        public int NativeProcEnergy { get; set; } = 10;
        public int Copies { get; set; }
        public int Tier { get; set; }
        public bool Equipped { get; set; }
        public int Mastery { get; set; }
        public int MasteryXp { get; set; }
        public int MasteryXpIntoLevel { get; set; }
        public int MasteryXpForNextLevel { get; set; }
    public int TrialMasteryXpReward { get; set; }
    public int MatchingBossKills { get; set; }
    public int MatchingBossKillsRequired { get; set; }
        public int ChallengeRequired { get; set; }
        public bool PityEnabled { get; set; }
        public int PityMisses { get; set; }
        public float EffectiveDropChance { get; set; }
        public int TrialCooldownSeconds { get; set; }
        public bool ReceivedProgressionGuidance { get; set; }
        public bool PaidRespecCredit { get; set; }
        public bool TrialActive { get; set; }
        public bool MatchingTrialActive { get; set; }
        /// <summary>
        /// Evolution, Affix and AffixRarity start as readable placeholder text rather than empty
        /// strings, so an unset instance reads as unchosen or none.
        /// </summary>
        public string Evolution { get; set; } = "Unchosen";
        /// <summary>
        /// Empty arrays rather than null let callers loop over Tags and ExcludedImprintStatIds
        /// without a null check.
        /// </summary>
        public string[] Tags { get; set; } = Array.Empty<string>();
        public bool Awakened { get; set; }
        public int Energy { get; set; }
        public int Challenge { get; set; }
        public bool ChallengeComplete { get; set; }
        public string Affix { get; set; } = "None";
        public string AffixRarity { get; set; } = "None";
        public string AffixDescription { get; set; } = "No affix calibrated.";
        public float AffixValue { get; set; }
        public string PowerPathName { get; set; } = "Power";
        public string PowerPathDescription { get; set; } = "";
        public string DominionPathName { get; set; } = "Dominion";
        public string DominionPathDescription { get; set; } = "";
        public string CorruptionPathDescription { get; set; } = "";
        public bool Corrupted { get; set; }
        public int HuntCompletions { get; set; }
        public int HighestHuntDifficulty { get; set; }
        public bool AspectUnlocked { get; set; }
        public string AspectStat { get; set; } = "None";
        public string[] ExcludedImprintStatIds { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Both multipliers start at 1, so an unassigned instance multiplies any value it scales by
        /// one and leaves it unchanged.
        /// </summary>
        public float StatMultiplier { get; set; } = 1;
        public float DurationMultiplier { get; set; } = 1;
        public int CooldownSeconds { get; set; }
        public int MajorCooldownSeconds { get; set; }
        public int SecondaryCooldownSeconds { get; set; }
        public string SecondaryCooldownLabel { get; set; } = "";
        /// <summary>
        /// Left unassigned, this holds default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public DateTime CooldownReceivedUtc { get; set; }
        public string Description { get; set; } = "";
        public int ProcProgress { get; set; }
        public int ProcRequired { get; set; }
        public string ProcProgressLabel { get; set; } = "";
        public int ActiveEffectSeconds { get; set; }
        public string ActiveEffectName { get; set; } = "";
        /// <summary>
        /// Starts as four null slots, not empty strings, so code reading a page must handle null
        /// until that page is filled.
        /// </summary>
        public string[] CodexPages { get; set; } = new string[4];
    }

    /// <summary>
    /// Positional records compare by value, so two entries with identical fields are equal, and
    /// their properties can only be set at construction.
    /// </summary>
    internal sealed record SynergyUiState(
        string Name,
        bool Resonance,
        int EvolvedRelics,
        string Description,
        string RelicA,
        string RelicB);

internal sealed record SynergyCatalogUiState(
    string Name,
    string ResonanceName,
    string Description,
    string RelicA,
    string RelicB,
    bool Enabled);

internal sealed record ArchetypeUiState(
    string Name,
    int Count,
    bool Active);
