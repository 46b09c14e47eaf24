/*
 * Fixes the byte value that identifies a frame's channel and, on the framework channel, the ushort
 * value that identifies its message type.
 */
namespace SelvaVia.Framework.Protocol
{
    /// <summary>帧所属的传输通道。</summary>
    public enum Channel : byte
    {
        /// <summary>框架消息。</summary>
        Framework = 0,
        /// <summary>游戏消息。</summary>
        Game = 1
    }

    /// <summary>游戏无关的框架级 opcode。</summary>
    public enum FrameworkOpcode : ushort
    {
        /// <summary>
        /// These numbers go on the wire as two little-endian bytes, so renumbering them breaks
        /// interoperability with peers built with the old values.
        /// </summary>
        Heartbeat = 1,
        MatchRequest = 2,
        MatchFound = 3,
        GameInput = 4,
        Snapshot = 5,
        RoomEnd = 6,
        Error = 7,
        GameListRequest = 8,
        GameListResponse = 9,
        RandomMatchRequest = 10,
        MatchAssigned = 11,
        LobbyJoin = 12,
        LobbyState = 13,
        LobbyMove = 14,
        LobbyLeave = 15,
    }
}
