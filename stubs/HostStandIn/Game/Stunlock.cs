// Stands in for Stunlock.Core, the game's engine layer: PrefabGUID, the id of a prefab.
using System;

namespace Stunlock.Core
{
    public struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public PrefabGUID(int guidHash) { GuidHash = guidHash; }

        public int GuidHash { get; }

        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID other && Equals(other);
        public override int GetHashCode() => GuidHash;
    }
}
