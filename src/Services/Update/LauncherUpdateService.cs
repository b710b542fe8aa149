/*
 * Self-update in three public steps. `CheckAsync` fetches and parses a small version manifest from
 * an https address and compares versions. `DownloadAsync` fetches the installer through
 * `FileDownloader`, deletes it unless both the SHA-256 and the signature match the manifest, and
 * moves it to its published name. `StartInstaller` launches a path with fixed silent arguments.
 * Failures meant for the user become a `GameActionException` with localized text, while the
 * details go to the log.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using GaltaNix.Client.Services.Catalog;
using GaltaNix.Client.Services.Download;

namespace GaltaNix.Client.Services.Update;

/// <summary>
/// Launcher self-update orchestration: HTTPS version file, installer URL pinned to
/// the launcher host, digest-checked download, signature, then one silent installer
/// process. No installer is started before every check has passed.
/// </summary>
public sealed class LauncherUpdateService : ILauncherUpdateService
{
    /// <summary>Fixed arguments for the one installer action; not user-controlled.</summary>
    public const string InstallerArguments = "/SILENT /RESTARTLAUNCHER=1";

    /// <summary>
    /// Only names of this shape are removed by `RemoveOldInstallers`, so other files in the folder
    /// are kept.
    /// </summary>
    private const string InstallerPattern = "GaltaNix-Setup-*.exe";

    private readonly HttpClient _http;
    private readonly UpdateOptions _options;
    private readonly string _currentVersion;
    private readonly IInstallerStarter _starter;
    private readonly IInstallerSignatureVerifier _verifier;
    private readonly ILauncherLog _log;
    private readonly string _directory;
    private readonly FileDownloader _downloader;

    public LauncherUpdateService(
        HttpClient http,
        HttpClient downloadHttp,
        UpdateOptions options,
        string currentVersion,
        IInstallerStarter starter,
        IInstallerSignatureVerifier verifier,
        ILauncherLog log,
        string directory,
        TimeSpan? inactivityTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(downloadHttp);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(currentVersion);
        ArgumentNullException.ThrowIfNull(starter);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _http = http;
        _options = options;
        _currentVersion = currentVersion;
        _starter = starter;
        _verifier = verifier;
        _log = log;
        _directory = directory;
        // The downloader is given only the update base host as an allowed host. With no base URI,
        // that list is empty.
        _downloader = new FileDownloader(
            downloadHttp,
            new DownloadOptions { AllowedHosts = options.BaseUri is { } baseUri ? [baseUri.Host] : [] },
            log,
            inactivityTimeout);
    }

    /// <summary>Holding folder for installer downloads, next to the other per-user data.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GaltaNix", "updates");

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // With no version address, no request is sent at all: the check logs a warning and reports
        // `Failed`.
        if (_options.VersionUri is not { } versionUri)
        {
            _log.Warning("Launcher update check skipped: Update.BaseUrl is not an https address.");
            return UpdateCheckResult.Failed;
        }
        UpdateManifest manifest;
        try
        {
            manifest = await LoadAsync(versionUri, cancellationToken);
        }
        catch (Exception e) when (IsCheckFailure(e, cancellationToken))
        {
            _log.Warning($"Launcher update check failed: {e.GetType().Name}: {e.Message}");
            return UpdateCheckResult.Failed;
        }
        if (!UpdateVersions.IsNewer(manifest.Version, _currentVersion))
        {
            _log.Info($"Launcher {_currentVersion} is current (published: {manifest.Version}).");
            // Leftover installers are cleaned only when the running launcher is current, so a
            // pending update's download is not removed.
            RemoveOldInstallers();
            return UpdateCheckResult.Current;
        }
        _log.Info($"Launcher update {manifest.Version} available, running {_currentVersion}.");
        return UpdateCheckResult.Newer(manifest);
    }

    public async Task<string> DownloadAsync(
        UpdateManifest manifest, IProgress<double> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(progress);
        // A null address from `InstallerUri` stops before any download starts.
        var uri = _options.InstallerUri(manifest.FileName)
            ?? throw new GameActionException(DownloadMessages.NotConfigured);
        var ticket = new DownloadTicket(uri, manifest.Size, manifest.Version, manifest.Sha256, null);
        // The downloader returns the path it wrote and the SHA-256 it computed. Its byte progress
        // is reduced to a fraction for the caller.
        var file = await _downloader.DownloadAsync(ticket, _directory,
            new CallbackProgress<ByteProgress>(b => progress.Report(b.Fraction)),
            cancellationToken);
        // Digest and signature are separate statements: SHA-256 proves the bits
        // arrived intact, the ECDSA signature proves who published them.
        if (!string.Equals(file.Sha256, manifest.Sha256, StringComparison.Ordinal))
        {
            _log.Warning($"Launcher installer {manifest.FileName} does not match the published SHA-256; deleted.");
            TryDelete(file.Path);
            throw new GameActionException(UpdateMessages.ChecksumMismatch);
        }
        if (!_verifier.IsValid(file.Path, manifest.Signature))
        {
            _log.Warning($"Launcher installer {manifest.FileName} has a missing or invalid signature; deleted.");
            TryDelete(file.Path);
            throw new GameActionException(UpdateMessages.SignatureInvalid);
        }
        // The file takes its published name only after both checks, replacing any earlier download
        // with that name.
        var destination = Path.Combine(_directory, manifest.FileName);
        try
        {
            File.Move(file.Path, destination, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Launcher installer could not be moved into place: {e.GetType().Name}.");
            TryDelete(file.Path);
            throw new GameActionException(DownloadMessages.DiskFailed);
        }
        return destination;
    }

    /// <summary>
    /// Launch errors of the three caught types are logged and turned into a `GameActionException`.
    /// Any other exception type propagates.
    /// </summary>
    public void StartInstaller(string installerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installerPath);
        try
        {
            _starter.Start(installerPath, InstallerArguments);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            _log.Warning($"Launcher installer could not be started: {e.GetType().Name}: {e.Message}");
            throw new GameActionException(UpdateMessages.StartFailed);
        }
    }

    private async Task<UpdateManifest> LoadAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = LauncherHttp.CreateGet(uri, "application/json");
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        LauncherHttp.EnsureSuccessOverHttps(response);
        // After redirects, `RequestMessage` holds the final request, so this rejects a version
        // file served from a host other than the one asked for.
        if (!string.Equals(response.RequestMessage?.RequestUri?.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Version file was redirected to another host.");
        // Version file, sha256, size, file name: a few hundred bytes on any real host.
        var body = await LauncherHttp.ReadLimitedAsync(
            response.Content, UpdateManifestReader.MaxBytes, cancellationToken);
        return UpdateManifestReader.Read(body);
    }

    /// <summary>
    /// Decides which exceptions from `LoadAsync` become a logged `Failed` result. Any other
    /// exception type propagates to the caller.
    /// </summary>
    private static bool IsCheckFailure(Exception e, CancellationToken cancellationToken) => e switch
    {
        OperationCanceledException => !cancellationToken.IsCancellationRequested,
        HttpRequestException or InvalidDataException or IOException => true,
        _ => false,
    };

    private void RemoveOldInstallers()
    {
        try
        {
            // A missing folder means nothing was ever downloaded there, so there is nothing to
            // clean.
            if (!Directory.Exists(_directory))
                return;
            foreach (var file in Directory.EnumerateFiles(_directory, InstallerPattern))
                TryDelete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Old launcher installers could not be listed: {e.GetType().Name}.");
        }
    }

    /// <summary>
    /// Failures are logged rather than thrown, so cleanup does not replace the
    /// `GameActionException` that the callers throw next.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Launcher installer file could not be deleted: {e.GetType().Name}.");
        }
    }
}
