/*
 * Unit tests for the shared building blocks: PacketReader bounds, the discovery codec, frame and
 * message round trips, DeterministicRandom, TokenService and AccountStore.
 */
using System.Text;
using SelvaVia.Framework;
using SelvaVia.Framework.Protocol;
using SelvaVia.Server.Auth;
using Xunit;

namespace SelvaVia.Tests;

public class RulesTests
{
    [Fact]
    public void PacketReaderRefusesReadsPastEndAndOverlongVarints()
    {
        // One byte cannot fill a UInt16, so the read throws FormatException instead of reading
        // past the end.
        Assert.Throws<FormatException>(() => new PacketReader(new byte[] { 1 }).ReadUInt16());
        // The length prefix asks for 5 bytes but only 2 follow.
        Assert.Throws<FormatException>(() => new PacketReader(new byte[] { 5, 1, 2 }).ReadBytes());
        Assert.Throws<FormatException>(() => new PacketReader(new byte[] { 3, (byte)'a' }).ReadString());
        // Five continuation bytes already use up a 32-bit varint's five-byte limit, so a sixth
        // byte is refused.
        Assert.Throws<FormatException>(() => new PacketReader(new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x01 }).ReadVarUInt());
        // A fifth byte can hold only 4 more bits (28 + 4 = 32). 0x1F would set a bit above 32,
        // while 0x0F fills exactly uint.MaxValue.
        Assert.Throws<FormatException>(() => new PacketReader(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x1F }).ReadVarUInt());
        Assert.Equal(uint.MaxValue, new PacketReader(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x0F }).ReadVarUInt());
    }

    [Fact]
    public void DiscoveryCodecRejectsNoiseAndQueryAsReply()
    {
        Assert.False(DevDiscoveryCodec.TryDecodeQuery(new byte[] { 1, 2, 3 }, out _));
        // A null buffer gives false instead of throwing.
        Assert.False(DevDiscoveryCodec.TryDecodeReply(null!, out _));
        byte[] query = DevDiscoveryCodec.EncodeQuery(new DevDiscoveryQuery { ProtoVersion = 1, Nonce = 9, Token = "t" });
        // Query bytes are not accepted as a reply, so the two packet kinds can be told apart.
        Assert.False(DevDiscoveryCodec.TryDecodeReply(query, out _));
        // Dropping the last byte makes the query fail to decode.
        Assert.False(DevDiscoveryCodec.TryDecodeQuery(query[..^1], out _));
        Assert.True(DevDiscoveryCodec.TryDecodeQuery(query, out DevDiscoveryQuery q));
        Assert.Equal((9u, "t"), (q.Nonce, q.Token));
    }

    [Fact]
    public void FramesAndFrameworkMessagesRoundTrip()
    {
        var found = new MatchFoundMsg { RoomId = "r7", Version = 2, SelfPlayerId = -3 };
        found.Players.Add(new PlayerInfo { PlayerId = -3, Name = "玩家", IsAI = false });
        found.Players.Add(new PlayerInfo { PlayerId = -1, Name = "AI", IsAI = true });
        // Opcode 65535, the ushort maximum, passes through the frame header unchanged.
        Frame f = FrameCodec.Decode(FrameCodec.Encode(new Frame(Channel.Game, 65535, found.Encode())));
        Assert.Equal((Channel.Game, (ushort)65535), (f.Channel, f.Opcode));
        MatchFoundMsg back = MatchFoundMsg.Decode(f.Payload);
        Assert.Equal(("r7", 2, -3), (back.RoomId, back.Version, back.SelfPlayerId));
        // Negative player ids and non-ASCII names survive the round trip.
        Assert.Equal(new[] { (-3, "玩家", false), (-1, "AI", true) }, back.Players.Select(p => (p.PlayerId, p.Name, p.IsAI)));

        // long.MinValue checks that the full signed range survives.
        Assert.Equal(long.MinValue, HeartbeatMsg.Decode(new HeartbeatMsg { ClientTimeMs = long.MinValue }.Encode()).ClientTimeMs);
        RoomEndMsg end = RoomEndMsg.Decode(new RoomEndMsg { WinnerPlayerId = 5, ResultBlob = new byte[] { 1, 2 } }.Encode());
        Assert.Equal(5, end.WinnerPlayerId);
        Assert.Equal(new byte[] { 1, 2 }, end.ResultBlob);
        var list = new GameListResponseMsg();
        list.Games.Add(new GameInfoMsg { GameId = "g", Version = 3, DisplayName = "G", MinPlayers = 2, MaxPlayers = 4 });
        GameInfoMsg g = Assert.Single(GameListResponseMsg.Decode(list.Encode()).Games);
        Assert.Equal(("g", 3, "G", 2, 4), (g.GameId, g.Version, g.DisplayName, g.MinPlayers, g.MaxPlayers));
    }

    [Fact]
    public void DeterministicRandomRepeatsPerSeedAndStaysInBound()
    {
        var a = new DeterministicRandom(42);
        var b = new DeterministicRandom(42);
        var other = new DeterministicRandom(43);
        // 200 draws are enough to show the sequence repeats per seed and reaches every value.
        int[] seqA = Enumerable.Range(0, 200).Select(_ => a.Next(3)).ToArray();
        Assert.Equal(seqA, Enumerable.Range(0, 200).Select(_ => b.Next(3)).ToArray());
        Assert.NotEqual(seqA, Enumerable.Range(0, 200).Select(_ => other.Next(3)).ToArray());
        Assert.All(seqA, v => Assert.InRange(v, 0, 2));
        Assert.Equal(new[] { 0, 1, 2 }, seqA.Distinct().OrderBy(v => v));
        // A bound of 0 is out of range and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => a.Next(0));
    }

    [Fact]
    public void TokenServiceRefusesTamperedOrExpiredTokens()
    {
        var tokens = new TokenService(Encoding.UTF8.GetBytes("0123456789abcdef0123"));
        string good = tokens.Issue(17, TimeSpan.FromMinutes(5));
        Assert.True(tokens.Verify(good, out int pid));
        Assert.Equal(17, pid);
        // Changing the player id inside a token breaks its check.
        Assert.False(tokens.Verify(good.Replace("v1.17.", "v1.18."), out _));
        // A service built from a different secret rejects the token.
        Assert.False(new TokenService(new byte[16]).Verify(good, out _));
        // A negative lifetime issues a token that has already expired.
        Assert.False(tokens.Verify(tokens.Issue(17, TimeSpan.FromSeconds(-5)), out _));
        Assert.False(tokens.Verify("garbage", out _));
    }

    [Fact]
    public void AccountStoreVerifiesCaseInsensitivelyAndKeepsNoPassword()
    {
        using var store = new AccountStore(Path.Combine(Wire.TempDir(), "a.db"));
        int id = store.CreateAccount("Carol", "hunter2-password");
        Assert.Equal(id, store.VerifyCredentials("cAROL", "hunter2-password"));
        // Passwords are case-sensitive even though usernames are not.
        Assert.Null(store.VerifyCredentials("carol", "Hunter2-password"));
        Assert.Null(store.VerifyCredentials("nobody", "hunter2-password"));
        Assert.Throws<DuplicateUsernameException>(() => store.CreateAccount("CAROL", "x"));
        // The raw database bytes never contain the password text.
        Assert.False(store.DebugRawContains(Encoding.UTF8.GetBytes("hunter2")));
    }
}
