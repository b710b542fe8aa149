/*
 * The game manifests shipped with the launcher, in the Bundled folder beside its code. A configured
 * manifest address is matched to the file that carries the address's last path segment as its
 * name, so https://host/manifests/ages-of-crafting.json maps to Bundled/ages-of-crafting.json.
 */
using System.IO;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>The manifest copies that ship with the launcher, the last fallback of the catalog.</summary>
public sealed class BundledManifests
{
	private readonly string _directory;

	private BundledManifests(string directory) => _directory = directory;

	/// <summary>The copies in the Bundled folder beside the launcher's code.</summary>
	public static BundledManifests Default { get; } = new(Path.Combine(AppContext.BaseDirectory, "Bundled"));

	/// <summary>The bundled copy for the configured address, or null when none ships.</summary>
	public byte[]? Find(Uri configuredUri)
	{
		ArgumentNullException.ThrowIfNull(configuredUri);
		string name = Path.GetFileName(configuredUri.AbsolutePath);
		string path = Path.Combine(_directory, name);
		return name.Length > 0 && File.Exists(path) ? File.ReadAllBytes(path) : null;
	}
}
