namespace GaltaNix.Client.Services.Stats;

/// <summary>A launch that has not been closed: its game and when play began and was last seen, so an unclean exit is recoverable.</summary>
public sealed record OpenPlaySession(string Game, DateTimeOffset StartedAt, DateTimeOffset LastSeen);

/// <summary>A session awaiting upload.</summary>
public sealed record PendingPlayTime(string MessageId, string Game, long Seconds);

/// <summary>The player's play history.</summary>
public sealed record PlayTimeFile
{
    /// <summary>The file's format, currently 1.</summary>
    public int Format { get; init; } = 1;

    /// <summary>The hashed account the totals belong to, or null.</summary>
    public string? Player { get; init; }

    /// <summary>Launches not yet closed.</summary>
    public IReadOnlyList<OpenPlaySession> Open { get; init; } = Array.Empty<OpenPlaySession>();

    /// <summary>Sessions awaiting upload, oldest first.</summary>
    public IReadOnlyList<PendingPlayTime> Queue { get; init; } = Array.Empty<PendingPlayTime>();

    /// <summary>Server-acknowledged play seconds by game key.</summary>
    public IReadOnlyDictionary<string, long> ServerSeconds { get; init; } = new Dictionary<string, long>();

    /// <summary>All recorded play seconds by game key.</summary>
    public IReadOnlyDictionary<string, long> LocalSeconds { get; init; } = new Dictionary<string, long>();

    /// <summary>The last day each game was counted for a play.</summary>
    public IReadOnlyDictionary<string, string> LastStartDay { get; init; } = new Dictionary<string, string>();
}
