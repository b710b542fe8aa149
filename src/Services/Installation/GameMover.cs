/*
 * Moves an installed build by re-detecting it, checking the destination, copying the detector's
 * build entries block by block, and only then deleting them from the old folder. MoveAsync drives
 * the sequence. Prepare runs every refusal check and measures the build off the dispatcher.
 * CopyAsync copies on a worker thread and posts progress back to the caller's synchronization
 * context. Detection and storing the new path must both succeed before the game adopts the copy.
 * Failures after copying starts go through RollBackAsync, which reuses GameUninstaller.DeleteBuild
 * on the destination with the same entry list, and the old folder is cleared by that same method.
 */
using System.Buffers;
using System.Globalization;
using GaltaNix.Client.Models;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services.Installation;

/// <summary>Moves an installed game to a folder of the user's choosing by copying its build and deleting the original.</summary>
/// <remarks>
/// Only the entries the detector names are copied and later deleted from the old folder, which is removed only when it ends empty.
/// The destination must be missing or empty. A failed or cancelled copy is undone the same way, and an empty destination folder
/// that existed before is restored.
/// </remarks>
public sealed class GameMover
{
    /// <summary>
    /// Each file is read through one rented buffer of this size, and progress is counted per read,
    /// so a report lags the copy by at most one block.
    /// </summary>
    private const int CopyBlockSize = 1024 * 1024;

    private readonly IInstalledGameStore _store;
    private readonly InstallationDetectors _detectors;
    private readonly IProcessInspector _processes;
    private readonly GameUninstaller _uninstaller;
    private readonly ILauncherLog _log;

    public GameMover(
        IInstalledGameStore store,
        InstallationDetectors detectors,
        IProcessInspector processes,
        GameUninstaller uninstaller,
        ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(detectors);
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(uninstaller);
        ArgumentNullException.ThrowIfNull(log);

        _store = store;
        _detectors = detectors;
        _processes = processes;
        _uninstaller = uninstaller;
        _log = log;
    }

    /// <summary>The folder the build is copied into: the game's id below the chosen base folder.</summary>
    public string DescribeTarget(string chosenFolder, Game game)
    {
        ArgumentNullException.ThrowIfNull(game);

        // Prepare checks this same path for safety, overlap and emptiness, so the folder that is
        // checked and the folder that is copied into always agree.
        return Path.Combine(InstallBase.Resolve(chosenFolder), game.Id);
    }

    /// <summary>The message refusing a move for lack of space, or <c>null</c> when the space suffices.</summary>
    public static string? CheckSpace(long availableBytes, long neededBytes)
    {
        // Equal values pass, so exactly enough free space is accepted.
        if (availableBytes >= neededBytes)
        {
            return null;
        }

        // The needed size is shown through FormatSize, which rounds it up.
        return string.Format(CultureInfo.CurrentCulture, Strings.MoveNotEnoughSpace, FormatSize(neededBytes));
    }

    private static string FormatSize(long bytes)
    {
        // Rounded up to the next tenth, so the user is never told less than the move needs.
        var megabytes = Math.Ceiling(bytes / 100_000d) / 10;
        // Units are decimal. For example, 1_234_567 bytes gives 12.34567, which rounds up to 13
        // and shows as 1.3 MB. A size that rounds up to 1000.0 MB switches to GB, so 999_950_001
        // bytes shows as 1.0 GB.
        if (megabytes < 1000)
        {
            return megabytes.ToString("N1", CultureInfo.CurrentCulture) + " MB";
        }

        var gigabytes = Math.Ceiling(bytes / 100_000_000d) / 10;

        return gigabytes.ToString("N1", CultureInfo.CurrentCulture) + " GB";
    }

