/*
 * Immutable positional records that hold display state for resonances, relic notices, loadouts and
 * shop offers, with the value-based equality that records provide.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace Grimoire.Models;
/// <summary>
/// Relics A and B each get the same set of fields: a nullable known id, an evolved flag and an
/// equipped flag.
/// </summary>
internal sealed record LegendaryResonanceUiState(string Id, string DiscoveryState, bool Active, string? KnownRelicA, string? KnownRelicB, bool RelicAEvolved, bool RelicBEvolved, bool RelicAEquipped, bool RelicBEquipped, string Name, string? HintText, string EffectText);
internal sealed record RelicNoticeUiState(long Id, bool Major, string Kind, string RelicName, string Message, string? RelicId, int CooldownSeconds, DateTime ReceivedUtc);
internal sealed record LoadoutUiState(string Name, string[] RelicIds);
/// <summary>
/// Daily and weekly limits sit beside their used counts, and EligibilityReason may be null.
/// </summary>
internal sealed record ShopOfferUiState(string Id, string Name, string Category, int Cost, string Description, bool RequiresRelic, int DailyLimit, int WeeklyLimit, bool Rotating, int DailyUsed, int WeeklyUsed, bool Eligible, string? EligibilityReason);
