/*
 * Holds a fixed set of named color profiles for a weapon aura, each pairing surface, emission,
 * outline and trail colors with their intensities and a trail alpha. Callers resolve a requested
 * id to a profile through a case-insensitive lookup that falls back to VoidPurple.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using UnityEngine;

namespace Grimoire.Services;

/// <summary>Immutable client color profiles for the ZalsaVio weapon-only aura family.</summary>
internal sealed record WeaponAuraColorProfile(
    string Id,
    string DisplayName,
    Color Surface,
    Color Emission,
    float EmissionIntensity,
    Color Outline,
    float OutlineIntensity,
    Color Trail,
    float TrailIntensity,
    float TrailAlpha)
{
    /// <summary>
    /// Built once when the type initializes. The comparer ignores case, so "red" and "RED" both
    /// find Red. Each key matches its profile's Id; the White key's display name is "Ascendant
    /// White".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, WeaponAuraColorProfile> All =
        new Dictionary<string, WeaponAuraColorProfile>(StringComparer.OrdinalIgnoreCase)
        {
            ["VoidPurple"] = new("VoidPurple", "Void Purple", new Color(.22f, .055f, .72f), new Color(.47f, .17f, 1f), 2.4f, new Color(.30f, .06f, 1f), 10f, new Color(.47f, .17f, 1f), 2.2f, .88f),
            ["Red"] = new("Red", "Red", new Color(.38f, .015f, .020f), new Color(1f, .024f, .029f), 4.2f, new Color(1f, .03f, .030f), 9.5f, new Color(1f, .03f, .04f), 2.2f, .86f),
            ["Blue"] = new("Blue", "Blue", new Color(.015f, .06f, .38f), new Color(.033f, .144f, 1f), 4.5f, new Color(.05f, .25f, 1f), 10f, new Color(.05f, .24f, 1f), 2.3f, .86f),
            ["Yellow"] = new("Yellow", "Yellow", new Color(.38f, .24f, .01f), new Color(1f, .636f, .018f), 4.4f, new Color(1f, .72f, .04f), 8.5f, new Color(1f, .68f, .04f), 2.0f, .80f),
            ["White"] = new("White", "Ascendant White", new Color(.10f, .11f, .15f), new Color(.78f, .84f, 1f), 4.2f, new Color(1f, 1f, 1f), 16f, new Color(.94f, .97f, 1f), 3.6f, .94f),
            ["Pink"] = new("Pink", "Pink", new Color(.34f, .015f, .200f), new Color(1f, .036f, .619f), 4.2f, new Color(1f, .08f, .60f), 9.5f, new Color(1f, .08f, .58f), 2.2f, .84f),
            ["Green"] = new("Green", "Green", new Color(.015f, .300f, .06f), new Color(.032f, 1f, .122f), 3.7f, new Color(.04f, 1f, .15f), 9f, new Color(.04f, 1f, .15f), 2.1f, .82f),
        };

    /// <summary>
    /// The null check is needed because Dictionary throws on a null key. Get("blue") returns Blue,
    /// while Get("Orange") returns VoidPurple. The fallback indexer throws if the VoidPurple entry
    /// is ever removed.
    /// </summary>
    internal static WeaponAuraColorProfile Get(string? id) =>
        id != null && All.TryGetValue(id, out var profile) ? profile : All["VoidPurple"];
}
