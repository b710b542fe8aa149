namespace GaltaNix.Client.Services;

/// <summary>
/// Failure of the installation or the launch whose own message the launcher shows as it stands: a
/// message for the player in the chosen language rather than the one of whatever exception a
/// library raised.
/// </summary>
public sealed class GameActionException : Exception
{
    /// <inheritdoc />
    public GameActionException(string message) : base(message)
    {
    }
}
