/*
 * Maps a provider and subject to a lowercase hex SHA-256 id. Discord subjects are passed to
 * DiscordIdHash. Other subjects are checked for length and characters, then hashed with the
 * provider key included in the hashed text.
 */
using System.Security.Cryptography;
using System.Text;
using GaltaNix.Client.Models;

namespace GaltaNix.Client.Services.Stats;

/// <summary>Hashes a verified provider subject into the account identity the server stats use. It is not a secret, only the input has to be a bounded, canonically encoded provider identity.</summary>
public static class AccountIdHash
{
    const int MaxIdLength = 255;

    /// <summary>The launcher-owned account id for <paramref name="id"/>, or null when it is not a bounded canonical identity.</summary>
    public static string? FromProviderId(LoginProvider provider, string? id)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (provider == LoginProvider.Discord)
            return DiscordIdHash.FromDiscordId(id);

        // Null is returned for an id over 255 characters or with a character outside the
        // provider's set. Google allows ASCII letters, digits, hyphen, dot and underscore; every
        // other non-Discord provider allows digits only.
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength || !id.All(c => IsAllowed(provider, c)))
            return null;

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{DiscordIdHash.Prefix}{provider.Key}:{id}"))).ToLowerInvariant();
    }

    static bool IsAllowed(LoginProvider provider, char c) => provider == LoginProvider.Google
        ? char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'
        : char.IsAsciiDigit(c);
}
