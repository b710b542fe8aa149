/*
 * The language choices of the settings menu: follow the system, or English or German always.
 * The instances are fixed and compared by reference; FromId maps an unknown or missing id to System.
 */
using System.Globalization;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Models;

/// <summary>The language the user chose for the launcher.</summary>
public sealed class LanguagePreference
{
    public static readonly LanguagePreference System = new("system", null);
    public static readonly LanguagePreference English = new("en", LauncherCulture.English);
    public static readonly LanguagePreference German = new("de", LauncherCulture.German);

    private readonly CultureInfo? _culture;

    private LanguagePreference(string id, CultureInfo? culture)
    {
        Id = id;
        _culture = culture;
    }

    public static IReadOnlyList<LanguagePreference> All { get; } = [System, English, German];

    /// <summary>The id written to the preferences file.</summary>
    public string Id { get; }

    /// <summary>The name shown in the menu, in the current language.</summary>
    public string DisplayName => this == English ? Strings.LanguageEnglish
        : this == German ? Strings.LanguageGerman
        : Strings.LanguageSystem;

    /// <summary>The preference for a stored id; an unknown or missing id gives <see cref="System"/>.</summary>
    public static LanguagePreference FromId(string? id) => All.FirstOrDefault(p => p.Id == id) ?? System;

    /// <summary>The culture to apply: the chosen one, or the launcher culture for the system's.</summary>
    public CultureInfo Resolve(CultureInfo systemCulture) => _culture ?? LauncherCulture.Select(systemCulture);
}
