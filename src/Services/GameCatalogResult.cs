using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services;

/// <summary>
/// What the portal is currently saying about each game.
/// </summary>
/// <param name="games">The games of the catalogue.</param>
/// <param name="hasBundledGames">Whether the games include bundled ones.</param>
/// <param name="oldestCachedAt">When the list comes from the cache, the oldest cached time; else null.</param>
public sealed class GameCatalogResult(
    IReadOnlyList<Game> games,
    bool hasBundledGames = false,
    DateTimeOffset? oldestCachedAt = null)
{
    /// <summary>The games of the catalogue.</summary>
    public IReadOnlyList<Game> Games { get; } = games ?? throw new ArgumentNullException(nameof(games));

    /// <summary>Whether the games include bundled ones.</summary>
    public bool HasBundledGames { get; } = hasBundledGames;

    /// <summary>
    /// When the list is not from this launch but from the cache because the portal could not be
    /// reached: the oldest time among the cached entries. Null when the list is the portal's.
    /// </summary>
    public DateTimeOffset? OldestCachedAt { get; } = oldestCachedAt;
}
