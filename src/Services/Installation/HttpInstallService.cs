/*
 * Installs or updates one game in these steps: get a download ticket for its id, download the
 * archive, check its checksum, unpack it into a stage folder inside the install folder, and hand
 * that stage to the swapper. It then detects the result and records its path in the installed-game
 * store. Both public entry points end in RunAsync. Installing targets the base folder joined with
 * the game id, while updating targets the folder a detector finds at the game's recorded path.
 * Progress goes to one bar split into download, unpack and replace shares, and the archive and
 * stage are deleted whether the run succeeds or fails.
 */
using System.Globalization;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;
using GaltaNix.Client.Services.Download;

namespace GaltaNix.Client.Services.Installation;

// Orchestrates installing and updating games. The source is addressed by game id, so the
// returned ticket is used as-is and never interpreted here. Downloading belongs to the
// FileDownloader, extracting to the ZipExtractor, and replacing the install folder to the
// BuildSwapper. This class sequences them, turns their failures into messages shown to the
// user and reports the share each of them holds to the install progress bar.
public sealed class HttpInstallService : IInstallService
{
    // Folder nested inside the install folder while a build is unpacked there.
    public const string StageFolderName = ".galtanix-stage";

    // Where the install bar stops while a build is downloaded and where it starts while it
    // is unpacked; the rest is the move into place.
    private const double DownloadShare = 0.85;
    /// <summary>
    /// With these values a half-finished download shows 0.5 × 0.85 = 0.425 and a half-finished
    /// unpack shows 0.85 + 0.5 × 0.12 = 0.91. The replace step starts at 0.97 and ends at 1.0.
    /// </summary>
    private const double ExtractShare = 0.12;

    private readonly DownloadUrlProvider _urls;
    private readonly FileDownloader _downloader;
    private readonly ZipExtractor _extractor;
    private readonly BuildSwapper _swapper;
    private readonly InstallationDetectors _detectors;
    private readonly IInstalledGameStore _store;
    private readonly IProcessInspector _processes;
    private readonly ILauncherLog _log;
    private readonly TimeProvider _time;
    private readonly string _downloadDirectory;
    /// <summary>
    /// This is read on each call rather than once, so a base folder changed after construction is
    /// used by the next install.
    /// </summary>
    private readonly Func<string> _installBaseDirectory;

    public HttpInstallService(
        DownloadUrlProvider urls,
        FileDownloader downloader,
        ZipExtractor extractor,
        BuildSwapper swapper,
        InstallationDetectors detectors,
        IInstalledGameStore store,
        IProcessInspector processes,
        ILauncherLog log,
        TimeProvider time,
        string downloadDirectory,
        Func<string> installBaseDirectory)
    {
        ArgumentNullException.ThrowIfNull(urls);
        ArgumentNullException.ThrowIfNull(downloader);
        ArgumentNullException.ThrowIfNull(extractor);
        ArgumentNullException.ThrowIfNull(swapper);
        ArgumentNullException.ThrowIfNull(detectors);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadDirectory);
        ArgumentNullException.ThrowIfNull(installBaseDirectory);

