/*
 * The tests' own doubles for the seams the launcher's classes are joined through: a log that
 * keeps what it is told, an in-memory token store where DPAPI is missing, an HTTP handler that
 * answers each request through a function of the test and keeps the requests with their bodies,
 * and a temporary folder that is deleted again.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using GaltaNix.Client.Services;

namespace GaltaNix.Client.Tests.Support;

public sealed class RecordingLog : ILauncherLog
{
    public List<string> Infos { get; } = [];

    public List<string> Warnings { get; } = [];

    public void Info(string message) { lock (Infos) Infos.Add(message); }

    public void Warning(string message) { lock (Warnings) Warnings.Add(message); }
}

public sealed class MemoryTokenStore : ITokenStore
{
    public StoredSignIn? Stored { get; private set; }

    public StoredSignIn? Load() => Stored;

    public void Save(StoredSignIn signIn) => Stored = signIn;

    public void Clear() => Stored = null;
}

/// <summary>A request as the handler saw it, with its body read.</summary>
public sealed record SeenRequest(HttpMethod Method, Uri Uri, string? Authorization, string Body);

public sealed class RoutingHandler(Func<SeenRequest, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<SeenRequest> Requests { get; } = [];

    public HttpClient Client() => new(this, disposeHandler: false);

    public static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        var seen = new SeenRequest(request.Method, request.RequestUri!, request.Headers.Authorization?.ToString(), body);
        lock (Requests) Requests.Add(seen);
        var response = answer(seen);
        response.RequestMessage = request;
        return response;
    }
}

public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("galtanix-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
