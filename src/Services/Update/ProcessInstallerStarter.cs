/*
 * Launches the installer directly, without the shell, and releases the `Process` handle at once
 * without waiting for it. A null `Process` becomes an `InvalidOperationException`, which
 * `LauncherUpdateService.StartInstaller` catches.
 */
using System.Diagnostics;

namespace GaltaNix.Client.Services.Update;

/// <summary>
/// Starts the verified installer file without a shell. Arguments are fixed by
/// <see cref="LauncherUpdateService.InstallerArguments"/>, not user input.
/// </summary>
public sealed class ProcessInstallerStarter : IInstallerStarter
{
    public void Start(string path, string arguments)
    {
        var info = new ProcessStartInfo(path, arguments) { UseShellExecute = false };
        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("The installer process did not start.");
    }
}
