/*
 * The addresses to try for one configured manifest in the launcher's language. The configured
 * address holds the English manifest; another language's version sits beside it with the language
 * code before the extension (ages-of-crafting.de.json). The localized address comes first, and the
 * configured one always ends the list.
 */
using System.Globalization;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>Language candidates of a manifest address.</summary>
public static class ManifestLanguage
{
	private const string Extension = ".json";

	/// <summary>The language the configured addresses are written in.</summary>
	private const string PlainLanguage = "en";

	/// <summary>
	/// For German, name.de.json then the address itself; for English, or an address that does not
	/// end in .json, only the address. Never empty.
	/// </summary>
	public static IReadOnlyList<Uri> Candidates(Uri uri, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(uri);
		ArgumentNullException.ThrowIfNull(culture);

		string language = culture.TwoLetterISOLanguageName;
		string segment = uri.Segments[^1];
		// "iv" is the invariant culture's code, which names no language.
		if (language is PlainLanguage or "iv" || !segment.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
		{
			return [uri];
		}

		// "./" keeps a segment with a colon from being read as a scheme; the last segment is
		// replaced and the query kept.
		Uri localized = new(uri, $"./{segment[..^Extension.Length]}.{language}{Extension}{uri.Query}");
		return [localized, uri];
	}
}