    /// <summary>Copies the build into a fresh folder under <paramref name="chosenFolder"/> and deletes the old one.</summary>
    /// <remarks>
    /// The build is re-detected before anything is copied, and the library is switched to the copy only once the copy is
    /// recognised and its path stored. Cancelling removes the copy again. When the old folder cannot be fully removed afterwards,
    /// the move still stands and the exception says so.
    /// </remarks>
    public async Task MoveAsync(Game game, string chosenFolder, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(chosenFolder);
        ArgumentNullException.ThrowIfNull(progress);

        var detector = _detectors.For(game.Id);
        // Re-detection confirms that the stored path still holds a build and yields the path that
        // is copied and later deleted. A game with no stored path, or with a folder that is no
        // longer recognised, is reported as not found.
        var source = game.InstallPath is { } known ? detector.Detect(known)?.InstallPath : null;
        if (source is null)
        {
            throw new GameActionException(GameUninstaller.NotFoundMessage(game.Name));
        }

        // Everything that could refuse the move is decided before anything is copied. Inspecting reads the whole build, so it
        // runs off the dispatcher.
        var (target, targetExisted, bytes) = await Task.Run(() => Prepare(game, detector, source, chosenFolder));
        // This one list is used to measure, copy, roll back and delete the source, so no other
        // entry in either folder is touched.
        var entries = detector.BuildEntries;

        // CopyAsync rolls back by itself when cancelled or failing, so the steps below only ever
        // run on a finished copy.
        await CopyAsync(source, target, entries, bytes, targetExisted, progress, cancellationToken);

        // A fraction of 1 marks the copy as finished, and the remaining steps are reported as
        // cleanup.
        progress.Report(new InstallProgress(1, Strings.MoveCleaningUp));
        // The copy must be recognised by the same detector, and its detected InstallPath, not
        // target, is what the game adopts.
        var installed = detector.Detect(target);
        if (installed is null)
        {
            throw await RollBackAsFailureAsync(target, entries, targetExisted, "the copy is not recognised");
        }

        try
        {
            // The store is written before the game object changes, so a failed save leaves the
            // game on the untouched source while the copy is removed.
            _store.Save(game.Id, target);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw await RollBackAsFailureAsync(target, entries, targetExisted, $"storing the new path failed: {error.Message}");
        }

        // From here the move is committed, and nothing is rolled back even when deleting the
        // source fails.
        game.AdoptInstallation(installed.InstallPath, installed.Version);
        // The source is listed before it is deleted, while it still holds both the build and any
        // foreign entries.
        LogForeignEntries(game.Id, source, entries);

        // DeleteBuild returns how many entries could not be removed. A result of 0 also covers an
        // old folder that is kept because only foreign entries remain in it.
        var remaining = await Task.Run(() => _uninstaller.DeleteBuild(source, entries));
        if (remaining == 0)
        {
            return;
        }

        _log.Warning($"Moving '{game.Id}' left {remaining} entries in '{source}'.");

        // Leftovers are raised as an error even though the game already uses the new folder, so
        // the caller learns that the old path still holds files.
        throw new GameActionException(Format(Strings.MovePartial, source));
    }

    /// <summary>Everything that could refuse a move, checked before anything is copied; also where the copy will go and its size.</summary>
    private (string Target, bool TargetExisted, long Bytes) Prepare(Game game, IInstallationDetector detector, string source, string chosenFolder)
    {
        // The raw choice is screened before a target path is built from it.
        if (!InstallBase.IsPlausible(chosenFolder))
        {
            throw new GameActionException(Format(Strings.InstallFolderUnsafe, chosenFolder));
        }

        var target = DescribeTarget(chosenFolder, game);

        // Deletions later run below both folders, so neither may be a drive root or a protected system or user folder.
        if (!GameUninstaller.IsSafeRoot(source))
        {
            throw new GameActionException(GameUninstaller.UnsafeFolderMessage);
        }

        if (!GameUninstaller.IsSafeRoot(target))
        {
            throw new GameActionException(Format(Strings.InstallFolderUnsafe, target));
        }

        // Copying a build that is being written to produces a corrupt copy, and deleting the original afterwards would lose it.
        var executable = detector.GetExecutablePath(source);
        if (executable is not null && _processes.IsRunning(executable))
        {
            throw new GameActionException(GameUninstaller.RunningMessage);
        }

        // Either folder lying inside the other is refused. For example, moving C:\G\x into
        // C:\G\x\sub would write the copy inside the folder whose entries are deleted afterwards.
        if (Overlaps(source, target))
        {
            throw new GameActionException(Strings.MoveSameFolder);
        }

        // The byte total feeds both the space check here and the progress fraction during the
        // copy.
        var (targetExisted, bytes) = Inspect(source, target, detector.BuildEntries);
        // When free space cannot be read, the space check is skipped instead of refusing the move.
        var insufficient = AvailableSpace(target) is { } available ? CheckSpace(available, bytes) : null;
        if (insufficient is not null)
        {
            throw new GameActionException(insufficient);
        }

        // A non-null text from InstallBase.Check stops the move with that text.
        var refusal = InstallBase.Check(chosenFolder);
        if (refusal is not null)
        {
            throw new GameActionException(refusal);
        }

        return (target, targetExisted, bytes);
    }

