/*
 * Keeps the record of where each game is installed in one JSON file of id and path pairs. The file
 * is read in full and rewritten in full on each change, with bounded reads and per-entry checks,
 * so a damaged file loses only its invalid entries. The file also holds a detector that finds
 * nothing, used for games without one, and a process check that tells whether a game executable is
 * running.
 */
namespace GaltaNix.Client.Services.Installation;

// One entry of the installed games file: which game, and where it is. Neither is required when
// reading, so an entry that lacks one is skipped by Load instead of failing the whole file.
public sealed class InstalledGameEntry
{
    public string? Id { get; init; }
    public string? Path { get; init; }
}

// Top level object of the installed games file.
public sealed class InstalledGamesFile
{
    public required IReadOnlyList<InstalledGameEntry> Games { get; init; }
}

// Remembers where each game was installed, keyed by game id, in a file under the
// application data folder.
public sealed class JsonInstalledGameStore : IInstalledGameStore
{
    // Generous for any handful of games and bounds the reads.
    public const int MaxBytes = 64 * 1024;
    /// <summary>
    /// This is the upper bound for a stored path; InstallBase subtracts its reserve from it.
    /// </summary>
    public const int MaxPathLength = 1024;

    // camelCase, indented.
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        MaxDepth = 8,
        WriteIndented = true,
    };

    private readonly string _path;
    private readonly ILauncherLog _log;

    public JsonInstalledGameStore(string path, ILauncherLog log)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(log);
        _path = path;
        _log = log;
    }

    // Under the application data folder.
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GaltaNix", "installed.json");

    public IReadOnlyDictionary<string, string> Load() => Load(forUpdate: false);

    // For an update, a file that is there but cannot be read throws, so that Save and Remove do
    // not write their one change over every other recorded install.
    private Dictionary<string, string> Load(bool forUpdate)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (InstalledGameEntry entry in ReadFile(forUpdate)?.Games ?? [])
        {
            if (!IsValid(entry))
            {
                // Probably edited or damaged by hand; the rest of the list still counts.
                _log.Warning("Installed games file: skipped an invalid entry.");
                continue;
            }
            // TryAdd keeps the first entry for an id, so a duplicate later in the file is ignored.
            // IsValid has checked that both are there.
            result.TryAdd(entry.Id!, entry.Path!);
        }
        return result;
    }

    public void Save(string gameId, string installPath)
    {
        // The entry is checked before loading, so an invalid value leaves the file untouched.
        if (!IsValid(new InstalledGameEntry { Id = gameId, Path = installPath }))
        {
            throw new ArgumentException("Invalid game id or install path.");
        }

        // Saving is read-modify-write: the whole file is loaded again, the entry is replaced or
        // added, and everything is written back.
        var paths = Load(forUpdate: true);
        paths[gameId] = installPath;
        Write(paths);
    }

    public void Remove(string gameId)
    {
        var paths = Load(forUpdate: true);
        // An id that is not stored causes no write.
        if (!paths.Remove(gameId))
        {
            return;
        }
        Write(paths);
    }

    private void Write(Dictionary<string, string> paths)
    {
        var file = new InstalledGamesFile
        {
            Games = paths.Select(p => new InstalledGameEntry { Id = p.Key, Path = p.Value }).ToList(),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string tempPath = _path + ".tmp";
        // Writing to a temp file and then moving it over the target means a write that fails
        // partway leaves the previous file in place.
        File.WriteAllBytes(tempPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(file, Options));
        File.Move(tempPath, _path, overwrite: true);
    }

    // Null when there is no file yet, or when it cannot be read; for an update, a disk or access
    // error is thrown instead.
    private InstalledGamesFile? ReadFile(bool forUpdate)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size is checked before allocating, so the buffer is at most 65536 bytes and the
            // cast to int cannot overflow.
            if (stream.Length > MaxBytes)
            {
                _log.Warning($"Installed games file ignored: larger than {MaxBytes} bytes.");
                return null;
            }

            var buffer = new byte[(int)stream.Length];
            stream.ReadExactly(buffer);
            ReadOnlySpan<byte> json = buffer;
            // A leading UTF-8 byte order mark is cut off before parsing.
            if (json.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
            {
                json = json[3..];
            }
            // A file containing only the JSON literal null deserializes to null, which Load treats
            // the same as no file.
            return System.Text.Json.JsonSerializer.Deserialize<InstalledGamesFile>(json, Options);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException || (!forUpdate && e is IOException or UnauthorizedAccessException))
        {
            _log.Warning($"Installed games file ignored: {e.GetType().Name}.");
            return null;
        }
    }

    /// <summary>
    /// Null entries are accepted as input, so null items in the list are skipped by Load rather
    /// than throwing.
    /// </summary>
    private static bool IsValid(InstalledGameEntry? entry) =>
        entry?.Id is { } id && entry.Path is { } path && IsValidId(id) && IsStorablePath(path);

    // Also used by InstallBase for a chosen folder.
    public static bool IsStorablePath(string path) =>
        path.Length <= MaxPathLength
        && !path.Any(char.IsControl)
        && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
        && Path.IsPathFullyQualified(path);

    private static bool IsValidId(string id)
    {
        try
        {
            // An id that RequireId rejects by throwing InvalidDataException is treated as invalid.
            GaltaNix.Client.Services.Catalog.ManifestRules.RequireId(id, "id");
            return true;
        }
        catch (System.IO.InvalidDataException)
        {
            return false;
        }
    }
}

// Stands in for a game without a registered detector: it finds nothing.
public sealed class NoInstallationDetector : IInstallationDetector
{
    public NoInstallationDetector(string gameId)
    {
        GameId = gameId;
    }

    public string GameId { get; }
    /// <summary>
    /// The empty entry list and the null results mean the install and update code find neither a
    /// build nor an executable.
    /// </summary>
    public IReadOnlyList<string> BuildEntries => [];

    public string UninstallNote => string.Empty;

    public DetectedInstallation? Detect(string folder) => null;
    public string? GetExecutablePath(string installPath) => null;
}

// Tells whether a process is running from a given executable.
public sealed class ProcessInspector : IProcessInspector
{
    public bool IsRunning(string executablePath)
    {
        bool found = false;
        // Processes are matched by file name without extension, so "game.exe" becomes "game", and
        // then their full paths are compared.
        foreach (System.Diagnostics.Process process
            in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath)))
        {
            using System.Diagnostics.Process candidate = process;
            // There is no early exit, so each returned Process is disposed by the using above.
            found |= IsFrom(candidate, executablePath);
        }
        return found;
    }

    private static bool IsFrom(System.Diagnostics.Process process, string executablePath)
    {
        try
        {
            // The comparison ignores case, and a process whose main module is null counts as not
            // the game's.
            return string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The module cannot be read; the process is taken to be the game's.
            return true;
        }
    }
}
