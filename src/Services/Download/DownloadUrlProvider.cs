/*
 * Asks the worker where one game's build can be downloaded, through an authenticated POST to
 * v1/download under the configured endpoint with the game id and the usage-reporting flag. The
 * size-capped JSON answer becomes a DownloadTicket whose address, size, version, checksum and
 * expiry are checked before it is returned. Every expected failure, from a missing endpoint to a
 * refusal or a broken answer, becomes a GameActionException with its DownloadMessages text. Only
 * cancellation by the caller's own token propagates unchanged.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;

namespace GaltaNix.Client.Services.Download;

/// <summary>
/// Gets the download ticket of a game from the worker. The caller asks for it outside any
/// try, so this class never lets an expected failure escape as anything but a
/// <see cref="GameActionException"/> carrying the sentence to show.
/// </summary>
public sealed class DownloadUrlProvider(
    HttpClient http,
    DownloadOptions options,
    IAccessTokenProvider tokens,
    TimeProvider time,
    ILauncherLog log,
    Func<bool> usageEnabled)
{
    /// <summary>Far above any real ticket, a larger body is not one.</summary>
    public const int MaxResponseBytes = 8 * 1024;

    /// <summary>A SHA-256 digest written as hex.</summary>
    private const int Sha256Length = 64;

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly DownloadOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly IAccessTokenProvider _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly ILauncherLog _log = log ?? throw new ArgumentNullException(nameof(log));
    /// <summary>
    /// Read on each request, so a change of the setting reaches the next download without a
    /// restart.
    /// </summary>
    private readonly Func<bool> _usageEnabled = usageEnabled ?? throw new ArgumentNullException(nameof(usageEnabled));

    /// <summary>
    /// The checked ticket for the game. Throws GameActionException for every refusal and
    /// failure, and OperationCanceledException only for the caller's own cancellation.
    /// </summary>
    public async Task<DownloadTicket> GetAsync(string gameId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gameId);
        // Without an endpoint, the token provider is never consulted.
        if (_options.EndpointUri is not { } endpoint)
        {
            throw new GameActionException(DownloadMessages.NotConfigured);
        }
        try
        {
            var credential = await _tokens.GetAccessTokenAsync(cancellationToken);
            // A malformed token is never put into a header.
            if (credential is null || !TokenFormat.IsWellFormed(credential.Token))
            {
                throw new GameActionException(DownloadMessages.SignInRequired);
            }

            // Serialises to a body of the form {"game":"...","usage":true}.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "v1/download"))
            {
                Content = JsonContent.Create(new { game = gameId, usage = _usageEnabled() }),
            };
            LauncherHttp.AddWorkerHeaders(request, credential);

            using var response = await _http.SendAsync(request, cancellationToken);
            // The scheme is read from the final request URI after any redirects, before the
            // status is examined.
            if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("the answer did not come over https");
            }
            var body = await LauncherHttp.ReadLimitedAsync(response.Content, MaxResponseBytes, cancellationToken);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // Only the numeric status is logged, never the token or the body.
                _log.Warning($"Download worker refused '{gameId}' with HTTP {(int)response.StatusCode}.");
                throw new GameActionException(Refusal(response.StatusCode, ReadError(body)));
            }
            return Parse(body);
        }
        catch (AuthenticationException)
        {
            // From anywhere in the try, token lookup included.
            throw new GameActionException(DownloadMessages.SignInRequired);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Also covers an HttpClient timeout, whose cancellation did not come from the
            // caller's token.
            _log.Warning($"Download ticket could not be loaded, no connection: {ex.GetType().Name}.");
            throw new GameActionException(DownloadMessages.ConnectionLost);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            _log.Warning($"Download ticket rejected: {ex.Message}");
            throw new GameActionException(DownloadMessages.InvalidResponse);
        }
    }

    /// <summary>
    /// Field values match exactly and case-sensitively. A 403 without a known error is
    /// Forbidden, and any status not named here is the worker being unavailable.
    /// </summary>
    private static string Refusal(HttpStatusCode status, string? error) => (status, error) switch
    {
        (HttpStatusCode.Unauthorized, _) => DownloadMessages.SignInRequired,
        (HttpStatusCode.Forbidden, "tier_too_low") => DownloadMessages.TierTooLow,
        (HttpStatusCode.Forbidden, "rights_unavailable") => DownloadMessages.RightsUnavailable,
        (HttpStatusCode.Forbidden, _) => DownloadMessages.Forbidden,
        (HttpStatusCode.NotFound, "unknown_game") => DownloadMessages.UnknownGame,
        (HttpStatusCode.TooManyRequests, _) => DownloadMessages.TooManyRequests,
        _ => DownloadMessages.ServerUnavailable,
    };

    /// <summary>
    /// The error field of a refusal, or null when the body is not JSON or carries none, so a
    /// refusal without a body is still mapped by its status alone.
    /// </summary>
    private static string? ReadError(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var element)
                && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Throws InvalidDataException for a ticket that cannot be used: an address that is not https
    /// on an allowed host, a size of zero or less, an unreadable version or checksum, or an expiry
    /// already past.
    /// </summary>
    private DownloadTicket Parse(byte[] body)
    {
        using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("the answer is not an object");
        }

        if (!Uri.TryCreate(RequiredString(root, "url"), UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps
            || !_options.IsAllowedHost(url.Host))
        {
            throw new InvalidDataException("'url' is not https on an allowed host");
        }

        if (!root.TryGetProperty("size", out var sizeElement)
            || sizeElement.ValueKind != JsonValueKind.Number
            || !sizeElement.TryGetInt64(out var size) || size <= 0)
        {
            throw new InvalidDataException("'size' is missing or not positive");
        }

        Version? version = null;
        if (OptionalString(root, "version") is { } versionText && !Version.TryParse(versionText, out version))
        {
            throw new InvalidDataException("'version' is not a version");
        }

        // For example, 64 hex digits pass, while 63 digits or a 'g' anywhere fail.
        var sha256 = OptionalString(root, "sha256");
        if (sha256 is not null && (sha256.Length != Sha256Length || !sha256.All(char.IsAsciiHexDigit)))
        {
            throw new InvalidDataException("'sha256' is not a SHA-256 digest");
        }

        DateTimeOffset? expiresAt = null;
        if (root.TryGetProperty("expires_at", out var expiresElement) && expiresElement.ValueKind != JsonValueKind.Null)
        {
            if (expiresElement.ValueKind != JsonValueKind.String || !expiresElement.TryGetDateTimeOffset(out var expires))
            {
                throw new InvalidDataException("'expires_at' is not a point in time");
            }
            // An address that has already expired would only fail at the download.
            if (expires <= _time.GetUtcNow())
            {
                throw new InvalidDataException("the download address has already expired");
            }
            expiresAt = expires;
        }

        return new DownloadTicket(url, size, version, sha256, expiresAt);
    }

    private static string RequiredString(JsonElement root, string name) =>
        OptionalString(root, name) ?? throw new InvalidDataException($"'{name}' is missing");

    /// <summary>Null when the field is missing or JSON null; a value that is not a string is refused.</summary>
    private static string? OptionalString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : throw new InvalidDataException($"'{name}' is not a string");
    }
}
