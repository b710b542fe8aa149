/*
 * Serves localized strings to bindings through an indexer and announces a language switch. Change
 * applies the culture process-wide first, then updates Culture, then raises the notifications, so
 * any binding that re-reads the indexer gets text in the new language.
 */
using System.ComponentModel;
using System.Globalization;

namespace GaltaNix.Client.Resources;

public sealed class LocalizationSource : INotifyPropertyChanged
{
	/// <summary>
	/// WPF treats a PropertyChanged for "Item[]" as a change to every indexer value, so all
	/// bindings with a [key] path query again.
	/// </summary>
	private const string IndexerName = "Item[]";

	private readonly Action<CultureInfo> _apply;

	public LocalizationSource(Action<CultureInfo> apply, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(apply);
		ArgumentNullException.ThrowIfNull(culture);

		_apply = apply;
		Culture = culture;
	}

	/// <summary>The shared instance the markup extension binds to.</summary>
	public static LocalizationSource Instance { get; } =
		new(LauncherCulture.Apply, CultureInfo.CurrentUICulture);

	public CultureInfo Culture { get; private set; }

	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>Raised after the bindings have been told of the new culture.</summary>
	public event EventHandler? CultureChanged;

	public string this[string key]
	{
		get
		{
			ArgumentNullException.ThrowIfNull(key);

			// An unknown key shows as itself.
			return Strings.ResourceManager.GetString(key, Culture) ?? key;
		}
	}

	public void Change(CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(culture);

		_apply(culture);
		Culture = culture;

		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(IndexerName));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));

		// For text set in code, which does not re-resolve on the indexer
		// notification.
		CultureChanged?.Invoke(this, EventArgs.Empty);
	}
}
