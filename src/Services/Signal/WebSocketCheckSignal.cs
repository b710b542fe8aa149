/*
 * Holds a WebSocket open to v1/signal under the backend address in DownloadOptions (https becomes
 * wss) and raises Received for every message that arrives, posted to the synchronization context
 * captured at construction. A closed or failed connection is opened again after a delay that
 * doubles up to MaxDelay and starts over once a connection stands. Cancelling the token ends the
 * loop quietly.
 */
using System.Net.WebSockets;
using GaltaNix.Client.Services.Download;

namespace GaltaNix.Client.Services.Signal;

/// <summary>The backend's live "check again" signal over a WebSocket.</summary>
public sealed class WebSocketCheckSignal : ICheckSignal
{
    /// <summary>The first wait before a connection is tried again.</summary>
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);

    /// <summary>The longest wait between two connection attempts.</summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);

    private readonly DownloadOptions _options;
    private readonly ILauncherLog _log;
    private readonly SynchronizationContext? _context;

    public WebSocketCheckSignal(DownloadOptions options, ILauncherLog log, SynchronizationContext? context)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(log);
        _options = options;
        _log = log;
        _context = context;
    }

    public event EventHandler? Received;

    /// <summary>The signal address, or null without a usable backend address.</summary>
    public Uri? SignalUri => _options.EndpointUri is { } endpoint
        ? new UriBuilder(new Uri(endpoint, "v1/signal")) { Scheme = "wss" }.Uri
        : null;

    /// <summary>Never throws: the caller starts it without awaiting it.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (SignalUri is not { } uri)
        {
            _log.Warning("Check signal off: no usable backend address.");
            return;
        }

        var delay = FirstDelay;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                socket.Options.SetRequestHeader("User-Agent", LauncherHttp.UserAgent.ToString());
                await socket.ConnectAsync(uri, cancellationToken);
                delay = FirstDelay;
                await ReceiveAsync(socket, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException)
            {
                _log.Warning($"Check signal connection lost: {ex.GetType().Name}.");
            }

            try
            {
                await Task.Delay(delay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            delay = delay * 2 < MaxDelay ? delay * 2 : MaxDelay;
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[1024];
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
                return;
            // A long message arrives in parts; only its last part counts as one signal.
            if (result.EndOfMessage)
                Raise();
        }
    }

    private void Raise()
    {
        if (_context is null)
            Received?.Invoke(this, EventArgs.Empty);
        else
            _context.Post(_ => Received?.Invoke(this, EventArgs.Empty), null);
    }
}
