/*
 * Holds one flag whose changes raise Changed for whoever subscribed.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// Launcher state shared with the title bar: whether the launcher's own executable has been
/// replaced since it started.
/// </summary>
public sealed class LauncherStatus
{
    private bool _isOutdated;

    /// <summary>The launcher's own executable has been replaced since it started: the player has to close and reopen it.</summary>
    public bool IsOutdated
    {
        get => _isOutdated;
        set
        {
            // The event fires only on an actual change; setting the same value twice raises it
            // once.
            if (_isOutdated != value)
            {
                _isOutdated = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Raised when <see cref="IsOutdated"/> changes.</summary>
    public event EventHandler? Changed;
}
