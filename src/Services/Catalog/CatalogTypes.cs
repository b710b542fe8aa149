/*
 * A game manifest as read and verified by GameManifestReader, and the outcome of loading one
 * configured manifest: the game and where it came from, or the mark of a failure that tells an
 * outage from an invalid manifest.
 */
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>One verified game manifest.</summary>
public sealed class GameManifest
{
	public required string Id { get; init; }

	public required string Name { get; init; }

	public required string Description { get; init; }

	/// <summary>The game's image, an https address, or null.</summary>
	public Uri? ImageUri { get; init; }

	/// <summary>The released build's version; null while the game is coming soon.</summary>
	public Version? Version { get; init; }

	/// <summary>The released archive's SHA-256, lowercase hex, or null.</summary>
	public string? Sha256 { get; init; }

	public bool RequiresAccess { get; init; }

	public IReadOnlyList<PatchNote> News { get; init; } = [];

	/// <summary>The game this manifest describes, with the cached image's path if there is one.</summary>
	public Game ToGame(string? localImage) =>
		new(Id, Name, Description, localImage, News, Version, Sha256, RequiresAccess);
}

/// <summary>What loading one configured manifest gave.</summary>
public sealed class ManifestLoadResult
{
	private ManifestLoadResult(string id, Game? game, ManifestSource source, bool isUnreachable)
	{
		Id = id;
		Game = game;
		Source = source;
		IsUnreachable = isUnreachable;
	}

	/// <summary>The manifest could be read but not used.</summary>
	public static ManifestLoadResult Invalid { get; } = new(string.Empty, null, ManifestSource.Web, isUnreachable: false);

	/// <summary>No copy of the manifest could be reached.</summary>
	public static ManifestLoadResult Unreachable { get; } = new(string.Empty, null, ManifestSource.Web, isUnreachable: true);

	public static ManifestLoadResult Loaded(string id, Game game, ManifestSource source)
	{
		ArgumentNullException.ThrowIfNull(game);
		ArgumentNullException.ThrowIfNull(source);
		return new(id, game, source, isUnreachable: false);
	}

	/// <summary>The game's id; meaningful only when <see cref="Game"/> is set.</summary>
	public string Id { get; }

	public Game? Game { get; }

	public ManifestSource Source { get; }

	public bool IsUnreachable { get; }
}
