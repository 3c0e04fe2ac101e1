/*
 * Keeps one WebSocket to the signaling server. ConnectAsync creates the socket and, once it opens,
 * starts a loop that gathers frames into whole text messages and raises them. SendAsync serializes
 * each message and writes it while holding a one-at-a-time lock. DisconnectAsync detaches the
 * socket and closes its output. Replacing the socket is guarded by a lock object and writing to it
 * by a semaphore, and the receive loop disposes the socket when it ends.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using HMWMC.Remote.Shared.Messages;

namespace HMWMC.Remote.App.Services;

/// <summary>
/// The WebSocket client of the signaling server: one JSON text message per SignalingMessage.
/// </summary>
public sealed class SignalingService
{
    /// <summary>
    /// Guards the socket and the connect task as a pair, so that concurrent connect and disconnect
    /// calls swap them together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Admits one send or close at a time, because a WebSocket does not allow overlapping sends.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    private Task? _connectTask;

    /// <summary>Raised on the receive thread with the JSON text of each whole message.</summary>
    public event Action<string>? OnMessageReceived;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>Connects; callers that come while a connect is under way share it.</summary>
    public Task ConnectAsync(string url)
    {
        lock (_gate)
        {
            // A new socket is made only on first use, or after the previous attempt has finished
            // without leaving an open socket. A failed or dropped connection is therefore
            // replaced, while a pending or successful attempt is handed back again.
            if (_connectTask is null || (_connectTask.IsCompleted && !IsConnected))
            {
                var socket = new ClientWebSocket();
                _socket = socket;
                _connectTask = ConnectCoreAsync(socket, new Uri(url));
            }

            return _connectTask;
        }
    }

    private async Task ConnectCoreAsync(ClientWebSocket socket, Uri uri)
    {
        await socket.ConnectAsync(uri, CancellationToken.None);
        // Started without awaiting, so that ConnectAsync completes as soon as the socket opens
        // while the loop runs for the life of the socket.
        _ = ReceiveLoopAsync(socket);
    }

    /// <summary>Sends one message at a time, in the order of the calls.</summary>
    public async Task SendAsync(SignalingMessage message)
    {
        // Serialized before taking the lock, so the lock covers only the network write.
        var bytes = Encoding.UTF8.GetBytes(message.ToJson());
        await _sendLock.WaitAsync();
        try
        {
            var socket = _socket;
            // A socket that has dropped or been detached by DisconnectAsync makes the send throw;
            // SessionViewModelBase.SendAsync logs this and returns false.
            if (socket is null || socket.State != WebSocketState.Open)
                throw new InvalidOperationException("Not connected to the signaling server.");

            await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        ClientWebSocket? socket;
        lock (_gate)
        {
            socket = _socket;
            _socket = null;
            // Cleared so that the next ConnectAsync builds a new socket instead of returning the
            // old task.
            _connectTask = null;
        }

        if (socket is null)
            return;

        await _sendLock.WaitAsync();
        try
        {
            // CloseOutputAsync sends the close frame without waiting for the server's reply; the
            // receive loop then sees the server's Close and disposes the socket.
            if (socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            else
                socket.Abort();
        }
        catch (Exception)
        {
            socket.Abort();
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        // Reads take at most 64 KiB at a time, and longer messages are assembled across reads in
        // the stream below.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                // GetBuffer avoids a copy, but its array can be longer than the data, so only
                // Length bytes are decoded. For example, a 102,400-byte message could arrive as
                // reads of 65,536 and 36,864 bytes and be decoded once, after the second read.
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                // Empties the stream for the next message while keeping its capacity.
                message.SetLength(0);
                OnMessageReceived?.Invoke(json);
            }
        }
        catch (Exception)
        {
            // The socket failed or was aborted: the loop ends with it.
        }
        finally
        {
            // Runs however the loop ends, whether on a Close frame, a failure or an abort from
            // DisconnectAsync.
            socket.Dispose();
        }
    }
}
