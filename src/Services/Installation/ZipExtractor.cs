/*
 * Unpacks a downloaded build archive into a folder. The archive is refused before anything is
 * written when it has too many entries or announces too many bytes, and while writing when its
 * entries produce more bytes than allowed or an entry would land outside the folder. Progress
 * counts the bytes written against the announced total, and cancellation is checked between
 * chunks.
 */
using System.IO.Compression;
using GaltaNix.Client.Services.Download;

namespace GaltaNix.Client.Services.Installation;

/// <summary>
/// Extracts a zip archive within fixed limits. A refused archive always ends in
/// InvalidDataException, disk and access failures in IOException or
/// UnauthorizedAccessException, and cancellation in OperationCanceledException.
/// </summary>
public sealed class ZipExtractor
{
    /// <summary>Each pass of the copy loop handles at most this many bytes.</summary>
    private const int BufferSize = 80 * 1024;

    private readonly int _maxEntries;
    private readonly long _maxBytes;

    public ZipExtractor(int maxEntries, long maxBytes)
    {
        _maxEntries = maxEntries;
        _maxBytes = maxBytes;
    }

    /// <summary>
    /// Unpacks the archive into the folder, creating it first. Synchronous work, meant to run on a
    /// worker thread.
    /// </summary>
    public void Extract(string zipPath, string destinationFolder, IProgress<ByteProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(zipPath);
        ArgumentException.ThrowIfNullOrEmpty(destinationFolder);
        ArgumentNullException.ThrowIfNull(progress);

        // A file that is not a zip archive throws InvalidDataException here.
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > _maxEntries)
        {
            throw new InvalidDataException($"The archive has more than {_maxEntries} entries.");
        }
        // The announced sizes are only the headers' word; the bytes actually written are counted
        // against the same limit below.
        long total = archive.Entries.Sum(e => e.Length);
        if (total > _maxBytes)
        {
            throw new InvalidDataException($"The archive unpacks to more than {_maxBytes} bytes.");
        }

        // The separator is appended so that a sibling such as "stage2" does not count as inside
        // "stage".
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationFolder)) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);

        var throttled = new PermilleProgress(progress);
        var buffer = new byte[BufferSize];
        long written = 0;
        throttled.Report(new ByteProgress(0, total));
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries like "../x" or an absolute path resolve outside the root and are refused.
            string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The entry '{entry.FullName}' leaves the destination.");
            }

            // A name ending in a separator is a folder entry and has no content.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using Stream input = entry.Open();
            // CreateNew fails rather than letting a duplicate entry overwrite an earlier one.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize);
            int read;
            while ((read = input.Read(buffer, 0, BufferSize)) > 0)
            {
                written += read;
                // Checked before writing, so bytes beyond the limit never reach the disk.
                if (written > _maxBytes)
                {
                    throw new InvalidDataException($"The archive unpacks to more than {_maxBytes} bytes.");
                }
                output.Write(buffer, 0, read);
                throttled.Report(new ByteProgress(written, total));
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }
}
