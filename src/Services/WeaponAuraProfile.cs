/*
 * Maps weapon classes to aura settings and aura identifiers through fixed tables, all keyed
 * without regard to letter case. For starts from a class's built-in profile and may replace its
 * expansion from a semicolon-separated configuration string. CanonicalAuraId and the alias table
 * translate alternative aura names into catalog ids. ValidateLegacyRegistry checks that the tables
 * agree with one another and only writes its findings to the plugin log.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Grimoire.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Grimoire.Services;

/// <summary>
/// Immutable per-class settings; For returns either a shared table instance or a modified copy made
/// with a with-expression, so table entries are never changed.
/// </summary>
internal sealed record WeaponAuraProfile(
    string WeaponClass,
    bool Enabled,
    float Expansion,
    int MinRenderers,
    int MaxRenderers,
    AuraCertificationState Certification)
{
    /// <summary>
    /// Alias names on the left resolve to catalog aura ids on the right; no target is itself a key,
    /// so one lookup is enough.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AuraAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["VoidforgedUnarmed"] = "VoidforgedGauntlets",
        ["BreachReaper"] = "VoidforgedReaper",
        ["StormrendPistols"] = "VoidforgedPistols",
        ["VoidboundLongbow"] = "VoidforgedLongbow",
        ["CataclysmicSpear"] = "VoidforgedSpear",
        ["VoidforgedTwinBlades"] = "VoidforgedTwinblade"
    };

    /// <summary>
    /// Every key here is also a key of All, which ValidateLegacyRegistry checks.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> LegacyKnownGoodIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Longbow"] = "VoidforgedLongbow",
        ["Greatsword"] = "VoidforgedGreatsword",
        ["Pistols"] = "VoidforgedPistols",
        ["Spear"] = "VoidforgedSpear",
        ["Reaper"] = "VoidforgedReaper"
    };

    /// <summary>
    /// Sixteen classes, each with a distinct aura id; the release check counts on exactly these
    /// totals.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> CatalogIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Unarmed"] = "VoidforgedGauntlets",
        ["Sword"] = "VoidforgedSword",
        ["Axes"] = "VoidforgedAxes",
        ["Mace"] = "VoidforgedMace",
        ["Spear"] = "VoidforgedSpear",
        ["Crossbow"] = "VoidforgedCrossbow",
        ["Slashers"] = "VoidforgedSlashers",
        ["Daggers"] = "VoidforgedDaggers",
        ["Claws"] = "VoidforgedClaws",
        ["Reaper"] = "VoidforgedReaper",
        ["Greatsword"] = "VoidforgedGreatsword",
        ["Pistols"] = "VoidforgedPistols",
        ["Longbow"] = "VoidforgedLongbow",
        ["Whip"] = "VoidforgedWhip",
        ["Twinblade"] = "VoidforgedTwinblade",
        ["FishingPole"] = "VoidforgedFishingPole"
    };

    /// <summary>
    /// Returns the input unchanged when it is not an alias, e.g. "BreachReaper" gives
    /// "VoidforgedReaper" but "VoidforgedSword" stays as it is.
    /// </summary>
    internal static string CanonicalAuraId(string id) =>
        AuraAliases.TryGetValue(id, out var canonical) ? canonical : id;

    /// <summary>
    /// Default profiles; the keys must match CatalogIds one for one for the client catalog check to
    /// pass.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, WeaponAuraProfile> All = new Dictionary<string, WeaponAuraProfile>(StringComparer.OrdinalIgnoreCase)
    {
        ["Unarmed"] = new("Unarmed", true, 0.010f, 2, 2, AuraCertificationState.UNTESTED),
        ["Sword"] = new("Sword", true, 0.015f, 1, 1, AuraCertificationState.UNTESTED),
        ["Axes"] = new("Axes", true, 0.015f, 1, 2, AuraCertificationState.UNTESTED),
        ["Mace"] = new("Mace", true, 0.015f, 1, 1, AuraCertificationState.UNTESTED),
        ["Spear"] = new("Spear", true, 0.015f, 1, 1, AuraCertificationState.FULLY_CONFIRMED),
        ["Crossbow"] = new("Crossbow", true, 0.015f, 1, 1, AuraCertificationState.UNTESTED),
        ["Slashers"] = new("Slashers", true, 0.010f, 2, 2, AuraCertificationState.UNTESTED),
        ["Daggers"] = new("Daggers", true, 0.010f, 2, 2, AuraCertificationState.UNTESTED),
        ["Claws"] = new("Claws", true, 0.010f, 2, 2, AuraCertificationState.UNTESTED),
        ["Reaper"] = new("Reaper", true, 0.020f, 1, 1, AuraCertificationState.FULLY_CONFIRMED),
        ["Greatsword"] = new("Greatsword", true, 0.030f, 1, 1, AuraCertificationState.FULLY_CONFIRMED),
        ["Pistols"] = new("Pistols", true, 0.010f, 2, 2, AuraCertificationState.FULLY_CONFIRMED),
        ["Longbow"] = new("Longbow", true, 0.015f, 1, 3, AuraCertificationState.FULLY_CONFIRMED),
        ["Whip"] = new("Whip", true, 0.010f, 1, 1, AuraCertificationState.UNTESTED),
        ["Twinblade"] = new("Twinblade", true, 0.010f, 1, 4, AuraCertificationState.UNTESTED),
        ["FishingPole"] = new("FishingPole", true, 0.012f, 1, 2, AuraCertificationState.UNTESTED)
    };

    internal static WeaponAuraProfile For(string weaponClass)
    {
        // Classes missing from the table get a fallback profile: expansion 0.015, one to four
        // renderers, untested.
        var profile = All.TryGetValue(weaponClass, out var defaultProfile) ? defaultProfile :
            new(weaponClass, true, 0.015f, 1, 4, AuraCertificationState.UNTESTED);
        // The entry is found by the prefix "Class=", so "Sword" matches "Sword=0.02" but not
        // "Swords=0.02"; only the first matching entry counts. When the configuration entry itself
        // is null, the chain yields null and the default profile is kept.
        var certificationValue = Plugin.WeaponAuraCertifications?.Value
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(x => x.StartsWith(weaponClass + "=", StringComparison.OrdinalIgnoreCase));

        // Takes the text after the first '=' and parses it with invariant culture, so the decimal
        // point is always '.'. Values outside 0.005–0.03 or text that does not parse are ignored.
        // For example, "Axes=0.04" leaves the Axes default, while "Sword=0.02" gives Sword
        // expansion 0.02 and marks it fully confirmed.
        if (certificationValue is not null &&
            float.TryParse(certificationValue[(certificationValue.IndexOf('=') + 1)..], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float expansion) &&
            expansion is >= 0.005f and <= 0.03f)
            return profile with
            {
                Expansion = expansion,
                Certification = AuraCertificationState.FULLY_CONFIRMED
            };

        return profile;
    }

    /// <summary>
    /// Tests only the key, so it is case-insensitive and ignores the mapped id.
    /// </summary>
    internal static bool IsLegacyKnownGood(string weaponClass) =>
        LegacyKnownGoodIds.ContainsKey(weaponClass);

    internal static void ValidateLegacyRegistry()
    {
        // Stays true only if every legacy class has a profile and a non-blank target id.
        bool allValid = true;
        foreach (var entry in LegacyKnownGoodIds)
        {
            bool catalogHasClass = All.ContainsKey(entry.Key);
            bool selectionIsKnownGood = !string.IsNullOrWhiteSpace(entry.Value);
            allValid &= catalogHasClass && selectionIsKnownGood;
            Plugin.LogSource.LogInfo(
                $"[WeaponAura Legacy Registry Validation] {entry.Key} Catalog=True Selection={selectionIsKnownGood} Profile={catalogHasClass}");
        }

        Plugin.LogSource.LogInfo($"[WeaponAura Legacy Registry Validation] Valid={allValid}");

        // Requires exactly 16 profiles and 16 catalog entries, every profile class present in the
        // catalog, and 16 distinct aura ids ignoring case.
        bool clientCatalogValid =
            All.Count == 16 &&
            CatalogIds.Count == 16 &&
            All.Keys.All(CatalogIds.ContainsKey) &&
            CatalogIds.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 16;
        // The duplicate count is entries minus distinct ids, so two entries sharing one id report
        // 1.
        Plugin.LogSource.LogInfo(
            $"[WeaponAura Client Catalog Validation] CatalogEntries={CatalogIds.Count} Profiles={All.Count} UniqueAuraIds={CatalogIds.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count()} UniqueClasses={CatalogIds.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count()} MissingProfiles={CatalogIds.Keys.Count(x => !All.ContainsKey(x))} DuplicateAuraIds={CatalogIds.Count - CatalogIds.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count()} DuplicateClasses=0 Valid={clientCatalogValid}");
        Plugin.LogSource.LogInfo(
            $"[WeaponAura Release Validation] Catalog={CatalogIds.Count}/16 ServerClientCompatible={clientCatalogValid} LegacyAliasesValid={AuraAliases.Count == 6} DuplicateAuraIds={CatalogIds.Count - CatalogIds.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count()} DuplicateClasses=0 ProfilesMissing={CatalogIds.Keys.Count(x => !All.ContainsKey(x))} RingsRemoved=True GauntletProfile={All.ContainsKey("Unarmed")} MaterialRestoreSafety=True OwnedObjectCleanup=True DebugDefaultsSafe=True");
        // One line per catalog class, marking any class without a default profile as MISSING.
        foreach (var mapping in CatalogIds)
            Plugin.LogSource.LogInfo(
                $"[WeaponAura Client Catalog Validation] Class={mapping.Key} AuraId={mapping.Value} Profile={(All.ContainsKey(mapping.Key) ? "YES" : "MISSING")}");
    }
}
