/*
 * Picks one OAuthLoginService per call. Sign-in uses the provider passed in, while restore and
 * token lookup use the provider recorded in the token store, read again on each call. Sign-out
 * only clears the store, after which restore and token lookup find no provider and return null.
 */
using System.Security.Authentication;
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services;

/// <summary>
/// Routes sign-in, restore and sign-out to the service the stored account uses.
/// </summary>
/// <remarks>
/// A single place that knows which services exist, so the download handler asks for an
/// access token instead of for one provider.
///
/// Which account is active is decided by what the store holds, not by what was last clicked.
/// </remarks>
public sealed class AuthDispatcher : IAuthService, IAccessTokenProvider
{
    private readonly Dictionary<LoginProvider, OAuthLoginService> _services;
    private readonly ITokenStore _store;

    public AuthDispatcher(IEnumerable<OAuthLoginService> services, ITokenStore store)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(store);

        // ToDictionary throws here if two services report the same provider.
        _services = services.ToDictionary(s => s.Provider);
        _store = store;
    }

    /// <remarks>
    /// The same order as <see cref="LoginProvider.All"/>: the login view and the account
    /// view show the buttons in one layout.
    /// </remarks>
    public IReadOnlyList<LoginProvider> ConfiguredProviders => LoginProvider.All
        .Where(p => _services.TryGetValue(p, out var service) && service.IsConfigured)
        .ToList();

    public Task<UserProfile> SignInAsync(LoginProvider provider, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(provider);

        // An unknown provider fails with an AuthenticationException, the same type
        // AuthorizationCallback throws for a failed sign-in.
        if (!_services.TryGetValue(provider, out var service))
        {
            throw new AuthenticationException(SignInMessages.NotAvailable);
        }

        return service.SignInAsync(provider, cancellationToken);
    }

    public Task<UserProfile?> RestoreAsync(CancellationToken cancellationToken)
    {
        var service = StoredService();
        // With nothing stored, or a stored provider that has no service, the result is a completed
        // null rather than an exception.
        return service is null ? Task.FromResult<UserProfile?>(null) : service.RestoreAsync(cancellationToken);
    }

    public Task<AccessCredential?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var service = StoredService();
        return service is null ? Task.FromResult<AccessCredential?>(null) : service.GetAccessTokenAsync(cancellationToken);
    }

    public void SignOut()
    {
        // Only the store is cleared; because routing reads the store, the next RestoreAsync and
        // GetAccessTokenAsync return null.
        _store.Clear();
    }

    private OAuthLoginService? StoredService()
    {
        // Read on each call: if the store now holds another provider, the next call routes to that
        // provider's service.
        var provider = _store.Load()?.LoginProvider;

        return provider is null ? null : _services.GetValueOrDefault(provider);
    }
}
