namespace GaltaNix.Client.Services;

/// <summary>
/// Which projects the API shows to the current player, and the short code of the share link.
/// </summary>
/// <param name="games">
/// API name of each project shown. Compared without regard to capitals, spaces, dashes and dots
/// when matching the catalogue.
/// </param>
/// <param name="shortCode">
/// Short code of the share link; null when there is nothing to share yet.
/// </param>
public sealed class GameAccessResult(IReadOnlySet<string> games, string? shortCode)
{
    /// <summary>API name of each project shown.</summary>
    public IReadOnlySet<string> Games { get; } = games ?? throw new ArgumentNullException(nameof(games));

    /// <summary>Short code of the share link, or null.</summary>
    public string? ShortCode { get; } = shortCode;
}
