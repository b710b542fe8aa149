/*
 * Persists the play-time record as one JSON file. Read turns a missing, oversized, unreadable or
 * malformed file into null, which Load returns as an empty record. Otherwise Load rebuilds the
 * record, keeping only entries that pass PlayTimeRules and fixed caps. Save writes the record
 * unfiltered to a temporary file and moves it over the real one; its I/O failures reach the
 * caller.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaltaNix.Client.Services.Stats;

/// <summary>Play-time file at %AppData%\GaltaNix\playtime.json; a missing file is an empty record, and <see cref="MaxBytes"/> caps what is read.</summary>
public sealed class JsonPlayTimeStore : IPlayTimeStore
{
    /// <summary>The largest accepted file.</summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Only the first eight valid open sessions survive a load.
    /// </summary>
    const int MaxOpen = 8;

    /// <summary>
    /// Shared by reading and writing. Null values, such as an absent Player, are left out of the
    /// saved JSON.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        MaxDepth = 6,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly string _path;
    readonly ILauncherLog _log;

    /// <exception cref="ArgumentException">Null or empty path.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="log"/> is null.</exception>
    public JsonPlayTimeStore(string path, ILauncherLog log)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(log);
        _path = path;
        _log = log;
    }

    /// <summary>%AppData%\GaltaNix\playtime.json.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GaltaNix", "playtime.json");

    /// <inheritdoc />
    public PlayTimeFile Load()
    {
        var file = Read();
        if (file is null)
            return new PlayTimeFile();

        // Bounded whatever the file holds: a hand-edited or damaged file must not grow the queue or the maps.
        return new PlayTimeFile
        {
            Format = file.Format,
            Player = DiscordIdHash.IsWellFormed(file.Player) ? file.Player : null,
            Open = (file.Open ?? Array.Empty<OpenPlaySession>())
                .Where(s => s is not null && PlayTimeRules.IsValidGame(s.Game) && s.LastSeen >= s.StartedAt)
                .Take(MaxOpen).ToList(),
            Queue = ValidQueue(file.Queue ?? Array.Empty<PendingPlayTime>()),
            ServerSeconds = ValidSeconds(file.ServerSeconds),
            LocalSeconds = ValidSeconds(file.LocalSeconds),
            LastStartDay = (file.LastStartDay ?? new Dictionary<string, string>())
                .Where(p => PlayTimeRules.IsValidGame(p.Key) && PlayTimeRules.IsDay(p.Value))
                .Take(64).ToDictionary(p => p.Key, p => p.Value),
        };
    }

    /// <inheritdoc />
    public void Save(PlayTimeFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Creates the folder on the first save, because the containing folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        // Writing to a .tmp sibling and then moving it over the target keeps the previous file
        // whole if the write is interrupted.
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(file, Options));
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>
    /// Keeps pairs with a valid game key and 0 to 100,000,000 seconds, up to the first 64
    /// enumerated.
    /// </summary>
    static Dictionary<string, long> ValidSeconds(IReadOnlyDictionary<string, long>? seconds) =>
        (seconds ?? new Dictionary<string, long>())
        .Where(p => PlayTimeRules.IsValidGame(p.Key) && p.Value is >= 0 and <= PlayTimeRules.MaxServerSeconds)
        .Take(PlayTimeRules.MaxGames).ToDictionary(p => p.Key, p => p.Value);

    static List<PendingPlayTime> ValidQueue(IReadOnlyList<PendingPlayTime> queue)
    {
        var ids = new HashSet<string>();
        var kept = new List<PendingPlayTime>();
        foreach (var e in queue)
        {
            // Drops null or invalid entries. Among entries sharing a message id, the first is kept
            // and later ones are dropped.
            if (e is not null && PlayTimeRules.IsValidGame(e.Game) && PlayTimeRules.IsValidMessageId(e.MessageId)
                && PlayTimeRules.IsValidSeconds(e.Seconds) && ids.Add(e.MessageId))
                kept.Add(e);
        }

        // The queue is oldest first, so trimming keeps the newest 200. For example, 250 valid
        // entries are reduced to entries 50 through 249.
        return kept.Count <= PlayTimeRules.MaxQueued ? kept : kept.GetRange(kept.Count - PlayTimeRules.MaxQueued, PlayTimeRules.MaxQueued);
    }

    PlayTimeFile? Read()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size is checked on the open stream before the buffer is allocated, so an
            // oversized file is never read into memory.
            if (stream.Length > MaxBytes)
            {
                _log.Warning($"Play time file ignored: larger than {MaxBytes} bytes.");
                return null;
            }

            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            ReadOnlySpan<byte> json = bytes;
            if (json.StartsWith("\uFEFF"u8))
                json = json[3..];
            // A file holding just null deserializes to null, which Load treats like a missing
            // file.
            return JsonSerializer.Deserialize<PlayTimeFile>(json, Options);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only the exception type is logged, which keeps the path and the file contents out of
            // the log.
            _log.Warning($"Play time file ignored: {e.GetType().Name}.");
            return null;
        }
    }
}
