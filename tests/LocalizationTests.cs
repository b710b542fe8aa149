/*
 * Tests the launcher's languages: LocalizationSource, changed as the language setting changes it,
 * giving English and German text for a key and formatting a key's arguments in the language; and
 * the choice of the language from the display culture; and German chosen in the launcher reading
 * the library's German manifests. These change the process's culture, so they run alone.
 */
using System.Globalization;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside others. These tests change
/// the process-wide culture, which would disturb text that other tests read.
/// </summary>
[CollectionDefinition(nameof(ProcessCultureCollection), DisableParallelization = true)]
public sealed class ProcessCultureCollection;

/// <summary>
/// Joining the collection puts every test in this class under that rule.
/// </summary>
[Collection(nameof(ProcessCultureCollection))]
public sealed class LocalizationTests
{
    [Fact]
    public void The_source_gives_English_and_German_text_and_formats_arguments_in_the_language()
    {
        // Instance is shared by the whole process, so its culture is saved here and restored in
        // finally.
        var source = LocalizationSource.Instance;
        var before = source.Culture;
        var changes = 0;
        // Counts CultureChanged raises. The assertion expects exactly two, one for each Change
        // call in this test.
        EventHandler changed = (_, _) => changes++;
        source.CultureChanged += changed;
        var storedAt = new DateTimeOffset(2026, 1, 15, 12, 0, 0, TimeSpan.Zero);
        try
        {
            source.Change(LauncherCulture.English);

            Assert.Equal("Locked", source["LibraryLockedGroup"]);
            Assert.Equal("The sign-in with Discord took too long. Please try again.", SignInMessages.TimedOut(LoginProvider.Discord));
            // The English text renders the stored time as month/day/year.
            Assert.Contains("1/15/2026", LibraryViewModel.CachedOfflineText(storedAt));

            // de-AT is a regional German culture, and Select maps it to the launcher's German.
            source.Change(LauncherCulture.Select(CultureInfo.GetCultureInfo("de-AT")));

            Assert.Equal("Gesperrt", source["LibraryLockedGroup"]);
            Assert.Equal("Die Anmeldung mit Discord hat zu lange gedauert. Bitte versuche es erneut.", SignInMessages.TimedOut(LoginProvider.Discord));
            // The German text renders the same time as day.month.year.
            Assert.Contains("15.01.2026", LibraryViewModel.CachedOfflineText(storedAt));
            // An unknown key comes back as the key itself, not as an empty string or an exception.
            Assert.Equal("NoSuchKey", source["NoSuchKey"]);
            Assert.Equal(2, changes);
        }
        finally
        {
            // The handler is removed before the culture is restored, so the singleton holds no
            // reference to this test's counter.
            source.CultureChanged -= changed;
            source.Change(before);
        }
    }

    [Fact]
    public async Task Choosing_German_reloads_the_library_from_the_German_manifest_and_the_configured_one_as_fallback()
    {
        var source = LocalizationSource.Instance;
        var before = source.Culture;
        // Starting from English makes the first load use the plain manifests.
        source.Change(LauncherCulture.English);
        try
        {
            using var launcher = new JoinedLauncher([JoinedLauncher.Site + "alpha.json", JoinedLauncher.Site + "beta.json"]);
            // Only alpha has a German manifest. The request for beta.de.json gets NotFound, so
            // Beta keeps its configured manifest.
            launcher.Answer = LibraryTests.Website(("alpha.de.json", LibraryTests.Manifest("alpha", "Alpha auf Deutsch")),
                ("alpha.json", LibraryTests.Manifest("alpha", "Alpha")), ("beta.json", LibraryTests.Manifest("beta", "Beta")));
            var library = launcher.Main.Library;
            string[] Names() => library.Groups.SelectMany(g => g.Games).Select(i => i.Game.Name).ToArray();
            await library.LoadAsync();
            Assert.Equal(["Alpha", "Beta"], Names());

            // Choosing German runs the option's command, and that reload completes asynchronously.
            launcher.Main.Language.Options.Single(o => o.Preference == LanguagePreference.German).SelectCommand.Execute(null);
            // Until waits on the library until the German name shows, instead of assuming when the
            // reload ends.
            await JoinedLauncher.Until(library, () => Names()[0] == "Alpha auf Deutsch");

            Assert.Equal(["Alpha auf Deutsch", "Beta"], Names());
            // Each German manifest is requested exactly once, including the one that is missing.
            Assert.Equal([1, 1], new[] { "/m/alpha.de.json", "/m/beta.de.json" }.Select(path => launcher.Requests(path).Count));
        }
        finally
        {
            source.Change(before);
        }
    }

    [Fact]
    public void A_neutral_German_display_culture_becomes_German_and_any_other_English()
    {
        // "de" has no region but still selects de-DE. French, like any non-German culture, falls
        // to en-US.
        Assert.Equal(["de-DE", "en-US"],
            new[] { "de", "fr-FR" }.Select(name => LauncherCulture.Select(CultureInfo.GetCultureInfo(name)).Name));
    }
}
