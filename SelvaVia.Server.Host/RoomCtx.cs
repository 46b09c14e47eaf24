/*
 * Gives a game's room logic its services and routes its sends to the injected IRoomOutput. EndRoom
 * calls the host-supplied action; the overload that takes a result stores it first.
 */
using SelvaVia.Framework;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// IRoomCtx 的 Host 实现——服务端房间上下文。
    /// 消息转发委托给 Host 注入的 IRoomOutput。
    /// </summary>
    public sealed class RoomCtx : IRoomCtx
    {
        private readonly IRoomOutput _output;
        private readonly System.Action _endRoom;

        public IRandom Random { get; }
        public ITimer Timer { get; }
        public ILogger Logger { get; }
        public IStorage Storage { get; }
        public RoomEndResult Result { get; private set; }

        public RoomCtx(IRandom random, ITimer timer, ILogger logger, IStorage storage, IRoomOutput output, System.Action endRoom)
        {
            Random = random;
            Timer = timer;
            Logger = logger;
            Storage = storage;
            _output = output;
            _endRoom = endRoom;
        }

        public void Broadcast(NetMessage message) { _output.Broadcast(message); }
        public void SendTo(int playerId, NetMessage message) { _output.SendTo(playerId, message); }
        public void EndRoom() { _endRoom(); }
        /// <summary>
        /// The plain EndRoom leaves Result unchanged, so a result from an earlier EndRoom(result)
        /// call is kept.
        /// </summary>
        public void EndRoom(RoomEndResult result) { Result = result; _endRoom(); }
    }
}
