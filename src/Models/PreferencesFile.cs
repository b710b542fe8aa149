namespace GaltaNix.Client.Models;

/// <summary>The preferences file as stored by JsonPreferencesStore; a missing field is null.</summary>
public sealed record PreferencesFile
{
    public string? Language { get; init; }

    public string? Theme { get; init; }

    public string? InstallFolder { get; init; }

    public bool? UsageReportingEnabled { get; init; }

    /// <summary>The day of the last usage report, as yyyy-MM-dd.</summary>
    public string? LastUsagePingDate { get; init; }

    /// <summary>Per account hash, the keys of the providers linked to it.</summary>
    public Dictionary<string, List<string>>? LinkedAccounts { get; init; }
}
