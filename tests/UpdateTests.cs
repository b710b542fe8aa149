/*
 * Tests the launcher's own update through UpdateViewModel and LauncherUpdateService with the
 * signature key App.xaml.cs passes: a newer version found, downloaded and refused for its signature
 * and for a wrong SHA-256 without the installer ever being started, and no newer version reported
 * as none. Also that the signature check accepts an installer signed by the key it is given.
 */
using System.Net;
using System.Security.Cryptography;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services;
using GaltaNix.Client.Services.Update;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// This is the same signature key the app itself passes, so the test exercises the real
    /// verification key.
    /// </summary>
    private const string AppKey = JoinedLauncher.AppKey;
    private const string Running = "1.2.0.0";
    private static readonly byte[] Installer = "MZ an installer"u8.ToArray();

    /// <summary>
    /// One object stands in for all four seams and logs each call as a string, so a test can assert
    /// the exact sequence. AskToInstall always agrees, so every check goes on to the download.
    /// </summary>
    private sealed class Recorder : IUpdateDialog, IInfoDialog, IInstallerStarter, ILauncherLifetime
    {
        public List<string> Calls { get; } = [];

        public bool AskToInstall(string title, string message) { Calls.Add("ask"); return true; }

        public void ShowInfo(string title, string message) => Calls.Add("info: " + message);

        public void ShowError(string title, string message) => Calls.Add("error: " + message);

        public void Start(string path, string arguments) => Calls.Add("start");

        public void ReleaseInstance() => Calls.Add("release");

        public void RestoreInstance() => Calls.Add("restore");

        public void Exit() => Calls.Add("exit");
    }

    /// <summary>
    /// Both HttpClients share one handler, so http.Requests holds the manifest request and the
    /// installer download in the order they were made.
    /// </summary>
    private static (UpdateViewModel Updates, Recorder Recorder, RoutingHandler Http, LauncherStatus Status) Build(
        TempFolder folder, string version, string? sha256 = null)
    {
        // Unless a sha256 is passed, the manifest carries the true hash of Installer. A refusal in
        // that case therefore comes from the signature check, not the checksum.
        var manifest = new
        {
            version,
            file = $"GaltaNix-Setup-{version}.exe",
            sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(Installer)),
            size = Installer.Length,
            signature = Convert.ToBase64String(new byte[64]),
        };
        // Only the version path gets the manifest; every other request, including the installer
        // download, gets the installer bytes.
        var http = new RoutingHandler(r => r.Uri.AbsolutePath == "/launcher/version"
            ? RoutingHandler.Json(HttpStatusCode.OK, manifest)
            : LauncherParts.Bytes(Installer));
        var recorder = new Recorder();
        var log = new RecordingLog();
        var status = new LauncherStatus();
        var updates = new UpdateViewModel(
            new LauncherUpdateService(
                http.Client(), http.Client(), new UpdateOptions { BaseUrl = "https://update.localhost/launcher" }, Running,
                recorder, new EcdsaInstallerSignatureVerifier(AppKey), log, folder.File("updates")),
            recorder, recorder, status, recorder, log, Running);
        return (updates, recorder, http, status);
    }

    [Fact]
    public async Task A_newer_launcher_is_downloaded_and_refused_for_its_signature_or_its_checksum()
    {
        // There are two cases. A null hash falls back to the real one, and the test expects
        // SignatureInvalid. Sixty-four 'a' characters have the length of a SHA-256 hex string but
        // are not the installer's hash, and the test expects ChecksumMismatch. Each case gets a
        // fresh folder.
        foreach (var (sha256, message) in new[] { ((string?)null, UpdateMessages.SignatureInvalid), (new string('a', 64), UpdateMessages.ChecksumMismatch) })
        {
            using var folder = new TempFolder();
            var (updates, recorder, http, status) = Build(folder, "1.3.0", sha256);

            await updates.CheckAsync();

            Assert.Equal(message, updates.ErrorText);
            // Only "ask" was recorded, with no start, release or exit, which shows the installer
            // was never run.
            Assert.Equal(["ask"], recorder.Calls);
            // The download URL is BaseUrl followed by "/installer/" and the manifest's file name.
            Assert.Equal("https://update.localhost/launcher/installer/GaltaNix-Setup-1.3.0.exe", http.Requests[^1].Uri.AbsoluteUri);
            Assert.Empty(Directory.GetFiles(folder.File("updates")));
            Assert.True(status.IsOutdated);
            Assert.True(updates.ShowsHint);
        }
    }

    [Fact]
    public async Task No_newer_launcher_is_reported_as_none_and_old_installers_are_cleared()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(folder.File("updates"));
        File.WriteAllBytes(Path.Combine(folder.File("updates"), "GaltaNix-Setup-1.1.0.exe"), Installer);
        var (updates, recorder, http, status) = Build(folder, "1.2.0");

        await updates.CheckNowCommand.ExecuteAsync(null);

        Assert.Equal(["info: " + Strings.UpdateCheckCurrent], recorder.Calls);
        // A single request means only the manifest was fetched and nothing was downloaded.
        Assert.Single(http.Requests);
        Assert.Null(updates.Available);
        Assert.False(status.IsOutdated);
        Assert.Empty(Directory.GetFiles(folder.File("updates")));
    }

    [Fact]
    public void The_signature_check_accepts_the_keys_own_signature_and_nothing_else()
    {
        using var folder = new TempFolder();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var q = key.ExportParameters(false).Q;
        // The public key is passed as an uncompressed P-256 point: the byte 0x04 followed by X and
        // Y, 65 bytes in all, then Base64-encoded.
        var verifier = new EcdsaInstallerSignatureVerifier(Convert.ToBase64String([0x04, .. q.X!, .. q.Y!]));
        string path = folder.File("GaltaNix-Setup-1.3.0.exe");
        File.WriteAllBytes(path, Installer);
        // IEEE P1363 format is r followed by s, which for P-256 is 64 bytes. The verifier is
        // expected to take signatures in this form.
        byte[] signature = key.SignData(Installer, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        Assert.True(verifier.IsValid(path, signature));
        Assert.False(new EcdsaInstallerSignatureVerifier(AppKey).IsValid(path, signature));
        // Appending one byte changes the file's hash, so the same signature must now be rejected.
        File.AppendAllText(path, "!");
        Assert.False(verifier.IsValid(path, signature));
    }
}
