/*
 * Tags a loaded manifest with its origin through three shapes: the shared Web and Bundled
 * instances, and a new Cache instance for each stored time. Because the constructor is private, a
 * source with IsBundled false and CachedAt null is the web one.
 */
namespace GaltaNix.Client.Services.Catalog;

/// <summary>
/// Where a game manifest came from: the website, a copy this launcher stored
/// earlier, or the copy that ships with the build.
/// </summary>
public sealed class ManifestSource
{
	private ManifestSource(bool isBundled, DateTimeOffset? cachedAt)
	{
		IsBundled = isBundled;
		CachedAt = cachedAt;
	}

	public static ManifestSource Web { get; } = new(isBundled: false, null);

	public static ManifestSource Bundled { get; } = new(isBundled: true, null);

	public static ManifestSource Cache(DateTimeOffset storedAt) => new(isBundled: false, storedAt);

	/// <summary>True when the manifest is the copy bundled with the build.</summary>
	public bool IsBundled { get; }

	/// <summary>
	/// When the cached copy was stored; null when the manifest came from the
	/// website or ships with the build.
	/// </summary>
	public DateTimeOffset? CachedAt { get; }
}
