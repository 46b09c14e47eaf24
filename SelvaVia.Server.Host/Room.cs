/*
 * Wraps one game's server logic and drives its lifecycle, catching every exception the game throws
 * so a failing room cannot stop the host loop. Start, Deliver and Tick reach the game only while
 * IsActive is true. An end requested through the context is acted on after OnRoomStart or after
 * the next OnTick, and both a normal end and a fault call OnRoomEnd.
 */
using System.Collections.Generic;
using SelvaVia.Framework;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 服务端房间生命周期。Host 主循环驱动：
    ///   Tick 调一次 OnTick 并推进逻辑帧；End 调 OnRoomEnd。
    /// CreateRoom → OnRoomStart(players) → 循环 OnMessage / OnTick → OnRoomEnd。
    /// </summary>
    public sealed class Room
    {
        private readonly IGameServerRoom _logic;
        private readonly ManualClock _clock;
        private readonly RoomCtx _ctx;
        private readonly ILogger _logger;
        private bool _endRequested;

        public string RoomId { get; }
        public bool IsActive { get; private set; }
        public bool FaultedOut { get; private set; }
        /// <summary>The game's result from EndRoom(result); null after a fault or a plain EndRoom().</summary>
        public RoomEndResult Result => FaultedOut ? null : _ctx.Result;

        public Room(string roomId, IGameServerRoom logic, ManualClock clock, RoomCtx ctx, ILogger logger)
        {
            RoomId = roomId;
            _logic = logic;
            _clock = clock;
            _ctx = ctx;
            _logger = logger;
        }

        /// <summary>
        /// 游戏可调框架提供的 RoomCtx.EndRoom()；它把"该房间应终止"的请求排队，
        /// 在 OnRoomStart 之后或下一次 Tick 时检查并收尾。
        /// </summary>
        public void RequestEnd() { _endRequested = true; }

        public void Start(IReadOnlyList<PlayerInfo> players)
        {
            try
            {
                _logic.OnRoomStart(players, _ctx);
                // Set only after OnRoomStart returns, so a start that throws never leaves the room
                // active.
                IsActive = true;
                // Handles EndRoom called from inside OnRoomStart.
                if (_endRequested) End();
            }
            catch (System.Exception e)
            {
                Fault("OnRoomStart", e);
            }
        }

        public void Deliver(int playerId, NetMessage message)
        {
            if (!IsActive) return;
            try { _logic.OnMessage(playerId, message); }
            catch (System.Exception e) { Fault("OnMessage", e); }
        }

        public void Tick(float dt)
        {
            if (!IsActive) return;
            // Advanced before OnTick so the game sees a Now that includes this step; three ticks
            // of 0.05 bring it to about 0.15.
            _clock.Advance(dt);                  // 真实时间推进服务端时钟
            try { _logic.OnTick(dt); }
            catch (System.Exception e) { Fault("OnTick", e); return; }
            // Skipped when OnTick faulted, because Fault has already ended the room. An end
            // requested during OnMessage is also acted on only here.
            if (_endRequested) End();
        }

        public void End()
        {
            // Makes End a no-op on a room that has already ended or faulted.
            if (!IsActive) return;
            IsActive = false;
            try { _logic.OnRoomEnd(); }
            catch (System.Exception e) { _logger.Error("room " + RoomId + " OnRoomEnd 抛异常: " + e.Message); }
        }

        private void Fault(string where, System.Exception ex)
        {
            FaultedOut = true;
            _logger.Error($"room {RoomId} 在 {where} 故障: {ex}");
            // 故障后也走一次 OnRoomEnd 让游戏侧有机会释放资源，失败则吞掉（Host 不因单房间崩整台服）
            IsActive = false;
            try { _logic.OnRoomEnd(); } catch { /* 已在故障路径，吞掉以免主循环崩 */ }
        }
    }
}
