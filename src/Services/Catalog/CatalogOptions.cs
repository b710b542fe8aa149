/*
 * Holds the manifest list from configuration and derives the usable URIs from it: each entry is
 * trimmed, parsed as an absolute URI and kept only if https, then duplicates are removed and the
 * list is cut to 20.
 */
using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>
/// The configured manifests.
/// </summary>
public sealed class CatalogOptions
{
    /// <remarks>
    /// Manifests beyond this number are ignored.
    /// </remarks>
    private const int MaxManifests = 20;

    /// <summary>
    /// JsonIgnore keeps the derived list out of serialization, and the list is rebuilt on each
    /// read. Example: an entry with surrounding spaces plus its exact duplicate gives one URI, and
    /// an http entry is dropped. Distinct runs before Take, so the 20 counts distinct entries.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<Uri> ManifestUris => (Manifests ?? [])
        .Select(ToHttpsUri)
        .OfType<Uri>()
        .Distinct()
        .Take(MaxManifests)
        .ToList();

    /// <summary>
    /// HTTPS URIs; anything else is ignored. The host of a manifest is determined by the
    /// URI, never by the response.
    /// </summary>
    public IReadOnlyList<string> Manifests { get; init; } = [];

    /// <summary>
    /// Refuses every scheme except https, including the file URI built from an absolute
    /// local path: machine-level configuration gets no local trust.
    /// </summary>
    private static Uri? ToHttpsUri(string? value)
    {
        // A null entry makes TryCreate fail and is skipped rather than throwing; an absolute local
        // path parses with the file scheme and is dropped as well.
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;
    }
}
