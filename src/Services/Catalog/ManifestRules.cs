/*
 * Validates the raw strings read from a manifest and turns them into typed values. Each check
 * returns the cleaned or parsed value or throws an InvalidDataException built by Invalid. The
 * Optional methods pass null through, and the Require ones treat null as missing. The id, version
 * and hash checks use source-generated regular expressions anchored with \z, so a trailing line
 * feed cannot slip past the end anchor.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace GaltaNix.Client.Services.Catalog;

/// <summary>
/// Shared validation for the values read from the launcher's manifests.
/// Every failed check throws an <see cref="InvalidDataException"/> that names
/// the field.
/// </summary>
internal static partial class ManifestRules
{
	private const string IdPatternText = "^[a-z0-9][a-z0-9-]{0,63}\\z";
	/// <summary>
	/// Two to four dot-separated parts of at most nine digits each, so "1.2" passes while "1" and
	/// "1.2.3.4.5" fail, and every part fits an int for Version.TryParse.
	/// </summary>
	private const string VersionPatternText = "^\\d{1,9}(\\.\\d{1,9}){1,3}\\z";
	private const string Sha256PatternText = "^[0-9a-f]{64}\\z";
	private const string DateFormat = "yyyy-MM-dd";

	/// <summary>
	/// Checks a required line of text. Single-line rejects line breaks too;
	/// pass <paramref name="multiline"/> to allow line feeds.
	/// </summary>
	public static string RequireText(string? value, string field, int maxLength, bool multiline = false)
	{
		// Whitespace-only input trims to an empty string, which OptionalText returns as it is and
		// this method reports as missing.
		string? text = OptionalText(value, field, maxLength, multiline);

		return string.IsNullOrEmpty(text) ? throw Invalid(field, "is missing") : text;
	}

	/// <summary>
	/// Like <see cref="RequireText"/>, for an optional field; null stays null.
	/// </summary>
	public static string? OptionalText(string? value, string field, int maxLength, bool multiline = false)
	{
		if (value is null)
		{
			return null;
		}

		// Windows line ends become single line feeds before trimming, and the length limit applies
		// to the result: "  ab\r\n" becomes "ab", two characters. A lone carriage return is kept
		// and then rejected as a control character, even in multiline mode.
		string text = value.Replace("\r\n", "\n").Trim();
		if (text.Length > maxLength)
		{
			throw Invalid(field, $"is longer than {maxLength} characters");
		}

		if (text.Any(c => char.IsControl(c) && !(multiline && c == '\n')))
		{
			throw Invalid(field, "contains control characters");
		}

		return text;
	}

	/// <summary>
	/// The first character must be a letter or digit, so "-abc" fails, and an id has at most 64
	/// characters.
	/// </summary>
	public static bool IsValidId(string value) => value is not null && IdPattern().IsMatch(value);

	public static string RequireId(string? value, string field)
	{
		if (!IsValidId(value!))
		{
			throw Invalid(field, "must be 1-64 characters a-z, 0-9 or '-'");
		}

		return value!;
	}

	public static Version RequireVersion(string value, string field) =>
		OptionalVersion(value, field) ?? throw Invalid(field, "is missing");

	public static Version? OptionalVersion(string? value, string field)
	{
		if (value is null)
		{
			return null;
		}

		// A syntax check before System.Version.TryParse, whose grammar - sign,
		// whitespace, empty components - is wider than one release number.
		return VersionPattern().IsMatch(value) && Version.TryParse(value, out Version? parsed)
			? parsed
			: throw Invalid(field, "must look like 0.0.26.0");
	}

	public static Uri? OptionalHttpsUri(string? value, string field)
	{
		if (value is null)
		{
			return null;
		}

		return value.Length <= 2048 &&
			   Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed) &&
			   parsed.Scheme == Uri.UriSchemeHttps
			? parsed
			: throw Invalid(field, "must be an absolute https URL");
	}

	public static DateOnly RequireDate(string? value, string field) =>
		value is not null && DateOnly.TryParseExact(value, DateFormat, out DateOnly parsed)
			? parsed
			: throw Invalid(field, "must be a date like 2026-09-28");

	/// <summary>
	/// A SHA-256 written as 64 lowercase hex characters; anything else is
	/// rejected rather than carried quietly to the launcher.
	/// </summary>
	public static string? OptionalSha256(string? value, string field)
	{
		if (value is null)
		{
			return null;
		}

		// Uppercase hex is rejected, not lowered.
		return Sha256Pattern().IsMatch(value)
			? value
			: throw Invalid(field, "must be 64 lowercase hex characters");
	}

	/// <summary>
	/// For example, field "id" with reason "is missing" gives the message 'id' is missing.
	/// </summary>
	public static InvalidDataException Invalid(string field, string reason) =>
		new($"'{field}' {reason}.");

	[GeneratedRegex(IdPatternText)]
	private static partial Regex IdPattern();

	[GeneratedRegex(VersionPatternText)]
	private static partial Regex VersionPattern();

	[GeneratedRegex(Sha256PatternText)]
	private static partial Regex Sha256Pattern();
}
