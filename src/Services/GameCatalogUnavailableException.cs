namespace GaltaNix.Client.Services;

/// <summary>
/// The portal could not be reached and there is no cache to fall back on. The dedicated message
/// keeps a bare network failure from appearing in place of the catalogue card.
/// </summary>
public sealed class GameCatalogUnavailableException : Exception
{
    /// <inheritdoc />
    public GameCatalogUnavailableException(string message) : base(message)
    {
    }
}
