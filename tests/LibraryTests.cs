/*
 * Tests the library tab of MainViewModel over the real WebGameCatalog: the games of two manifests
 * with their image cached; an unreachable manifest falling back, after a restart, to the stored
 * and then the bundled copy; a manifest that breaks a rule skipped with its reason logged and never
 * stored, telling an empty library from an outage; a reload after an outage showing the games
 * again; and the manifest rules themselves.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using GaltaNix.Client.Services.Catalog;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Every test here builds a JoinedLauncher from a list of manifest URLs and sets Answer, which
/// produces the response to each request the launcher makes. Offline and Website are the two kinds
/// of answer used.
/// </summary>
public sealed class LibraryTests
{
    /// <summary>
    /// Manifest URLs are built as Site plus a file name. Website matches the request path "/m/"
    /// plus that name, so the games load only when these URLs resolve to that path.
    /// </summary>
    private const string Site = JoinedLauncher.Site;

    /// <summary>
    /// Builds an anonymous object that is sent as the manifest JSON. The description is derived
    /// from the name, so Manifest("alpha", "Alpha") carries "About Alpha.", which the first test
    /// reads back. It is public so the localization and main-window tests can reuse it.
    /// </summary>
    public static object Manifest(string id, string name, bool requiresAccess = false, string? image = null, string version = "1.0.0.0", object[]? news = null) =>
        new { id, name, description = $"About {name}.", version, requiresAccess, image, news };

    /// <summary>A website serving the manifests by path and an image for any .png.</summary>
    public static Func<SeenRequest, HttpResponseMessage> Website(params (string Name, object Manifest)[] manifests) => seen =>
        seen.Uri.AbsolutePath.EndsWith(".png")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([0x89, 0x50, 0x4E, 0x47]) }
            : manifests.FirstOrDefault(m => "/m/" + m.Name == seen.Uri.AbsolutePath) is { Manifest: { } found }
                ? RoutingHandler.Json(HttpStatusCode.OK, found)
                : new HttpResponseMessage(HttpStatusCode.NotFound);

    /// <summary>
    /// Flattens every group in order and then every game within each group. The assertions
    /// comparing whole arrays therefore check both which games are shown and the order they appear
    /// in.
    /// </summary>
    private static string[] Names(LibraryViewModel library) =>
        library.Groups.SelectMany(g => g.Games).Select(i => i.Game.Name).ToArray();

    /// <summary>
    /// Every request throws HttpRequestException, so each manifest and image fetch fails as an
    /// unreachable network would. No request returns an error status.
    /// </summary>
    private static readonly Func<SeenRequest, HttpResponseMessage> Offline = _ => throw new HttpRequestException("offline");

    [Fact]
    public async Task The_library_shows_the_games_of_two_manifests_with_their_images()
    {
        // The two URLs are listed alpha first, and the shown order Alpha, Beta follows that list.
        using var launcher = new JoinedLauncher([Site + "alpha.json", Site + "beta.json"]);
        // Only alpha names an image. It is on another host, but Website still serves it because
        // any path ending in .png gets the few image bytes.
        launcher.Answer = Website(("alpha.json", Manifest("alpha", "Alpha", image: "https://cdn.test/alpha.png")), ("beta.json", Manifest("beta", "Beta")));
        var library = launcher.Main.Library;

        await library.LoadAsync();

        // Neither manifest needs access, and exactly one group titled AvailableGroupTitle is
        // expected.
        var group = Assert.Single(library.Groups);
        Assert.Equal(LibraryViewModel.AvailableGroupTitle, group.Title);
        Assert.Equal(["Alpha", "Beta"], Names(library));
        // After a load, the first game of the group is the selection, and Detail describes it.
        Assert.Same(group.Games[0], library.SelectedGame);
        Assert.Equal("About Alpha.", library.Detail?.Game.Description);
        // A clean load leaves no loading flag and no error, and the offline text is empty because
        // nothing came from a fallback copy.
        Assert.Equal((false, false, string.Empty), (library.IsLoading, library.HasLoadError, library.OfflineText));
        // The image is downloaded into the images folder under the launcher folder, at the file
        // that ImagePath names.
        Assert.True(File.Exists(Path.Combine(launcher.Folder.Path, "images", group.Games[0].Game.ImagePath!)));
    }

    [Fact]
    public async Task An_unreachable_manifest_falls_back_to_the_stored_and_then_to_the_bundled_copy()
    {
        // All three launchers share one folder, so what the first one stores is still there when
        // the later ones start.
        using var folder = new TempFolder();
        // This launcher runs online only to store alpha's manifest. It is disposed before the
        // offline launchers are created.
        using (var online = new JoinedLauncher([Site + "alpha.json"], folder) { Answer = Website(("alpha.json", Manifest("alpha", "Alpha"))) })
        {
            await online.Main.Library.LoadAsync();
        }

        // With every fetch failing, alpha can only come from the copy stored by the first
        // launcher.
        using var cached = new JoinedLauncher([Site + "alpha.json"], folder) { Answer = Offline };
        await cached.Main.Library.LoadAsync();
        // ages-of-crafting.json was never fetched into this folder, so its game can only come from
        // the copy bundled with the client. Alpha still comes from the stored copy.
        using var bundled = new JoinedLauncher([Site + "alpha.json", Site + "ages-of-crafting.json"], folder) { Answer = Offline };
        await bundled.Main.Library.LoadAsync();

        Assert.Equal(["Alpha"], Names(cached.Main.Library));
        // Reads the same manifests folder directly. StoredAt is when the online launcher stored
        // alpha, and that time is embedded in the offline text.
        var storedAt = new ManifestCache(folder.File("manifests")).Find(new Uri(Site + "alpha.json"))!.StoredAt;
        Assert.Equal(LibraryViewModel.CachedOfflineText(storedAt), cached.Main.Library.OfflineText);
        Assert.Equal(["Alpha", "Ages of Crafting"], Names(bundled.Main.Library));
        // With one stored copy and one bundled copy, the bundled offline text is the one shown.
        Assert.Equal(LibraryViewModel.BundledOfflineText, bundled.Main.Library.OfflineText);
        // Serving games from fallback copies is not a load error.
        Assert.False(bundled.Main.Library.HasLoadError);
    }

    [Fact]
    public async Task A_manifest_breaking_a_rule_is_skipped_with_its_reason_and_not_stored()
    {
        // Beta's id "Beta_1" has capitals and an underscore, so it breaks the id rule. Alpha is
        // valid.
        var website = Website(("alpha.json", Manifest("alpha", "Alpha")), ("beta.json", Manifest("Beta_1", "Beta")));
        // The third URL uses plain http. The assertions show it is never requested and adds no
        // game.
        using var launcher = new JoinedLauncher([Site + "alpha.json", Site + "beta.json", "http://games.test/m/alpha.json"]) { Answer = website };
        var library = launcher.Main.Library;

        await library.LoadAsync();

        Assert.Equal(["Alpha"], Names(library));
        // Every recorded request used https, so the http manifest was dropped before any fetch.
        Assert.DoesNotContain(launcher.Handler.Requests, r => r.Uri.Scheme == "http");
        // The warning names the full manifest URL and the rule it broke, in exactly this form.
        Assert.Contains($"Game manifest {Site}beta.json skipped: 'id' must be 1-64 characters a-z, 0-9 or '-'.", launcher.Log.Warnings);
        // A manifest that breaks a rule is not written to the manifest cache, so a later outage
        // cannot fall back to it.
        Assert.Null(new ManifestCache(launcher.Folder.File("manifests")).Find(new Uri(Site + "beta.json")));

        // Only invalid manifests: an empty library. Only unreachable ones: an outage.
        using var empty = new JoinedLauncher([Site + "beta.json"]) { Answer = website };
        // beta.json is served but invalid, so nothing loads and nothing failed to arrive.
        await empty.Main.Library.LoadAsync();
        // gamma.json is not among the served manifests, so Website answers NotFound, and that
        // counts as an outage.
        using var outage = new JoinedLauncher([Site + "gamma.json"]) { Answer = website };
        await outage.Main.Library.LoadAsync();

        // Invalid-only gives an empty library with no error. Unreachable-only gives an error and
        // is not reported as empty.
        Assert.Equal((true, false), (empty.Main.Library.IsEmpty, empty.Main.Library.HasLoadError));
        Assert.Equal((false, true), (outage.Main.Library.IsEmpty, outage.Main.Library.HasLoadError));
    }

    [Fact]
    public async Task Retrying_after_an_outage_shows_the_games_again()
    {
        using var launcher = new JoinedLauncher([Site + "alpha.json"]) { Answer = Offline };
        var library = launcher.Main.Library;
        await library.LoadAsync();
        // After an outage the error is shown and the retry command is enabled.
        Assert.Equal((true, true), (library.HasLoadError, library.RetryCommand.CanExecute(null)));

        // Answer is replaced on the same launcher, so the retry's requests reach the website.
        launcher.Answer = Website(("alpha.json", Manifest("alpha", "Alpha")));
        await library.RetryCommand.ExecuteAsync(null);

        Assert.Equal(["Alpha"], Names(library));
        // The games came from the website, not from a fallback, so the library is neither in error
        // nor offline.
        Assert.Equal((false, false), (library.HasLoadError, library.IsOffline));
    }

    /// <summary>
    /// Each case sets one field on an otherwise valid manifest, and the reader must throw a message
    /// naming that field. The long name is eight groups of ten digits plus one, 81 characters
    /// against a limit of 80. The version cases reject a single part, five parts and a trailing
    /// space. The news case rejects an unpadded month and day, while the padded form used in
    /// MainTests is accepted.
    /// </summary>
    [Theory]
    [InlineData("id", "\"-abc\"", "'id' must be")]
    [InlineData("id", "\"abc\\n\"", "'id' must be")]
    [InlineData("id", "7", "'id' must be a string")]
    [InlineData("name", "\"a\\nb\"", "'name' contains control characters")]
    [InlineData("name", "\"123456789012345678901234567890123456789012345678901234567890123456789012345678901\"", "'name' is longer than 80")]
    [InlineData("description", "\"a\\rb\"", "'description' contains control characters")]
    [InlineData("description", "\"   \"", "'description' is missing")]
    [InlineData("version", "\"1\"", "'version' must look like")]
    [InlineData("version", "\"1.2.3.4.5\"", "'version' must look like")]
    [InlineData("version", "\"1.2 \"", "'version' must look like")]
    [InlineData("sha256", "\"ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789\"", "'sha256' must be 64 lowercase")]
    [InlineData("image", "\"http://cdn.test/a.png\"", "'image' must be an absolute https URL")]
    [InlineData("requiresAccess", "\"yes\"", "'requiresAccess' must be true or false")]
    [InlineData("news", "{}", "'news' must be a list")]
    [InlineData("news", "[{\"date\":\"2026-1-5\",\"text\":\"t\"}]", "'news.date' must be a date")]
    [InlineData("news", "[{\"date\":\"2026-01-05\",\"text\":{\"deep\":[[1]]}}]", "not valid JSON")]
    public void A_manifest_field_breaking_its_rule_is_named(string field, string json, string message)
    {
        // Only id, name and description are set here. The other fields can be absent, so the base
        // passes, and each case fails only because of the field it changes.
        var manifest = new JsonObject { ["id"] = "alpha", ["name"] = "Alpha", ["description"] = "About." };
        // For id, name and description this replaces the valid value; for the other fields it adds
        // the field.
        manifest[field] = JsonNode.Parse(json);

        // Read takes raw bytes, so the JSON text is encoded as UTF-8 first.
        var error = Assert.Throws<InvalidDataException>(() => GameManifestReader.Read(Encoding.UTF8.GetBytes(manifest.ToJsonString())));

        // Contains is used because each expected message is only the leading part of the full
        // message.
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void A_manifest_within_the_rules_is_read_cleaned()
    {
        // Name and description carry spaces around them, the description holds a CRLF line break,
        // and requiresAccess and news are null.
        var manifest = GameManifestReader.Read(Encoding.UTF8.GetBytes(
            "{\"id\":\"a-1\",\"name\":\" Alpha \",\"description\":\"  ab\\r\\ncd \",\"version\":\"1.2\",\"requiresAccess\":null,\"news\":null}"));

        // Both texts are trimmed, and CRLF becomes "\n". A lone "\r" is rejected by the rule
        // cases, while a "\r\n" pair is accepted and rewritten. Version "1.2" parses to two parts,
        // null requiresAccess reads as false, and null news reads as an empty list.
        Assert.Equal(("a-1", "Alpha", "ab\ncd", new Version(1, 2), false, 0),
            (manifest.Id, manifest.Name, manifest.Description, manifest.Version, manifest.RequiresAccess, manifest.News.Count));
    }
}
