/*
 * Marks a running instance by holding a named mutex open. Release closes the handle, Acquire
 * reopens it when closed, and Dispose calls Release.
 */
namespace GaltaNix.Client.Services;

/// <summary>
/// The named mutex that marks a running launcher instance in the session: it needs no admin rights
/// to create and it is freed by itself when the process ends in any way.
/// </summary>
public sealed class LauncherInstanceMutex : IDisposable
{
    /// <summary>The mutex name the launcher uses.</summary>
    public const string DefaultName = "GaltaNix.Running";

    private readonly string _name;
    private System.Threading.Mutex? _mutex;

    /// <summary>The mutex of the instance running under that name.</summary>
    public LauncherInstanceMutex(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
        // Not initially owned and never waited on here: the open handle alone marks the name.
        _mutex = new System.Threading.Mutex(false, name);
    }

    /// <summary>
    /// Closes the mutex so that this instance no longer marks the name.
    /// </summary>
    public void Release()
    {
        _mutex?.Dispose();
        _mutex = null;
    }

    /// <summary>
    /// Opens the mutex under the name again when it was released.
    /// </summary>
    public void Acquire()
    {
        // While the handle is open, a second Acquire does nothing.
        _mutex ??= new System.Threading.Mutex(false, _name);
    }

    /// <summary>Releases the mutex. Idempotent.</summary>
    public void Dispose() => Release();
}
