/*
 * A stand-in for every server the GaltaNix launcher talks to; it is not the real servers. It
 * serves, on https://localhost:7443 only, what the launcher's clients send and read: the download
 * worker (v1/access, v1/download, v1/invite/redeem, v1/access-requests, v1/account and its link
 * and merge, the Google token exchange, the v1/signal WebSocket), the game manifests, images and
 * ZIP, the statistics endpoint and playtime.php, the launcher's version file and installer, and
 * the OAuth providers under /<host>/<path> (a client reaches them by rewriting
 * https://<host>/<path> to https://localhost:7443/<host>/<path>). The authorize pages sign in the
 * user named by GALTANIX_STUB_USER ("player" when unset) at once and redirect with a code bound to
 * the PKCE challenge. Its own routes under /stub/ make invites, answer access requests, publish a
 * newer launcher and send the signal. State lives in memory (StubState); the certificate in GALTANIX_STUBS_DIR, by
 * default <local application data>/GaltaNix.Stubs.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GaltaNix.Stubs;
using Microsoft.AspNetCore.WebUtilities;

var folder = Environment.GetEnvironmentVariable("GALTANIX_STUBS_DIR") is { Length: > 0 } configured
    ? configured
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltaNix.Stubs");
var certificate = LocalhostCertificate.LoadOrCreate(folder);
var userName = Environment.GetEnvironmentVariable("GALTANIX_STUB_USER") is { Length: > 0 } user ? user : "player";

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(7443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();
var log = app.Logger;
log.LogInformation("Certificate (PEM, for SSL_CERT_FILE): {Path}", Path.Combine(folder, "localhost.pem"));

// The game builds: a ZIP of the files in game/ whose version.txt holds the build's version, with its
// true size and SHA-256. The experimental game is one build ahead of the stable one.
var gameFolder = Path.Combine(AppContext.BaseDirectory, "game");
GameBuild Pack(string version)
{
    using var buffer = new MemoryStream();
    using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var file in Directory.EnumerateFiles(gameFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var name = Path.GetRelativePath(gameFolder, file).Replace('\\', '/');
            if (name != "version.txt")
            {
                archive.CreateEntryFromFile(file, name);
                continue;
            }
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(version);
        }
    }
    var zip = buffer.ToArray();
    return new GameBuild(version, zip, Convert.ToHexStringLower(SHA256.HashData(zip)));
}
var buildDay = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
GameInfo[] games =
[
    new("ages-of-crafting", "Ages of Crafting", "Gather, build and craft your way through the ages.", false,
        Pack(File.ReadAllText(Path.Combine(gameFolder, "version.txt")).Trim())),
    new("ages-of-crafting-experimental", "Ages of Crafting (Experimental)",
        "Early builds of Ages of Crafting with features still in testing.", true, Pack("0.0.27.0")),
];
GameInfo? Game(string? id) => games.FirstOrDefault(g => g.Id == id);

// The launcher update: the launcher's own version until /stub/launcher-release publishes a newer
// one, signed with a key made at start, which the launcher does not know.
var launcherVersion = "1.0.0.0";
string InstallerName() => $"GaltaNix-Setup-{launcherVersion}.exe";
var installer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "installer.txt"));
string installerSignature;
using (var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
{
    installerSignature = Convert.ToBase64String(signingKey.SignData(installer, HashAlgorithmName.SHA256,
        DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}

// A 1x1 transparent PNG.
var blankPng = Convert.FromBase64String(
    "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

var state = new StubState();
var versionPattern = new Regex(@"^[0-9]+(\.[0-9]+){1,3}\z");
var messageIdPattern = new Regex(@"^[A-Za-z0-9_\-]{16,128}\z");

// ---- the check signal -------------------------------------------------------------------
var sockets = new ConcurrentDictionary<WebSocket, bool>();
var sending = new SemaphoreSlim(1, 1);
async Task SignalAsync(string reason)
{
    await sending.WaitAsync();
    try
    {
        log.LogInformation("Signal ({Reason}) to {Count} socket(s).", reason, sockets.Count);
        foreach (var socket in sockets.Keys)
        {
            try
            {
                await socket.SendAsync("check"u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
            {
                sockets.TryRemove(socket, out _);
            }
        }
    }
    finally
    {
        sending.Release();
    }
}

app.Map("/v1/signal", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[socket] = true;
    try
    {
        var buffer = new byte[256];
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    finally
    {
        sockets.TryRemove(socket, out _);
    }
});

// ---- helpers ------------------------------------------------------------------------------
static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
static IResult Status(string status) => Results.Json(new { status });
static string? Credential(HttpRequest request, string scheme)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase) ? header[(scheme.Length + 1)..].Trim() : null;
}
static string? Text(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() : null;

// The backend's caller: a bearer this stand-in issued for the provider named in X-SOLDERO-Provider,
// unexpired. Call under the lock.
Account? Caller(HttpRequest request) =>
    state.Valid(Credential(request, "Bearer"), request.Headers["X-SOLDERO-Provider"].ToString()) is { } grant
        ? state.AccountOf(grant.Who) : null;

// ---- OAuth providers ----------------------------------------------------------------------
IResult Authorize(HttpRequest request, string provider)
{
    var query = request.Query;
    string redirect = query["redirect_uri"].ToString();
    // Any loopback http address is taken as redirect_uri, and any nonempty client_id passes, with
    // no registered application to compare them against; the real Discord, Twitch and Google
    // authorize endpoints refuse a client_id they do not know.
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out var redirectUri) || redirectUri.Scheme != Uri.UriSchemeHttp || !redirectUri.IsLoopback)
    {
        return Results.BadRequest("redirect_uri must be a loopback http address");
    }
    var back = new Dictionary<string, string?> { ["state"] = query["state"].ToString() };
    string clientId = query["client_id"].ToString(), challenge = query["code_challenge"].ToString();
    // The scope parameter is never read, so a request without scopes passes here, while Google's
    // authorization endpoint refuses one that has no scope.
    if (query["response_type"] != "code" || clientId.Length == 0 || query["code_challenge_method"] != "S256" || challenge.Length != 43)
    {
        back["error"] = "invalid_request";
        return Results.Redirect(QueryHelpers.AddQueryString(redirect, back));
    }
    var code = StubState.NewSecret();
    lock (state.Lock)
    {
        state.Codes[code] = new PendingCode(provider, clientId, redirect, challenge,
            new Identity(provider, StubState.UserIdFor(provider, userName)), userName, DateTimeOffset.UtcNow.AddMinutes(5));
    }
    back["code"] = code;
    return Results.Redirect(QueryHelpers.AddQueryString(redirect, back));
}

async Task<IResult> TokenAsync(HttpRequest request, string provider, bool clientIdSent)
{
    if (!request.HasFormContentType)
    {
        return Error(400, "invalid_request");
    }
    // Only client_id is read from the client's credentials and any client_secret in the form is
    // ignored, whereas Twitch's token endpoint refuses an authorization_code request that lacks
    // the application's secret.
    var form = await request.ReadFormAsync();
    string clientId = form["client_id"].ToString();
    if (clientIdSent && clientId.Length == 0)
    {
        return Error(401, "invalid_client");
    }
    var now = DateTimeOffset.UtcNow;
    lock (state.Lock)
    {
        IssuedToken grant;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                string verifier = form["code_verifier"].ToString();
                if (!state.Codes.Remove(form["code"].ToString(), out var pending) || pending.Provider != provider
                    || pending.ExpiresAt <= now || pending.RedirectUri != form["redirect_uri"]
                    || clientIdSent && pending.ClientId != clientId
                    || verifier.Length is < 43 or > 128 || StubState.Challenge(verifier) != pending.Challenge)
                {
                    return Error(400, "invalid_grant");
                }
                grant = new IssuedToken(pending.Who, pending.Name, pending.ClientId, now + StubState.AccessLifetime);
                break;
            case "refresh_token":
                if (!state.RefreshTokens.Remove(form["refresh_token"].ToString(), out var old) || old.Provider != provider
                    || clientIdSent && old.Grant.ClientId != clientId)
                {
                    return Error(400, "invalid_grant");
                }
                grant = old.Grant with { ExpiresAt = now + StubState.AccessLifetime };
                break;
            default:
                return Error(400, "unsupported_grant_type");
        }
        string access = StubState.NewSecret(), refresh = StubState.NewSecret();
        state.AccessTokens[access] = grant;
        state.RefreshTokens[refresh] = (provider, grant);
        // The response has no scope field, which the token responses of Discord and Twitch
        // include.
        return Results.Json(new
        {
            access_token = access,
            token_type = "Bearer",
            expires_in = (long)StubState.AccessLifetime.TotalSeconds,
            refresh_token = refresh,
        });
    }
}

IssuedToken? Holder(HttpRequest request, string scheme, string provider)
{
    lock (state.Lock)
    {
        return state.Valid(Credential(request, scheme), provider);
    }
}

app.MapGet("/discord.com/oauth2/authorize", (HttpRequest r) => Authorize(r, "discord"));
app.MapPost("/discord.com/api/v10/oauth2/token", (HttpRequest r) => TokenAsync(r, "discord", true));
// The user object carries only id, username and global_name; Discord's own has further fields such
// as avatar, which are absent here.
app.MapGet("/discord.com/api/v10/users/@me", (HttpRequest r) => Holder(r, "Bearer", "discord") is { } g
    ? Results.Json(new { id = g.Who.UserId, username = g.Name, global_name = g.Name })
    : Error(401, "unauthorized"));

app.MapGet("/id.twitch.tv/oauth2/authorize", (HttpRequest r) => Authorize(r, "twitch"));
app.MapPost("/id.twitch.tv/oauth2/token", (HttpRequest r) => TokenAsync(r, "twitch", true));
// Scopes come back empty for every token because Authorize never records the requested ones;
// Twitch's validate endpoint lists the scopes the token was granted.
app.MapGet("/id.twitch.tv/oauth2/validate", (HttpRequest r) => Holder(r, "OAuth", "twitch") is { } g
    ? Results.Json(new
    {
        client_id = g.ClientId,
        login = g.Name.ToLowerInvariant(),
        user_id = g.Who.UserId,
        scopes = Array.Empty<string>(),
        expires_in = (long)(g.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds,
    })
    : Error(401, "invalid access token"));

app.MapGet("/accounts.google.com/o/oauth2/v2/auth", (HttpRequest r) => Authorize(r, "google"));
app.MapPost("/v1/oauth/google/token", (HttpRequest r) => TokenAsync(r, "google", false));
// Only sub and name are returned; Google's userinfo also gives fields such as picture and email
// when the granted scopes allow them, which are absent here.
app.MapGet("/openidconnect.googleapis.com/v1/userinfo", (HttpRequest r) => Holder(r, "Bearer", "google") is { } g
    ? Results.Json(new { sub = g.Who.UserId, name = g.Name })
    : Error(401, "invalid_token"));

// ---- catalog ------------------------------------------------------------------------------
app.MapGet("/manifests/{file}", (string file, HttpRequest r) =>
    file.EndsWith(".json", StringComparison.Ordinal) && Game(file[..^5]) is { } game
        ? Results.Json(new
        {
            id = game.Id,
            name = game.Name,
            description = game.Description,
            image = $"https://{r.Host}/images/{game.Id}.png",
            version = game.Build.Version,
            sha256 = game.Build.Sha256,
            requiresAccess = game.RequiresAccess,
            news = new[]
            {
                new
                {
                    date = buildDay,
                    text = $"Version {game.Build.Version} is available in the launcher.",
                    url = $"https://welrolin.example/news/{game.Id}",
                },
            },
        })
        : Results.NotFound());
app.MapGet("/images/{file}", (string file) =>
    file.EndsWith(".png", StringComparison.Ordinal) && Game(file[..^4]) is not null
        ? Results.Bytes(blankPng, "image/png") : Results.NotFound());

// ---- download worker ----------------------------------------------------------------------
app.MapGet("/v1/access", (HttpRequest r) =>
{
    lock (state.Lock)
    {
        return Caller(r) is { } account
            ? Results.Json(new
            {
                games = games.Where(g => !g.RequiresAccess || account.Games.Contains(g.Id)).Select(g => g.Id),
                short_code = account.ShortCode,
            })
            : Error(401, "unauthorized");
    }
});

app.MapPost("/v1/download", (HttpRequest r, GameBody body) =>
{
    lock (state.Lock)
    {
        if (Caller(r) is not { } account)
        {
            return Error(401, "unauthorized");
        }
        if (Game(body.Game) is not { } game)
        {
            return Error(404, "unknown_game");
        }
        if (game.RequiresAccess && !account.Games.Contains(game.Id))
        {
            return Error(403, "forbidden");
        }
        if (body.Usage)
        {
            state.Downloads[game.Id] = state.Downloads.GetValueOrDefault(game.Id) + 1;
            log.LogInformation("Usage: download of {Game} ({Count} so far).", game.Id, state.Downloads[game.Id]);
        }
        var ticket = StubState.NewSecret();
        var expires = DateTimeOffset.UtcNow.AddMinutes(15);
        state.Tickets[ticket] = new Ticket(game.Id, expires);
        return Results.Json(new
        {
            url = $"https://{r.Host}/files/{ticket}/{game.Id}.zip",
            size = game.Build.Zip.LongLength,
            version = game.Build.Version,
            sha256 = game.Build.Sha256,
            expires_at = expires.ToString("O"),
        });
    }
});

app.MapGet("/files/{ticket}/{file}", (string ticket, string file) =>
{
    lock (state.Lock)
    {
        if (!state.Tickets.TryGetValue(ticket, out var issued) || file != issued.Game + ".zip")
        {
            return Results.NotFound();
        }
        return issued.ExpiresAt > DateTimeOffset.UtcNow ? Results.Bytes(Game(issued.Game)!.Build.Zip, "application/zip") : Results.StatusCode(410);
    }
});

app.MapPost("/v1/invite/redeem", (HttpRequest r, CodeBody body) =>
{
    IResult result;
    lock (state.Lock)
    {
        if (Caller(r) is not { } account)
        {
            return Error(401, "unauthorized");
        }
        if (string.IsNullOrWhiteSpace(body.Code))
        {
            return Error(400, "invalid_code");
        }
        if (!state.Invites.TryGetValue(StubState.InviteKey(body.Code), out var invite))
        {
            return Error(404, "invite_unknown");
        }
        if (invite.Redeemed)
        {
            return Error(409, "invite_redeemed");
        }
        if (invite.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return Error(410, "invite_expired");
        }
        if (account.Games.Contains(invite.Game) || Game(invite.Game) is { RequiresAccess: false })
        {
            return Error(409, "already_entitled");
        }
        invite.Redeemed = true;
        account.Games.Add(invite.Game);
        account.OpenRequests.Remove(invite.Game);
        result = Status("redeemed");
    }
    _ = SignalAsync("invite redeemed");
    return result;
});

app.MapGet("/v1/access-requests", (HttpRequest r) =>
{
    lock (state.Lock)
    {
        return Caller(r) is { } account
            ? Results.Json(new { games = games.Where(g => g.RequiresAccess && !account.Games.Contains(g.Id)).Select(g => g.Id) })
            : Error(401, "unauthorized");
    }
});

app.MapPost("/v1/access-requests", (HttpRequest r, GameBody body) =>
{
    lock (state.Lock)
    {
        if (Caller(r) is not { } account)
        {
            return Error(401, "unauthorized");
        }
        if (Game(body.Game) is not { RequiresAccess: true } game)
        {
            return Error(422, "invalid_game");
        }
        if (body.Name is { } name && (name.Length > 100 || name.Any(char.IsControl)))
        {
            return Error(422, "invalid_name");
        }
        if (account.Games.Contains(game.Id))
        {
            return Error(409, "already_entitled");
        }
        if (account.OpenRequests.Contains(game.Id))
        {
            return Error(409, "already_open");
        }
        if (account.DeniedAt.TryGetValue(game.Id, out var denied) && denied + StubState.DeniedFor > DateTimeOffset.UtcNow)
        {
            return Error(403, "recently_denied");
        }
        account.OpenRequests.Add(game.Id);
        log.LogInformation("Access request: account {Code} asks for {Game} (name '{Name}').", account.ShortCode, game.Id, body.Name);
        return Status("requested");
    }
});

app.MapGet("/v1/account", (HttpRequest r) =>
{
    lock (state.Lock)
    {
        return Caller(r) is { } account
            ? Results.Json(new { providers = account.Identities.Select(i => i.Provider).Distinct() })
            : Error(401, "unauthorized");
    }
});

IResult Link(HttpRequest r, LinkBody body, bool merge)
{
    lock (state.Lock)
    {
        if (Caller(r) is not { } account)
        {
            return Error(401, "unauthorized");
        }
        if (body.Provider is not ("discord" or "twitch" or "google") || string.IsNullOrEmpty(body.Token))
        {
            return Error(400, "invalid_request");
        }
        if (body.Provider == r.Headers["X-SOLDERO-Provider"])
        {
            return Error(422, "same_account");
        }
        if (state.Valid(body.Token, body.Provider) is not { } other)
        {
            return Error(422, "invalid_token");
        }
        state.Accounts.TryGetValue(other.Who, out var owner);
        if (owner == account)
        {
            return Status("already_linked");
        }
        if (merge)
        {
            if (owner is null)
            {
                return Error(404, "unknown_identity");
            }
            state.Merge(owner, account);
            return Status("merged");
        }
        if (owner is not null)
        {
            return Error(409, "identity_conflict");
        }
        account.Identities.Add(other.Who);
        state.Accounts[other.Who] = account;
        return Status("linked");
    }
}
app.MapPost("/v1/account/link", (HttpRequest r, LinkBody body) => Link(r, body, merge: false));
app.MapPost("/v1/account/merge", (HttpRequest r, LinkBody body) => Link(r, body, merge: true));

// ---- statistics -----------------------------------------------------------------------------
static IResult Refuse(string code) => Results.Json(new { ok = false, code }, statusCode: 422);
IResult Ok() => Results.Json(new { ok = true });

app.MapPost("/stats/", (JsonElement body) =>
{
    string? version = Text(body, "version");
    lock (state.Lock)
    {
        switch (Text(body, "event"))
        {
            case "game_start":
                if (Game(Text(body, "game")) is not { } game)
                {
                    return Refuse("invalid_game");
                }
                if (version is null || !versionPattern.IsMatch(version))
                {
                    return Refuse("invalid_version");
                }
                state.GameStarts[game.Id] = state.GameStarts.GetValueOrDefault(game.Id) + 1;
                log.LogInformation("Stats: {Game} {Version} started ({Count} so far).", game.Id, version, state.GameStarts[game.Id]);
                return Ok();
            case "launcher_active":
                string? player = Text(body, "player");
                if (player is not { Length: 64 } || !player.All(char.IsAsciiHexDigitLower))
                {
                    return Refuse("invalid_player");
                }
                if (version is null || !versionPattern.IsMatch(version))
                {
                    return Refuse("invalid_version");
                }
                state.ActiveLaunchers.Add((player, DateOnly.FromDateTime(DateTime.UtcNow)));
                log.LogInformation("Usage: launcher {Version} active ({Count} player-days so far).", version, state.ActiveLaunchers.Count);
                return Ok();
            default:
                return Refuse("invalid_event");
        }
    }
});

app.MapPost("/stats/playtime.php", (JsonElement body) =>
{
    lock (state.Lock)
    {
        if (state.Valid(Text(body, "token"), Text(body, "provider") ?? "") is not { } grant)
        {
            return Results.Json(new { ok = false, code = "invalid_token" }, statusCode: 401);
        }
        var account = state.AccountOf(grant.Who);
        switch (Text(body, "event"))
        {
            case "game_playtime":
                if (Game(Text(body, "game")) is not { } game)
                {
                    return Refuse("invalid_game");
                }
                if (!body.TryGetProperty("seconds", out var secondsElement) || secondsElement.ValueKind != JsonValueKind.Number
                    || !secondsElement.TryGetInt64(out var seconds) || seconds is < 1 or > 24 * 60 * 60)
                {
                    return Refuse("invalid_duration");
                }
                if (Text(body, "message_id") is not { } messageId || !messageIdPattern.IsMatch(messageId))
                {
                    return Refuse("invalid_message");
                }
                if (account.MessageIds.Add(messageId))
                {
                    account.Seconds[game.Id] = account.Seconds.GetValueOrDefault(game.Id) + seconds;
                }
                return Ok();
            case "playtime_read":
                return Results.Json(new { ok = true, seconds = account.Seconds });
            default:
                return Refuse("invalid_event");
        }
    }
});

// ---- launcher update ------------------------------------------------------------------------
app.MapGet("/launcher/version", () => Results.Json(new
{
    version = launcherVersion,
    file = InstallerName(),
    sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)),
    size = installer.LongLength,
    signature = installerSignature,
}));
app.MapGet("/launcher/installer/{file}", (string file) =>
    file == InstallerName() ? Results.Bytes(installer, "application/octet-stream") : Results.NotFound());

// ---- the stand-in's own controls --------------------------------------------------------------
app.MapPost("/stub/signal", async () =>
{
    await SignalAsync("trigger");
    return Results.NoContent();
});

app.MapPost("/stub/launcher-release", async () =>
{
    launcherVersion = "1.0.1.0";
    await SignalAsync("launcher release");
    return Results.Json(new { version = launcherVersion });
});

app.MapPost("/stub/invites", (GameBody body) =>
{
    if (Game(body.Game) is not { } game)
    {
        return Error(404, "unknown_game");
    }
    var raw = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
    var code = $"{raw[..4]}-{raw[4..8]}-{raw[8..]}";
    var expires = DateTimeOffset.UtcNow.AddDays(7);
    lock (state.Lock)
    {
        state.Invites[StubState.InviteKey(code)] = new Invite(game.Id, expires);
    }
    return Results.Json(new { code, game = game.Id, expires_at = expires.ToString("O") });
});

app.MapPost("/stub/access-requests", async (AnswerBody body) =>
{
    lock (state.Lock)
    {
        var account = state.Accounts.Values.FirstOrDefault(a => a.ShortCode == body.ShortCode);
        if (account is null || body.Game is null || !account.OpenRequests.Remove(body.Game))
        {
            return Error(404, "no_open_request");
        }
        if (body.Grant)
        {
            account.Games.Add(body.Game);
        }
        else
        {
            account.DeniedAt[body.Game] = DateTimeOffset.UtcNow;
        }
    }
    await SignalAsync(body.Grant ? "access granted" : "access denied");
    return Status(body.Grant ? "granted" : "denied");
});

app.Run();

public sealed record GameBody(string? Game, bool Usage, string? Name);

public sealed record CodeBody(string? Code);

public sealed record LinkBody(string? Provider, string? Token);

public sealed record AnswerBody([property: JsonPropertyName("short_code")] string? ShortCode, string? Game, bool Grant);