        _urls = urls;
        _downloader = downloader;
        _extractor = extractor;
        _swapper = swapper;
        _detectors = detectors;
        _store = store;
        _processes = processes;
        _log = log;
        _time = time;
        _downloadDirectory = downloadDirectory;
        _installBaseDirectory = installBaseDirectory;
    }

    // Used when a finished build does not contain the game it was asked for.
    public static string NotDownloadableMessage(string gameName) => string.Format(
        CultureInfo.CurrentCulture, Strings.InstallNotDownloadable, gameName);

    public string DefaultInstallPath(Game game)
    {
        ArgumentNullException.ThrowIfNull(game);
        // This is the same root InstallAsync uses: the current base folder with the game id as its
        // last segment.
        return Path.Combine(_installBaseDirectory(), game.Id);
    }

    public Task<DetectedInstallation> InstallAsync(
        Game game, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(game);
        // The base folder is passed along too, so RunAsync checks that it can be written before
        // anything is downloaded.
        string baseFolder = _installBaseDirectory();
        return RunAsync(game, Path.Combine(baseFolder, game.Id), baseFolder, progress, cancellationToken);
    }

    public Task<DetectedInstallation> UpdateAsync(
        Game game, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(game);
        if (game.InstallPath is not null)
        {
            // An update is also its own recovery step: if a build was swapped out in an
            // interrupted session, it is put back before the current one is exchanged.
            _swapper.RecoverLeftovers(game.InstallPath);
        }

        // The root comes from the detector, not straight from the recorded path, so the update
        // goes wherever the detector places the installation. A recorded path with no detected
        // installation, or no recorded path at all, ends as "not found".
        string? installRoot = game.InstallPath is null
            ? null
            : _detectors.For(game.Id).Detect(game.InstallPath)?.InstallPath;
        if (installRoot is null)
        {
            throw new GameActionException(GameUninstaller.NotFoundMessage(game.Name));
        }

        // A null base folder tells RunAsync to skip the writability check.
        return RunAsync(game, installRoot, null, progress, cancellationToken);
    }

    private async Task<DetectedInstallation> RunAsync(
        Game game, string installRoot, string? baseFolder,
        IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        IInstallationDetector detector = _detectors.For(game.Id);

        // A folder that is not a safe install root is not touched.
        if (!GameUninstaller.IsSafeRoot(installRoot))
        {
            throw new GameActionException(GameUninstaller.UnsafeFolderMessage);
        }

        // Checked here too and not only by the UI, so the replacing step does not fail on a
        // file that is open for writing.
        EnsureNotRunning(detector, installRoot);

        // Not asked when updating: the build is put where the game is, not where it would be
        // installed, so a changed or unreachable base folder does not apply.
        string? baseFolderError = baseFolder is null ? null : InstallBase.CheckWritable(baseFolder);
        if (baseFolderError is not null)
        {
            throw new GameActionException(baseFolderError);
        }

        // None of the refusals above costs a download, since the ticket is only requested after
        // all of them pass.
        DownloadTicket ticket = await _urls.GetAsync(game.Id, cancellationToken);
        _log.Info($"Downloading '{game.Id}' {ticket.Version?.ToString() ?? "(no version)"} from {ticket.Url.Host}.");

        var downloadMeter = new TransferRateMeter(_time);
        // Each byte report is rescaled into the download share together with the rate measured for
        // it. For example, a fraction of 0.4 shows 0.34 on the bar and 40 percent in the message.
        DownloadedFile download = await _downloader.DownloadAsync(ticket, _downloadDirectory,
            new CallbackProgress<ByteProgress>(b => progress.Report(new InstallProgress(
                b.Fraction * DownloadShare,
                DownloadMessages.Downloading(Percent(b.Fraction)),
                downloadMeter.Measure(b)))),
            cancellationToken);

        string stage = Path.Combine(installRoot, StageFolderName);
        // The try opens only after the download has returned, so its finally always has an archive
        // path to delete.
        try
        {
            progress.Report(new InstallProgress(DownloadShare, DownloadMessages.Verifying, null));
            VerifyChecksum(game, ticket, download);

            PrepareFolders(installRoot, stage);
            await ExtractAsync(download.Path, stage, progress, cancellationToken);

            // Detecting in the stage checks that the unpacked files form this game's build before
            // anything in the install root is replaced.
            DetectedInstallation? freshBuild = detector.Detect(stage);
            if (freshBuild is null)
            {
                throw new GameActionException(NotDownloadableMessage(game.Name));
            }
            // A different version is only logged; the build is still installed.
            if (ticket.Version is not null && freshBuild.Version != ticket.Version)
            {
                _log.Warning($"'{game.Id}': download announced {ticket.Version} but contains {freshBuild.Version?.ToString() ?? "no version"}.");
            }

            // A cancel landing after the last download chunk is not met inside the swap which
            // runs on a thread with no CancellationToken.
            cancellationToken.ThrowIfCancellationRequested();

            progress.Report(new InstallProgress(DownloadShare + ExtractShare, DownloadMessages.Replacing, null));
            // The running check is repeated because the game may have been started during the
            // download and unpack.
            EnsureNotRunning(detector, installRoot);
            // Passing CancellationToken.None means a cancel arriving now cannot keep the task from
            // starting, so the replace, once reached, runs to its end.
            await Task.Run(() => _swapper.Swap(stage, installRoot, detector.BuildEntries), CancellationToken.None);
        }
        finally
        {
            // The archive would otherwise stay in the download folder.
            FileSystemCleanup.TryDelete(download.Path, _log);

            // On a success the build has been moved to the install folder; on any failure the
            // stage is removed so another extraction does not add up on top of it.
            FileSystemCleanup.TryDeleteDirectory(stage, _log);
        }

        // Reported after the stage has been removed as well.
        progress.Report(new InstallProgress(1.0, DownloadMessages.Replacing, null));
        // The final detection runs on the install root. Its InstallPath, not installRoot itself,
        // is what gets stored and returned.
        DetectedInstallation result = detector.Detect(installRoot)
            ?? throw new GameActionException(NotDownloadableMessage(game.Name));
        Remember(game, result.InstallPath);
        return result;
    }

    // Ends the install if the game is seen running.
    private void EnsureNotRunning(IInstallationDetector detector, string installRoot)
    {
        // A detector that gives no executable path, such as NoInstallationDetector, means no
        // process check is made at all.
        string? executablePath = detector.GetExecutablePath(installRoot);
        if (executablePath is not null && _processes.IsRunning(executablePath))
        {
            throw new GameActionException(GameUninstaller.RunningMessage);
        }
    }

    // The catalogue's checksum applies to the announced version only: an older catalogue
    // can name a checksum of a build that is no longer on offer and must not refuse the one
    // that is.
    private void VerifyChecksum(Game game, DownloadTicket ticket, DownloadedFile download)
    {
        // Every collected hash must match the download, so when both sources publish one, they
        // also have to agree with each other.
        var expected = new List<string>();
        if (ticket.Sha256 is not null)
        {
            // Written by the download endpoint.
            expected.Add(ticket.Sha256);
        }
        // Example: the ticket carries a hash and its version equals AvailableVersion. A manifest
        // hash that differs from the file's hash then fails the install even though the ticket's
        // hash matches.
        if (game.Sha256 is not null && ticket.Version is not null && ticket.Version == game.AvailableVersion)
        {
            expected.Add(game.Sha256);
        }
        if (game.Sha256 is not null && ticket.Version is null)
        {
            _log.Info($"'{game.Id}': download has no version, manifest checksum not applied.");
        }

        if (expected.Count == 0)
        {
            _log.Info($"'{game.Id}': no checksum published, download accepted without one.");
            return;
        }
        // The comparison ignores case, so the same hex digest written in upper or lower case
        // counts as equal.
        if (expected.All(h => string.Equals(h, download.Sha256, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _log.Warning($"'{game.Id}': checksum mismatch, download discarded.");
        throw new GameActionException(DownloadMessages.ChecksumMismatch);
    }

    private void PrepareFolders(string installRoot, string stage)
    {
        try
        {
            // Order matters here. The root must exist first, then a build left swapped out by an
            // earlier session is restored, and only then is any old stage cleared so extraction
            // starts from an empty folder.
            Directory.CreateDirectory(installRoot);
            _swapper.RecoverLeftovers(installRoot);
            if (!FileSystemCleanup.TryDeleteDirectory(stage, _log))
            {
                // Turning a failed stage delete into an IOException routes it through the same
                // catch, so the user sees the disk-failure message.
                throw new IOException("Old stage folder is locked.");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Preparing the install folder failed: {e.Message}");
            throw new GameActionException(DownloadMessages.DiskFailed);
        }
    }

    private async Task ExtractAsync(
        string zipPath, string stage, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        var extractMeter = new TransferRateMeter(_time);
        // Unpack progress is mapped onto 0.85 to 0.97 of the bar; a fraction of 0.25 shows 0.88
        // and 25 percent.
        var extractProgress = new CallbackProgress<ByteProgress>(b => progress.Report(new InstallProgress(
            DownloadShare + (b.Fraction * ExtractShare),
            DownloadMessages.Extracting(Percent(b.Fraction)),
            extractMeter.Measure(b))));
        try
        {
            // InvalidDataException is read as a rejected archive, and disk or access errors as a
            // disk failure. Anything else, cancellation included, passes through unchanged.
            await Task.Run(() => _extractor.Extract(zipPath, stage, extractProgress, cancellationToken), cancellationToken);
        }
        catch (InvalidDataException e)
        {
            _log.Warning($"Archive rejected: {e.Message}");
            throw new GameActionException(DownloadMessages.InvalidArchive);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Extracting failed: {e.Message}");
            throw new GameActionException(DownloadMessages.DiskFailed);
        }
    }

    // Where the game's files are has been settled at this point; a store that cannot be
    // written is not a failed install.
    private void Remember(Game game, string installPath)
    {
        try
        {
            // ArgumentException is caught because Save throws it for an id or path it will not
            // store.
            _store.Save(game.Id, installPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _log.Warning($"Saving the installation of '{game.Id}' failed: {e.Message}");
        }
    }

    /// <summary>
    /// Fractions outside the range are clamped and the result is truncated, so 0.999 shows 99 and
    /// 1.2 shows 100.
    /// </summary>
    private static int Percent(double fraction) => (int)(Math.Clamp(fraction, 0.0, 1.0) * 100);
}
