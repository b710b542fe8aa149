/*
 * Measures how long each game runs and feeds that time into a persisted PlayTimeFile, a report
 * queue and the server. Started and Ended bracket a run with a monotonic timestamp and a count of
 * copies per game. Meanwhile a 60-second timer stamps LastSeen in the file's open sessions, so the
 * constructor can close runs that a crashed launcher left open. Finished time goes through
 * Recorded into the queue, or into local totals when reporting is off. SyncAsync, serialised by a
 * semaphore, then sends the queue in order and reloads the server totals. In-memory state is
 * guarded by _gate, and each change goes through Save.
 */
using GaltaNix.Client.Models;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services.Stats;

/// <summary>
/// Houdt per spel bij hoe lang het gedraaid heeft (<see cref="IPlayTimeTracker"/>). Open spelmomenten worden
/// regelmatig weggeschreven, zodat een launcher-crash de tijd niet weghaalt. Na een herstart worden eerder
/// open gebleven momenten bij aanvang afgerond.
/// </summary>
public sealed class PlayTimeTracker : IPlayTimeTracker
{
    /// <summary>Hoe vaak de open spelmomenten worden weggeschreven, zodat een crash hooguit deze tijd kost.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);

    private readonly IPlayTimeStore _store;
    private readonly IPlayTimeReporter _reporter;
    private readonly IAccessTokenProvider _tokens;
    private readonly IPreferencesStore _preferences;
    private readonly TimeProvider _time;
    private readonly ILauncherLog _log;
    /// <summary>
    /// When this is set, TotalsChanged is posted to this context instead of running on the thread
    /// that finished the sync.
    /// </summary>
    private readonly SynchronizationContext? _context;

    // Beschermt de toestand in het geheugen en het wegschrijven ervan.
    private readonly object _gate = new();

    /// <summary>
    /// Serialiseert het synchroniseren met de server, zonder een thread te blokkeren (<c>WaitAsync</c>).
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    /// <summary>
    /// Per draaiend spel: de tikker, het startmoment en het aantal gelijktijdige exemplaren.
    /// </summary>
    private readonly Dictionary<string, ITimer> _heartbeats = [];
    /// <summary>
    /// These are TimeProvider timestamps, not wall-clock times, so a clock change during a run does
    /// not alter its measured length. The wall-clock start lives in the file's open session for
    /// crash recovery.
    /// </summary>
    private readonly Dictionary<string, long> _startedAt = [];
    /// <summary>
    /// Only the first Started and the last Ended of a game measure anything, so two overlapping
    /// copies of a game count once.
    /// </summary>
    private readonly Dictionary<string, int> _instances = [];
    /// <summary>
    /// The code replaces _file with a new record on each change instead of altering its
    /// collections, so a copy taken under the lock stays consistent.
    /// </summary>
    private PlayTimeFile _file;

    /// <summary>
    /// De id van het ingelogde account, of <c>null</c> na uitloggen.
    /// </summary>
    private string? _account;

    /// <summary>De spellen waarvan een starttelling onderweg is.</summary>
    private readonly HashSet<string> _startsInFlight = [];

    /// <summary>De lopende taak van de laatste starttelling.</summary>
    public Task PendingStartReport { get; private set; } = Task.CompletedTask;

    /// <summary>De lopende taak van de laatste synchronisatie.</summary>
    public Task PendingSync { get; private set; } = Task.CompletedTask;

    public PlayTimeTracker(
        IPlayTimeStore store,
        IPlayTimeReporter reporter,
        IAccessTokenProvider tokens,
        IPreferencesStore preferences,
        TimeProvider time,
        ILauncherLog log,
        SynchronizationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(reporter);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(log);
        _store = store;
        _reporter = reporter;
        _tokens = tokens;
        _preferences = preferences;
        _time = time;
        _log = log;
        _context = context;
        // Loading and closing interrupted sessions happen before the object is handed out, so old
        // open sessions cannot clash with new starts.
        _file = store.Load();
        CloseInterruptedSessions();
    }

