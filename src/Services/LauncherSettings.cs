/*
 * Load reads appsettings.json and rebuilds the settings: the Discord, Twitch and Google options
 * are sanitized, and the other sections are taken as read or replaced by defaults. Google's token
 * endpoint comes from the download endpoint. Any read or parse failure of the kinds listed returns
 * plain defaults.
 */
using System.IO;
using System.Text.Json;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services;

/// <summary>
/// Launcher settings (shipped in the file appsettings.json next to the executable), with defaults
/// that can be used before that file is edited in.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>The settings file, next to the executable that reads it.</summary>
    public const string FileName = "appsettings.json";

    /// <summary>
    /// Loads the settings from the file given. Anything unusable — an unreadable file or invalid
    /// JSON — gives the default settings.
    /// </summary>
    public static LauncherSettings Load(string path)
    {
        try
        {
            // A missing file or folder throws an IOException subtype, so a missing settings file
            // also gives defaults.
            using var input = File.OpenRead(path);
            // For the JSON literal null this returns null, and the ?. chains below then give a
            // default for every section.
            LauncherSettings? loaded = JsonSerializer.Deserialize<LauncherSettings>(input);
            // Download is read first because Google's token address is built from its endpoint. A
            // null endpoint leaves Google without a token endpoint, so its IsConfigured is false.
            var download = loaded?.Download ?? new();
            return new LauncherSettings
            {
                Discord = (loaded?.Discord ?? new()).Sanitize(),
                Twitch = (loaded?.Twitch ?? new()).Sanitize(),
                Google = (loaded?.Google ?? new()).Sanitize(download.EndpointUri),
                Catalog = loaded?.Catalog ?? new(),
                Download = download,
                Update = loaded?.Update ?? new(),
                Stats = loaded?.Stats ?? new(),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Exceptions of any other type are not caught here and leave Load.
            return new LauncherSettings();
        }
    }

    /// <summary>Options for signing in with Discord (OAuth 2.0 with PKCE): the Client ID comes from the application of the developer portal.</summary>
    public DiscordAuthOptions Discord { get; init; } = new();

    /// <summary>Options for signing in with Twitch.</summary>
    public TwitchAuthOptions Twitch { get; init; } = new();

    /// <summary>Options for signing in with Google (OAuth 2.0 with PKCE, exchange through the worker).</summary>
    public GoogleAuthOptions Google { get; init; } = new();

    /// <summary>Options for reading the game catalogue.</summary>
    public CatalogOptions Catalog { get; init; } = new();

    /// <summary>Options for the game downloads; its endpoint is also the worker address of the Google exchange.</summary>
    public GaltaNix.Client.Services.Download.DownloadOptions Download { get; init; } = new();

    /// <summary>Options for the launcher's own update.</summary>
    public GaltaNix.Client.Services.Update.UpdateOptions Update { get; init; } = new();

    /// <summary>Options for the launcher's usage statistics.</summary>
    public GaltaNix.Client.Services.Stats.StatsOptions Stats { get; init; } = new();
}
