/*
 * Defines message bodies as fixed, ordered field sequences. Most classes pair an Encode that fills
 * a fresh PacketWriter with a static Decode that reads the fields back in the same order, so the
 * two must change together. Null strings and byte arrays are written with length 0 and decode as
 * empty values, never null. LobbyPlayerMsg instead reads and writes through a reader or writer
 * shared with LobbyStateMsg.
 */
using System.Collections.Generic;

namespace SelvaVia.Framework.Protocol
{
    // ---- 框架消息体：明确的有序字段序列化（显式版本化）----

    public sealed class HeartbeatMsg
    {
        /// <summary>
        /// Written as a zigzag varlong, so small magnitudes of either sign stay short. For example,
        /// 1000 maps to 2000 and takes 2 bytes.
        /// </summary>
        public long ClientTimeMs;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            w.WriteVarLong(ClientTimeMs);
            return w.ToArray();
        }

        public static HeartbeatMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new HeartbeatMsg { ClientTimeMs = r.ReadVarLong() };
        }
    }

    public sealed class MatchRequestMsg
    {
        public string GameId;
        public int Version;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            w.WriteString(GameId);
            // Version is zigzag-encoded, so 1 travels as the single byte 2.
            w.WriteVarInt(Version);
            return w.ToArray();
        }

        public static MatchRequestMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new MatchRequestMsg
            {
                GameId = r.ReadString(),
                Version = r.ReadVarInt()
            };
        }
    }

    public sealed class MatchFoundMsg
    {
        public string RoomId;
        public int Version;
        public int SelfPlayerId;
        public List<PlayerInfo> Players = new List<PlayerInfo>();

        public byte[] Encode()
        {
            var w = new PacketWriter();
            w.WriteString(RoomId);
            w.WriteVarInt(Version);
            w.WriteVarInt(SelfPlayerId);
            // The player count precedes the entries as a varuint, and Decode reads exactly that
            // many entries.
            w.WriteVarUInt((uint)Players.Count);
            foreach (var p in Players)
            {
                w.WriteVarInt(p.PlayerId);
                w.WriteString(p.Name);
                // IsAI is one byte, and Decode treats any nonzero byte as true.
                w.WriteBool(p.IsAI);
            }
            return w.ToArray();
        }

        public static MatchFoundMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            var m = new MatchFoundMsg
            {
                RoomId = r.ReadString(),
                Version = r.ReadVarInt(),
                SelfPlayerId = r.ReadVarInt()
            };
            // A count larger than the data can hold ends in FormatException, because each entry
            // needs at least three bytes: a varint, a string length and a bool.
            uint count = r.ReadVarUInt();
            for (uint i = 0; i < count; i++)
            {
                m.Players.Add(new PlayerInfo
                {
                    PlayerId = r.ReadVarInt(),
                    Name = r.ReadString(),
                    IsAI = r.ReadBool()
                });
            }
            return m;
        }
    }

    /// <summary>服务器游戏目录中的一项（GameListResponse 的单项）。</summary>
    public sealed class GameInfoMsg
    {
        public string GameId;
        public int Version;
        public string DisplayName;
        public int MinPlayers;
        public int MaxPlayers;
    }

    /// <summary>列出服务器上全部已注册游戏（不进队列，纯查询）。</summary>
    public sealed class GameListResponseMsg
    {
        /// <summary>
        /// Starts empty, so a fresh instance encodes as the single byte 0.
        /// </summary>
        public List<GameInfoMsg> Games = new List<GameInfoMsg>();

        public byte[] Encode()
        {
            var w = new PacketWriter();
            w.WriteVarUInt((uint)Games.Count);
            foreach (var g in Games)
            {
                w.WriteString(g.GameId);
                w.WriteVarInt(g.Version);
                w.WriteString(g.DisplayName);
                w.WriteVarInt(g.MinPlayers);
                w.WriteVarInt(g.MaxPlayers);
            }
            return w.ToArray();
        }

        public static GameListResponseMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            var m = new GameListResponseMsg();
            // Each entry needs at least five bytes, so a count beyond the data runs past the end
            // and throws.
            uint count = r.ReadVarUInt();
            for (uint i = 0; i < count; i++)
            {
                m.Games.Add(new GameInfoMsg
                {
                    GameId = r.ReadString(),
                    Version = r.ReadVarInt(),
                    DisplayName = r.ReadString(),
                    MinPlayers = r.ReadVarInt(),
                    MaxPlayers = r.ReadVarInt()
                });
            }
            return m;
        }
    }

    /// <summary>随机匹配结果：告知客户端开始加载哪一款游戏。</summary>
    public sealed class MatchAssignedMsg
    {
        public string GameId;
        public int Version;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            w.WriteString(GameId);
            w.WriteVarInt(Version);
            return w.ToArray();
        }

        public static MatchAssignedMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new MatchAssignedMsg { GameId = r.ReadString(), Version = r.ReadVarInt() };
        }
    }

    public sealed class GameInputMsg
    {
        public ushort GameOpcode;
        public byte[] Payload;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            // The game opcode is fixed two-byte little-endian rather than a varint, matching the
            // opcode encoding in the frame header.
            w.WriteUInt16(GameOpcode);
            // The payload is length-prefixed and opaque at this level; a null Payload decodes as
            // an empty array.
            w.WriteBytes(Payload);
            return w.ToArray();
        }

        public static GameInputMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new GameInputMsg { GameOpcode = r.ReadUInt16(), Payload = r.ReadBytes() };
        }
    }

    public sealed class SnapshotMsg
    {
        public int Tick;
        public byte[] StateBlob;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            // Tick is written as a zigzag varint, followed by the state bytes; Decode copies those
            // bytes out of the packet.
            w.WriteVarInt(Tick);
            w.WriteBytes(StateBlob);
            return w.ToArray();
        }

        public static SnapshotMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new SnapshotMsg { Tick = r.ReadVarInt(), StateBlob = r.ReadBytes() };
        }
    }

    public sealed class RoomEndMsg
    {
        public int WinnerPlayerId;
        public byte[] ResultBlob;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            // Negative winner ids round-trip because of zigzag; a null ResultBlob comes back as an
            // empty array.
            w.WriteVarInt(WinnerPlayerId);
            w.WriteBytes(ResultBlob);
            return w.ToArray();
        }

        public static RoomEndMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new RoomEndMsg { WinnerPlayerId = r.ReadVarInt(), ResultBlob = r.ReadBytes() };
        }
    }

    public sealed class ErrorMsg
    {
        public int Code;
        public string Message;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            // Code is zigzag-encoded, so negative error codes also stay compact.
            w.WriteVarInt(Code);
            w.WriteString(Message);
            return w.ToArray();
        }

        public static ErrorMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new ErrorMsg { Code = r.ReadVarInt(), Message = r.ReadString() };
        }
    }

    // ---- 探索大厅消息：服务器权威，客户端同步世界状态 ----

    public sealed class LobbyJoinMsg
    {
        public string Name;
        /// <summary>角色外观装配标识。</summary>
        public int Figure;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            w.WriteString(Name);
            w.WriteVarInt(Figure);
            return w.ToArray();
        }

        public static LobbyJoinMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new LobbyJoinMsg { Name = r.ReadString(), Figure = r.ReadVarInt() };
        }
    }

    /// <summary>大厅内单个角色的全量状态（也是 LobbyState 的单项）。</summary>
    public sealed class LobbyPlayerMsg
    {
        public int PlayerId;
        public string Name;
        /// <summary>角色外观装配标识。</summary>
        public int Figure;
        public float X, Y, Z;
        public float DirX, DirZ;
        public bool Moving;

        /// <summary>
        /// Writes into the caller's writer with no length prefix of its own. An entry's size is
        /// known only by reading every field, so changing these fields shifts every following entry
        /// in LobbyStateMsg.
        /// </summary>
        public void Encode(PacketWriter w)
        {
            w.WriteVarInt(PlayerId);
            w.WriteString(Name);
            w.WriteVarInt(Figure);
            // Each float takes 4 little-endian bytes, so the five floats take 20 bytes per entry.
            w.WriteSingle(X);
            w.WriteSingle(Y);
            w.WriteSingle(Z);
            w.WriteSingle(DirX);
            w.WriteSingle(DirZ);
            w.WriteBool(Moving);
        }

        /// <summary>
        /// Reads from the shared reader and leaves its position at the start of the next entry.
        /// </summary>
        public static LobbyPlayerMsg Decode(PacketReader r)
        {
            return new LobbyPlayerMsg
            {
                PlayerId = r.ReadVarInt(), Name = r.ReadString(), Figure = r.ReadVarInt(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                DirX = r.ReadSingle(), DirZ = r.ReadSingle(), Moving = r.ReadBool()
            };
        }
    }

    /// <summary>服务器广播的大厅世界快照。</summary>
    public sealed class LobbyStateMsg
    {
        public List<LobbyPlayerMsg> Players = new List<LobbyPlayerMsg>();

        public byte[] Encode()
        {
            var w = new PacketWriter();
            // The entry count is a varuint, followed by the entries back to back.
            w.WriteVarUInt((uint)Players.Count);
            foreach (var p in Players) p.Encode(w);
            return w.ToArray();
        }

        public static LobbyStateMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            var m = new LobbyStateMsg();
            uint count = r.ReadVarUInt();
            // Each entry is at least 24 bytes, so a count beyond the data throws FormatException
            // partway through.
            for (uint i = 0; i < count; i++) m.Players.Add(LobbyPlayerMsg.Decode(r));
            return m;
        }
    }

    /// <summary>客户端上报自身位置/朝向。</summary>
    public sealed class LobbyMoveMsg
    {
        public int PlayerId;
        public float X, Y, Z;
        public float DirX, DirZ;
        public bool Moving;

        public byte[] Encode()
        {
            var w = new PacketWriter();
            // Follows LobbyPlayerMsg's layout without Name and Figure: PlayerId, three position
            // floats, two direction floats, then Moving. The minimum is 22 bytes.
            w.WriteVarInt(PlayerId);
            w.WriteSingle(X);
            w.WriteSingle(Y);
            w.WriteSingle(Z);
            w.WriteSingle(DirX);
            w.WriteSingle(DirZ);
            w.WriteBool(Moving);
            return w.ToArray();
        }

        public static LobbyMoveMsg Decode(byte[] data)
        {
            var r = new PacketReader(data);
            return new LobbyMoveMsg
            {
                PlayerId = r.ReadVarInt(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                DirX = r.ReadSingle(), DirZ = r.ReadSingle(), Moving = r.ReadBool()
            };
        }
    }
}
