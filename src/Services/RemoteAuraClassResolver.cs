namespace Grimoire.Services;

/// <summary>
/// Picks the weapon class whose aura a remote player shows, from the server's last position
/// report for that player.
/// </summary>
internal static class RemoteAuraClassResolver
{
    /// <summary>
    /// A report older than this no longer counts; CLEAR's timestamp of -100 is always older.
    /// </summary>
    private const float MaxReportAge = 10f;

    /// <summary>
    /// Returns "" when no aura shows: the aura was cleared, no class is equipped, or the last
    /// report is too old.
    /// </summary>
    internal static string ActiveClass(bool auraInactive, string equippedClass, float secondsSinceUpdate) =>
        auraInactive || string.IsNullOrEmpty(equippedClass) || secondsSinceUpdate > MaxReportAge ? "" : equippedClass;
}
