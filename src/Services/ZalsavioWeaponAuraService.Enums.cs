/*
 * Three enumerations nested in the aura service: the lifecycle of a binding, the test modes for
 * the native material, and the phases of the aura's animation.
 */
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
        Final,
        FlatColor,
        OpaqueSolid
    }
    private enum AuraAnimationState { Idle, AttackBuild, AttackActive, Recovery, Hidden }
}
