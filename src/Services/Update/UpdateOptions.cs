/*
 * Derives the version-file and installer addresses from one configured root. BaseUri re-validates
 * BaseUrl on every access. VersionUri and InstallerUri resolve fixed relative paths against it and
 * return null when the root is missing or rejected. Only BaseUrl is serialized to JSON.
 */
using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services.Update;

/// <summary>Where the updater gets the current launcher version and its installer.</summary>
public sealed class UpdateOptions
{
    /// <summary>The version file, relative to <see cref="BaseUri"/>.</summary>
    public const string VersionPath = "version";

    /// <summary>The public installer location, relative to <see cref="BaseUri"/>.</summary>
    public const string InstallerPath = "installer/";

    /// <summary>The public root of the deployment, an HTTPS address.</summary>
    public string? BaseUrl { get; init; }

    /// <summary>The validated public root of its version file and installer.</summary>
    [JsonIgnore]
    public Uri? BaseUri
    {
        get
        {
            if (!Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var uri))
                return null;

            // Only a plain HTTPS root passes. A query, fragment or user info makes the whole
            // configuration unusable.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Query.Length > 0 || uri.Fragment.Length > 0
                || uri.UserInfo.Length > 0)
                return null;

            // The trailing slash makes relative resolution append a segment. Without it, a root
            // ending in /launcher would resolve "version" as a sibling of launcher.
            return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri($"{uri.AbsoluteUri}/");
        }
    }

    /// <summary>The manifest's version file, or null when not configured.</summary>
    [JsonIgnore]
    public Uri? VersionUri => BaseUri is { } baseUri ? new Uri(baseUri, VersionPath) : null;

    /// <summary>The manifest's installer, or null when not configured.</summary>
    public Uri? InstallerUri(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // Escaping keeps the file name as one segment under installer/; a slash in the name
        // becomes %2F.
        return BaseUri is { } baseUri ? new Uri(baseUri, InstallerPath + Uri.EscapeDataString(fileName)) : null;
    }
}
