/*
 * Tests the settings jobs: usage reporting through UsageViewModel and UsageReporter (nothing sent
 * while off, the launcher_active report while on, once a day), and a language, a theme and an
 * install folder chosen through their view models, saved by JsonPreferencesStore and read back.
 */
using System.Globalization;
using System.Net;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Installation;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Each test uses its own temporary folder, so saved preferences never carry over from one test to
/// another.
/// </summary>
public sealed class SettingsTests
{
    [Fact]
    public async Task Usage_is_reported_only_while_on_and_once_a_day()
    {
        using var folder = new TempFolder();
        // Every request gets the same ok answer, so only the requests counted below decide the
        // outcome.
        var parts = new LauncherParts(folder, _ => RoutingHandler.Json(HttpStatusCode.OK, new { ok = true }));
        var profile = new UserProfile("Tester", LauncherParts.IdHash, LoginProvider.Discord);
        // Reports are picked out by their body, so any other traffic through the handler is not
        // counted.
        List<SeenRequest> Reports() => parts.Http.Requests.Where(r => r.Body.Contains("launcher_active")).ToList();

        // Reporting starts on, so this first toggle turns it off, as the next assertion confirms.
        parts.Usage.ToggleCommand.Execute(null);
        parts.Usage.OnSignedIn(profile);
        // Awaiting the pending report means any send would already have happened before the
        // handler's history is checked.
        await parts.Usage.PendingReport;
        Assert.False(parts.Preferences.LoadUsageReportingEnabled());
        // While reporting is off, the sign-in sends no request of any kind.
        Assert.Empty(parts.Http.Requests);

        // Turning reporting back on sends the report for the profile already signed in, without a
        // new sign-in.
        parts.Usage.ToggleCommand.Execute(null);
        await parts.Usage.PendingReport;
        var report = Assert.Single(Reports());
        Assert.Equal(HttpMethod.Post, report.Method);
        Assert.Equal("https://stats.localhost/stats/", report.Uri.AbsoluteUri);
        Assert.Equal($"{{\"event\":\"launcher_active\",\"player\":\"{LauncherParts.IdHash}\",\"version\":\"1.2.0.0\"}}", report.Body);
        // The stored date is the clock's day, which blocks a second report on that same day.
        Assert.Equal(new DateOnly(2025, 6, 1), parts.Preferences.LoadLastUsagePingDate());

        parts.Usage.OnSignedIn(profile);
        await parts.Usage.PendingReport;
        Assert.Single(Reports());

        // One day later the same sign-in reports again, which makes two.
        parts.Clock.Advance(TimeSpan.FromDays(1));
        parts.Usage.OnSignedIn(profile);
        await parts.Usage.PendingReport;
        Assert.Equal(2, Reports().Count);
    }

    [Fact]
    public void Language_theme_and_install_folder_choices_are_saved_and_read_back()
    {
        using var folder = new TempFolder();
        var log = new RecordingLog();
        var english = CultureInfo.GetCultureInfo("en-US");
        var store = new JsonPreferencesStore(folder.File("preferences.json"), log);
        // The no-op callback means choosing a language changes only the source's Culture, which is
        // what the test checks.
        var localization = new LocalizationSource(_ => { }, english);
        var language = new LanguageViewModel(store, log, store.LoadLanguage(), english, localization);
        // This records the theme passed to the applier when an option is selected.
        ThemePreference? applied = null;
        var theme = new ThemeViewModel(store, log, store.LoadTheme(), t => applied = t);
        var picker = new PickedFolder { Folder = folder.File("chosen") };
        var installFolder = new InstallFolderViewModel(store, picker, log);

        language.Options.Single(o => o.Preference == LanguagePreference.German).SelectCommand.Execute(null);
        theme.Options.Single(o => o.Preference == ThemePreference.Light).SelectCommand.Execute(null);
        installFolder.PickCommand.Execute(null);

        Assert.Equal(LauncherCulture.German, localization.Culture);
        Assert.Same(ThemePreference.Light, applied);
        Assert.Equal(string.Empty, installFolder.ErrorText);
        // A fresh store on the same file shows the choices were written to disk and were not only
        // held in memory.
        var reread = new JsonPreferencesStore(folder.File("preferences.json"), log);
        Assert.Same(LanguagePreference.German, reread.LoadLanguage());
        Assert.Same(ThemePreference.Light, reread.LoadTheme());
        Assert.Equal(folder.File("chosen"), reread.LoadInstallFolder());
        var shown = new InstallFolderViewModel(reread, picker, log);
        // The view shows the chosen path with FolderName appended, while the store keeps the
        // chosen path as picked.
        Assert.Equal(Path.Combine(folder.File("chosen"), InstallBase.FolderName), shown.CurrentFolder);
        Assert.True(shown.IsCustom);
        Assert.Empty(log.Warnings);

        // Resetting clears the saved folder and moves the view back to the default base.
        shown.ResetCommand.Execute(null);
        Assert.Null(reread.LoadInstallFolder());
        Assert.Equal(InstallBase.Default, shown.CurrentFolder);
    }
}
