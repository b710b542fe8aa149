/*
 * Talks to the download worker's account endpoints. LinkAsync authorizes a second provider and
 * posts its token to v1/account/link, MergeAsync sends the token kept from a conflict to
 * v1/account/merge, and GetLinkedProvidersAsync reads v1/account. Link and merge share
 * OwnCredentialAsync for the signed-in credential, PostAsync for the request, ToResultAsync to
 * turn the status and one JSON string field into a result or an AccountLinkException, and
 * GuardAsync to turn transport and parse failures into that exception as well. The provider list
 * logs its failures and returns null instead. Each body is read through a byte limit and parsed
 * with a depth limit.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using GaltaNix.Client.Models;
using GaltaNix.Client.Services.Catalog;
using GaltaNix.Client.Services.Download;

namespace GaltaNix.Client.Services;

/// <summary>
/// Linking and merging an additional login provider, against the download worker.
/// </summary>
/// <remarks>
/// Every specific answer the worker has is a string, and the mapping of those strings to a
/// user-facing message is the table in <see cref="ToResultAsync"/>. Everything outside the
/// table is the general failure. The answer is small and is read with its own ceiling.
/// </remarks>
public sealed class AccountLinkClient : IAccountLinkClient
{
    /// <summary>
    /// Ceiling passed to ReadLimitedAsync for both the provider list and the result field.
    /// </summary>
    private const int MaxResponseBytes = 4096;

    /// <summary>
    /// Depth 4 is enough for an object holding an array of strings; a deeper document fails the
    /// parse with a JsonException.
    /// </summary>
    private static readonly JsonDocumentOptions BoundedJson = new() { MaxDepth = 4 };

    private readonly HttpClient _http;
    private readonly DownloadOptions _options;
    private readonly IAccessTokenProvider _tokens;
    private readonly Dictionary<LoginProvider, OAuthLoginService> _services;
    private readonly ILauncherLog _log;

    public AccountLinkClient(
        HttpClient http, DownloadOptions options, IAccessTokenProvider tokens,
        IEnumerable<OAuthLoginService> services, ILauncherLog log)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(log);

        _http = http;
        _options = options;
        _tokens = tokens;
        // Keyed by each service's Provider; ToDictionary throws here if two services report the
        // same provider.
        _services = services.ToDictionary(s => s.Provider);
        _log = log;
    }

    public bool CanLink(LoginProvider other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Checks only the endpoint, a service for the other provider and its configuration. A
        // signed-out user or a link of the own provider is not caught here; that surfaces later in
        // LinkAsync as SignInRequired or SameAccount.
        return _options.EndpointUri is not null
            && _services.TryGetValue(other, out var service)
            && service.IsConfigured;
    }

    /// <remarks>
    /// On a conflict the other provider's token stays with the outcome, so that a confirmed
    /// merge can send it without a second authorization.
    /// </remarks>
    public async Task<AccountLinkOutcome> LinkAsync(
        LoginProvider other, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The endpoint and service checks run outside GuardAsync, before any token is requested or
        // authorization started.
        var endpoint = _options.EndpointUri
            ?? throw new AccountLinkException(AccountLinkMessages.NotConfigured);
        if (!_services.TryGetValue(other, out var service))
        {
            throw new AccountLinkException(AccountLinkMessages.NotAvailable);
        }

        return await GuardAsync(async () =>
        {
            // The own credential is checked first, so a signed-out user or a same-provider link
            // fails before the other provider's authorization opens.
            var own = await OwnCredentialAsync(other, cancellationToken);
            // What this authorization throws passes through GuardAsync's filters; an
            // AuthenticationException becomes an AccountLinkException with the same message.
            var otherToken = await service.AuthorizeForLinkAsync(cancellationToken);

            // Resolved relative to the endpoint: an endpoint ending in /api/ yields
            // /api/v1/account/link, while one ending in /api without the slash replaces that
            // segment and yields /v1/account/link.
            var result = await PostAsync(
                new Uri(endpoint, "v1/account/link"),
                own, other, otherToken, cancellationToken);
            // The other token is kept only for Conflict; Linked and AlreadyLinked outcomes carry
            // no PendingMerge.
            return new AccountLinkOutcome(
                result,
                result == AccountLinkResult.Conflict ? new PendingMerge(other, otherToken) : null);
        }, cancellationToken);
    }

    public async Task<AccountLinkResult> MergeAsync(
        PendingMerge pending, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pending);

        // Take runs before the endpoint check and before any request; a null from it ends in the
        // general failure message.
        var otherToken = pending.Take()
            ?? throw new AccountLinkException(AccountLinkMessages.Failed);
        var endpoint = _options.EndpointUri
            ?? throw new AccountLinkException(AccountLinkMessages.NotConfigured);

        return await GuardAsync(async () =>
        {
            // The own credential is read again rather than kept from LinkAsync, so it must still
            // belong to a provider other than pending.Provider.
            var own = await OwnCredentialAsync(pending.Provider, cancellationToken);
            return await PostAsync(
                new Uri(endpoint, "v1/account/merge"),
                own, pending.Provider, otherToken, cancellationToken);
        }, cancellationToken);
    }

    /// <remarks>
    /// A request without a body: no identity to offer, only what the signed-in provider
    /// proves about itself. A failure is <c>null</c>, and the caller keeps what it had.
    /// </remarks>
    public async Task<IReadOnlyList<LoginProvider>?> GetLinkedProvidersAsync(
        CancellationToken cancellationToken)
    {
        // A missing endpoint returns null without a log entry, unlike the failures caught below.
        var endpoint = _options.EndpointUri;
        if (endpoint is null)
        {
            return null;
        }

        try
        {
            var own = await _tokens.GetAccessTokenAsync(cancellationToken);
            // A missing or ill-formed own token also returns null; TokenFormat decides what is
            // well formed.
            if (own is null || !TokenFormat.IsWellFormed(own.Token))
            {
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, "v1/account"));
            // The provider key goes in its own header next to the bearer, the same pair PostAsync
            // sends.
            LauncherHttp.AddWorkerHeaders(request, own);

            using var response = await _http.SendAsync(request, cancellationToken);
            // Whatever this throws that matches the filter below ends as null, in the same way as
            // a transport failure.
            LauncherHttp.EnsureSuccessOverHttps(response);

            return ParseProviders(await LauncherHttp.ReadLimitedAsync(
                response.Content, MaxResponseBytes, cancellationToken));
        }
        catch (Exception exception) when (
            exception is HttpRequestException
                or IOException or NotSupportedException or JsonException or InvalidDataException
                or AuthenticationException
            || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller requested is outside the filter and propagates. An
            // OperationCanceledException without it, such as an HttpClient timeout, is logged and
            // gives null. The log carries the exception type and, for HTTP errors, the status
            // code.
            _log.Warning(
                $"Linked accounts could not be loaded, the stored state stays: " +
                $"{exception.GetType().Name} {(exception as HttpRequestException)?.StatusCode}.");
            return null;
        }
    }

    /// <summary>
    /// At most one element per provider of the vocabulary: the number of elements read is
    /// bounded by the vocabulary, not by what the worker puts into it.
    /// </summary>
    private static List<LoginProvider> ParseProviders(byte[] body)
    {
        // Bad or too-deep JSON throws a JsonException here, which GetLinkedProvidersAsync's filter
        // turns into null.
        using var document = JsonDocument.Parse(body, BoundedJson);

        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("providers", out var items)
            || items.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("'providers' is missing or not a list");
        }

        var result = new List<LoginProvider>();
        // At most four times the vocabulary size of items are read: with, say, 3 known providers,
        // only the first 12 array items are looked at, however long the array is.
        foreach (var item in items.EnumerateArray().Take(LoginProvider.All.Count * 4))
        {
            // Non-string items are skipped rather than rejected, so one odd item does not discard
            // the whole list.
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            // A key FromKey does not map gives null and is dropped, and duplicates are kept once
            // in first-seen order. Example: items "a", "x", "a" with "a" known and "x" unknown
            // yield one provider.
            var provider = LoginProvider.FromKey(item.GetString());
            if (provider is not null && !result.Contains(provider))
            {
                result.Add(provider);
            }
        }

        return result;
    }

    /// <summary>
    /// An own token of a different provider. Throws before anything leaves the process:
    /// linking your own provider to itself is a client bug, and the answer on the wire would
    /// be a refusal of the token, not of the operation.
    /// </summary>
    private async Task<AccessCredential> OwnCredentialAsync(
        LoginProvider other, CancellationToken cancellationToken)
    {
        var own = await _tokens.GetAccessTokenAsync(cancellationToken);
        if (own is null || !TokenFormat.IsWellFormed(own.Token))
        {
            throw new AccountLinkException(AccountLinkMessages.SignInRequired);
        }

        // A match stops with SameAccount before any request, and in LinkAsync before the other
        // provider's authorization runs.
        if (own.Provider == other)
        {
            throw new AccountLinkException(AccountLinkMessages.SameAccount);
        }

        return own;
    }

    /// <remarks>
    /// The response is disposed here, not by the caller: the object it reads is this one's,
    /// and the two callers would restate the disposal for nothing.
    /// </remarks>
    private async Task<AccountLinkResult> PostAsync(
        Uri uri, AccessCredential own, LoginProvider other, string otherToken,
        CancellationToken cancellationToken)
    {
        // The body names the other provider and its token; the own identity travels only in the
        // headers.
        var body = new Dictionary<string, string>
        {
            ["provider"] = other.Key,
            ["token"] = otherToken
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(body)
        };
        LauncherHttp.AddWorkerHeaders(request, own);

        // The status code is not checked here: ToResultAsync reads every status, errors included,
        // because the worker's error field picks the message. The scheme check below reads the
        // response's RequestMessage, whose URI can reflect a redirect, so it can fail even when
        // the endpoint was https.
        using var response = await _http.SendAsync(request, cancellationToken);

        // An answer that ended up on anything but https is refused: it decides about the account.
        if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("the answer did not come over https");
        }

        return await ToResultAsync(response, other, cancellationToken);
    }

    /// <summary>
    /// Turns link and merge failures into AccountLinkException with a user message. An
    /// AccountLinkException thrown inside matches no filter and passes unchanged, and a
    /// cancellation the caller requested propagates as OperationCanceledException.
    /// </summary>
    private async Task<T> GuardAsync<T>(
        Func<Task<T>> work, CancellationToken cancellationToken)
    {
        try
        {
            return await work();
        }
        catch (AuthenticationException exception)
        {
            // The message is used as the shown text unchanged, unlike the other branches, which
            // replace it with a fixed line.
            throw new AccountLinkException(exception.Message, exception);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or NotSupportedException
            || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _log.Warning(
                $"Account link could not reach the download worker: {exception.GetType().Name}.");
            throw new AccountLinkException(AccountLinkMessages.ServerUnavailable, exception);
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidDataException)
        {
            // An OK response with an unknown status thrown by ToResultAsync also ends here, as
            // InvalidResponse.
            _log.Warning($"Account link got an invalid answer: {exception.Message}");
            throw new AccountLinkException(AccountLinkMessages.InvalidResponse, exception);
        }
    }

    private async Task<AccountLinkResult> ToResultAsync(
        HttpResponseMessage response, LoginProvider other, CancellationToken cancellationToken)
    {
        var status = response.StatusCode;
        // The field depends on the status: "status" on 200, "error" otherwise. A body that is not
        // JSON, or lacks the field, yields null, and then only the branches without a field
        // condition can match.
        var field = await ReadFieldAsync(
            response, status == HttpStatusCode.OK ? "status" : "error", cancellationToken);
        if (status != HttpStatusCode.OK)
        {
            _log.Warning($"Download worker refused the account link with HTTP {(int)status}.");
        }

        // Example: 409 with error "identity_conflict" returns Conflict, while 409 with another
        // error or none falls to default and reads as server unavailable. 200 with status "merged"
        // counts as Linked, so a merge reports the same result as a link.
        switch (status)
        {
            case HttpStatusCode.OK when field is "linked" or "merged":
                return AccountLinkResult.Linked;

            case HttpStatusCode.OK when field == "already_linked":
                return AccountLinkResult.AlreadyLinked;

            case HttpStatusCode.OK:
                throw new InvalidDataException("unknown 'status'");

            case HttpStatusCode.Conflict when field == "identity_conflict":
                return AccountLinkResult.Conflict;

            // A 404 without this error may come from anything on the way to the worker and
            // counts as the worker being unavailable.
            case HttpStatusCode.NotFound when field == "unknown_identity":
                throw new AccountLinkException(AccountLinkMessages.UnknownAccount);

            // A 400 is the general failure whatever its field says.
            case HttpStatusCode.BadRequest:
                throw new AccountLinkException(AccountLinkMessages.Failed);

            // A 401 maps to the sign-in message regardless of the field.
            case HttpStatusCode.Unauthorized:
                throw new AccountLinkException(AccountLinkMessages.SignInRequired);

            // This error concerns the other provider's token, so the message names that provider.
            case HttpStatusCode.UnprocessableEntity when field == "invalid_token":
                throw new AccountLinkException(AccountLinkMessages.TokenRejected(other));

            case HttpStatusCode.UnprocessableEntity when field == "same_account":
                throw new AccountLinkException(AccountLinkMessages.SameAccount);

            case HttpStatusCode.UnprocessableEntity:
                throw new AccountLinkException(AccountLinkMessages.Failed);

            case HttpStatusCode.TooManyRequests:
                throw new AccountLinkException(AccountLinkMessages.TooManyRequests);

            // Each status not matched above, including a 404 without unknown_identity and any 5xx,
            // reads as the worker being unavailable.
            default:
                throw new AccountLinkException(AccountLinkMessages.ServerUnavailable);
        }
    }

    /// <remarks>
    /// <c>null</c> when the body has no string in the field: the status code decides then.
    /// </remarks>
    private static async Task<string?> ReadFieldAsync(
        HttpResponseMessage response, string field, CancellationToken cancellationToken)
    {
        // Read and parse failures become null, so the status code alone decides. A cancellation
        // the caller requested is outside the filter and propagates.
        try
        {
            var body = await LauncherHttp.ReadLimitedAsync(response.Content, MaxResponseBytes, cancellationToken);
            using var document = JsonDocument.Parse(body, BoundedJson);

            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(field, out var value)
                || value.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return value.GetString();
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidDataException or IOException or HttpRequestException)
        {
            return null;
        }
    }
}
