/*
 * Redeems one invite code for the signed-in account. The code is trimmed and checked locally, then
 * sent as JSON to v1/invite/redeem with the account's bearer token. The reply's HTTP status,
 * together with a status or error field from its body, picks one InviteRedeemResult. Failures are
 * sorted into results: AuthenticationException gives SignedOut, network failures and timeouts give
 * NetworkError, and a non-HTTPS or unreadable answer gives Failed. Only a null code or the
 * caller's own cancellation escapes as an exception.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using GaltaNix.Client.Services.Catalog;

namespace GaltaNix.Client.Services.Download;

/// <summary>
/// Sends one invite code to the worker and says what came back. Apart from cancellation it
/// never throws: a code that is not a code, an expired one, one that is already used and
/// no connection at all are every day cases and each comes back as a result of its own.
///
/// The code is read only in here and never stored, logged or put anywhere but the one
/// request.
/// </summary>
public sealed class InviteClient(
    HttpClient http,
    DownloadOptions options,
    IAccessTokenProvider tokens,
    ILauncherLog log) : IInviteClient
{
    /// <summary>Above any real answer, a larger body is not one.</summary>
    public const int MaxResponseBytes = 4 * 1024;

    /// <summary>
    /// Anything longer is not a code and not worth a round trip.
    /// </summary>
    private const int MaxCodeLength = 64;

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));
    private readonly DownloadOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly IAccessTokenProvider _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
    private readonly ILauncherLog _log = log ?? throw new ArgumentNullException(nameof(log));

    public async Task<InviteRedeemResult> RedeemAsync(string code, CancellationToken cancellationToken)
    {
        // A null code throws; a whitespace-only code trims to empty and fails the plausibility
        // check.
        ArgumentNullException.ThrowIfNull(code);
        var trimmed = code.Trim();
        // The local check comes before the endpoint check, so an implausible code returns
        // InvalidCode even when no worker is configured.
        if (!IsPlausible(trimmed))
        {
            // Common typing mistakes are caught before they cost a round trip.
            return InviteRedeemResult.InvalidCode;
        }
        if (_options.EndpointUri is not { } endpoint)
        {
            return InviteRedeemResult.Failed;
        }
        try
        {
            var credential = await _tokens.GetAccessTokenAsync(cancellationToken);
            if (credential is null || !TokenFormat.IsWellFormed(credential.Token))
            {
                return InviteRedeemResult.SignedOut;
            }

            // Serialises to a body of the form {"code":"..."} with the trimmed value.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(endpoint, "v1/invite/redeem"))
            {
                Content = JsonContent.Create(new { code = trimmed }),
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
            // An AuthenticationException from anywhere in the try, token lookup included, counts
            // as signed out rather than as a network error.
            return InviteRedeemResult.SignedOut;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A message never carries the code, the exception type is all that is logged.
            _log.Warning($"Invite code could not be redeemed, no connection: {ex.GetType().Name}.");
            // Also covers timeouts whose cancellation did not come from the caller's token.
            return InviteRedeemResult.NetworkError;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            _log.Warning($"Invite redeem got an invalid answer: {ex.GetType().Name}.");
            // Also reached when a 200 reply carries an unknown status, because ToResultAsync
            // throws InvalidDataException for it.
            return InviteRedeemResult.Failed;
        }
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, spaces and hyphens: "AB-12 cd" passes, while "abc_1"
    /// and any non-ASCII letter fail.
    /// </summary>
    private static bool IsPlausible(string code) =>
        code.Length is > 0 and <= MaxCodeLength && code.All(static c => c is
            >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z' or ' ' or '-');

    private async Task<InviteRedeemResult> ToResultAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var status = response.StatusCode;

        // The body is read on every status: a 200 carries a status field, an error carries
        // an error field. Neither is shown, only mapped.
        var outcome = ReadField(await LauncherHttp.ReadLimitedAsync(response.Content,
            MaxResponseBytes, cancellationToken), status is HttpStatusCode.OK ? "status" : "error");

        // Kept for the log only (the code stays out).
        if (status is not HttpStatusCode.OK)
        {
            // Only the numeric status is logged.
            _log.Warning($"Download worker refused the invite code with HTTP {(int)status}.");
        }

        // Field values match exactly and case-sensitively. A 409 with "already_entitled" gives
        // AlreadyEntitled, while a 409 with any other error falls through to Failed. Any 400 or
        // 422 gives InvalidCode whatever the body says.
        return (status, outcome) switch
        {
            (HttpStatusCode.OK, "redeemed") => InviteRedeemResult.Redeemed,
            (HttpStatusCode.OK, _) => throw new InvalidDataException("unknown 'status'"),
            (HttpStatusCode.Conflict, "invite_redeemed") => InviteRedeemResult.AlreadyRedeemed,
            (HttpStatusCode.Conflict, "already_entitled") => InviteRedeemResult.AlreadyEntitled,
            (HttpStatusCode.NotFound, "invite_unknown") => InviteRedeemResult.Unknown,
            (HttpStatusCode.Gone, "invite_expired") => InviteRedeemResult.Expired,
            (HttpStatusCode.Gone, "invite_revoked") => InviteRedeemResult.Revoked,
            (HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity, _) =>
                InviteRedeemResult.InvalidCode,
            (HttpStatusCode.Unauthorized, _) => InviteRedeemResult.SignedOut,
            (HttpStatusCode.TooManyRequests, _) => InviteRedeemResult.RateLimited,
            _ => InviteRedeemResult.Failed,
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
