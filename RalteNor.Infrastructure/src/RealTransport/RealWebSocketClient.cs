/*
 * Holds one WebSocket connection to a session endpoint and raises events for what arrives on it.
 * ConnectAsync replaces any previous socket and opens a new one with the session, role and escaped
 * token in the query string. It then starts a background receive loop tied to a linked
 * cancellation source. The loop turns JSON messages of type presence into PresenceChanged calls
 * and passes every other text to MessageReceived, ending on a close frame, on cancellation or on a
 * socket error. DisconnectAsync stops the loop and attempts a normal close, and Dispose cancels
 * and releases both objects.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalteNor.Infrastructure.RealTransport;

/// <summary>
/// WebSocket client for real-time peer presence and transfer status notifications.
/// Connects to the ArxRelay WebSocket endpoint.
/// </summary>
[Obsolete("Server has no WebSocket endpoint. Use HTTP-polling via RealRendezvousClient.CheckPresenceAsync instead.")]
public sealed class RealWebSocketClient : IDisposable
{
    private readonly string _serverBaseUrl;
    private ClientWebSocket? _ws;
    /// <summary>
    /// Cancels the current receive loop. It is recreated on every connect and linked to the
    /// caller's token.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The arguments are the aOnline and bOnline flags from a presence message, in that order.
    /// </summary>
    public event Action<bool, bool>? PresenceChanged;
    public event Action<string>? MessageReceived;

    public bool IsConnected => _ws?.State == WebSocketState.Open;

    public RealWebSocketClient(string serverBaseUrl)
    {
        _serverBaseUrl = serverBaseUrl.TrimEnd('/');
    }

    public async Task ConnectAsync(string sessionId, string role, string token,
        CancellationToken cancellationToken = default)
    {
        // The old socket is disposed and its loop cancelled before new objects replace them.
        _ws?.Dispose();
        _cts?.Cancel();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _ws = new ClientWebSocket();
        var wsUrl = _serverBaseUrl
            .Replace("https://", "wss://")
            .Replace("http://", "ws://");

        var uri = new Uri($"{wsUrl}/v1/ws/{sessionId}?role={role}&token={Uri.EscapeDataString(token)}");
        await _ws.ConnectAsync(uri, cancellationToken);

        // The loop is not awaited, so ConnectAsync returns once the handshake completes.
        _ = Task.Run(() => ReceiveLoopAsync(_cts.Token), _cts.Token);
    }

    public async Task SendAsync(string message, CancellationToken cancellationToken = default)
    {
        if (_ws?.State != WebSocketState.Open)
            throw new InvalidOperationException("WebSocket is not connected.");

        var bytes = Encoding.UTF8.GetBytes(message);
        await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Each ReceiveAsync reads at most 4096 bytes, and only result.Count bytes are decoded.
        var buffer = new byte[4096];
        try
        {
            while (_ws?.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                var text = Encoding.UTF8.GetString(buffer, 0, result.Count);

                // Parse presence event
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    // Only a type field equal to presence is routed to PresenceChanged. Valid JSON
                    // of any other shape falls through to MessageReceived.
                    if (root.TryGetProperty("type", out var typeProp) &&
                        typeProp.GetString() == "presence")
                    {
                        var aOnline = root.GetProperty("aOnline").GetBoolean();
                        var bOnline = root.GetProperty("bOnline").GetBoolean();
                        PresenceChanged?.Invoke(aOnline, bOnline);
                        // The continue skips the raw-text event, so a presence message is reported
                        // once.
                        continue;
                    }
                }
                catch (JsonException)
                {
                    // Not a JSON message, treat as raw
                }

                // Text that is not JSON also reaches this point, after its JsonException is
                // swallowed.
                MessageReceived?.Invoke(text);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (WebSocketException)
        {
            // Connection lost
        }
    }

    public async Task DisconnectAsync()
    {
        _cts?.Cancel();
        if (_ws?.State == WebSocketState.Open)
        {
            try
            {
                // CancellationToken.None is used so that the close handshake is not aborted by the
                // source that was just cancelled.
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye",
                    CancellationToken.None);
            }
            catch
            {
                // Best effort
            }
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _ws?.Dispose();
        _cts?.Dispose();
    }
}
