/*
 * The launcher's themes as fixed instances compared by reference. Each names the resource
 * dictionary that ThemeApplier loads and the logo shown on its card; FromId maps an unknown or
 * missing id to the default, the first of All.
 */
namespace GaltaNix.Client.Models;

/// <summary>A theme the user can choose.</summary>
public sealed class ThemePreference
{
    public static readonly ThemePreference Dark = new("dark", "Dark");
    public static readonly ThemePreference Light = new("light", "Light");

    private ThemePreference(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
        ThemeUri = new Uri($"/Themes/{displayName}.xaml", UriKind.Relative);
    }

    /// <summary>Every theme, the default first.</summary>
    public static IReadOnlyList<ThemePreference> All { get; } = [Dark, Light];

    /// <summary>The id written to the preferences file.</summary>
    public string Id { get; }

    /// <summary>The name on the theme's card.</summary>
    public string DisplayName { get; }

    /// <summary>The resource dictionary holding the theme's brushes.</summary>
    public Uri ThemeUri { get; }

    /// <summary>The logo on the theme's card; null shows the name.</summary>
    public Uri? LogoUri => null;

    /// <summary>The theme for a stored id; an unknown or missing id gives the default.</summary>
    public static ThemePreference FromId(string? id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];
}
