/*
 * Lets XAML bind a property to a string by key: it returns a one-way binding to
 * LocalizationSource.Instance with the path [key], so the text follows later Change calls.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace GaltaNix.Client.Resources;

[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension : MarkupExtension
{
	public LocExtension()
	{
	}

	public LocExtension(string key)
	{
		Key = key;
	}

	[ConstructorArgument("key")]
	public string Key { get; set; } = string.Empty;

	public override object ProvideValue(IServiceProvider serviceProvider)
	{
		Binding binding = new($"[{Key}]")
		{
			Source = LocalizationSource.Instance,
			Mode = BindingMode.OneWay
		};

		return binding.ProvideValue(serviceProvider);
	}
}
