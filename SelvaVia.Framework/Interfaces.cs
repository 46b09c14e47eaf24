/*
 * Declares the contracts between the framework and each game: pure logic, the server-side room
 * lifecycle with its injected context, the client-side adapter with its context, and small
 * capability interfaces. CreateInitial and Step receive randomness as an IRandom parameter, which
 * DeterministicRandom implements. Server rooms get their IRoomCtx through OnRoomStart, and clients
 * get their IGameClientCtx through OnEnter.
 */
using System.Collections.Generic;

namespace SelvaVia.Framework
{
    /// <summary>确定性游戏的纯逻辑接口。Client 与 Server 通过同一接口共享游戏实现。</summary>
    public interface IGameLogic<TState, TInput, TEvent>
    {
        /// <summary>根据种子与配置创建初始状态。</summary>
        TState CreateInitial(RoomConfig config, IRandom random);

        /// <summary>推进一步。禁止读取时钟、IO、可变全局状态。</summary>
        StepResult<TState, TEvent> Step(TState state, TInput input, IRandom random);

        /// <summary>序列化状态（用于回放/快照）。</summary>
        byte[] Encode(TState state);

        /// <summary>反序列化状态。</summary>
        TState Decode(byte[] data);
    }

    /// <summary>房间级上下文，向游戏逻辑提供可注入能力。</summary>
    public interface IRoomCtx
    {
        IRandom Random { get; }
        ITimer Timer { get; }
        ILogger Logger { get; }
        IStorage Storage { get; }
        void Broadcast(NetMessage message);
        void SendTo(int playerId, NetMessage message);
        void EndRoom();
        /// <summary>
        /// This overload carries a winner and a result blob; the parameterless form passes no
        /// result data.
        /// </summary>
        void EndRoom(RoomEndResult result);
    }

    /// <summary>游戏逻辑在服务器侧被驱动的入口。</summary>
    public interface IGameServerRoom
    {
        void OnRoomStart(IReadOnlyList<PlayerInfo> players, IRoomCtx ctx);
        void OnMessage(int playerId, NetMessage message);
        void OnTick(float deltaTime);
        void OnRoomEnd();
    }

    /// <summary>客户端游戏适配器接口。</summary>
    public interface IGameClient
    {
        void OnEnter(IGameClientCtx ctx);
        void OnNetMessage(NetMessage message);
        void OnUpdate(float deltaTime);
        void OnExit();
    }

    /// <summary>客户端侧可用能力。</summary>
    public interface IGameClientCtx
    {
        IAssetLoader Assets { get; }
        ILogger Logger { get; }
        void Send(NetMessage message);
        void Exit();
    }

    /// <summary>
    /// DeterministicRandom's implementation throws ArgumentOutOfRangeException when maxExclusive is
    /// 0 or less.
    /// </summary>
    public interface IRandom
    {
        /// <summary>返回 [0, maxExclusive) 的整数。</summary>
        int Next(int maxExclusive);
    }

    public interface ITimer
    {
        float Now { get; }
    }

    public interface ILogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IStorage
    {
        byte[] Load(string key);
        void Save(string key, byte[] data);
    }

    public interface IAssetLoader
    {
        object Load(string path);
    }
}
