namespace Grimoire.Services;

/// <summary>
/// How far a weapon class's aura has been checked, from untested to confirmed by eye in game.
/// </summary>
internal enum AuraCertificationState
{
    UNTESTED,
    ANCHORS_RESOLVED,
    ARMOR_GEOMETRY_RESOLVED,
    VISUAL_PENDING,
    FULLY_CONFIRMED
}
