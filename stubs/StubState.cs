/*
 * What the stand-in servers remember, in memory only and under one lock: the OAuth codes bound to
 * their PKCE challenge, the access and refresh tokens issued, the accounts with their linked
 * sign-ins, short code, games held, access requests and play time, the invites, the download
 * tickets and the usage reports. Everything is lost when the stand-in stops.
 */
using System.Security.Cryptography;
using System.Text;

namespace GaltaNix.Stubs;

public sealed record GameInfo(string Id, string Name, string Description, bool RequiresAccess, GameBuild Build);

public sealed record GameBuild(string Version, byte[] Zip, string Sha256);

public sealed record Identity(string Provider, string UserId);

public sealed record IssuedToken(Identity Who, string Name, string ClientId, DateTimeOffset ExpiresAt);

public sealed record PendingCode(string Provider, string ClientId, string RedirectUri, string Challenge,
    Identity Who, string Name, DateTimeOffset ExpiresAt);

public sealed record Invite(string Game, DateTimeOffset ExpiresAt)
{
    public bool Redeemed { get; set; }
}

public sealed record Ticket(string Game, DateTimeOffset ExpiresAt);

public sealed class Account
{
    public HashSet<Identity> Identities { get; } = [];
    public string ShortCode { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
    public HashSet<string> Games { get; } = new(StringComparer.Ordinal);
    public HashSet<string> OpenRequests { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, DateTimeOffset> DeniedAt { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> Seconds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> MessageIds { get; } = new(StringComparer.Ordinal);
}

public sealed class StubState
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);
    public static readonly TimeSpan DeniedFor = TimeSpan.FromDays(7);

    public object Lock { get; } = new();
    public Dictionary<string, PendingCode> Codes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, IssuedToken> AccessTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string Provider, IssuedToken Grant)> RefreshTokens { get; } = new(StringComparer.Ordinal);
    public Dictionary<Identity, Account> Accounts { get; } = [];
    public Dictionary<string, Invite> Invites { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Ticket> Tickets { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> GameStarts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> Downloads { get; } = new(StringComparer.Ordinal);
    public HashSet<(string Player, DateOnly Day)> ActiveLaunchers { get; } = [];

    public static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The S256 challenge of a PKCE verifier.</summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>A stable numeric account id for a user name at a provider, as the providers' ids are digits.</summary>
    public static string UserIdFor(string provider, string name) =>
        (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(provider + ":" + name))) % 900_000_000_000_000_000UL
            + 100_000_000_000_000_000UL).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The unexpired grant behind an access token, or null. Call under the lock.</summary>
    public IssuedToken? Valid(string? token, string provider) =>
        token is not null && AccessTokens.TryGetValue(token, out var grant)
            && grant.Who.Provider == provider && grant.ExpiresAt > DateTimeOffset.UtcNow ? grant : null;

    /// <summary>The account a sign-in belongs to, made at its first use. Call under the lock.</summary>
    public Account AccountOf(Identity who)
    {
        if (!Accounts.TryGetValue(who, out var account))
        {
            account = new Account();
            account.Identities.Add(who);
            Accounts[who] = account;
        }
        return account;
    }

    /// <summary>Moves every sign-in, game and second of play of one account into another. Call under the lock.</summary>
    public void Merge(Account from, Account into)
    {
        foreach (var who in from.Identities)
        {
            into.Identities.Add(who);
            Accounts[who] = into;
        }
        into.Games.UnionWith(from.Games);
        into.OpenRequests.UnionWith(from.OpenRequests.Where(g => !into.Games.Contains(g)));
        into.MessageIds.UnionWith(from.MessageIds);
        foreach (var (game, seconds) in from.Seconds)
        {
            into.Seconds[game] = into.Seconds.GetValueOrDefault(game) + seconds;
        }
    }

    /// <summary>Invite codes compare without case, spaces or hyphens.</summary>
    public static string InviteKey(string code) =>
        new string(code.Where(c => c is not (' ' or '-')).ToArray()).ToUpperInvariant();
}