    private static string Format(string text, string path) =>
        string.Format(CultureInfo.CurrentCulture, text, path);

    // Entries outside the build stay in the old folder; they are only logged, and a failed listing is only warned about.
    private void LogForeignEntries(string gameId, string source, IReadOnlyList<string> entries)
    {
        try
        {
            // Build entries and names starting with '.galtanix-' are left out. The rest are sorted
            // case-insensitively, so the log line lists them in a fixed order.
            var foreign = Directory.EnumerateFileSystemEntries(source)
                .Select(Path.GetFileName)
                .Where(name => !entries.Contains(name!, StringComparer.OrdinalIgnoreCase))
                .Where(name => !name!.StartsWith(".galtanix-", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (foreign.Count == 0)
            {
                return;
            }

            _log.Warning($"Moving '{gameId}': entries outside the build stay in '{source}': {string.Join(", ", foreign)}.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Listing '{source}' failed: {error.Message}");
        }
    }

    /// <summary>Whether one folder is the other or lies inside it.</summary>
    private static bool Overlaps(string source, string target)
    {
        // A separator is appended to both paths so that shared name prefixes don't count.
        // C:\Games\a\ and C:\Games\ab\ don't overlap, while C:\Games\a\sub\ starts with
        // C:\Games\a\.
        var first = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source)) + Path.DirectorySeparatorChar;
        var second = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)) + Path.DirectorySeparatorChar;

        return first.StartsWith(second, StringComparison.OrdinalIgnoreCase)
            || second.StartsWith(first, StringComparison.OrdinalIgnoreCase);
    }

    // The target must be neither a file nor a folder with content, so the copy overwrites nothing and its rollback deletes nothing
    // that was there before. A build containing links is refused.
    private (bool TargetExisted, long Bytes) Inspect(string source, string target, IReadOnlyList<string> entries)
    {
        try
        {
            if (File.Exists(target))
            {
                throw new GameActionException(Format(Strings.MoveTargetNotEmpty, target));
            }

            var targetExisted = Directory.Exists(target);
            if (targetExisted && Directory.EnumerateFileSystemEntries(target).Any())
            {
                throw new GameActionException(Format(Strings.MoveTargetNotEmpty, target));
            }

            // A null size means a link was found somewhere inside the build.
            var bytes = MeasureBuild(source, entries);
            if (bytes is null)
            {
                throw new GameActionException(Strings.MoveLinksUnsupported);
            }

            return (targetExisted, bytes.Value);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Checking the move from '{source}' failed: {error.Message}");
            // File system errors during the check are logged with their detail and reach the user
            // as the generic move failure.
            throw new GameActionException(Strings.MoveFailed);
        }
    }

    /// <summary>
    /// Sums the length of every file under the named entries, and entries missing from the source
    /// add nothing. It returns null as soon as any entry, folder or file below is a reparse point.
    /// </summary>
    private static long? MeasureBuild(string root, IReadOnlyList<string> entries)
    {
        long total = 0;
        foreach (var entry in entries)
        {
            var path = Path.Combine(root, entry);
            if (Directory.Exists(path))
            {
                var size = MeasureDirectory(new DirectoryInfo(path));
                if (size is null)
                {
                    return null;
                }

                total += size.Value;
            }
            else if (File.Exists(path))
            {
                var file = new FileInfo(path);
                if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    return null;
                }

                total += file.Length;
            }
        }

        return total;
    }

    /// <summary>
    /// Subfolders are measured before files, and a reparse point at any depth makes the whole
    /// result null, so a link deep in the tree refuses the move.
    /// </summary>
    private static long? MeasureDirectory(DirectoryInfo directory)
    {
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return null;
        }

        long total = 0;
        foreach (var child in directory.EnumerateDirectories())
        {
            var size = MeasureDirectory(child);
            if (size is null)
            {
                return null;
            }

            total += size.Value;
        }

        foreach (var file in directory.EnumerateFiles())
        {
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }

            total += file.Length;
        }

        return total;
    }

    /// <summary>The free space at the destination; <c>null</c> when the drive will not say.</summary>
    private long? AvailableSpace(string target)
    {
        try
        {
            // DriveInfo is built from the path's root, so the target folder need not exist yet. A
            // path without a root falls back to the path itself.
            return new DriveInfo(Path.GetPathRoot(target) ?? target).AvailableFreeSpace;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Unknown rather than wrong: the move still stops cleanly if the disk really is too full.
            _log.Warning($"Free space at '{target}' is unknown: {error.Message}");

            return null;
        }
    }

    private async Task CopyAsync(
        string source,
        string target,
        IReadOnlyList<string> entries,
        long size,
        bool targetExisted,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        // Captured on the calling thread so that reports from the worker can be posted back to it.
        // Without a context, reports go straight to the progress object.
        var context = SynchronizationContext.Current;
        // These are changed only inside the callback, which runs on the single worker thread that
        // runs CopyEntries one file at a time.
        long copied = 0;
        var lastPercent = 0;
        progress.Report(new InstallProgress(0, Copying(0)));

        try
        {
            await Task.Run(() => CopyEntries(source, target, entries, bytes =>
            {
                // An empty build reports no intermediate progress, which also avoids dividing by
                // zero.
                if (size <= 0)
                {
                    return;
                }

                copied += bytes;
                // The fraction is capped at 0.99 so the bar never reads finished before detection
                // and saving. For example, 512 MB copied of 1024 MB gives 0.5 and 50 percent.
                var fraction = Math.Min(copied / (double)size, 0.99);
                var percent = (int)(fraction * 100);
                // Only changes of a whole percent are posted, so even a large build sends at most
                // 99 updates instead of one per block.
                if (percent == lastPercent)
                {
                    return;
                }

                lastPercent = percent;
                var report = new InstallProgress(fraction, Copying(percent));
                if (context is null)
                {
                    progress.Report(report);
                }
                else
                {
                    context.Post(_ => progress.Report(report), null);
                }
            }, cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // The copy is undone first, and then the same cancellation is rethrown to the caller.
            await RollBackAsync(target, entries, targetExisted);
            throw;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The rollback is awaited before throwing, and the returned exception says whether
            // leftovers remain at the target.
            throw await RollBackAsFailureAsync(target, entries, targetExisted, $"copying failed: {error.Message}");
        }
    }

    private static string Copying(int percent) =>
        string.Format(CultureInfo.CurrentCulture, Strings.MoveCopying, percent);

    /// <summary>
    /// Creates the target even when the build has no entries. Each entry found in the source as a
    /// folder or a file is copied, and missing entries are skipped, matching MeasureBuild.
    /// </summary>
    private static void CopyEntries(
        string source,
        string target,
        IReadOnlyList<string> entries,
        Action<long> copied,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(target);

        foreach (var entry in entries)
        {
            var from = Path.Combine(source, entry);
            var to = Path.Combine(target, entry);
            if (Directory.Exists(from))
            {
                CopyDirectory(new DirectoryInfo(from), to, copied, cancellationToken);
            }
            else if (File.Exists(from))
            {
                CopyFile(new FileInfo(from), to, copied, cancellationToken);
            }
        }
    }

    // A link is refused rather than followed, so nothing outside the build is copied.
    private static void CopyDirectory(DirectoryInfo directory, string to, Action<long> copied, CancellationToken cancellationToken)
    {
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException($"'{directory.FullName}' is a link.");
        }

        Directory.CreateDirectory(to);
        foreach (var child in directory.EnumerateDirectories())
        {
            CopyDirectory(child, Path.Combine(to, child.Name), copied, cancellationToken);
        }

        foreach (var file in directory.EnumerateFiles())
        {
            CopyFile(file, Path.Combine(to, file.Name), copied, cancellationToken);
        }
    }

    private static void CopyFile(FileInfo file, string to, Action<long> copied, CancellationToken cancellationToken)
    {
        // Cancellation is checked before each file and before each block, so a cancel takes effect
        // within one block.
        cancellationToken.ThrowIfCancellationRequested();
        if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException($"'{file.FullName}' is a link.");
        }

        // Parent folders are created here too, so a top-level file entry needs no folder step.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);

        // A rented array may be larger than requested, which is why each read is limited to
        // CopyBlockSize.
        var block = ArrayPool<byte>.Shared.Rent(CopyBlockSize);
        try
        {
            // A buffer size of 0 turns off FileStream's own buffering, since the pooled block
            // already batches reads and writes.
            using var input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileOptions.SequentialScan);
            // CreateNew fails instead of overwriting when a file already exists at the
            // destination.
            using var output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, FileOptions.SequentialScan);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = input.Read(block, 0, CopyBlockSize);
                if (count == 0)
                {
                    break;
                }

                output.Write(block, 0, count);
                copied(count);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(block);
        }

        // The copy keeps the original's last write time and attributes.
        File.SetLastWriteTimeUtc(to, file.LastWriteTimeUtc);
        File.SetAttributes(to, file.Attributes);
    }

    /// <summary>Undoes a failed copy and returns the exception explaining the failure, naming the destination when leftovers remain.</summary>
    private async Task<GameActionException> RollBackAsFailureAsync(string target, IReadOnlyList<string> entries, bool targetExisted, string reason)
    {
        _log.Warning($"Moving to '{target}' failed, {reason}.");
        var remaining = await RollBackAsync(target, entries, targetExisted);

        // A positive leftover count yields the message that names the destination; otherwise the
        // generic failure is returned.
        return remaining > 0
            ? new GameActionException(Format(Strings.MoveRollbackLeftovers, target))
            : new GameActionException(Strings.MoveFailed);
    }

    /// <summary>Removes what the copy created and, when the destination folder existed before, restores it empty.</summary>
    private async Task<int> RollBackAsync(string target, IReadOnlyList<string> entries, bool targetExisted)
    {
        // There is nothing to undo when the target was never created, for example when the copy
        // failed before CopyEntries made it.
        if (!Directory.Exists(target))
        {
            return 0;
        }

        // Inspect required the target to be missing or empty, so deleting the build entries
        // removes only what the copy made, and DeleteBuild then removes the emptied target itself.
        var remaining = await Task.Run(() => _uninstaller.DeleteBuild(target, entries));
        if (remaining > 0)
        {
            _log.Warning($"Rolling back the move left {remaining} entries in '{target}'.");
        }

        // The target was created by the copy, so it stays deleted.
        if (!targetExisted)
        {
            return remaining;
        }

        try
        {
            // DeleteBuild removed the now-empty folder, so a folder that existed before the move
            // is recreated as it was.
            Directory.CreateDirectory(target);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Restoring the empty folder '{target}' failed: {error.Message}");
        }

        return remaining;
    }
}
