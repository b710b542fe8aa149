/*
 * Opens an https address in the default browser by shell-executing its absolute URI. Every other
 * scheme is rejected with `ArgumentException` before anything starts.
 */
using System.Diagnostics;

namespace GaltaNix.Client.Services;

/// <summary>
/// Hands an address to the user's default browser through the operating system.
/// Only https addresses are opened; anything else is refused.
/// </summary>
public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public void Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Only https addresses are opened.", nameof(uri));
        // With shell execution, the returned `Process` can be null, for example when a running
        // browser takes the address. `using` accepts null and otherwise only releases the handle.
        using var browser = Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
        {
            UseShellExecute = true,
        });
    }
}
