/*
 * Owns all server rooms and pairs each Room with the module reference taken from the registry.
 * CreateRoom acquires the module, builds a per-room context, starts the room and keeps it. TickAll
 * advances active rooms and releases those that have ended. Releasing returns the module
 * reference, which can let the registry unload a superseded version.
 */
using System.Collections.Generic;
using SelvaVia.Framework;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 管线内的消息出口：Host 实现它，把 RoomCtx.Broadcast/SendTo 路由到具体的
    /// proxy / session / 回放文件。让 RoomHost 不依赖传输层。
    /// </summary>
    public interface IRoomOutput
    {
        void Broadcast(NetMessage message);
        void SendTo(int playerId, NetMessage message);
    }

    /// <summary>
    /// 房间宿主：服务端唯一的房间状态所有者。
    ///
    /// 本类不自行加锁，公开方法（CreateRoom / TickAll / DeliverTo）须由调用方串行调用；
    /// Room.Tick / Room.Deliver 同样不自加锁。
    /// </summary>
    public sealed class RoomHost
    {
        private readonly GameModuleRegistry _registry;
        private readonly ILogger _logger;
        private readonly Dictionary<string, RoomEntry> _rooms = new Dictionary<string, RoomEntry>();

        private struct RoomEntry
        {
            public Room Room;
            public LoadedGameModule Module;
        }

        public RoomHost(GameModuleRegistry registry, ILogger logger)
        {
            _registry = registry;
            _logger = logger;
        }

        public int ActiveRoomCount
        {
            get
            {
                int n = 0;
                foreach (var e in _rooms.Values)
                    if (e.Room.IsActive) n++;
                return n;
            }
        }

        /// <summary>
        /// 创建并启动一场游戏：ctx 由 Host 装配（Framework 接口契约），
        /// 故障隔离——OnRoomStart 失败则回滚 Registry 引用计数；
        /// 创建过程抛异常则同样回滚并重抛。
        /// </summary>
        public Room CreateRoom(string roomId, string gameId, int version, RoomConfig config,
                               IReadOnlyList<PlayerInfo> players, IRoomOutput output)
        {
            // Checked before Acquire, so a duplicate id takes no module reference.
            if (_rooms.ContainsKey(roomId)) throw new System.InvalidOperationException("房间 ID 已存在: " + roomId);

            // 引用计数先于房间创建登记，确保需要时 EndRoom 到来能正确释放（清理顺序）
            LoadedGameModule module = _registry.Acquire(gameId, version);
            try
            {
                IGameServerRoom logic = module.CreateRoom();
                var clock = new ManualClock();
                Room room = null;                 // 稍后赋值，闭包捕获
                // Each room gets its own clock and storage, so data saved through Storage is not
                // shared between rooms and goes away with the room.
                var ctx = new RoomCtx(new DeterministicRandom(config.Seed), clock, _logger, new InMemoryStorage(),
                                      output,
                                      () => room.RequestEnd());     // ctx.EndRoom() → 通知房间结束
                room = new Room(roomId, logic, clock, ctx, _logger);

                // Registered before Start so that an end or fault during OnRoomStart can be undone
                // through ReleaseRoom.
                _rooms[roomId] = new RoomEntry { Room = room, Module = module };
                room.Start(players);
                // The room is still returned in this case, already removed from the host and
                // holding no module reference, whether OnRoomStart threw or the game ended the
                // room during start.
                if (!room.IsActive) ReleaseRoom(roomId);     // OnRoomStart 抛 → 不吃引用计数
                return room;
            }
            catch
            {
                if (_rooms.ContainsKey(roomId))
                {
                    ReleaseRoom(roomId);
                }
                else
                {
                    // Acquire 成功但 CreateRoom / new Room 抛异常 → 归还引用计数
                    _registry.Release(module);
                }
                throw;
            }
        }

        /// <summary>每 Tick 推进所有活跃房间，并收集本轮已结束的房间 ID。</summary>
        public IReadOnlyList<string> TickAll(float dt)
        {
            List<string> finished = null;
            foreach (var kv in _rooms)
            {
                Room room = kv.Value.Room;
                // A room found inactive was ended outside TickAll, for example by a direct End
                // call; it is collected as well.
                if (!room.IsActive) { (finished ?? (finished = new List<string>())).Add(kv.Key); continue; }
                room.Tick(dt);
                if (!room.IsActive) (finished ?? (finished = new List<string>())).Add(kv.Key);
            }
            // Releases run only after every room has ticked. Example: A keeps running, B ends
            // during its tick and C was already inactive; the result holds B and C, and both leave
            // the host.
            if (finished != null)
                foreach (string id in finished) ReleaseRoom(id);
            // The list is created only when some room finishes; otherwise an empty array is
            // returned instead of null.
            return finished ?? (IReadOnlyList<string>)System.Array.Empty<string>();
        }

        /// <summary>把上行消息交给指定房间的游戏逻辑。</summary>
        public void DeliverTo(string roomId, int playerId, NetMessage message)
        {
            // An unknown room id drops the message silently; an inactive room ignores it in
            // Room.Deliver.
            if (_rooms.TryGetValue(roomId, out RoomEntry e))
                e.Room.Deliver(playerId, message);
        }

        private void ReleaseRoom(string roomId)
        {
            if (!_rooms.TryGetValue(roomId, out RoomEntry e)) return;
            // The room is removed before the release, so a second call for the same id does
            // nothing.
            _rooms.Remove(roomId);
            _registry.Release(e.Module);
        }
    }
}
