/*
 * Hashes a Discord subject of up to 25 ASCII digits, with Prefix in front, into 64 lowercase hex
 * characters. IsWellFormed accepts that shape, and JsonPlayTimeStore uses it to vet the stored
 * player on load.
 */
using System.Security.Cryptography;
using System.Text;

namespace GaltaNix.Client.Services.Stats;

/// <summary>Hashes a verified Discord numeric id into the account identity the server stats use. Not a secret, only the input has to be the canonical id.</summary>
public static class DiscordIdHash
{
    /// <summary>The fixed prefix that keeps the id from colliding with any other identity a provider might one day expose.</summary>
    public const string Prefix = "soldero-stats-v1:";

    /// <summary>The lowercase hex SHA-256 of the prefixed id, or null when it is not a Discord id: empty, longer than 25 characters, or containing anything but digits.</summary>
    public static string? FromDiscordId(string? discordId)
    {
        // Convert.ToHexString emits uppercase, so lowering the result is what lets IsWellFormed
        // accept it.
        return string.IsNullOrEmpty(discordId)
               || discordId.Length > 25
               || !discordId.All(char.IsAsciiDigit)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Prefix + discordId))).ToLowerInvariant();
    }

    /// <summary>True for the only shape the server accepts: 64 lowercase hex characters.</summary>
    public static bool IsWellFormed(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);
}
