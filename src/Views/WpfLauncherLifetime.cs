/*
 * Lets the update flow give up the single-instance mutex that App created, take it back, and end
 * the application.
 */
using System;
using GaltaNix.Client.Services;
using WpfApplication = System.Windows.Application;

namespace GaltaNix.Client.Views;

// Gibt den Single-Instance-Mutex frei, holt ihn zurueck und beendet die
// WPF-Anwendung.
public sealed class WpfLauncherLifetime : ILauncherLifetime
{
    private readonly LauncherInstanceMutex _instanceMutex;
    public WpfLauncherLifetime(LauncherInstanceMutex instanceMutex)
    {
        ArgumentNullException.ThrowIfNull(instanceMutex);
        _instanceMutex = instanceMutex;
    }

    public void ReleaseInstance() => _instanceMutex.Release();
    public void RestoreInstance() => _instanceMutex.Acquire();
    /// <summary>
    /// Shutdown runs App.OnExit, which disposes the same mutex; Application.Current must not be
    /// null when this is called.
    /// </summary>
    public void Exit() => WpfApplication.Current.Shutdown();
}
