/*
 * The shipped appsettings.json, copied beside the executable by the build, read through
 * LauncherSettings.Load as App.xaml.cs reads it at start: every provider configured and every
 * server address usable.
 */
using GaltaNix.Client.Services;

namespace GaltaNix.Client.Tests;

public class SettingsFileTests
{
    [Fact]
    public void ShippedSettingsFileConfiguresEveryProviderAndServer()
    {
        var settings = LauncherSettings.Load(Path.Combine(AppContext.BaseDirectory, LauncherSettings.FileName));

        Assert.True(settings.Discord.IsConfigured);
        Assert.True(settings.Twitch.IsConfigured);
        Assert.True(settings.Google.IsConfigured);
        Assert.Equal(2, settings.Catalog.ManifestUris.Count);
        Assert.NotNull(settings.Download.EndpointUri);
        Assert.NotNull(settings.Update.VersionUri);
        Assert.NotNull(settings.Stats.EndpointUri);
    }
}
