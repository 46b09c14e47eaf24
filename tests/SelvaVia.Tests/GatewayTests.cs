/*
 * Checks the gateway. Inside a ServerLoop it covers lobby broadcasts, dropping malformed payloads
 * and random matching. Through a real GameServerHost on loopback it covers the websocket message
 * limit, account endpoints with token-checked websocket upgrades, UDP LAN discovery and static
 * file serving. Each host test stops its host in a finally block, so a failed assert does not
 * leave sockets open.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using SelvaVia.Framework.Protocol;
using SelvaVia.Server.Gateway;
using Xunit;

namespace SelvaVia.Tests;

public class GatewayTests
{
    [Fact]
    public void LobbyJoinMoveAndDisconnectReachLobbyPlayers()
    {
        ServerLoop loop = Wire.Loop(Wire.TempDir());
        Recorder a = Wire.Connect(loop, 1), b = Wire.Connect(loop, 2);
        // An empty name and figure 0 are replaced by the defaults the asserts expect: "P1" and
        // figure 1.
        Wire.Send(loop, 1, FrameworkOpcode.LobbyJoin, new LobbyJoinMsg { Name = "", Figure = 0 }.Encode());
        Wire.Send(loop, 2, FrameworkOpcode.LobbyJoin, new LobbyJoinMsg { Name = "Bob", Figure = 3 }.Encode());
        loop.DrainAndTick(0.1f);
        foreach (Recorder r in new[] { a, b })
        {
            List<LobbyPlayerMsg> players = LobbyStateMsg.Decode(r.Of(FrameworkOpcode.LobbyState).Last()).Players;
            Assert.Equal(new[] { 1, 2 }, players.Select(p => p.PlayerId));
            Assert.Equal(("P1", 1), (players[0].Name, players[0].Figure));
            Assert.Equal(("Bob", 3), (players[1].Name, players[1].Figure));
        }

        // The body names player 1, yet the broadcast carries 2. The server stamps the sender's own
        // id onto a move.
        Wire.Send(loop, 2, FrameworkOpcode.LobbyMove, new LobbyMoveMsg { PlayerId = 1, X = 4f, Moving = true }.Encode());
        loop.DrainAndTick(0.1f);
        foreach (Recorder r in new[] { a, b })
        {
            // The sender gets its own move back along with the others.
            LobbyMoveMsg move = LobbyMoveMsg.Decode(Assert.Single(r.Of(FrameworkOpcode.LobbyMove)));
            Assert.Equal((2, 4f, true), (move.PlayerId, move.X, move.Moving));
        }

        loop.Submit(new DisconnectCommand { PlayerId = 1, Connection = a });
        loop.DrainAndTick(0.1f);
        // The dropped player leaves the lobby list, and the one who stayed keeps the X set by its
        // earlier move.
        LobbyPlayerMsg left = Assert.Single(LobbyStateMsg.Decode(b.Of(FrameworkOpcode.LobbyState).Last()).Players);
        Assert.Equal((2, 4f), (left.PlayerId, left.X));
    }

    [Fact]
    public void TruncatedFrameworkPayloadsAreDroppedAndTheLoopGoesOn()
    {
        ServerLoop loop = Wire.Loop(Wire.FighterRoot(1));
        Recorder a = Wire.Connect(loop, 1);
        Wire.Send(loop, 1, FrameworkOpcode.LobbyJoin, new LobbyJoinMsg { Name = "Ann", Figure = 2 }.Encode());
        // Each opcode gets two bytes, too short for its message, so decoding fails and the frame
        // is dropped.
        foreach (FrameworkOpcode op in new[] { FrameworkOpcode.MatchRequest, FrameworkOpcode.LobbyJoin, FrameworkOpcode.LobbyMove })
            Wire.Send(loop, 1, op, new byte[] { 5, (byte)'f' });
        // The heartbeat is echoed back with its payload unchanged, which shows the loop kept
        // running after the bad frames.
        Wire.Send(loop, 1, FrameworkOpcode.Heartbeat, new byte[] { 9 });
        loop.DrainAndTick(0.1f);
        Assert.Equal(new byte[] { 9 }, Assert.Single(a.Of(FrameworkOpcode.Heartbeat)));
        // Only the valid join produced a lobby state; the broken LobbyJoin sent nothing.
        Assert.Equal("Ann", Assert.Single(LobbyStateMsg.Decode(Assert.Single(a.Of(FrameworkOpcode.LobbyState))).Players).Name);
        Assert.Empty(a.Of(FrameworkOpcode.LobbyMove));
    }

    [Fact]
    public async Task OverlongMessageClosesTheConnectionWithMessageTooBig()
    {
        var host = new GameServerHost();
        await host.StartAsync(Wire.TempDir(), 10);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var ws = new ClientWebSocket();
            // Without authentication configured, the pid query parameter names the player.
            await ws.ConnectAsync(new Uri(host.WsBaseUrl + "/ws?pid=1"), cts.Token);
            byte[] chunk = new byte[Connection.MaxMessageBytes / 16];
            // Sixteen fragments sent without ending the message bring it up to the limit. One more
            // byte goes over it, and the server closes with MessageTooBig instead of waiting for
            // the end.
            for (int i = 0; i < 16; i++) await ws.SendAsync(chunk, WebSocketMessageType.Binary, false, cts.Token);
            await ws.SendAsync(new byte[1], WebSocketMessageType.Binary, false, cts.Token);
            WebSocketReceiveResult r = await ws.ReceiveAsync(new byte[1024], cts.Token);
            Assert.Equal((WebSocketMessageType.Close, WebSocketCloseStatus.MessageTooBig), (r.MessageType, r.CloseStatus));
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public void RandomMatchAssignsAPublishedGameAndQueuesOrErrsWhenNone()
    {
        ServerLoop loop = Wire.Loop(Wire.TempDir());
        Recorder a = Wire.Connect(loop, 1);
        // With no published games, a random match request gets error code 1 and no assignment.
        Wire.Send(loop, 1, FrameworkOpcode.RandomMatchRequest, Array.Empty<byte>());
        loop.DrainAndTick(0.1f);
        ErrorMsg err = ErrorMsg.Decode(Assert.Single(a.Of(FrameworkOpcode.Error)));
        Assert.Equal((1, "no minigame available"), (err.Code, err.Message));
        Assert.Empty(a.Of(FrameworkOpcode.MatchAssigned));

        loop = Wire.Loop(Wire.FighterRoot(1));
        Recorder[] players = { Wire.Connect(loop, 1), Wire.Connect(loop, 2) };
        foreach (Recorder p in players) Wire.Send(loop, p.PlayerId, FrameworkOpcode.RandomMatchRequest, Array.Empty<byte>());
        loop.DrainAndTick(0.1f);
        foreach (Recorder p in players)
        {
            // Each player is told which game it was given, fighter3d version 1, and is also
            // matched into a room on the same tick.
            MatchAssignedMsg assigned = MatchAssignedMsg.Decode(Assert.Single(p.Of(FrameworkOpcode.MatchAssigned)));
            Assert.Equal(("fighter3d", 1), (assigned.GameId, assigned.Version));
            Assert.Single(p.Of(FrameworkOpcode.MatchFound));
        }
    }

    /// <summary>
    /// Returns the HTTP status of the upgrade attempt: 101 on success, or the rejection code when
    /// ConnectAsync throws. CollectHttpResponseDetails is what makes that status readable after a
    /// failed handshake.
    /// </summary>
    private static async Task<HttpStatusCode> WsStatus(GameServerHost host, string query)
    {
        using var ws = new ClientWebSocket();
        ws.Options.CollectHttpResponseDetails = true;
        try { await ws.ConnectAsync(new Uri(host.WsBaseUrl + "/ws?" + query), CancellationToken.None); }
        catch (WebSocketException) { }
        return ws.HttpStatusCode;
    }

    [Fact]
    public async Task AccountsRegisterLoginAndTokenOnWs()
    {
        string dir = Wire.TempDir();
        var host = new GameServerHost();
        // An auth secret and an account database switch the host to token-based websocket access.
        await host.StartAsync(dir, 10, authSecret: new byte[32], authDbPath: Path.Combine(dir, "accounts.db"));
        try
        {
            // The HTTP endpoints share the websocket host and port, so only the scheme changes.
            using var http = new HttpClient { BaseAddress = new Uri(host.WsBaseUrl.Replace("ws://", "http://")) };
            Task<HttpResponseMessage> Post(string path, string user, string pwd) =>
                http.PostAsJsonAsync(path, new { username = user, password = pwd });

            HttpResponseMessage reg = await Post("/register", "Alice", "s3cret");
            Assert.Equal(HttpStatusCode.OK, reg.StatusCode);
            var issued = (await reg.Content.ReadFromJsonAsync<SelvaVia.Server.Auth.AuthEndpoints.AuthResponse>())!;
            // A token from /register is accepted for the websocket upgrade.
            Assert.Equal(HttpStatusCode.SwitchingProtocols, await WsStatus(host, "token=" + Uri.EscapeDataString(issued.token!)));

            // Usernames compare without case, so "ALICE" clashes with "Alice".
            Assert.Equal(HttpStatusCode.Conflict, (await Post("/register", "ALICE", "other")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post("/login", "alice", "wrong")).StatusCode);
            // An empty password is rejected as a bad request instead of creating an account.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("/register", "bob", "")).StatusCode);
            HttpResponseMessage login = await Post("/login", "alice", "s3cret");
            // Logging in again gives the same player id that registration gave.
            Assert.Equal(issued.pid, (await login.Content.ReadFromJsonAsync<SelvaVia.Server.Auth.AuthEndpoints.AuthResponse>())!.pid);
            Assert.Equal(HttpStatusCode.Unauthorized, await WsStatus(host, "token=v1.1.99999999999.AAAA"));
        }
        finally { await host.StopAsync(); }

        // A second host on the same directory without auth accepts a bare pid and rejects a
        // request that has none.
        var open = new GameServerHost();
        await open.StartAsync(dir, 10);
        try
        {
            Assert.Equal(HttpStatusCode.SwitchingProtocols, await WsStatus(open, "pid=7"));
            Assert.Equal(HttpStatusCode.BadRequest, await WsStatus(open, "name=x"));
        }
        finally { await open.StopAsync(); }
    }

    [Fact]
    public async Task LanDiscoveryAnswersOnlyTheRightToken()
    {
        var host = new GameServerHost();
        // Port 0 lets the system choose; the test reads the real port back from DevDiscoveryPort.
        await host.StartAsync(Wire.TempDir(), 10, devDiscoveryToken: "dev-tok", devDiscoveryPort: 0,
            advertiseResourceBaseUrl: "http://127.0.0.1:15081/");
        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var target = new IPEndPoint(IPAddress.Loopback, host.DevDiscoveryPort);
            // Sends one discovery query and waits up to a second; null means the host stayed
            // silent.
            async Task<UdpReceiveResult?> Ask(string token)
            {
                byte[] q = DevDiscoveryCodec.EncodeQuery(new DevDiscoveryQuery { ProtoVersion = 1, Nonce = 4242, Token = token });
                await udp.SendAsync(q, q.Length, target);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                try { return await udp.ReceiveAsync(cts.Token); } catch (OperationCanceledException) { return null; }
            }

            // A wrong token gets no reply at all, not an error message.
            Assert.Null(await Ask("wrong"));
            UdpReceiveResult? got = await Ask("dev-tok");
            Assert.True(DevDiscoveryCodec.TryDecodeReply(got!.Value.Buffer, out DevDiscoveryReply reply));
            Assert.Equal(host.WsBaseUrl + "/ws", reply.GatewayUrl);
            // The reply echoes the query's nonce and carries the advertised resource URL
            // unchanged.
            Assert.Equal(("http://127.0.0.1:15081/", 4242u), (reply.ResourceBaseUrl, reply.Nonce));
        }
        finally { await host.StopAsync(); }
    }

    [Fact]
    public async Task CdnServesFilesUnderRoot()
    {
        string root = Wire.TempDir();
        Directory.CreateDirectory(Path.Combine(root, "minigame", "g", "1"));
        // Writes a manifest file to check that the server returns its bytes unchanged.
        File.WriteAllText(Path.Combine(root, "minigame", "g", "1", "files.txt"), "{'a','b',1},\n");
        // Port 0 again; HttpBaseUrl gives the address actually bound.
        var cdn = new StaticFileServer(root, 0);
        await cdn.StartAsync();
        try
        {
            using var http = new HttpClient();
            // Paths below the root map directly to URL paths.
            Assert.Equal("{'a','b',1},\n", await http.GetStringAsync(cdn.HttpBaseUrl + "/minigame/g/1/files.txt"));
        }
        finally { await cdn.StopAsync(); }
    }
}
