using Stunlock.Core;

namespace Grimoire.Core;

// No table of friendly damage-source names ships with the plug-in, so every source comes back as
// "Source #<hash>", and the meter then names it from the game's prefab name.
static class DamageAbilityCatalog
{
    internal static string Pretty(PrefabGUID guid) => $"Source #{guid.GuidHash}";
}
