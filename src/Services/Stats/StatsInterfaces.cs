/*
 * The play-time and usage seams: the play-time file, the statistics endpoint and the tracker the
 * game launcher and the usage view model talk to.
 */
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services.Stats;

/// <summary>What became of a report: taken, refused for good, or to be sent again later.</summary>
public enum ReportOutcome
{
    Accepted,
    Rejected,
    Retry,
}

/// <summary>Keeps the play-time file.</summary>
public interface IPlayTimeStore
{
    PlayTimeFile Load();

    void Save(PlayTimeFile file);
}

/// <summary>Sends play time to the statistics endpoint and reads the totals back.</summary>
public interface IPlayTimeReporter
{
    Task<ReportOutcome> ReportGameStartAsync(string game, string version);

    Task<ReportOutcome> ReportPlayTimeAsync(LoginProvider provider, string token, PendingPlayTime report);

    Task<IReadOnlyDictionary<string, long>?> ReadTotalsAsync(LoginProvider provider, string token);
}

/// <summary>Measures how long games run.</summary>
public interface IPlayTimeTracker
{
    event EventHandler? TotalsChanged;

    void Started(string gameId, Version? version);

    void Ended(string gameId);

    long TotalSeconds(string gameId);

    Task SignedInAsync(string? idHash);

    void SignedOut();
}

/// <summary>Reports that the launcher is in use.</summary>
public interface IUsageReporter
{
    Task ReportActiveAsync(string idHash);
}
