/*
 * The version of the launcher that is running, read from the entry assembly (the app) and, where
 * there is none, from this library.
 */
using System.Reflection;

namespace GaltaNix.Client.Services.Update;

/// <summary>The running launcher's version, as the update check compares it.</summary>
public static class LauncherVersion
{
    /// <summary>The running assembly's version, for example <c>1.0.0.0</c>.</summary>
    public static string Current { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(LauncherVersion).Assembly).GetName().Version?.ToString() ?? "0.0.0.0";
}
