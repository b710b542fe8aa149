/*
 * Sends three kinds of JSON POST requests to the statistics server and turns each reply into a
 * ReportOutcome or into parsed totals. Game starts go to the configured endpoint itself, while
 * play-time reports and total reads go to playtime.php resolved against that endpoint. Every
 * request passes through SendAsync, which applies the per-call timeout, insists that the answer
 * came over https, caps the body at MaxResponseBytes and maps transport failures to Retry. Refused
 * then separates final rejections from retryable ones. The caller decides what to do with each
 * outcome, and the class keeps no state beyond its readonly constructor arguments.
 */
using System.Net.Http;
using System.Text.Json;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services.Stats;

/// <summary>
/// Verstuurt en leest de speeltijdstatistieken via <c>playtime.php</c>. Netwerkfouten werpen niet: elk antwoord is een
/// <see cref="ReportOutcome"/>. Zonder bruikbaar eindpunt in <see cref="StatsOptions"/> wordt er niets verzonden.
/// Elke oproep heeft een eigen time-out, los van die van de <see cref="HttpClient"/>.
/// </summary>
public sealed class PlayTimeReporter : IPlayTimeReporter
{
    /// <summary>Standaardtime-out per oproep.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The event field tells the server which action is meant. A game start carries only the game
    /// and its version, with no token.
    /// </summary>
    public const string GameStartEvent = "game_start";
    public const string PlayTimeEvent = "game_playtime";
    public const string ReadEvent = "playtime_read";

    /// <summary>Hoe groot een antwoord van de server mag zijn. Het eigen antwoord is kort (<c>{"ok":true}</c>).</summary>
    public const int MaxResponseBytes = 64 * 1024;

    /// <summary>
    /// Only these codes, when they come back with HTTP 422, make Refused answer Rejected so that
    /// the caller drops the request. Any other code, or an unreadable body, leaves the outcome at
    /// Retry.
    /// </summary>
    private static readonly string[] RefusalCodes =
    [
        "invalid_game",
        "invalid_version",
        "invalid_duration",
        "invalid_message",
    ];

    private readonly HttpClient _http;
    private readonly StatsOptions _options;
    private readonly ILauncherLog _log;
    private readonly TimeSpan _timeout;

    public PlayTimeReporter(HttpClient http, StatsOptions options, ILauncherLog log, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(log);
        _http = http;
        _options = options;
        _log = log;
        _timeout = timeout;
    }

    /// <summary>
    /// A game start counts as accepted on any 2xx status, and the body is not checked for ok as it
    /// is for a play-time report.
    /// </summary>
    public async Task<ReportOutcome> ReportGameStartAsync(string game, string version)
    {
        // Zonder eindpunt "Retry": de starttelling wordt dan bij een volgende start opnieuw geprobeerd.
        if (_options.EndpointUri is not { } endpoint)
        {
            return ReportOutcome.Retry;
        }

        // The verbatim @event makes the anonymous property serialise under the name event, so the
        // body looks like {"event":"game_start","game":...,"version":...}.
        var json = JsonSerializer.SerializeToUtf8Bytes(new { @event = GameStartEvent, game, version });
        var (outcome, _) = await SendAsync(endpoint, json, "Game start report");
        return outcome;
    }

    /// <summary>
    /// The token travels in the JSON body, not in a header, and provider.Key tells the server which
    /// login provider issued it.
    /// </summary>
    public async Task<ReportOutcome> ReportPlayTimeAsync(LoginProvider provider, string token, PendingPlayTime report)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentException.ThrowIfNullOrEmpty(token);
        ArgumentNullException.ThrowIfNull(report);

