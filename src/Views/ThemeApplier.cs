/*
 * Each Apply adds the dictionary loaded from the preference's ThemeUri, removes the dictionary
 * this instance added last, and refreshes every open window's title bar. Dictionaries not added by
 * this instance are never removed, so every theme change has to go through the same instance.
 */
using System;
using System.Windows;
using GaltaNix.Client.Models;
using GaltaNix.Client.Interop;

namespace GaltaNix.Client.Views;

// Tauscht das Theme-Dictionary in den Anwendungsressourcen aus und
// aktualisiert die Titelleisten aller offenen Fenster.
public sealed class ThemeApplier
{
    private readonly Application _application;
    /// <summary>
    /// Null until the first Apply, so the first call only adds and removes nothing.
    /// </summary>
    private ResourceDictionary? _current;

    public ThemeApplier(Application application)
    {
        ArgumentNullException.ThrowIfNull(application);

        _application = application;
    }

    public void Apply(ThemePreference theme)
    {
        ArgumentNullException.ThrowIfNull(theme);

        var merged = _application.Resources.MergedDictionaries;
        var incoming = new ResourceDictionary
        {
            Source = theme.ThemeUri
        };

        // Neue Dictionary zuerst, dann die alte entfernen.
        merged.Add(incoming);
        if (_current is not null)
        {
            merged.Remove(_current);
        }
        _current = incoming;

        // Title bars are refreshed window by window, including dialogs that are open at the time.
        foreach (Window window in _application.Windows)
        {
            DarkTitleBar.Refresh(window);
        }
    }
}
