using System.Collections.Generic;
using Stunlock.Core;

namespace Grimoire.Core;

// Friendly names for damage sources the meter knows by prefab. Anything else comes back as
// "Source #<hash>", and the meter then names it from the game's prefab name.
static class DamageAbilityCatalog
{
    private static readonly Dictionary<int, string> Names = new();

    internal static string Pretty(PrefabGUID guid) =>
        Names.TryGetValue(guid.GuidHash, out var name) ? name : $"Source #{guid.GuidHash}";
}
