/*
 * Keeps the last copy of each game manifest the launcher loaded from the website, one file per
 * address named after the SHA-256 of that address. The file's last write time says when the copy
 * was stored. Writes go through a temporary file that is then moved into place. IO and access
 * errors are left to the caller, which skips the cache on them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>A stored manifest: its bytes and when they were stored.</summary>
public sealed record CachedManifest(byte[] Json, DateTimeOffset StoredAt);

/// <summary>
/// The launcher's stored copies of game manifests, one per address. Throws IOException or
/// UnauthorizedAccessException when the folder cannot be read or written.
/// </summary>
public sealed class ManifestCache
{
	private readonly string _directory;

	public ManifestCache(string directory)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(directory);
		_directory = directory;
	}

	/// <summary>The launcher's manifest folder, under the user's local application data.</summary>
	public static string DefaultDirectory { get; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltaNix", "manifests");

	/// <summary>The stored copy for the address, or null when there is none.</summary>
	public CachedManifest? Find(Uri uri)
	{
		FileInfo file = new(PathFor(uri));
		if (!file.Exists)
		{
			return null;
		}

		return new CachedManifest(File.ReadAllBytes(file.FullName), new DateTimeOffset(file.LastWriteTimeUtc));
	}

	/// <summary>Stores the bytes as the copy for the address, replacing any earlier one.</summary>
	public void Store(Uri uri, byte[] json)
	{
		ArgumentNullException.ThrowIfNull(json);
		string path = PathFor(uri);
		Directory.CreateDirectory(_directory);
		// A name of its own per write, so two stores of the same address do not write one file.
		string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
		try
		{
			File.WriteAllBytes(temporary, json);
			File.Move(temporary, path, overwrite: true);
		}
		finally
		{
			File.Delete(temporary);
		}
	}

	private string PathFor(Uri uri)
	{
		ArgumentNullException.ThrowIfNull(uri);
		string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
		return Path.Combine(_directory, hash + ".json");
	}
}
