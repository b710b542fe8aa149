/*
 * Asks the worker for access to access-gated games on behalf of the signed-in account. A GET to
 * v1/access-requests lists the games access can be requested for; a POST there with the game and
 * an optional requester name raises one request. Both carry the account's bearer token. The list
 * is null on any failure. A request's HTTP status, together with a status or error field from its
 * body, picks one AccessRequestResult: AuthenticationException gives SignedOut, network failures
 * and timeouts give NetworkError, and a non-HTTPS or unreadable answer gives Failed. Only a null
 * argument or the caller's own cancellation escapes as an exception.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services.Download;

/// <summary>
/// Lists the games the signed-in account may ask access for and sends such a request to the
/// worker. Apart from cancellation it never throws: a refusal, a request already open and no
/// connection at all each come back as a result of their own.
/// </summary>
public sealed class AccessRequestClient(
    HttpClient http,
    DownloadOptions options,
    IAccessTokenProvider tokens,
    ILauncherLog log) : IAccessRequestClient
{
    /// <summary>Far above any real answer, a larger body is not one.</summary>
    public const int MaxResponseBytes = 16 * 1024;

    /// <summary>Plausible upper bound, no list names more games than exist.</summary>
    private const int MaxGames = 64;

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly DownloadOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly IAccessTokenProvider _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    private readonly ILauncherLog _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>
    /// Null when no token is signed in, the worker is not configured or the answer cannot be
    /// obtained; empty when there is nothing to request.
    /// </summary>
    public async Task<IReadOnlyList<string>?> GetRequestableGameIdsAsync(CancellationToken cancellationToken)
    {
        if (_options.EndpointUri is not { } endpoint)
        {
            return null;
        }
        try
        {
            var credential = await _tokens.GetAccessTokenAsync(cancellationToken);
            if (credential is null || !TokenFormat.IsWellFormed(credential.Token))
            {
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, "v1/access-requests"));
            LauncherHttp.AddWorkerHeaders(request, credential);

            using var response = await _http.SendAsync(request, cancellationToken);
            LauncherHttp.EnsureSuccessOverHttps(response);
            var body = await LauncherHttp.ReadLimitedAsync(response.Content, MaxResponseBytes, cancellationToken);
            return ParseGames(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException
            or AuthenticationException or JsonException or InvalidDataException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Also covers a timeout whose cancellation did not come from the caller's token.
            _log.Warning($"Requestable games could not be loaded: {ex.GetType().Name} {(ex as HttpRequestException)?.StatusCode}.");
            return null;
        }
    }

    public async Task<AccessRequestResult> RequestAsync(string gameId, string requesterName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gameId);
        ArgumentNullException.ThrowIfNull(requesterName);
        if (_options.EndpointUri is not { } endpoint)
        {
            return AccessRequestResult.Failed;
        }
        try
        {
            var credential = await _tokens.GetAccessTokenAsync(cancellationToken);
            if (credential is null || !TokenFormat.IsWellFormed(credential.Token))
            {
                return AccessRequestResult.SignedOut;
            }

            // Serialises to a body of the form {"game":"...","name":"..."}; the name may be empty.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "v1/access-requests"))
            {
                Content = JsonContent.Create(new { game = gameId, name = requesterName }),
            };
            LauncherHttp.AddWorkerHeaders(request, credential);

            using var response = await _http.SendAsync(request, cancellationToken);
            // The scheme is read from the final request URI after any redirects, before the status
            // is examined; a plain HTTP answer ends as Failed.
            if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("the answer did not come over https");
            }
            return await ToResultAsync(response, cancellationToken);
        }
        catch (AuthenticationException)
        {
            return AccessRequestResult.SignedOut;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _log.Warning($"Access request could not be sent, no connection: {ex.GetType().Name}.");
            return AccessRequestResult.NetworkError;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            // Also reached when a 200 reply carries an unknown status, because ToResultAsync
            // throws InvalidDataException for it.
            _log.Warning($"Access request got an invalid answer: {ex.GetType().Name}.");
            return AccessRequestResult.Failed;
        }
    }

    private static List<string> ParseGames(byte[] body)
    {
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("games", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("'games' is missing or not a list");
        }
        // Take caps the elements examined, invalid ones included.
        return list.EnumerateArray().Take(MaxGames)
            .Where(static e => e.ValueKind == JsonValueKind.String)
            .Select(static e => e.GetString()!)
            // Ids the manifest contract does not allow could never match a game of the library.
            .Where(ManifestRules.IsValidId)
            .ToList();
    }

    private async Task<AccessRequestResult> ToResultAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var status = response.StatusCode;

        // A 200 carries a status field, an error carries an error field.
        var outcome = ReadField(await LauncherHttp.ReadLimitedAsync(response.Content,
            MaxResponseBytes, cancellationToken), status is HttpStatusCode.OK ? "status" : "error");

        if (status is not HttpStatusCode.OK)
        {
            _log.Warning($"Download worker refused the access request with HTTP {(int)status}.");
        }

        // Field values match exactly and case-sensitively; a 400 or 422 with any other error
        // falls through to Failed.
        return (status, outcome) switch
        {
            (HttpStatusCode.OK, "requested") => AccessRequestResult.Requested,
            (HttpStatusCode.OK, _) => throw new InvalidDataException("unknown 'status'"),
            (HttpStatusCode.Conflict, "already_open") => AccessRequestResult.AlreadyOpen,
            (HttpStatusCode.Conflict, "already_entitled") => AccessRequestResult.AlreadyEntitled,
            (HttpStatusCode.Forbidden, "recently_denied") => AccessRequestResult.RecentlyDenied,
            (HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity, "invalid_name") =>
                AccessRequestResult.InvalidName,
            (HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity, "invalid_game") =>
                AccessRequestResult.InvalidGame,
            (HttpStatusCode.Unauthorized, _) => AccessRequestResult.SignedOut,
            (HttpStatusCode.TooManyRequests, _) => AccessRequestResult.RateLimited,
            _ => AccessRequestResult.Failed,
        };
    }

    /// <summary>
    /// Returns null for an unparseable body, a non-object root, a missing field or a non-string
    /// value, so an error reply without JSON is still mapped by its status alone.
    /// </summary>
    private static string? ReadField(byte[] body, string field)
    {
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(field, out var element))
            {
                return null;
            }
            return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
