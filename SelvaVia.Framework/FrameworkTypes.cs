/*
 * Plain data carriers passed between the framework and game code: player entries, room setup,
 * opaque game messages, end-of-room results and the output of one logic step. NetMessage and
 * StepResult turn null arrays into empty ones at construction, so consumers can read Payload and
 * Events without null checks.
 */
using System.Collections.Generic;

namespace SelvaVia.Framework
{
    /// <summary>房间内单个玩家的信息。</summary>
    public sealed class PlayerInfo
    {
        public int PlayerId;
        public string Name;
        public bool IsAI;
    }

    /// <summary>拉起一局游戏的配置（确定性模型所需的全部初始输入）。</summary>
    public sealed class RoomConfig
    {
        public string GameId;
        public int Version;
        public ulong Seed;
        public int PlayerCount;
        public IReadOnlyDictionary<string, string> Params;
    }

    /// <summary>网络消息的不透明载体。Opcode 由各游戏自行定义，帧负载对框架不透明。</summary>
    public readonly struct NetMessage
    {
        public readonly ushort Opcode;
        public readonly byte[] Payload;

        public NetMessage(ushort opcode, byte[] payload)
        {
            Opcode = opcode;
            Payload = payload ?? System.Array.Empty<byte>();
        }
    }

    /// <summary>游戏结束房间时交给框架的结果，随 RoomEnd 帧发给房间内玩家。</summary>
    public sealed class RoomEndResult
    {
        /// <summary>
        /// RoomEndMsg writes this as a zigzag varint, so negative values round-trip as well.
        /// </summary>
        public int WinnerPlayerId;
        public byte[] ResultBlob;
    }

    /// <summary>纯逻辑的一步结果：新状态 + 该步产生的事件序列。</summary>
    public readonly struct StepResult<TState, TEvent>
    {
        public readonly TState State;
        public readonly IReadOnlyList<TEvent> Events;

        public StepResult(TState state, IReadOnlyList<TEvent> events)
        {
            State = state;
            Events = events ?? System.Array.Empty<TEvent>();
        }
    }
}