        // Zonder eindpunt "Retry", net als bij de starttelling: de tijd blijft in de wachtrij.
        if (PlayTimeEndpoint() is not { } endpoint)
        {
            return ReportOutcome.Retry;
        }

        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            @event = PlayTimeEvent,
            token,
            provider = provider.Key,
            game = report.Game,
            seconds = report.Seconds,
            message_id = report.MessageId,
        });
        // SendAsync has already turned transport failures, non-https answers and non-2xx statuses
        // into Retry or Rejected, and those are passed through unchanged.
        var (outcome, answer) = await SendAsync(endpoint, json, "Play time report");
        if (outcome != ReportOutcome.Accepted)
        {
            return outcome;
        }

        // A 2xx status alone is not enough: the body must be a JSON object with ok set to true. An
        // oversized body arrives as an empty array, fails to parse and ends as Retry, so the entry
        // stays queued.
        if (IsOk(answer))
        {
            return ReportOutcome.Accepted;
        }

        _log.Warning("Play time report answer was not usable.");
        return ReportOutcome.Retry;
    }

    public async Task<IReadOnlyDictionary<string, long>?> ReadTotalsAsync(LoginProvider provider, string token)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentException.ThrowIfNullOrEmpty(token);

        if (PlayTimeEndpoint() is not { } endpoint)
        {
            return null;
        }

        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            @event = ReadEvent,
            token,
            provider = provider.Key,
        });
        var (outcome, answer) = await SendAsync(endpoint, json, "Play time read");
        // Null covers a missing endpoint, a failed or refused request and an unusable body alike,
        // so the caller cannot tell these apart and keeps the totals it had.
        return outcome == ReportOutcome.Accepted ? ParseTotals(answer) : null;
    }

    /// <summary>Ongeldige regels worden overgeslagen; een antwoord zonder geldig <c>seconds</c>-object is onbruikbaar.</summary>
    private IReadOnlyDictionary<string, long>? ParseTotals(byte[] answer)
    {
        try
        {
            using var document = JsonDocument.Parse(answer);
            var root = document.RootElement;
            // The answer must carry ok true and a seconds object that maps game names to totals;
            // anything else makes the whole answer unusable.
            if (!IsOk(root)
                || !root.TryGetProperty("seconds", out var seconds)
                || seconds.ValueKind != JsonValueKind.Object)
            {
                return Unusable();
            }

            var totals = new Dictionary<string, long>();
            foreach (var item in seconds.EnumerateObject())
            {
                // The cap counts kept entries only, so skipped entries do not use up any of the
                // places. A duplicate name overwrites its earlier value without growing the count.
                if (totals.Count >= PlayTimeRules.MaxGames)
                {
                    break;
                }

                // Example: {"a":5,"Bad":3,"b":1.5,"c":-1} keeps only a=5. The uppercase name fails
                // IsValidGame, 1.5 fails TryGetInt64, and the negative value is out of range.
                if (!PlayTimeRules.IsValidGame(item.Name)
                    || item.Value.ValueKind != JsonValueKind.Number
                    || !item.Value.TryGetInt64(out var value)
                    || value is < 0 or > PlayTimeRules.MaxServerSeconds)
                {
                    continue;
                }

                totals[item.Name] = value;
            }

            // An empty seconds object gives an empty dictionary, not null, and the tracker then
            // replaces all of its stored server totals with it.
            return totals;
        }
        catch (JsonException)
        {
            return Unusable();
        }
    }

    private IReadOnlyDictionary<string, long>? Unusable()
    {
        _log.Warning("Play time read answer was not usable.");
        return null;
    }

    /// <summary>
    /// Het adres van <c>playtime.php</c>, naast de statistiekenendpoint.
    /// </summary>
    private Uri? PlayTimeEndpoint() => _options.EndpointUri is { } endpoint ? new Uri(endpoint, "playtime.php") : null;

    private static bool IsOk(byte[] answer)
    {
        try
        {
            using var document = JsonDocument.Parse(answer);
            return IsOk(document.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the JSON literal true counts; the string "true" or the number 1 does not.
    /// </summary>
    private static bool IsOk(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty("ok", out var ok)
        && ok.ValueKind == JsonValueKind.True;

    private async Task<(ReportOutcome Outcome, byte[] Answer)> SendAsync(Uri endpoint, byte[] json, string report)
    {
        // One token covers sending, the headers and reading the body, so the whole exchange shares
        // the single limit of _timeout.
        using var timeout = new CancellationTokenSource(_timeout);
        try
        {
            using var content = new ByteArrayContent(json);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = content;
            request.Headers.UserAgent.Add(LauncherHttp.UserAgent);

            // ResponseHeadersRead returns as soon as the headers are in, so HttpClient does not
            // buffer the body and the size limit below can apply while the body streams.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Een antwoord dat niet over https binnenkomt (bijvoorbeeld na een omleiding) wordt niet gebruikt.
            if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            {
                _log.Warning($"{report} answer did not come over https.");
                // A non-https answer counts as Retry, not Rejected, so the data stays for a later
                // attempt.
                return (ReportOutcome.Retry, []);
            }

            // A declared length above the limit skips the read entirely. Without a declared
            // length, the limit is enforced while reading. In both cases an oversized body becomes
            // an empty array, not an error.
            byte[] answer = response.Content.Headers.ContentLength > MaxResponseBytes
                ? []
                : await ReadLimitedAsync(response.Content, timeout.Token);
            // For a non-2xx status, the body is used only to find a refusal code and is not
            // returned.
            return response.IsSuccessStatusCode
                ? (ReportOutcome.Accepted, answer)
                : (Refused(response.StatusCode, answer, report), []);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // Alleen de uitzonderingsnaam wordt gelogd, niet het bericht zelf.
            _log.Warning($"{report} failed: {ex.GetType().Name}.");
            // A timeout arrives as an OperationCanceledException from the token and is retried
            // like a network error. Other exception types are not caught here and reach the
            // caller.
            return (ReportOutcome.Retry, []);
        }
    }

    /// <summary>
    /// Een verzoek geldt alleen als definitief geweigerd bij HTTP 422 met een bekende foutcode; elke andere
    /// weigering wordt later opnieuw geprobeerd.
    /// </summary>
    private ReportOutcome Refused(System.Net.HttpStatusCode status, byte[] answer, string report)
    {
        _log.Warning($"{report} refused with HTTP {(int)status}.");
        // Example: 422 with {"code":"invalid_duration"} gives Rejected. A 422 with an unknown
        // code, or a 400 or 500 with any body, gives Retry.
        return status is System.Net.HttpStatusCode.UnprocessableEntity && RefusalCodes.Contains(CodeOf(answer))
            ? ReportOutcome.Rejected
            : ReportOutcome.Retry;
    }

    private static string? CodeOf(byte[] answer)
    {
        try
        {
            using var document = JsonDocument.Parse(answer);
            // A missing code, a non-string code or a non-object root gives null, which matches no
            // entry in RefusalCodes.
            return document.RootElement is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String ? code.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // Once 65,536 bytes have been kept, a single further byte pushes the total past the
            // limit and the whole answer is thrown away.
            if (buffer.Length + read > MaxResponseBytes)
            {
                return [];
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
