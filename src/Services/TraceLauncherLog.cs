/*
 * Sends launcher messages to the static `Trace` listeners, each message prefixed with a round-trip
 * (`"O"`) local timestamp. `WriteToFile` adds a file listener; messages logged before that call
 * reach only the listeners already present.
 */
using System.Diagnostics;
using System.IO;

namespace GaltaNix.Client.Services;

/// <summary>
/// Writes launcher events through <see cref="Trace"/>. Whether anyone can see them is
/// the host's decision: whatever listeners it adds, such as the log file. Trace is
/// thread-safe, and only launcher events reach it, never a token.
/// </summary>
public sealed class TraceLauncherLog : ILauncherLog
{
    /// <summary>Where the log file is written, next to the other per-user data of the launcher.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GaltaNix", "launcher.log");

    /// <summary>
    /// Opens a trace listener on the log file. One that cannot be opened leaves a
    /// warning rather than failing startup over its own logging.
    /// </summary>
    public static void WriteToFile(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // `FileMode.Create` truncates any earlier log at this path, and `FileShare.ReadWrite`
            // lets others open the file while it is being written. The listener keeps the stream,
            // and nothing here closes it.
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            Trace.Listeners.Add(new TextWriterTraceListener(stream));
            Trace.AutoFlush = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning($"Log file not available: {e.Message}");
        }
    }

    public void Info(string message) =>
        Trace.TraceInformation($"{DateTimeOffset.Now:O} {message}");

    public void Warning(string message) =>
        Trace.TraceWarning($"{DateTimeOffset.Now:O} {message}");
}
