/*
 * Pairs a login provider with its access token and rejects a null provider and a null or empty
 * token, so a holder always gets both values.
 */
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services;

/// <summary>
/// The credential for the download worker: which provider the token comes from and the token.
/// </summary>
/// <remarks>
/// Sent as a bearer to the download worker only, the provider as a separate header.
/// </remarks>
public sealed class AccessCredential
{
    public AccessCredential(LoginProvider provider, string token)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // An empty token is refused as well as null, so no header is later built from an empty
        // bearer.
        ArgumentException.ThrowIfNullOrEmpty(token);

        Provider = provider;
        Token = token;
    }

    public LoginProvider Provider { get; }

    public string Token { get; }
}
