/*
 * Asks the worker which games the signed-in account may download, through an authenticated GET to
 * v1/access under the configured endpoint. The size-capped JSON body becomes a GameAccessResult of
 * validated game ids plus an optional short code. A missing endpoint, a missing or malformed
 * token, or any network, format or size failure yields null instead of an exception. Only
 * cancellation by the caller's own token propagates.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services.Download;

/// <summary>
/// Reads which games the signed-in account may download and the account's short code from
/// the worker. It never refuses to answer: anything that is not a clean GET /v1/access (the
/// worker restarting, a deploy in progress, DNS failing, a redirect away from the worker)
/// comes back as null.
/// </summary>
public sealed class GameAccessClient(
    HttpClient http,
    DownloadOptions options,
    IAccessTokenProvider tokens,
    ILauncherLog log) : IGameAccess
{
    /// <summary>Far above any real account list, a body close to this is not an answer.</summary>
    public const int MaxResponseBytes = 16 * 1024;

    /// <summary>Plausible upper bound, nobody has more entitlements than games exist.</summary>
    private const int MaxGames = 64;

    private const int ShortCodeLength = 8;

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly DownloadOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly IAccessTokenProvider _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    private readonly ILauncherLog _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>
    /// Null when no token is signed in or the worker is not configured.
    /// Null too when the answer cannot be obtained.
    /// </summary>
    public async Task<GameAccessResult?> GetAccessAsync(CancellationToken cancellationToken)
    {
        // Without an endpoint, the method returns before the token provider is consulted.
        if (_options.EndpointUri is not { } endpoint)
        {
            return null;
        }
        try
        {
            var credential = await _tokens.GetAccessTokenAsync(cancellationToken);
            // The token is checked before any request is built, so a malformed value is never put
            // into a header.
            if (credential is null || !TokenFormat.IsWellFormed(credential.Token))
            {
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, "v1/access"));
            LauncherHttp.AddWorkerHeaders(request, credential);

            using var response = await _http.SendAsync(request, cancellationToken);
            LauncherHttp.EnsureSuccessOverHttps(response);
            // The body is read with a 16 KiB cap.
            var body = await LauncherHttp.ReadLimitedAsync(response.Content, MaxResponseBytes, cancellationToken);
            return Parse(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException
            or JsonException or InvalidDataException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // 4xx/5xx, a response that is not JSON or not a list, a redirect away from the
            // worker or no network. EnsureSuccessOverHttps and ReadLimitedAsync live in LauncherHttp.
            _log.Warning($"Game access could not be loaded, gated games stay hidden: {ex.GetType().Name} {(ex as HttpRequestException)?.StatusCode}.");
            // Also covers an OperationCanceledException that did not come from the caller's token,
            // such as an HttpClient timeout; the caller's own cancellation is not caught.
            return null;
        }
    }

    private static GameAccessResult Parse(byte[] body)
    {
        // The expected shape nests only two levels, and deeper input throws JsonException, which
        // the caller turns into null.
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("games", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            // This exception is caught in GetAccessAsync, so a malformed answer hides gated games
            // instead of failing the launcher.
            throw new InvalidDataException("'games' is missing or not a list");
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Take caps the elements examined, invalid ones included, so in a 70-element list only the
        // first 64 can contribute ids.
        foreach (var element in list.EnumerateArray().Take(MaxGames))
        {
            // Ids the manifest contract does not allow could never match a manifest entry.
            if (element.ValueKind == JsonValueKind.String
                && element.GetString() is { } id && ManifestRules.IsValidId(id))
            {
                // The set drops duplicates with ordinal comparison, so ids differing only in case
                // stay separate.
                ids.Add(id);
            }
        }
        // The short code is read independently, so a missing or bad code still returns the list
        // with a null code.
        return new GameAccessResult(ids, ReadShortCode(root));
    }

    // The code rides in the same object, but only a well-formed one counts: eight lower
    // case hex, anything else is no code rather than a wrong code.
    private static string? ReadShortCode(JsonElement root)
    {
        // For example, "0a1b2c3d" is accepted, while "0A1B2C3D" (upper case) and any
        // seven-character value give null.
        if (!root.TryGetProperty("short_code", out var element)
            || element.ValueKind != JsonValueKind.String || element.GetString() is not { } code
            || code.Length != ShortCodeLength
            || !code.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            return null;
        }
        return code;
    }
}
