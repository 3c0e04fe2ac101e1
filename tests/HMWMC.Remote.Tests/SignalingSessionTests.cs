using System.Threading.Channels;
using HMWMC.Remote.App.Services;
using HMWMC.Remote.Shared.DTOs;
using HMWMC.Remote.Shared.Messages;
using HMWMC.Remote.SignalingServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace HMWMC.Remote.Tests;

/// <summary>Two SignalingService clients, an Agent and a Viewer, through the signaling server stand-in on loopback.</summary>
public class SignalingSessionTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port; xUnit creates a new class instance for
    /// each test, so each test gets its own server.
    /// </summary>
    private readonly WebApplication _server = SignalingHub.Build(["--urls", "http://127.0.0.1:0"]);
    private string _url = string.Empty;

    public async Task InitializeAsync()
    {
        await _server.StartAsync();
        // Urls is read after StartAsync so that it gives the bound address, and Single expects
        // exactly one; the scheme becomes ws and /ws is the hub's endpoint.
        _url = _server.Urls.Single().Replace("http://", "ws://") + "/ws";
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task AgentAndViewerGoThroughAWholeSession()
    {
        var agent = new Client();
        // SelectAgent connects twice at once: both calls share one connection.
        var connecting = agent.Service.ConnectAsync(_url);
        // The second call, made while the first is still pending, must return the very same Task
        // instance.
        Assert.Same(connecting, agent.Service.ConnectAsync(_url));
        await connecting;
        var viewer = await ConnectAsync();

        await agent.Service.SendAsync(SignalingMessage.Create("create_session", null));
        var created = await agent.NextAsync();
        Assert.Equal("session_created", created.Type);
        var session = created.GetPayload<SessionInfoDto>()!;
        Assert.Matches("^[0-9]+$", session.SessionId);
        Assert.Matches("^[0-9]+$", session.Pin);

        // Picks a PIN that cannot match: for a PIN of 000000 it sends 111111, otherwise it sends
        // 000000.
        var wrongPin = session.Pin == "000000" ? "111111" : "000000";
        await viewer.Service.SendAsync(SignalingMessage.Create("join_session", session.SessionId,
            new SessionInfoDto { SessionId = session.SessionId, Pin = wrongPin }));
        var error = await viewer.NextAsync();
        Assert.Equal("error", error.Type);
        Assert.Equal("Wrong PIN.", error.GetPayload<ErrorDto>()?.Message);

        // The same viewer joins again after the refusal, so the test expects a failed join to
        // leave nothing that blocks a later one.
        await JoinAsync(agent, viewer, session);

        // The text has non-ASCII letters and a CRLF, and the check compares raw JSON, so the relay
        // must pass the text on byte for byte.
        var text = SignalingMessage.Create("clipboard_text_sync", null, new ClipboardTextSyncDto { Text = "Grüße\r\nzwei", Signature = "AB12" });
        await agent.Service.SendAsync(text);
        Assert.Equal(text.ToJson(), await viewer.NextTextAsync());

        await agent.Service.SendAsync(SignalingMessage.Create("disconnect", session.SessionId));
        var disconnect = await viewer.NextAsync();
        Assert.Equal("disconnect", disconnect.Type);
        Assert.Equal(session.SessionId, disconnect.SessionId);
    }

    [Fact]
    public async Task ChunksSentBackToBackArriveWholeAndInOrder()
    {
        var (agent, viewer) = await OpenSessionAsync();
        // Base64 of 256 KiB is 349,528 characters, larger than the server's 64 KiB receive buffer,
        // so each message takes several reads; ToList builds the messages once, so the objects
        // that are sent are the ones compared.
        var data = new byte[256 * 1024];
        var chunks = Enumerable.Range(0, 4).Select(index =>
        {
            Random.Shared.NextBytes(data);
            return SignalingMessage.Create("file_transfer_item_chunk", null, new FileTransferItemChunkDto
            {
                TransferId = "t1",
                ItemId = "i1",
                ChunkIndex = index,
                DataBase64 = Convert.ToBase64String(data)
            });
        }).ToList();

        // As PeerFileTransferService does: each send started without awaiting the one before.
        await Task.WhenAll(chunks.Select(agent.Service.SendAsync).ToList());

        // Comparing the chunks in list order catches a split, an interleaved or a reordered
        // message.
        foreach (var chunk in chunks)
            Assert.Equal(chunk.ToJson(), await viewer.NextTextAsync());
    }

    [Fact]
    public async Task ClosingTheConnectionEndsTheSessionForTheOtherSide()
    {
        var (agent, viewer) = await OpenSessionAsync();

        await viewer.Service.DisconnectAsync();

        Assert.False(viewer.Service.IsConnected);
        // The viewer only closes its connection, yet the agent still expects disconnect, sent by
        // the server to the other side when a session ends.
        Assert.Equal("disconnect", (await agent.NextAsync()).Type);
    }

    private async Task<Client> ConnectAsync()
    {
        var client = new Client();
        await client.Service.ConnectAsync(_url);
        return client;
    }

    private async Task<(Client Agent, Client Viewer)> OpenSessionAsync()
    {
        var agent = await ConnectAsync();
        var viewer = await ConnectAsync();
        await agent.Service.SendAsync(SignalingMessage.Create("create_session", null));
        // The first reply after create_session is taken as session_created; its payload supplies
        // the ID and PIN for the join.
        await JoinAsync(agent, viewer, (await agent.NextAsync()).GetPayload<SessionInfoDto>()!);
        return (agent, viewer);
    }

    /// <summary>The viewer joins: it hears session_joined, the agent viewer_joined, both with the session's ID.</summary>
    private static async Task JoinAsync(Client agent, Client viewer, SessionInfoDto session)
    {
        // The whole SessionInfoDto, ID and PIN, is the join payload; the ID also goes in the
        // envelope.
        await viewer.Service.SendAsync(SignalingMessage.Create("join_session", session.SessionId, session));
        var joined = await viewer.NextAsync();
        Assert.Equal("session_joined", joined.Type);
        Assert.Equal(session.SessionId, joined.SessionId);
        var viewerJoined = await agent.NextAsync();
        Assert.Equal("viewer_joined", viewerJoined.Type);
        Assert.Equal(session.SessionId, viewerJoined.SessionId);
    }

    private sealed class Client
    {
        /// <summary>
        /// Unbounded, so TryWrite from the receive callback neither fails nor blocks, however
        /// slowly a test reads.
        /// </summary>
        private readonly Channel<string> _inbox = Channel.CreateUnbounded<string>();

        public Client()
        {
            // The handler is attached before any ConnectAsync, so no message can arrive before it
            // is listening.
            Service.OnMessageReceived += json => _inbox.Writer.TryWrite(json);
        }

        public SignalingService Service { get; } = new();

        /// <summary>
        /// WaitAsync turns a message that never comes into a TimeoutException after ten seconds.
        /// </summary>
        public async Task<string> NextTextAsync() => await _inbox.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        public async Task<SignalingMessage> NextAsync() => SignalingMessage.FromJson(await NextTextAsync())!;
    }
}
