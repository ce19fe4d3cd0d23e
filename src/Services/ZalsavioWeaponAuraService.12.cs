using System;
using System.Collections.Generic;

namespace Grimoire.Services;

internal static partial class ZalsavioWeaponAuraService
{
    private enum BindingState { Creating, Active, Failed, Released }
    internal enum NativeMaterialTestMode
    {
        BaseTint,
        Emission,
        Rim,
        Final
    }
    private enum AuraAnimationState { Idle, AttackBuild, AttackActive, Recovery, Hidden }

    private readonly partial struct AuraProfile : IEquatable<AuraProfile>
    {
        /// <summary>
        /// Uses float.Equals through the default comparer, so two NaN fields count as equal, unlike
        /// ==. Values are compared exactly, with no tolerance.
        /// </summary>
        public bool Equals(AuraProfile other) =>
            EqualityComparer<float>.Default.Equals(bau, other.bau)
            && EqualityComparer<float>.Default.Equals(bav, other.bav)
            && EqualityComparer<float>.Default.Equals(baw, other.baw)
            && EqualityComparer<float>.Default.Equals(bax, other.bax)
            && EqualityComparer<float>.Default.Equals(bay, other.bay);

        /// <summary>
        /// Outputs come in this fixed order, so positional deconstruction at call sites breaks if
        /// it changes.
        /// </summary>
        public void Deconstruct(out float ShellScale, out float HaloScale, out float OuterScale, out float TrailWidth, out float TrailLifetime)
        {
            ShellScale = this.ShellScale;
            HaloScale = this.HaloScale;
            OuterScale = this.OuterScale;
            TrailWidth = this.TrailWidth;
            TrailLifetime = this.TrailLifetime;
        }
    }
}
