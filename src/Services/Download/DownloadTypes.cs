/*
 * The download worker's options and the values a download passes along: the ticket that says
 * what to fetch, the file that was written and the bytes done so far.
 */
using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services.Download;

/// <summary>
/// The download worker. Its address is usable only as an absolute <c>https</c> address without
/// query, fragment or user info; downloads may come only from the allowed hosts.
/// </summary>
public sealed class DownloadOptions
{
    public string? Endpoint { get; init; }

    /// <summary>The hosts game archives may be served from.</summary>
    public IReadOnlyList<string> AllowedHosts { get; init; } = [];

    [JsonIgnore]
    public Uri? EndpointUri
    {
        get
        {
            if (!Uri.TryCreate(Endpoint?.Trim(), UriKind.Absolute, out var uri))
            {
                return null;
            }

            return uri.Scheme != Uri.UriSchemeHttps
                || uri.Query.Length > 0
                || uri.Fragment.Length > 0
                || uri.UserInfo.Length > 0
                ? null
                : uri;
        }
    }

    /// <summary>Whether the host is one of the allowed hosts, ignoring case.</summary>
    public bool IsAllowedHost(string host) =>
        !string.IsNullOrEmpty(host) && (AllowedHosts ?? []).Contains(host, StringComparer.OrdinalIgnoreCase);
}

/// <summary>What to download: the address, its size, the build's version and SHA-256, and when the address expires.</summary>
public sealed record DownloadTicket(Uri Url, long Size, Version? Version, string? Sha256, DateTimeOffset? ExpiresAt);

/// <summary>A downloaded file: its path, its SHA-256 in lowercase hex and its real length.</summary>
public sealed record DownloadedFile(string Path, string Sha256, long Bytes);

/// <summary>Bytes done of a total.</summary>
public readonly record struct ByteProgress(long Done, long Total)
{
    /// <summary>Done divided by total; NaN when the total is unknown.</summary>
    public double Fraction => Total > 0 ? (double)Done / Total : double.NaN;
}
