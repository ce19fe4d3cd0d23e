/*
 * Holds the fixed lookup tables this part of the UI host class reads from, and it declares no
 * methods of its own. The tables fall into three groups: weapon, slot and aspect choices; title
 * names, with a derived boundary index and a set of mastery titles; and a catalog of affix
 * descriptions. All are static and read-only references built once when the class initializes.
 * Field initializers run in the order written, so the derived index has to stay below the array it
 * searches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Grimoire.Core;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Grimoire.UI;

internal sealed partial class GrimoireUiHost : MonoBehaviour
{
    /// <summary>
    /// Fourteen weapon names in a fixed order, so any code that stores an index into this array
    /// depends on that order.
    /// </summary>
    private static readonly string[] ArtifactWeapons = { "Sword", "Axes", "Mace", "Spear", "Crossbow", "Greatsword", "Slashers", "Pistols", "Reaper", "Longbow", "Whip", "Twinblade", "Daggers", "Claws" };
    /// <summary>
    /// Five upper-case slot labels, valid indices 0 to 4.
    /// </summary>
    private static readonly string[] ArtifactSlotNames = { "WEAPON", "CHEST", "LEGS", "GLOVES", "BOOTS" };
    /// <summary>
    /// Nineteen pairs in which Key is a compact identifier with no spaces and Label is display text
    /// with the bonus already written in, such as "Physical Power +11%". Nothing here computes the
    /// percentages, so changing a bonus means editing the label text.
    /// </summary>
    private static readonly (string Key, string Label)[] AspectChoices =
    {
        ("PhysicalPower", "Physical Power +11%"), ("SpellPower", "Spell Power +11%"), ("MovementSpeed", "Movement Speed +8%"),
        ("HealingReceived", "Healing Received +6%"), ("DamageReduction", "Damage Reduction +5%"), ("PhysicalResistance", "Physical Resistance +6%"),
        ("SpellResistance", "Spell Resistance +6%"), ("MinionDamage", "Minion Damage +6%"), ("PhysicalCritDamage", "Physical Crit Damage +16%"),
        ("SpellCritDamage", "Spell Crit Damage +16%"), ("AttackSpeed", "Attack Speed +10%"), ("PhysicalCritChance", "Physical Crit Chance +8%"),
        ("SpellCritChance", "Spell Crit Chance +8%"), ("PrimaryLifeLeech", "Primary Life Leech +5%"), ("PhysicalLifeLeech", "Physical Life Leech +5%"),
        ("SpellLifeLeech", "Spell Life Leech +5%"), ("WeaponCooldownRecovery", "Weapon Cooldown +8%"), ("SpellCooldownRecovery", "Spell Cooldown +8%"),
        ("UltimateCooldownRecovery", "Ultimate Cooldown +6%")
    };
    /// <summary>
    /// Eight colors written as "#rrggbb" hex strings. Any selection by position must stay within
    /// indices 0 to 7 or wrap around.
    /// </summary>
    private static readonly string[] SynergyColors = { "#64d8ff", "#ff7eb6", "#8ee28e", "#ffb45e", "#b99cff", "#f3e36f", "#57e3c2", "#ff8294" };
    
    /// <summary>
    /// Position matters, because ZalsavioAchievementStart is found by searching this list for "Void
    /// Hunter". Some names use the curly apostrophe and "Harbinger's Bane" uses the straight one,
    /// so text compared against these must match character for character.
    /// </summary>
    private static readonly string[] TitleAchievementNames =
    {
        "Dracula’s Chosen", "The Firstborn", "Serpent Archmage", "Avatar of Light", "Grave Commander", "The Unyielding",
        "Master Carver", "The Faithbreaker", "The Shadow", "Soul Reaper", "Heart of Winter", "The Unbroken", "Arcane Sovereign", "Curseweaver",
        "Hunter of Hunters", "The Nightstalker", "The Dreadwing", "Broodlord", "Bloodblade", "Stormforged", "Steelbound", "The Razor Waltz",
        "Veilweaver", "Anvilheart", "Predator’s Shadow", "The Last Antidote", "Warbringer", "Arcane Vanguard", "The Volatile Mind", "Tempestborn",
        "The Tested", "The Proven", "The Relentless", "The Unconquered", "Requiem Hunter", "Requiem Reaper", "Requiem Slayer", "Requiem’s End",
        "Relic Archivist", "The Grand Collector", "Relic Keeper", "Relic Warden", "Relic Sovereign", "The Reliquarian", "Relic Luminary",
        "Reliquary Ascendant", "Relicborn", "Heir of the Fallen", "The Living Reliquary", "Essencebound", "Relic Seeker", "Keeper of Curios",
        "Void Hunter", "Voidbreaker", "Harbinger's Bane", "Scourge of the Void", "The Unbound", "Void Sovereign", "Lone Voidwalker", "Slayer of the Voidborn",
        "Delver", "Deepwalker", "Abysswalker", "Voidbound", "Lord of the Deep", "Lady of the Deep", "King of the Deep", "Queen of the Deep"
    };

    /// <summary>
    /// Array.IndexOf compares ordinally and returns the first match, which resolves to 52 with the
    /// current list: entries 0 to 51 come before it and 16 entries from 52 onward follow. If "Void
    /// Hunter" were renamed or removed, the result would be -1 rather than an exception. Declaring
    /// this field above TitleAchievementNames would make it search a still-null array during static
    /// initialization.
    /// </summary>
    private static readonly int ZalsavioAchievementStart = Array.IndexOf(TitleAchievementNames, "Void Hunter");
    /// <summary>
    /// Case-insensitive ordinal set that repeats the first thirty names of TitleAchievementNames,
    /// indices 0 to 29. "Dracula's Chosen" appears with both the curly and the straight apostrophe,
    /// so a lookup matches either form. "Predator’s Shadow" is listed only with the curly one, so
    /// the straight-apostrophe spelling of that title is not found.
    /// </summary>
    private static readonly HashSet<string> RelicMasteryTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dracula’s Chosen", "Dracula's Chosen", "The Firstborn", "Serpent Archmage", "Avatar of Light", "Grave Commander", "The Unyielding",
        "Master Carver", "The Faithbreaker", "The Shadow", "Soul Reaper", "Heart of Winter", "The Unbroken", "Arcane Sovereign", "Curseweaver",
        "Hunter of Hunters", "The Nightstalker", "The Dreadwing", "Broodlord", "Bloodblade", "Stormforged", "Steelbound", "The Razor Waltz",
        "Veilweaver", "Anvilheart", "Predator’s Shadow", "The Last Antidote", "Warbringer", "Arcane Vanguard", "The Volatile Mind", "Tempestborn"
    };

    /// <summary>
    /// Readonly record struct, so entries are immutable and compare by value across all four
    /// strings. Range is stored as already formatted display text rather than numbers.
    /// </summary>
    private readonly record struct AffixCatalogEntry(string Name, string Compatibility, string Range, string Description);

    /// <summary>
    /// Twenty-four entries in display order. Twelve apply to all relics and the rest are narrowed
    /// by Compatibility to synergy, defense, physical, spell or summoning relics or to named ones.
    /// The Range strings use an en dash and a bullet between the three tiers, so code that splits
    /// or matches them must use those exact characters.
    /// </summary>
    private static readonly AffixCatalogEntry[] AffixCatalog =
    {
        new("Accelerated", "All Relics", "C 2–3%  •  R 3.1–4%  •  E 4.1–5%", "Reduces general native proc cooldowns; does not affect major or partner-proc cooldowns."),
        new("Enduring", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases native Relic-effect duration."),
        new("Charged", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases proc magnitude and Relic Energy generation."),
        new("Studious", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Mastery XP earned."),
        new("Potent", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases native proc-stat magnitude."),
        new("Surging", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Relic Energy generated."),
        new("Overflowing", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Overcharge amplification."),
        new("Focused", "All Relics", "C 5–8%  •  R 8.1–12%  •  E 12.1–15%", "Reduces only the Relic's major Ascended-state cooldown."),
        new("Catalytic", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Returns part of the Energy threshold immediately after an Overcharged proc."),
        new("Hunters", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases matching-boss Mastery XP."),
        new("Challenging", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Improves Awakening signature progress through fractional accumulation."),
        new("Fortunate", "All Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Adds a percentage of the base drop chance to personal Relic pity while equipped."),
        new("Resonant", "Relics with a Synergy", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases proc magnitude while a normal Synergy partner is equipped."),
        new("Harmonic", "Relics with a Synergy", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases effect duration while a normal Synergy partner is equipped."),
        new("Warding", "Defense Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Damage Reduction and resistance proc bonuses."),
        new("Stalwart", "Defense Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Max Health and Healing Received proc bonuses."),
        new("Vicious", "Physical Relics", "C 4–6%  •  R 6.1–8%  •  E 8.1–10%", "Increases physical critical-damage proc bonuses."),
        new("Arcane", "Spell Relics", "C 4–6%  •  R 6.1–8%  •  E 8.1–10%", "Increases spell critical-damage proc bonuses."),
        new("Legion", "Summoning Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases summon duration."),
        new("Commanding", "Summoning Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Minion Damage supplied by the summoning Relic."),
        new("Numerous", "Summoning Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Chance for each summon proc to add one summon; never multiplied by Overcharge."),
        new("Tenacious", "Summoning Relics", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Relic summon health."),
        new("Restorative", "Solarus, Azariel, Foulrot", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases native Relic healing."),
        new("Sanguine", "Foulrot only", "C 5–7%  •  R 7.1–10%  •  E 10.1–12%", "Increases Soul Ward lifesteal healing.")
    };
}
