/*
 * Keeps user preferences in one JSON file. Each Load method reads the whole file fresh, takes one
 * field and checks it; when the stored value is unknown or unreadable, it logs a warning and
 * returns a default. Each Save goes through Update, which rereads the file, changes only its own
 * field with a with-expression and replaces the file through a .tmp file beside it. Nothing is
 * cached between calls, so every call sees what is on disk. Linked accounts map an account hash to
 * provider keys, capped at 16 accounts.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services;

/// <summary>
/// User preferences carried between launches in a small JSON file next to the other files the
/// launcher keeps per user. Every save rereads the file first and writes it back at once through a
/// temporary file, so that savers do not lose each other's changes. Every reading failure is
/// warned about and falls back to the default: a damaged file must not keep the launcher from
/// starting.
/// </summary>
public sealed class JsonPreferencesStore : IPreferencesStore
{
    /// <summary>The largest preferences file this store will read before discarding it as damaged.</summary>
    public const int MaxBytes = 4096;

    // Every account that has played on this computer remembers the providers linked to it. The cap
    // bounds what a damaged or overgrown file can hold.
    private const int MaxLinkedAccounts = 16;

    /// <summary>
    /// A fixed pattern under the invariant culture, so a date written under one UI culture reads
    /// back the same under any other.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    private readonly string _path;
    private readonly ILauncherLog _log;

    /// <summary>The store instance that reports each occurrence of reading trouble to the log given.</summary>
    public JsonPreferencesStore(string path, ILauncherLog log)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(log);
        _path = path;
        _log = log;
    }

    /// <summary>
    /// The file this store uses by default, in the launcher's folder under the user's application data.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GaltaNix", "preferences.json");

    /// <inheritdoc />
    public LanguagePreference LoadLanguage()
    {
        string? id = ReadFile()?.Language;
        LanguagePreference preference = LanguagePreference.FromId(id);
        // An id that FromId does not recognise comes back with a different Id, and only that case
        // is logged; a missing id (null) gives the default silently.
        if (id is not null && preference.Id != id)
        {
            _log.Warning("Preferences file: unknown language ignored.");
        }
        return preference;
    }

    /// <inheritdoc />
    public void SaveLanguage(LanguagePreference language)
    {
        ArgumentNullException.ThrowIfNull(language);
        Update(file => file with { Language = language.Id });
    }

    /// <inheritdoc />
    public ThemePreference LoadTheme()
    {
        string? id = ReadFile()?.Theme;
        ThemePreference preference = ThemePreference.FromId(id);
        if (id is not null && preference.Id != id)
        {
            _log.Warning("Preferences file: unknown theme ignored.");
        }
        return preference;
    }

    /// <inheritdoc />
    public void SaveTheme(ThemePreference theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Update(file => file with { Theme = theme.Id });
    }

    /// <inheritdoc />
    public string? LoadInstallFolder()
    {
        string? folder = ReadFile()?.InstallFolder;
        if (folder is null)
        {
            return null;
        }
        // An implausible folder is dropped with a warning, so the caller gets the same null as for
        // no saved folder.
        if (Installation.InstallBase.IsPlausible(folder))
        {
            return folder;
        }
        _log.Warning("Preferences file: unusable install folder ignored.");
        return null;
    }

    /// <inheritdoc />
    public void SaveInstallFolder(string? folder) => Update(file => file with { InstallFolder = folder });

    /// <inheritdoc />
    public bool LoadUsageReportingEnabled() => ReadFile()?.UsageReportingEnabled ?? true;

    /// <inheritdoc />
    public void SaveUsageReportingEnabled(bool enabled) =>
        Update(file => file with { UsageReportingEnabled = enabled });

    /// <inheritdoc />
    public DateOnly? LoadLastUsagePingDate()
    {
        string? raw = ReadFile()?.LastUsagePingDate;
        if (raw is null)
        {
            return null;
        }
        // Only the exact pattern parses; any other form gives null and a warning, just as a
        // missing value gives null.
        if (DateOnly.TryParseExact(raw, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
        {
            return date;
        }
        _log.Warning("Preferences file: unreadable usage report date ignored.");
        return null;
    }

    /// <inheritdoc />
    public void SaveLastUsagePingDate(DateOnly date) => Update(
        file => file with { LastUsagePingDate = date.ToString(DateFormat, CultureInfo.InvariantCulture) });

    /// <inheritdoc />
    public IReadOnlyList<LoginProvider> LoadLinkedProviders(string accountHash)
    {
        ArgumentException.ThrowIfNullOrEmpty(accountHash);
        if (ReadFile()?.LinkedAccounts is not { } linked
            || !linked.TryGetValue(accountHash, out List<string>? keys)
            || keys is null)
        {
            return [];
        }
        // OfType drops the keys that FromKey maps to null, and Distinct removes repeats that a
        // hand-edited file might hold.
        return keys.Select(LoginProvider.FromKey).OfType<LoginProvider>().Distinct().ToList();
    }

    /// <inheritdoc />
    public void SaveLinkedProvider(string accountHash, LoginProvider provider)
    {
        ArgumentException.ThrowIfNullOrEmpty(accountHash);
        ArgumentNullException.ThrowIfNull(provider);
        Update(file =>
        {
            // Copies the map and the list below, so the record passed in is never changed; a
            // missing map counts as empty.
            Dictionary<string, List<string>> linked = new(file.LinkedAccounts ?? []);
            List<string> keys = linked.TryGetValue(accountHash, out List<string>? existing) && existing is not null
                ? [.. existing]
                : [];
            // Linking the same provider twice leaves one key, in the place it was first added.
            if (!keys.Contains(provider.Key))
            {
                keys.Add(provider.Key);
            }
            // The most recent of them goes last, so that the cap drops the account used longest
            // ago rather than the one just used.
            linked = linked.Where(pair => pair.Key != accountHash).ToDictionary(pair => pair.Key, pair => pair.Value);
            // Example: with 16 accounts A to P stored, saving A again moves A to the end. A new
            // account Q then makes 17, and the loop removes B.
            linked[accountHash] = keys;
            while (linked.Count > MaxLinkedAccounts)
            {
                // First in the order is the account saved longest ago.
                linked.Remove(linked.Keys.First());
            }
            return file with { LinkedAccounts = linked };
        });
    }

    // The mutation of every save is this: read, change, write through a file of its own, so that
    // a reader is not left with a half-written file.
    private void Update(Func<PreferencesFile, PreferencesFile> change)
    {
        // A missing or unreadable file starts from a new PreferencesFile, so a save after a failed
        // read writes only the new field plus defaults.
        PreferencesFile file = change(ReadFile() ?? new PreferencesFile());
        // The folder is created on the first save; if it already exists, CreateDirectory does
        // nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The temporary file sits in the same folder, so the move below replaces the target in one
        // step. If the write throws, the existing file is left untouched.
        string temp = _path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(file, Options));
        File.Move(temp, _path, overwrite: true);
    }

    // A file missing at the first launch is not a fault; a file locked, too large or out of shape
    // is one and it leaves a line in the log.
    private PreferencesFile? ReadFile()
    {
        try
        {
            if (!File.Exists(_path))
            {
                // A missing file returns null without a warning; this is the first-launch case.
                return null;
            }
            using FileStream stream = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size is checked before any buffer is allocated, so an oversized file is never
            // read into memory.
            if (stream.Length > MaxBytes)
            {
                _log.Warning($"Preferences file ignored: larger than {MaxBytes} bytes.");
                return null;
            }
            byte[] bytes = new byte[stream.Length];
            // If the file shrinks after Length was read, ReadExactly throws EndOfStreamException,
            // an IOException, which is caught below.
            stream.ReadExactly(bytes);
            ReadOnlySpan<byte> json = bytes;
            // Notepad and PowerShell put a byte order mark in front when they save a UTF-8 file,
            // and a hand-edited file should not stop loading on that account.
            if (json.StartsWith(Encoding.UTF8.GetPreamble()))
            {
                // The UTF-8 preamble is three bytes, so this slice removes exactly that preamble.
                json = json[3..];
            }
            // The JSON literal null deserializes to null, which callers treat the same as a
            // missing file.
            return JsonSerializer.Deserialize<PreferencesFile>(json, Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only the exception type is logged, for example "Preferences file ignored:
            // JsonException."
            _log.Warning("Preferences file ignored: " + ex.GetType().Name + ".");
            return null;
        }
    }

    /// <summary>
    /// camelCase matches the names written to the file. Null fields are left out when writing, so a
    /// cleared value disappears from the file. A depth of 4 covers the deepest shape, the root
    /// holding linkedAccounts holding lists.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // The file is shallow: a depth far short of what a deserializer would accept bounds the
        // work left to an invalid file.
        MaxDepth = 4,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
