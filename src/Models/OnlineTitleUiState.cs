/*
 * Immutable record of an online player's name and title details.
 */
namespace Grimoire.Models;

internal sealed record OnlineTitleUiState(string PlayerName, string Title, string Category, string Rarity);
