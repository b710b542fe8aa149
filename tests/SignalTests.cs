/*
 * Tests WebSocketCheckSignal against a WebSocket server of the test's own on 127.0.0.1: TLS with a
 * self-signed certificate that the current user's root store trusts while the test runs, the
 * upgrade handshake done by hand, then one message sent, which must raise Received.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GaltaNix.Client.Services.Download;
using GaltaNix.Client.Services.Signal;
using GaltaNix.Client.Tests.Support;

namespace GaltaNix.Client.Tests;

/// <summary>
/// The test owns both ends of the connection: a TLS WebSocket server it writes by hand and the
/// signal client under test.
/// </summary>
public sealed class SignalTests
{
    /// <summary>
    /// The certificate is made fresh for each run, valid only from a day before now to a day after.
    /// </summary>
    private static X509Certificate2 LoopbackCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=GaltaNix test signal", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        // The loopback IP address in the subject alternative name lets the client's host check
        // pass when it connects to 127.0.0.1.
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // The enhanced key usage extension limits what the certificate may be used for; false
        // marks it non-critical.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>Accepts one connection, answers the upgrade and sends one text message.</summary>
    private static async Task ServeOneMessageAsync(TcpListener listener, X509Certificate2 certificate, CancellationToken cancellationToken)
    {
        using var client = await listener.AcceptTcpClientAsync(cancellationToken);
        await using var tls = new SslStream(client.GetStream());
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, cancellationToken);
        var head = new StringBuilder();
        var one = new byte[1];
        // The header is read one byte at a time, so nothing past the blank line is taken from the
        // TLS stream that the WebSocket then reads. A read returning 0 ends the loop when the
        // client closes.
        while (!head.ToString().EndsWith("\r\n\r\n") && await tls.ReadAsync(one, cancellationToken) == 1)
        {
            head.Append((char)one[0]);
        }
        Assert.StartsWith("GET /v1/signal HTTP/1.1", head.ToString());
        // "Sec-WebSocket-Key:" is 18 characters, so the slice keeps only the key value.
        string key = head.ToString().Split("\r\n").Single(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
        // The accept value is the Base64 SHA-1 of the client's key joined with the fixed GUID the
        // WebSocket handshake defines. A client rejects the upgrade if the value does not match.
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await tls.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), cancellationToken);
        // An infinite keep-alive interval means the server sends no pings of its own.
        using var socket = WebSocket.CreateFromStream(tls, isServer: true, subProtocol: null, keepAliveInterval: Timeout.InfiniteTimeSpan);
        await socket.SendAsync("check"u8.ToArray(), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
        // Held open until the test is done, so the client sees no closed connection first.
        await Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(_ => { });
    }

    [Fact]
    public async Task A_message_from_the_backend_raises_the_signal()
    {
        using var certificate = LoopbackCertificate();
        // Loading from RawData gives a copy without the private key, and that copy is what goes
        // into the root store and is removed again.
        using var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(trusted);
        // Port 0 lets the system choose a free port, which is read back for the endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Every wait in the test, on both sides, is bounded by these 30 seconds.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var log = new RecordingLog();
            // The client is pointed at the local server through the download endpoint.
            var signal = new WebSocketCheckSignal(new DownloadOptions { Endpoint = $"https://127.0.0.1:{port}/" }, log, null);
            // Running continuations asynchronously keeps the test's continuation from running
            // inline on the client's thread inside the Received handler.
            var received = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            signal.Received += (_, _) => received.TrySetResult();

            var server = ServeOneMessageAsync(listener, certificate, stop.Token);
            var running = signal.RunAsync(stop.Token);
            // Unwrap waits on whichever task ends first, so a server or client that fails first
            // surfaces its exception here instead of waiting for a message that never comes.
            await Task.WhenAny(received.Task, server, running).Unwrap().WaitAsync(stop.Token);

            // If the client ended without raising Received, the failure message lists the warnings
            // it logged.
            Assert.True(received.Task.IsCompleted, string.Join("; ", log.Warnings));
            // Cancelling ends the client's run and the server's hold; the server's continuation
            // swallows the cancellation, so awaiting both does not throw.
            stop.Cancel();
            await running;
            await server;
        }
        finally
        {
            // Stopping the listener and removing the certificate happen even when the test fails,
            // so the trusted root does not outlive the run.
            listener.Stop();
            roots.Remove(trusted);
        }
    }
}
