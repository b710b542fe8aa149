/*
 * Downloads a game archive described by a ticket into a randomly named file under the given
 * folder, computing its SHA-256 and reporting progress while the bytes are written. DownloadAsync
 * first checks the folder and free space, then hands the transfer to DownloadToAsync, which
 * enforces the final host and the ticket's size limit. A linked inactivity token is restarted
 * after every chunk, so only a stalled connection times out, while the caller's own token still
 * ends the transfer at once. On any failure the partial file is deleted; expected failures become
 * a GameActionException, and everything else is rethrown unchanged.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services.Download;

/// <summary>
/// Fetches a game archive from the download worker into a local file.
/// The hash is computed while writing, so a verification pass does not have to read the
/// file back a second time. The file is never extracted here.
/// </summary>
public sealed class FileDownloader(
    HttpClient http,
    DownloadOptions options,
    ILauncherLog log,
    TimeSpan? inactivityTimeout = null)
{
    /// <summary>
    /// How long the connection may stall before the transfer is given up. Cancelling on
    /// inactivity rather than on total duration lets any download size finish on a slow
    /// line while still ending one that stopped responding.
    /// </summary>
    public static readonly TimeSpan DefaultInactivityTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Used for both the FileStream buffer and the read buffer, so each loop pass handles at most
    /// 81,920 bytes.
    /// </summary>
    private const int BufferSize = 80 * 1024;

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly DownloadOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    /// <summary>
    /// A null timeout means the 30-second default.
    /// </summary>
    private readonly TimeSpan _inactivityTimeout = inactivityTimeout ?? DefaultInactivityTimeout;
    private readonly ILauncherLog _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>
    /// Where downloads land, the running user's own folder so nothing is written into Program
    /// Files and nothing triggers User Account Control.
    /// </summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GaltaNix", "downloads");

    /// <summary>
    /// Throws <see cref="GameActionException"/> with a finished sentence for every failure
    /// it can reach: no room on the disk, a worker that stops answering, a refused
    /// connection, a redirect away from the worker or a body larger than the ticket allows.
    /// Anything else propagates to the caller.
    /// </summary>
    public async Task<DownloadedFile> DownloadAsync(DownloadTicket ticket, string directory,
        IProgress<ByteProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(progress);

        // Runs before any file exists and outside the try, so a disk failure here throws directly
        // with nothing to delete.
        PrepareDirectory(directory, ticket.Size);

        // A random temporary name, so a half-written file is never mistaken for a finished one.
        var path = Path.Combine(directory, $"{Guid.NewGuid():N}.download");
        try
        {
            // The await keeps the method inside this try, so failures from the async body reach
            // the handlers below.
            return await DownloadToAsync(ticket, path, progress, cancellationToken);
        }
        catch (Exception ex) when (IsDownloadFailure(ex, cancellationToken))
        {
            // Reached for HttpRequestException, IOException, UnauthorizedAccessException and
            // InvalidDataException. It is also reached for an OperationCanceledException when the
            // caller's token has not fired, which here means the inactivity timer ended the
            // transfer.
            TryDelete(path);
            // Translate logs the failure and builds a new GameActionException, which replaces the
            // original exception.
            throw Translate(ex, ticket);
        }
        catch
        {
            // Catches the caller's own cancellation, the GameActionException from the size checks
            // and anything unexpected. Each is rethrown as it is, after the partial file is
            // removed.
            TryDelete(path);
            throw;
        }
    }

    private void PrepareDirectory(string directory, long size)
    {
        long free;
        try
        {
            Directory.CreateDirectory(directory);
            // DriveInfo reports the drive that holds the folder, and a relative folder is first
            // resolved against the current directory.
            free = new DriveInfo(Path.GetFullPath(directory)).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // A folder that cannot be asked about is still worth trying to write into:
            // the write itself reports the real problem if the disk is that broken.
            _log.Warning($"Download folder not usable: {ex.GetType().Name}: {ex.Message}");
            // An existing folder whose free space could not be read is used without a space check;
            // only a folder that does not exist stops here.
            if (!Directory.Exists(directory))
            {
                throw new GameActionException(DownloadMessages.DiskFailed);
            }
            return;
        }
        // For example, a 2,000,000,000-byte ticket with 1,500,000,000 bytes free fails here, while
        // exactly equal space passes.
        if (free < size)
        {
            throw new GameActionException(DownloadMessages.DiskFailed);
        }
    }

    private async Task<DownloadedFile> DownloadToAsync(DownloadTicket ticket, string path,
        IProgress<ByteProgress> progress, CancellationToken cancellationToken)
    {
        // Either a connection that has been silent too long or the user pressing Cancel
        // ends the transfer; the caller tells those apart by whether the caller's own
        // token was the one that fired.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Starts the first inactivity window, which also covers sending the request and waiting
        // for the headers.
        idle.CancelAfter(_inactivityTimeout);

        using var request = LauncherHttp.CreateGet(ticket.Url, "application/octet-stream");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed from the
        // socket instead of being buffered in memory first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token);
        LauncherHttp.EnsureSuccessOverHttps(response);

        // The request names the worker's own host, anything else means a redirect somewhere
        // unexpected and the transfer is refused.
        var host = response.RequestMessage?.RequestUri?.Host ?? "";
        // RequestMessage holds the final URI after any redirects HttpClient followed, so this
        // checks where the body actually comes from.
        if (!_options.IsAllowedHost(host))
        {
            // Translate maps InvalidDataException to the InvalidResponse message.
            throw new InvalidDataException("Redirected to the unexpected host " + host + ".");
        }

        var announced = response.Content.Headers.ContentLength;
        // announced is a nullable long, and comparing null with a number is false, so without a
        // Content-Length only the check inside the loop limits the size.
        if (announced > ticket.Size)
        {
            throw new GameActionException(DownloadMessages.TooLarge);
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using var source = await response.Content.ReadAsStreamAsync(idle.Token);
        // CreateNew fails rather than overwriting an existing file, and FileShare.None keeps the
        // file closed to other openers until it is disposed.
        await using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, BufferSize, FileOptions.Asynchronous);

        var buffer = new byte[BufferSize];
        var total = 0L;
        int read;
        var throttled = new PermilleProgress(progress);
        // The read uses the inactivity token, so a read that waits longer than the timeout is
        // cancelled.
        while ((read = await source.ReadAsync(buffer.AsMemory(), idle.Token)) > 0)
        {
            // Each chunk restarts the countdown. With 30 seconds, an hour-long download keeps
            // going as long as no single wait exceeds 30 seconds.
            idle.CancelAfter(_inactivityTimeout);
            total += read;
            // The check comes before hashing and writing, so bytes beyond the ticket's size never
            // reach the disk.
            if (total > ticket.Size)
            {
                // The ticket's length was trusted for budgeting, the body may not exceed it.
                throw new GameActionException(DownloadMessages.TooLarge);
            }
            hash.AppendData(buffer, 0, read);
            // The write is cancelled only by the caller's token.
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // The throttle forwards a report only when the permille value changes.
            throttled.Report(new ByteProgress(total, ticket.Size));
        }

        // For example, with a header of 1,000 and a body that ends after 800 bytes, this throws
        // IOException, which the caller translates to ConnectionLost.
        if (announced.HasValue && total != announced.Value)
        {
            // A clean EOF that is shorter than announced is a broken transfer, the
            // verifier would catch it anyway but the sentence should match the cause.
            throw new IOException("The download ended early.");
        }
        // A body shorter than the ticket's size, and within any announced length, still succeeds;
        // the returned file carries the real byte count.
        if (total != ticket.Size)
        {
            _log.Warning($"Download size {total} differs from the announced {ticket.Size} bytes.");
        }

        // SHA-256 gives 32 bytes, which become 64 hex characters lowercased from ToHexString's
        // upper case.
        return new DownloadedFile(path, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), total);
    }

    // Cancel-on-Cancel is the one case that must escape untouched, not dressed up.
    private static bool IsDownloadFailure(Exception ex, CancellationToken cancellationToken) => ex switch
    {
        OperationCanceledException => !cancellationToken.IsCancellationRequested,
        HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException => true,
        _ => false,
    };

    /// <summary>
    /// InvalidDataException maps to InvalidResponse and UnauthorizedAccessException to DiskFailed.
    /// Every other failure, including timeouts and any IOException, maps to ConnectionLost.
    /// </summary>
    private GameActionException Translate(Exception ex, DownloadTicket ticket)
    {
        // The status code and the host are all that is logged of the request, never the
        // full URL.
        var status = ex is HttpRequestException http && http.StatusCode is { } code
            ? $" (HTTP {(int)code})" : "";
        // Only the host, the exception type and any HTTP status are written to the log.
        _log.Warning($"Download from {ticket.Url.Host} failed: {ex.GetType().Name}{status}.");

        return new GameActionException(ex switch
        {
            InvalidDataException => DownloadMessages.InvalidResponse,
            UnauthorizedAccessException => DownloadMessages.DiskFailed,
            _ => DownloadMessages.ConnectionLost,
        });
    }

    private void TryDelete(string path)
    {
        try
        {
            // File.Delete does nothing for a missing file, so cleanup is harmless when the failure
            // came before the file was created.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Temporary download file could not be deleted: {ex.GetType().Name}.");
        }
    }
}
