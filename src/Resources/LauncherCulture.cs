/*
 * Chooses between the launcher's two cultures and installs the chosen one for the whole process.
 * Select maps a display culture to German or English, and Apply writes it to the thread defaults,
 * the current thread and the generated Strings resources.
 */
using System.Globalization;

namespace GaltaNix.Client.Resources;

/// <summary>
/// The single place that decides the launcher's language: German for a
/// German display culture, English for everyone else.
/// </summary>
public static class LauncherCulture
{
	public static CultureInfo English { get; } = CultureInfo.GetCultureInfo("en-US");

	public static CultureInfo German { get; } = CultureInfo.GetCultureInfo("de-DE");

	/// <summary>
	/// Maps the current windows display culture to a launcher culture: a
	/// German culture (de-DE, de-AT, de-CH, ...) gets the launcher's German
	/// resources, everything else English. A German regional culture is kept
	/// as it is, so it keeps its own number and date formatting; the neutral
	/// German culture becomes de-DE.
	/// </summary>
	public static CultureInfo Select(CultureInfo displayCulture)
	{
		ArgumentNullException.ThrowIfNull(displayCulture);

		// Only the language code is compared: de-AT and de-CH stay German, while fr-FR or en-GB
		// become en-US.
		if (displayCulture.TwoLetterISOLanguageName != German.TwoLetterISOLanguageName)
		{
			return English;
		}

		// GetCultureInfo returns a cached read-only culture built from the name, so user overrides
		// carried by the passed-in object are not kept.
		return displayCulture.IsNeutralCulture ? German : CultureInfo.GetCultureInfo(displayCulture.Name);
	}

	/// <summary>
	/// Sets the culture for the current thread and as the default for the
	/// threads that do not exist yet, and for the string resources.
	/// </summary>
	public static void Apply(CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(culture);

		CultureInfo.DefaultThreadCurrentCulture = culture;
		CultureInfo.DefaultThreadCurrentUICulture = culture;
		// The defaults reach only threads started later, so the current thread is set directly as
		// well.
		CultureInfo.CurrentCulture = culture;
		CultureInfo.CurrentUICulture = culture;

		Strings.Culture = culture;
	}
}
