/*
 * Receives the OAuth redirect on the loopback interface (RFC 8252). Listen opens a TCP listener on
 * 127.0.0.1 at the port given; WaitForCallbackAsync reads each browser request, answers anything
 * but the redirect path with "not found", and answers the redirect with a short page before it
 * hands back the request's query, percent-decoded.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using GaltaNix.Client.Resources;

namespace GaltaNix.Client.Services;

/// <summary>Opens loopback listeners for the OAuth redirect.</summary>
public sealed class LoopbackRedirectListenerFactory : IRedirectListenerFactory
{
    public IRedirectListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        // Throws SocketException when another program holds the port.
        listener.Start();
        return new LoopbackRedirectListener(listener);
    }

    private sealed class LoopbackRedirectListener(TcpListener listener) : IRedirectListener
    {
        // A request line and headers larger than this are no browser redirect.
        private const int MaxRequestBytes = 8 * 1024;

        public async Task<NameValueCollection> WaitForCallbackAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(cancellationToken);
                await using var stream = client.GetStream();
                var target = await ReadTargetAsync(stream, cancellationToken);
                if (target is null || !target.StartsWith('/'))
                {
                    await AnswerAsync(stream, "400 Bad Request", Strings.SignInPageUnexpected, cancellationToken);
                    continue;
                }

                var queryStart = target.IndexOf('?');
                var path = queryStart < 0 ? target : target[..queryStart];
                if (path != "/")
                {
                    await AnswerAsync(stream, "404 Not Found", Strings.SignInPageNotFound, cancellationToken);
                    continue;
                }

                var query = HttpUtility.ParseQueryString(queryStart < 0 ? string.Empty : target[(queryStart + 1)..]);
                var text = query["error"] is null && query["code"] is not null
                    ? Strings.SignInPageSuccess
                    : Strings.SignInPageFailure;
                await AnswerAsync(stream, "200 OK", text, cancellationToken);
                return query;
            }
        }

        public void Dispose() => listener.Stop();

        // The target of a GET request line, or null for anything else.
        private static async Task<string?> ReadTargetAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[MaxRequestBytes];
            var length = 0;
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken);
                if (read == 0)
                {
                    break;
                }
                length += read;
                if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n", StringComparison.Ordinal))
                {
                    break;
                }
            }
            var head = Encoding.ASCII.GetString(buffer, 0, length);
            var line = head.Split("\r\n", 2)[0].Split(' ');
            return line.Length == 3 && line[0] == "GET" ? line[1] : null;
        }

        private static async Task AnswerAsync(NetworkStream stream, string status, string text, CancellationToken cancellationToken)
        {
            var page = Encoding.UTF8.GetBytes(
                $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>GaltaNix</title></head><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>");
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, cancellationToken);
            await stream.WriteAsync(page, cancellationToken);
        }
    }
}
