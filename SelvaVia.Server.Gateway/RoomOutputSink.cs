/*
 * Sends game-channel frames to a room's players through their current session connections; players
 * with no connection are skipped.
 */
using SelvaVia.Framework;
using SelvaVia.Framework.Protocol;
using SelvaVia.Server.Host;

namespace SelvaVia.Server.Gateway;

/// <summary>RoomCtx 的广播/单播出口：按房间玩家列表查会话后编码下行帧。</summary>
public sealed class RoomOutputSink : IRoomOutput
{
    private readonly string _roomId;
    private readonly IReadOnlyList<int> _players;
    private readonly SessionManager _sessions;

    public RoomOutputSink(string roomId, IReadOnlyList<int> players, SessionManager sessions)
    {
        _roomId = roomId; _players = players; _sessions = sessions;
    }

    public void Broadcast(NetMessage message)
    {
        // Encoded once, and the same array is queued to every player.
        var bytes = FrameCodec.Encode(new Frame(Channel.Game, message.Opcode, message.Payload));
        foreach (var pid in _players)
            _sessions.GetConnection(pid)?.Send(bytes);
    }

    public void SendTo(int playerId, NetMessage message)
    {
        var conn = _sessions.GetConnection(playerId);
        // When no connection exists, the null-conditional call skips encoding entirely.
        conn?.Send(FrameCodec.Encode(new Frame(Channel.Game, message.Opcode, message.Payload)));
    }
}