    public event EventHandler? TotalsChanged;

    public void Started(string gameId, Version? version)
    {
        if (!PlayTimeRules.IsValidGame(gameId))
        {
            return;
        }

        // Het startmoment wordt vóór het slot opgenomen.
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            if (_instances.TryGetValue(gameId, out var count))
            {
                // Tweede of volgend exemplaar: de meting loopt al.
                _instances[gameId] = count + 1;
                return;
            }

            _instances[gameId] = 1;
            // The timestamp measures the run. The value now goes into the file as both StartedAt
            // and LastSeen, so a crash before the first tick yields less than a second, which is
            // dropped.
            _startedAt[gameId] = _time.GetTimestamp();
            // The timer first fires after 60 seconds and then every 60 seconds, until Ended
            // disposes it.
            _heartbeats[gameId] = _time.CreateTimer(_ => Heartbeat(gameId), null, HeartbeatInterval, HeartbeatInterval);

            // Een eventueel achtergebleven open spelmoment van dit spel wordt vervangen door een nieuw.
            Save(_file with { Open = [.. _file.Open.Where(s => s.Game != gameId), new OpenPlaySession(gameId, now, now)] });
        }

        // Only the first copy of a game reaches this call. The report runs in the background and
        // is tracked in PendingStartReport.
        ReportGameStart(gameId, version);
    }

    public void Ended(string gameId)
    {
        lock (_gate)
        {
            // An Ended without a matching Started, including one for an id that Started ignored,
            // does nothing.
            if (!_instances.TryGetValue(gameId, out var count))
            {
                return;
            }

            if (count > 1)
            {
                _instances[gameId] = count - 1;
                return;
            }

            // Example: an Ended 95 seconds after Started yields 95 seconds, which Recorded turns
            // into one queue entry or adds to the local totals.
            var duration = _time.GetElapsedTime(_startedAt[gameId]);
            // The timer is disposed inside the lock, and Heartbeat checks _instances under the
            // same lock, so a tick already under way writes nothing after the session is removed.
            _heartbeats[gameId].Dispose();
            _heartbeats.Remove(gameId);
            _startedAt.Remove(gameId);
            _instances.Remove(gameId);

            var file = _file with { Open = [.. _file.Open.Where(s => s.Game != gameId)] };
            Save(Recorded(file, gameId, duration));
        }

        // Each final Ended starts a sync. The task is stored but not awaited, and SyncAsync logs
        // failures rather than throwing them.
        PendingSync = SyncAsync();
    }

    public long TotalSeconds(string gameId)
    {
        // Example: a server total of 3,600, no local time and queued entries of 120 and 60 give
        // 3,780. An accepted entry moves from the queue to ServerSeconds in one save, so the sum
        // does not jump.
        lock (_gate)
        {
            // Servertotaal plus lokale tijd plus wat nog in de wachtrij staat.
            return _file.ServerSeconds.GetValueOrDefault(gameId)
                + _file.LocalSeconds.GetValueOrDefault(gameId)
                + _file.Queue.Where(e => e.Game == gameId).Sum(e => e.Seconds);
        }
    }

    public void SignedOut()
    {
        // Het bestand blijft staan.
        lock (_gate)
        {
            // With no account, SyncAsync sends nothing until SignedInAsync sets one again. Queued
            // time stays and waits.
            _account = null;
        }
    }

    public async Task SignedInAsync(string? idHash)
    {
        // Zonder id wordt er niets gewist en niets verzonden.
        if (idHash is null)
        {
            return;
        }

        var changedAccount = false;
        lock (_gate)
        {
            // Een verversing tijdens dezelfde sessie blijft hetzelfde account en hoeft niets te doen;
            // alleen de overgang tussen accounts raakt het bestand.
            _account = idHash;
            // A file with no recorded player is adopted by the first account without clearing
            // anything. A different player loses the queue and all totals, while open sessions are
            // kept.
            if (_file.Player is not null && _file.Player != idHash)
            {
                _log.Warning("Play time data of another account was dropped.");
                // This cleared state is written by the Save below, which runs here because Player
                // still differs from idHash.
                _file = _file with
                {
                    Queue = [],
                    ServerSeconds = new Dictionary<string, long>(),
                    LocalSeconds = new Dictionary<string, long>(),
                };
                changedAccount = true;
            }

            if (_file.Player != idHash)
            {
                Save(_file with { Player = idHash });
            }
        }

        if (changedAccount)
        {
            // The event is raised outside the lock because handlers run synchronously when no
            // context is set.
            RaiseTotalsChanged();
        }

        // Unlike after Ended, this sync is awaited, so the caller's task ends only after the queue
        // and the totals are handled.
        await SyncAsync().ConfigureAwait(false);
    }

    private async Task SyncAsync()
    {
        // Syncs from Ended and SignedInAsync wait here one at a time, so two syncs cannot report
        // the same queued entry at once.
        await _syncLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Uitgeschakeld heeft voorrang op uitgestelde verzendingen: wie uitzet, laat niets nog weggaan.
            if (!_preferences.LoadUsageReportingEnabled() || _account is null)
            {
                return;
            }

            // Without a credential the queue simply waits for a later sync.
            if (await _tokens.GetAccessTokenAsync(CancellationToken.None).ConfigureAwait(false) is not { } credential)
            {
                return;
            }

            var token = credential.Token;

            // Het token niet loggen, ook niet bij een afwijkende vorm.
            if (!PlayTimeRules.IsValidToken(token))
            {
                _log.Warning("Play time sync skipped: the access token has an unexpected shape.");
                return;
            }

            // A Retry stops the sync before the reload, so the stored totals stay as they were
            // until a later sync gets through.
            if (!await SendQueuedAsync(credential.Provider, token).ConfigureAwait(false))
            {
                return;
            }

            await RefreshTotalsAsync(credential.Provider, token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Een mislukte synchronisatie raakt het spel niet.
            _log.Warning($"Play time sync failed: {ex.GetType().Name}.");
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Verstuurt de wachtrij in volgorde. <c>false</c> wanneer de rij door een tijdelijke storing bleef
    /// staan: dan wordt verder niet verstuurd en worden de totalen niet ververst.
    /// </summary>
    private async Task<bool> SendQueuedAsync(LoginProvider provider, string token)
    {
        PendingPlayTime[] snapshot;
        lock (_gate)
        {
            // The copy lets the loop await network calls without holding the lock. Entries that
            // Ended adds in the meantime wait for the next sync.
            snapshot = [.. _file.Queue];
        }

        foreach (var entry in snapshot)
        {
            var outcome = await _reporter.ReportPlayTimeAsync(provider, token, entry).ConfigureAwait(false);
            // Retry leaves this entry and all later ones in the queue, so the order of reports is
            // kept.
            if (outcome == ReportOutcome.Retry)
            {
                return false;
            }

            if (outcome == ReportOutcome.Rejected)
            {
                _log.Warning($"A play time report of {entry.Seconds} s was refused for good and dropped.");
            }

            // De regel verlaat de wachtrij; aangenomen tijd telt mee in het servertotaal.
            lock (_gate)
            {
                var serverSeconds = new Dictionary<string, long>(_file.ServerSeconds);
                if (outcome == ReportOutcome.Accepted)
                {
                    // Example: a stored server total of 600 and an accepted entry of 90 give 690
                    // at once, before the server is read again. A rejected entry is removed
                    // without being added.
                    serverSeconds[entry.Game] = serverSeconds.GetValueOrDefault(entry.Game) + entry.Seconds;
                }

                Save(_file with
                {
                    Queue = [.. _file.Queue.Where(e => e.MessageId != entry.MessageId)],
                    ServerSeconds = serverSeconds,
                });
            }
        }

        return true;
    }

    /// <summary>
    /// Leest de servertotalen opnieuw. Mislukt dat, dan blijven de opgeslagen totalen staan.
    /// </summary>
    private async Task RefreshTotalsAsync(LoginProvider provider, string token)
    {
        if (await _reporter.ReadTotalsAsync(provider, token).ConfigureAwait(false) is not { } totals)
        {
            return;
        }

        lock (_gate)
        {
            Save(_file with
            {
                ServerSeconds = new Dictionary<string, long>(totals),
            });
        }

        RaiseTotalsChanged();
    }

    /// <summary>
    /// Eens per spel en per dag wordt een starttelling verstuurd. Bij <c>Retry</c> (geen endpoint, geen netwerk)
    /// wordt de dag niet vastgelegd: de volgende start van het spel probeert het opnieuw.
    /// </summary>
    private void ReportGameStart(string gameId, Version? version)
    {
        if (!_preferences.LoadUsageReportingEnabled())
        {
            return;
        }

        // De versie moet aan het verwachte patroon voldoen.
        var versionText = version?.ToString();
        if (!PlayTimeRules.IsValidVersion(versionText))
        {
            _log.Warning("Game start report skipped: the game version does not match the expected pattern.");
            return;
        }

        // The day is the UTC date, so the once-per-day limit turns over at UTC midnight, not at
        // local midnight.
        var today = DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime).ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);

        lock (_gate)
        {
            // Vandaag al geteld, of al onderweg.
            if (_file.LastStartDay.GetValueOrDefault(gameId) == today || !_startsInFlight.Add(gameId))
            {
                return;
            }
        }

        PendingStartReport = ReportGameStartAsync(gameId, versionText!, today);
    }

    private async Task ReportGameStartAsync(string gameId, string version, string today)
    {
        try
        {
            // Accepted and Rejected both record the day; only Retry leaves it open for the next
            // start.
            if (await _reporter.ReportGameStartAsync(gameId, version).ConfigureAwait(false) == ReportOutcome.Retry)
            {
                return;
            }

            lock (_gate)
            {
                var lastStartDay = new Dictionary<string, string>(_file.LastStartDay)
                {
                    [gameId] = today,
                };
                Save(_file with { LastStartDay = lastStartDay });
            }
        }
        catch (Exception ex)
        {
            _log.Warning($"Game start report failed unexpectedly: {ex.GetType().Name}.");
        }
        finally
        {
            lock (_gate)
            {
                // Removal happens in finally, so a failed or throwing report does not block this
                // game's start count for the rest of the session.
                _startsInFlight.Remove(gameId);
            }
        }
    }

    /// <summary>
    /// Schrijft alleen terug wanneer het spelmoment nog open is: een aanroep die na het stoppen alsnog binnenkomt,
    /// mag het bestand niet weer openen.
    /// </summary>
    private void Heartbeat(string gameId)
    {
        try
        {
            var now = _time.GetUtcNow();
            lock (_gate)
            {
                // A tick that fires after Ended removed the game finds no instance and returns
                // without writing.
                if (!_instances.ContainsKey(gameId))
                {
                    return;
                }

                Save(_file with
                {
                    Open = [.. _file.Open.Select(s => s.Game == gameId ? s with { LastSeen = now } : s)],
                });
            }
        }
        catch (Exception ex)
        {
            // Een tikker die werpt, wordt gelogd in plaats van stil te verdwijnen.
            _log.Warning($"Play time heartbeat failed: {ex.GetType().Name}.");
        }
    }

    /// <summary>
    /// Rondt bij aanvang de spelmomenten af die een eerdere launcher-sessie open liet.
    /// </summary>
    private void CloseInterruptedSessions()
    {
        if (_file.Open.Count == 0)
        {
            return;
        }

        var now = _time.GetUtcNow();
        var file = _file with { Open = [] };
        foreach (var session in _file.Open)
        {
            // Het laatste teken van leven is het meest recente bewijs dat het spel nog draaide. Een negatieve
            // verstreken tijd (verzette klok) telt nooit mee.
            var duration = (session.LastSeen < now ? session.LastSeen : now) - session.StartedAt;
            if (duration < TimeSpan.FromSeconds(1))
            {
                _log.Warning("A game run left by an earlier launcher session was too short to report.");
            }

            file = Recorded(file, session.Game, duration);
        }

        lock (_gate)
        {
            // All sessions are closed in one write, and the lock is taken only for that save.
            Save(file);
        }
    }

    /// <summary>
    /// Telt gespeelde tijd op: in de wachtrij, in stukken van hoogstens <see cref="PlayTimeRules.MaxSeconds"/>,
    /// of lokaal wanneer rapporteren uitgeschakeld is.
    /// </summary>
    private PlayTimeFile Recorded(PlayTimeFile file, string gameId, TimeSpan duration)
    {
        // The cap keeps the split below at no more than MaxQueued entries: 200 × 86,400 =
        // 17,280,000 seconds. The cast truncates, so 59.9 becomes 59, and anything under one
        // second, including a negative duration, is dropped.
        var seconds = (long)Math.Min(duration.TotalSeconds,
            PlayTimeRules.MaxQueued * PlayTimeRules.MaxSeconds);
        if (seconds < 1)
        {
            return file;
        }

        // The choice is made when the run ends. With reporting off, the time goes to LocalSeconds,
        // capped at MaxServerSeconds, and is not queued.
        if (!_preferences.LoadUsageReportingEnabled())
        {
            var local = new Dictionary<string, long>(file.LocalSeconds);
            local[gameId] = Math.Min(local.GetValueOrDefault(gameId) + seconds,
                PlayTimeRules.MaxServerSeconds);
            return file with { LocalSeconds = local };
        }

        var queue = file.Queue.ToList();
        while (seconds > 0)
        {
            // Example: a run of 90,000 seconds becomes entries of 86,400 and 3,600, each with its
            // own id.
            var request = Math.Min(seconds, PlayTimeRules.MaxSeconds);
            // Hex-GUID van 32 tekens
            queue.Add(new PendingPlayTime(Guid.NewGuid().ToString("N"), gameId, request));
            seconds -= request;
        }

        // Bij een volle wachtrij vallen de oudste regels weg.
        if (queue.Count > PlayTimeRules.MaxQueued)
        {
            _log.Warning("The play time queue is full; the oldest runs were dropped.");
            // New entries are appended at the end, so GetRange keeps the last 200 entries, which
            // are the newest.
            return file with { Queue = queue.GetRange(queue.Count - PlayTimeRules.MaxQueued, PlayTimeRules.MaxQueued) };
        }

        return file with { Queue = queue };
    }

    private void RaiseTotalsChanged()
    {
        if (_context is null)
        {
            Notify();
        }
        else
        {
            // Post returns at once, and the handlers run later on the context's thread, such as
            // the WPF UI thread.
            _context.Post(_ => Notify(), null);
        }

        void Notify()
        {
            try
            {
                TotalsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Een falende abonnee raakt de telling niet.
                _log.Warning($"A play time subscriber failed: {ex.GetType().Name}.");
            }
        }
    }

    /// <summary>
    /// De toestand in het geheugen geldt ook wanneer het wegschrijven mislukt; het spel draait gewoon verder.
    /// </summary>
    private void Save(PlayTimeFile file)
    {
        // _file is set before the write, so the in-memory state moves on even when the disk write
        // fails. Callers hold _gate, which also keeps the writes in order.
        _file = file;
        try
        {
            _store.Save(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warning($"Saving the play time file failed: {ex.GetType().Name}.");
        }
    }
}
