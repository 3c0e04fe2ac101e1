// Stand-in for the HMWMC Remote signaling server, which is not part of this repository.
// It pairs an Agent and a Viewer by session ID and PIN on the WebSocket endpoint /ws,
// and hands every other message of one side on to the other, its text unchanged.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using HMWMC.Remote.Shared.DTOs;
using HMWMC.Remote.Shared.Messages;

namespace HMWMC.Remote.SignalingServer;

public sealed class SignalingHub
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<Connection, Session> _sessionsByConnection = new();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var hub = new SignalingHub();
        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await hub.ServeAsync(new Connection(socket));
        });
        return app;
    }

    private async Task ServeAsync(Connection connection)
    {
        try
        {
            while (await connection.ReceiveAsync() is { } text)
                await HandleAsync(connection, text);
        }
        catch (WebSocketException)
        {
            // The client went away without a close: treated as a close.
        }
        finally
        {
            await LeaveAsync(connection);
        }
    }

    private async Task HandleAsync(Connection connection, byte[] text)
    {
        var message = SignalingMessage.FromJson(Encoding.UTF8.GetString(text));
        switch (message?.Type)
        {
            case null:
                return;
            case "create_session":
                await CreateSessionAsync(connection);
                break;
            case "join_session":
                await JoinSessionAsync(connection, message.GetPayload<SessionInfoDto>());
                break;
            case "disconnect":
                await LeaveAsync(connection);
                break;
            default:
                Connection? other;
                lock (_gate)
                    other = _sessionsByConnection.GetValueOrDefault(connection)?.OtherSide(connection);
                if (other is not null)
                    await other.SendAsync(text);
                break;
        }
    }

    private async Task CreateSessionAsync(Connection agent)
    {
        await LeaveAsync(agent);

        Session session;
        lock (_gate)
        {
            string sessionId;
            do
                sessionId = RandomDigits(9);
            while (_sessions.ContainsKey(sessionId));

            session = new Session(sessionId, RandomDigits(6), agent);
            _sessions[sessionId] = session;
            _sessionsByConnection[agent] = session;
        }

        await agent.SendAsync(SignalingMessage.Create("session_created", session.SessionId,
            new SessionInfoDto { SessionId = session.SessionId, Pin = session.Pin }));
    }

    private async Task JoinSessionAsync(Connection viewer, SessionInfoDto? join)
    {
        string? error = null;
        Session? session = null;
        lock (_gate)
        {
            if (join is null || !_sessions.TryGetValue(join.SessionId, out session))
                error = "Unknown session.";
            else if (!string.Equals(session.Pin, join.Pin, StringComparison.Ordinal))
                error = "Wrong PIN.";
            else if (session.Viewer is not null)
                error = "The session already has a viewer.";
            else
            {
                session.Viewer = viewer;
                _sessionsByConnection[viewer] = session;
            }
        }

        if (error is not null)
        {
            await viewer.SendAsync(SignalingMessage.Create("error", join?.SessionId, new ErrorDto { Message = error }));
            return;
        }

        await viewer.SendAsync(SignalingMessage.Create("session_joined", session!.SessionId));
        await session.Agent.SendAsync(SignalingMessage.Create("viewer_joined", session.SessionId));
    }

    /// <summary>Forgets the connection's session and tells its other side.</summary>
    private async Task LeaveAsync(Connection connection)
    {
        Session? session;
        Connection? other;
        lock (_gate)
        {
            if (!_sessionsByConnection.TryGetValue(connection, out session))
                return;

            other = session.OtherSide(connection);
            _sessions.Remove(session.SessionId);
            _sessionsByConnection.Remove(session.Agent);
            if (session.Viewer is not null)
                _sessionsByConnection.Remove(session.Viewer);
        }

        if (other is not null)
            await other.SendAsync(SignalingMessage.Create("disconnect", session.SessionId));
    }

    private static string RandomDigits(int count) =>
        string.Concat(Enumerable.Range(0, count).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));

    private sealed class Session(string sessionId, string pin, Connection agent)
    {
        public string SessionId { get; } = sessionId;
        public string Pin { get; } = pin;
        public Connection Agent { get; } = agent;
        public Connection? Viewer { get; set; }

        public Connection? OtherSide(Connection connection) => connection == Agent ? Viewer : Agent;
    }

    private sealed class Connection(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly byte[] _receiveBuffer = new byte[64 * 1024];

        /// <summary>The next whole message, however many frames it takes; null once the client closes.</summary>
        public async Task<byte[]?> ReceiveAsync()
        {
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(_receiveBuffer.AsMemory(), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return null;
                }

                message.Write(_receiveBuffer, 0, result.Count);
                if (result.EndOfMessage)
                    return message.ToArray();
            }
        }

        public Task SendAsync(SignalingMessage message) => SendAsync(Encoding.UTF8.GetBytes(message.ToJson()));

        /// <summary>One send at a time on this socket; a socket that is gone is skipped.</summary>
        public async Task SendAsync(byte[] text)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(text.AsMemory(), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // The socket went away; its own connection ends its session.
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
