/*
 * Logo artwork that ships inside the launcher for particular games. A game with a bundled lockup
 * shows it instead of the image from its manifest. No artwork ships yet, so the registry is empty
 * and every lookup gives null.
 */
namespace GaltaNix.Client.Services.Catalog;

/// <summary>A game's bundled logo: the source of its lockup image.</summary>
public sealed record BundledGameLogo(string? LockupSource);

/// <summary>The logos bundled with the launcher, by game id.</summary>
public static class BundledGameLogos
{
	private static readonly Dictionary<string, BundledGameLogo> Logos = new(StringComparer.Ordinal);

	/// <summary>The game's bundled logo, or null when none ships.</summary>
	public static BundledGameLogo? Find(string id) =>
		Logos.TryGetValue(id, out BundledGameLogo? logo) ? logo : null;
}
