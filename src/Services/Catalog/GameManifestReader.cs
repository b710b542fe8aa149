/*
 * Turns the bytes of one game manifest into a GameManifest. The JSON is parsed with a small
 * nesting limit and every field passes a ManifestRules check before anything is built, so a caller
 * gets a fully verified manifest or an InvalidDataException naming the first bad field. A parse
 * error becomes an InvalidDataException too; no other exception comes from bad input.
 */
using System.IO;
using System.Text.Json;
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>
/// Reads a game manifest: one object with id, name, description, image, version, sha256,
/// requiresAccess and a news list of {date, text, url}. Only id, name and description are
/// required; a missing version means the game is coming soon.
/// </summary>
public static class GameManifestReader
{
	private const int MaxNameLength = 80;
	private const int MaxDescriptionLength = 4000;
	private const int MaxNewsTextLength = 2000;

	/// <summary>Root object, news list, news entry: three levels are all a manifest has.</summary>
	private static readonly JsonDocumentOptions Options = new() { MaxDepth = 4 };

	/// <exception cref="InvalidDataException">The bytes are not JSON or a field is unusable.</exception>
	public static GameManifest Read(byte[] json)
	{
		ArgumentNullException.ThrowIfNull(json);
		try
		{
			using JsonDocument document = JsonDocument.Parse(json, Options);
			JsonElement root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				throw ManifestRules.Invalid("manifest", "must be an object");
			}

			return new GameManifest
			{
				Id = ManifestRules.RequireId(ReadString(root, "id"), "id"),
				Name = ManifestRules.RequireText(ReadString(root, "name"), "name", MaxNameLength),
				Description = ManifestRules.RequireText(ReadString(root, "description"), "description", MaxDescriptionLength, multiline: true),
				ImageUri = ManifestRules.OptionalHttpsUri(ReadString(root, "image"), "image"),
				Version = ManifestRules.OptionalVersion(ReadString(root, "version"), "version"),
				Sha256 = ManifestRules.OptionalSha256(ReadString(root, "sha256"), "sha256"),
				RequiresAccess = ReadBoolean(root, "requiresAccess"),
				News = ReadNews(root),
			};
		}
		catch (JsonException ex)
		{
			throw new InvalidDataException($"The game manifest is not valid JSON ({ex.Message}).", ex);
		}
	}

	private static List<PatchNote> ReadNews(JsonElement root)
	{
		if (!root.TryGetProperty("news", out JsonElement list) || list.ValueKind == JsonValueKind.Null)
		{
			return [];
		}

		if (list.ValueKind != JsonValueKind.Array)
		{
			throw ManifestRules.Invalid("news", "must be a list");
		}

		List<PatchNote> news = [];
		foreach (JsonElement entry in list.EnumerateArray())
		{
			if (entry.ValueKind != JsonValueKind.Object)
			{
				throw ManifestRules.Invalid("news", "must hold objects");
			}

			news.Add(new PatchNote(
				ManifestRules.RequireDate(ReadString(entry, "date"), "news.date"),
				ManifestRules.RequireText(ReadString(entry, "text"), "news.text", MaxNewsTextLength, multiline: true),
				ManifestRules.OptionalHttpsUri(ReadString(entry, "url"), "news.url")));
		}

		return news;
	}

	/// <summary>The field's text; null when it is missing or null, and invalid when it is not a string.</summary>
	private static string? ReadString(JsonElement element, string field)
	{
		if (!element.TryGetProperty(field, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
		{
			return null;
		}

		return value.ValueKind == JsonValueKind.String
			? value.GetString()
			: throw ManifestRules.Invalid(field, "must be a string");
	}

	/// <summary>False when the field is missing or null, and invalid when it is not true or false.</summary>
	private static bool ReadBoolean(JsonElement element, string field)
	{
		if (!element.TryGetProperty(field, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
		{
			return false;
		}

		return value.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => throw ManifestRules.Invalid(field, "must be true or false"),
		};
	}
}
