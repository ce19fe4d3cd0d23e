namespace Grimoire.Core.Access;

internal static class WeaponTinting
{
    /// <summary>
    /// Base-colour properties in the order the aura tints them; the first one a material has wins.
    /// </summary>
    internal static readonly string[] BaseColorNames = { "_BaseColor", "_Color", "_TintColor" };
}
