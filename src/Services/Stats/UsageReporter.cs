/*
 * Sends the anonymous "launcher in use" report as a JSON POST to the statistics endpoint itself,
 * in the way PlayTimeReporter sends a game start: the event name, the hashed account and the
 * launcher's version. UsageViewModel calls it only while the user allows usage statistics; it is
 * sent at most once per local day: the day of the last accepted report is kept in the preferences
 * file.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace GaltaNix.Client.Services.Stats;

/// <summary>
/// Reports once a day that the launcher is in use. A failure throws to the caller, which logs it by
/// type; the report is tried again at the next sign-in.
/// </summary>
public sealed class UsageReporter : IUsageReporter
{
    /// <summary>The default time-out of one report.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The event field that tells the server this is a usage report.</summary>
    public const string ActiveEvent = "launcher_active";

    private readonly HttpClient _http;
    private readonly StatsOptions _options;
    private readonly IPreferencesStore _preferences;
    private readonly TimeProvider _time;
    private readonly ILauncherLog _log;
    private readonly string _version;
    private readonly TimeSpan _timeout;

    public UsageReporter(HttpClient http, StatsOptions options, IPreferencesStore preferences, TimeProvider time,
        ILauncherLog log, string version, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(version);
        _http = http;
        _options = options;
        _preferences = preferences;
        _time = time;
        _log = log;
        _version = version;
        _timeout = timeout;
    }

    public async Task ReportActiveAsync(string idHash)
    {
        ArgumentException.ThrowIfNullOrEmpty(idHash);

        var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
        if (_preferences.LoadLastUsagePingDate() == today || _options.EndpointUri is not { } endpoint)
        {
            return;
        }

        using var timeout = new CancellationTokenSource(_timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            // Serialises to a body of the form {"event":"launcher_active","player":"...","version":"..."}.
            Content = JsonContent.Create(new { @event = ActiveEvent, player = idHash, version = _version }),
        };
        request.Headers.UserAgent.Add(LauncherHttp.UserAgent);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps || !response.IsSuccessStatusCode)
        {
            _log.Warning($"Usage report not accepted: HTTP {(int)response.StatusCode}.");
            return;
        }

        _preferences.SaveLastUsagePingDate(today);
    }
}
