/*
 * Puts text on the system clipboard through WPF and returns whether that worked, so callers can
 * report a failure without catching anything themselves.
 */
using System.Runtime.InteropServices;
using System.Windows;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.Views;

// ExternalException (Zwischenablage belegt) wird geschluckt, alles andere
// nicht.
public sealed class WpfClipboard : IClipboard
{
    public bool TrySetText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }
}
