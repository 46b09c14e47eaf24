/*
 * Runs the server's game logic on one thread. Network callbacks post ServerCommand objects into an
 * unbounded channel through Submit, and each DrainAndTick call does the rest: it empties that
 * channel, turns finished matches into rooms, routes game frames, advances every room and purges
 * sessions whose reconnect window has passed. Framework-channel frames drive heartbeats, match
 * requests, the game list and a shared lobby. Replies go out through SendFramework, using the
 * connection that SessionManager holds. The lobby, queue, room and cache dictionaries are touched
 * only from DrainAndTick and the methods it reaches, so DrainAndTick must always be called from
 * the same single thread.
 */
using System.Threading.Channels;
using SelvaVia.Framework;
using SelvaVia.Framework.Protocol;
using SelvaVia.Server.Host;
using Channel = SelvaVia.Framework.Protocol.Channel;
using ILogger = SelvaVia.Framework.ILogger;

namespace SelvaVia.Server.Gateway;

/// <summary>
/// 服务端逻辑线程核心。封装"命令泵 → 会话 → 撮合 → 建房 → RoomHost.TickAll"。
/// 网络 I/O 只把命令写进 MPSC 通道；RoomHost/SessionManager 只在调用 DrainAndTick 的那一个线程上触达。
/// </summary>
public sealed class ServerLoop
{
    private readonly ChannelWriter<ServerCommand> _cmds;
    private readonly ChannelReader<ServerCommand> _reader;
    private readonly SessionManager _sessions = new();
    private readonly RoomHost _host;
    private readonly ILogger _logger;
    private readonly Matchmaker _matchmaker;
    /// <summary>
    /// Number of ticks a disconnected session is kept before SweepExpired drops it. With the
    /// default 100 and a disconnect at tick 10, the session is removed by the sweep in which the
    /// tick counter has reached 111.
    /// </summary>
    private readonly long _reconnectWindowTicks;
    private readonly string _gamesRoot;

    /// <summary>已建房的 roomId → 房间内真人 pid 列表（AI 不在中）。未结束即活跃。</summary>
    private readonly Dictionary<string, List<int>> _roomPlayers = new();
    /// <summary>已建房的 roomId → 房间，结束时从中取游戏给出的结果。</summary>
    private readonly Dictionary<string, Room> _rooms = new();
    /// <summary>Lobby 大厅已加入玩家。键是 playerId，一人一个固定角色。</summary>
    private readonly Dictionary<int, LobbyPlayerMsg> _lobbyPlayers = new();
    /// <summary>gameId@version → playerCount 缓存（建房/校验玩家数）。</summary>
    private readonly Dictionary<string, int> _playerCountCache = new();
    /// <summary>已入队未建房的真人 pid，防重复入队。</summary>
    private readonly HashSet<int> _queuedPids = new();
    /// <summary>
    /// Seeded with a fixed 1, so the sequence of random game picks for RandomMatchRequest repeats
    /// the same way on every server start.
    /// </summary>
    private readonly Random _random = new(1);

    /// <summary>
    /// Count of completed DrainAndTick passes. It is stamped onto matchmaking entries and
    /// disconnects, and Poll and SweepExpired compare against it.
    /// </summary>
    private long _tick;
    /// <summary>
    /// Last room number handed out. It is incremented before use, so ids start at "r1", and the
    /// same number becomes the room seed.
    /// </summary>
    private int _roomSeq;

    public ServerLoop(
        string gamesRoot,
        ILogger logger,
        long reconnectWindowTicks = 100L,
        long matchTimeoutTicks = 150L,
        string? publicKeyPem = null)
    {
        _logger = logger;
        _reconnectWindowTicks = reconnectWindowTicks;
        _gamesRoot = gamesRoot;
        GameModuleRegistry registry = new(new GameModuleLoader(publicKeyPem), gamesRoot);
        _host = new RoomHost(registry, logger);
        _matchmaker = new Matchmaker(matchTimeoutTicks);

        // 命令总线：网络线程写入，逻辑线程消费
        Channel<ServerCommand> ch = System.Threading.Channels.Channel.CreateUnbounded<ServerCommand>();
        // The channel is unbounded, so Submit's TryWrite never waits for the logic thread; the
        // writer and reader halves are kept apart for the two sides.
        _cmds = ch.Writer;
        _reader = ch.Reader;
    }

    /// <summary>供监听/连接回调线程投递命令。</summary>
    public void Submit(ServerCommand cmd) => _cmds.TryWrite(cmd);

    /// <summary>只读查询：服务端逻辑线程（会话）确认 pid 已认证。供 TCP 握手线程等待认证结果。</summary>
    public bool HasSession(int pid) => _sessions.Get(pid) is not null;

    /// <summary>
    /// 执行一次服务端逻辑线程的整个 tick（仅在该线程调用）。
    /// 顺序：drain 命令 → 撮合出队 → 建房 → 房间帧路由 → RoomHost.TickAll → 会话清扫。
    /// </summary>
    public void DrainAndTick(float dt)
    {
        // Game-channel frames are collected and routed only after matches have become rooms. Every
        // other command, including framework frames such as match requests, runs at once in
        // arrival order, so a game frame drained in the same pass that creates its sender's room
        // still reaches that room.
        List<FrameCommand> frames = new();
        while (_reader.TryRead(out ServerCommand? cmd))
        {
            if (cmd is FrameCommand fc && fc.Frame.Channel == Channel.Game)
            {
                frames.Add(fc);
            }
            else
            {
                Process(cmd);
            }
        }

        // Matches are polled with the tick before it advances, which is the same value
        // EnqueueMatch stamped on entries drained in this pass.
        IReadOnlyList<Matchmaker.Match> matches = _matchmaker.Poll(_tick);
        for (int i = 0; i < matches.Count; i++)
        {
            _logger.Info($"match formed {matches[i].GameId}@{matches[i].Version} seats={matches[i].Seats.Count} tick={_tick}");
            CreateRoomForSeats(matches[i]);
        }

        for (int i = 0; i < frames.Count; i++)
        {
            FrameCommand fc = frames[i];
            Route(fc.PlayerId, fc.Frame);
        }

        // The counter advances between routing and TickAll, so a disconnect processed in this pass
        // carries the pre-increment tick while the sweep below already sees the new one.
        _tick++;

        // Ids of rooms that finished this tick; OnRoomEnded sends RoomEnd to their human players
        // and frees them to match again.
        IReadOnlyList<string> ended = _host.TickAll(dt);
        for (int i = 0; i < ended.Count; i++)
        {
            OnRoomEnded(ended[i]);
        }

        // Expired sessions are only logged here, because SweepExpired has already removed them.
        IReadOnlyList<Session> expired = _sessions.SweepExpired(_tick, _reconnectWindowTicks);
        for (int i = 0; i < expired.Count; i++)
        {
            _logger.Info($"session {expired[i].PlayerId} 重连窗口过期，清除");
        }
    }

    /// <summary>
    /// 固定时间步长的逻辑线程主循环：每轮 DrainAndTick 然后按 tickIntervalMs 可取消地等待。
    /// 逻辑帧步长固定为 tickIntervalMs/1000f。
    /// </summary>
    public async Task RunAsync(int tickIntervalMs, CancellationToken ct)
    {
        // The logical step defaults to the wall-clock interval, e.g. 50 ms gives dt = 0.05.
        await RunAsync(tickIntervalMs, tickIntervalMs / 1000f, ct);
    }

    /// <summary>overload：允许显式指定逻辑帧步长。</summary>
    public async Task RunAsync(int tickIntervalMs, float logicalDt, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            DrainAndTick(logicalDt);

            try
            {
                // The delay does not subtract the time DrainAndTick took, so each loop lasts the
                // tick work plus tickIntervalMs. Cancellation during the wait ends the loop
                // instead of throwing.
                await Task.Delay(tickIntervalMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void Process(ServerCommand cmd)
    {
        switch (cmd)
        {
            case ConnectCommand c:
                // A connect with an existing pid takes over that session and keeps its RoomId.
                _sessions.OnConnect(c.PlayerId, c.Connection);
                break;
            case DisconnectCommand d:
                // OnDisconnect ignores a disconnect from a connection that has since been
                // replaced. A queued player leaves both the queued set and the matchmaker, and the
                // lobby is rebroadcast only when the player was in it.
                _sessions.OnDisconnect(d.PlayerId, d.Connection, _tick);
                if (_queuedPids.Remove(d.PlayerId))
                {
                    _matchmaker.Remove(d.PlayerId);
                }

                if (_lobbyPlayers.Remove(d.PlayerId))
                {
                    BroadcastLobbyState();
                }
                break;
            // Frames reaching this case are never Game-channel ones, since DrainAndTick set those
            // aside; Route still handles any channel.
            case FrameCommand f:
                Route(f.PlayerId, f.Frame);
                break;
        }
    }

    private void Route(int pid, Frame frame)
    {
        // Framework frames are handled by the server itself. Every other channel goes to the
        // sender's room, and the frame is dropped when the session is unknown or not in a room.
        if (frame.Channel == Channel.Framework)
        {
            // A truncated or malformed payload drops only that frame; the loop goes on for all rooms.
            try { HandleFramework(pid, frame); }
            catch (FormatException) { }
        }
        else
        {
            Session? s = _sessions.Get(pid);
            if (s?.RoomId is not null)
            {
                _host.DeliverTo(s.RoomId, pid, new NetMessage(frame.Opcode, frame.Payload));
            }
        }
    }

    /// <summary>
    /// Framework 信道帧分派：Heartbeat、匹配请求、游戏列表/随机匹配与 Lobby 入口。
    /// </summary>
    private void HandleFramework(int pid, Frame frame)
    {
        // Any opcode not listed here, such as Error, is ignored without a reply.
        switch ((FrameworkOpcode)frame.Opcode)
        {
            case FrameworkOpcode.Heartbeat:
                // Heartbeat is answered by echoing the payload back unchanged.
                SendFramework(pid, FrameworkOpcode.Heartbeat, frame.Payload);
                break;
            case FrameworkOpcode.MatchRequest:
            {
                MatchRequestMsg req = MatchRequestMsg.Decode(frame.Payload);
                EnqueueMatch(pid, req.GameId, req.Version);
                break;
            }
            case FrameworkOpcode.GameListRequest:
                // The list is rebuilt from disk for every request, so games added under the games
                // root appear without a restart.
                SendFramework(pid, FrameworkOpcode.GameListResponse, BuildGameList().Encode());
                break;
            case FrameworkOpcode.RandomMatchRequest:
                EnqueueRandomMatch(pid);
                break;
            case FrameworkOpcode.LobbyJoin:
                HandleLobbyJoin(pid, frame.Payload);
                break;
            case FrameworkOpcode.LobbyMove:
                HandleLobbyMove(pid, frame.Payload);
                break;
            case FrameworkOpcode.LobbyLeave:
                if (_lobbyPlayers.Remove(pid))
                {
                    BroadcastLobbyState();
                }
                break;
            // 游戏列表响应/随机开局通知/大厅状态是服务端发出的服务器→客户端帧；若回波到 Server 则忽略。
            case FrameworkOpcode.GameListResponse:
            case FrameworkOpcode.MatchAssigned:
            case FrameworkOpcode.LobbyState:
                break;
        }
    }

    private void HandleLobbyJoin(int pid, byte[] payload)
    {
        LobbyJoinMsg join = LobbyJoinMsg.Decode(payload);
        // Blank names become "P" plus the pid, and a figure of zero or less becomes 1; e.g. pid 7
        // joining with name "  " and figure 0 is shown as "P7" with figure 1.
        string name = string.IsNullOrWhiteSpace(join.Name) ? $"P{pid}" : join.Name;
        int figure = join.Figure <= 0 ? 1 : join.Figure;
        if (!_lobbyPlayers.TryGetValue(pid, out LobbyPlayerMsg? player))
        {
            // New players get an X spot from the current lobby size. Sizes 0 to 5 give X = -3.75,
            // -2.25, -0.75, 0.75, 2.25 and 3.75, and the seventh player wraps back to -3.75.
            float slot = _lobbyPlayers.Count % 6 - 2.5f;
            player = new LobbyPlayerMsg
            {
                PlayerId = pid,
                Name = name,
                Figure = figure,
                X = slot * 1.5f,
                Y = 0f,
                Z = 0f,
                DirX = 0f,
                DirZ = 1f,
                Moving = false,
            };
            _lobbyPlayers[pid] = player;
        }
        else
        {
            // A repeat join only renames and re-skins; position and facing stay as they were.
            player.Name = name;
            player.Figure = figure;
        }
        // Every join, new or repeat, sends the full lobby snapshot to all lobby players.
        BroadcastLobbyState();
    }

    private void HandleLobbyMove(int pid, byte[] payload)
    {
        // Moves from players who have not joined the lobby are dropped.
        if (!_lobbyPlayers.TryGetValue(pid, out LobbyPlayerMsg? player))
        {
            return;
        }
        LobbyMoveMsg move = LobbyMoveMsg.Decode(payload);
        player.X = move.X;
        player.Y = move.Y;
        player.Z = move.Z;
        player.DirX = move.DirX;
        player.DirZ = move.DirZ;
        player.Moving = move.Moving;
        // The pid is overwritten with the sender's own before re-encoding, so the relayed move
        // always names the player who sent it, whatever id the payload carried.
        move.PlayerId = pid;
        byte[] bytes = move.Encode();
        // The sender also gets its own move back.
        foreach (int target in _lobbyPlayers.Keys)
        {
            SendFramework(target, FrameworkOpcode.LobbyMove, bytes);
        }
    }

    private void BroadcastLobbyState()
    {
        // With no players there is nobody to send to, so no message is built.
        if (_lobbyPlayers.Count == 0)
        {
            return;
        }
        LobbyStateMsg state = new();
        foreach (LobbyPlayerMsg p in _lobbyPlayers.Values)
        {
            state.Players.Add(p);
        }
        byte[] bytes = state.Encode();
        foreach (int target in _lobbyPlayers.Keys)
        {
            SendFramework(target, FrameworkOpcode.LobbyState, bytes);
        }
    }

    /// <summary>随机开局：服务端从可用 minigame 中随机选一款并走原 MatchRequest 入队流程。</summary>
    private void EnqueueRandomMatch(int pid)
    {
        List<GameInfoMsg> games = BuildGameList().Games;
        if (games.Count == 0)
        {
            SendFramework(pid, FrameworkOpcode.Error,
                new ErrorMsg { Code = 1, Message = "no minigame available" }.Encode());
            return;
        }
        // Each listed game has an equal chance of being picked.
        GameInfoMsg picked = games[_random.Next(games.Count)];
        _logger.Info($"random match pid={pid} assigned {picked.GameId}@{picked.Version}");
        // MatchAssigned goes out before EnqueueMatch runs, so a player already in a room or queue
        // gets the assignment followed by an Error.
        SendFramework(pid, FrameworkOpcode.MatchAssigned,
            new MatchAssignedMsg { GameId = picked.GameId, Version = picked.Version }.Encode());
        EnqueueMatch(pid, picked.GameId, picked.Version);
    }

    /// <summary>可用 minigame 清单：扫描游戏根下所有 gameId 的所有版本，跳过大厅与无效清单。
    /// 单款 minigame 清单损坏只跳过该款。同 gameId 取最高版本。
    /// </summary>
    private GameListResponseMsg BuildGameList()
    {
        // Game ids are compared ignoring case, so manifests declaring "Foo" and "foo" count as one
        // game.
        Dictionary<string, GameInfoMsg> latest = new(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(_gamesRoot))
        {
            return new GameListResponseMsg();
        }

        foreach (string gameDir in Directory.GetDirectories(_gamesRoot))
        {
            foreach (string verDir in Directory.GetDirectories(gameDir))
            {
                string manifestPath = Path.Combine(verDir, "game.json");
                if (!File.Exists(manifestPath))
                {
                    continue;
                }
                try
                {
                    GameManifest manifest = GameManifest.Load(manifestPath);
                    if (string.Equals(manifest.GameId, "lobby", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Only games seating 2 to 8 players are listed, so the MaxPlayers computed
                    // below always equals the manifest's PlayerCount.
                    if (manifest.PlayerCount < 2 || manifest.PlayerCount > 8)
                    {
                        continue;
                    }
                    // A higher Version replaces the stored entry, and on equal versions the first
                    // directory scanned stays; e.g. version folders 1 and 3 of one game list only
                    // version 3.
                    if (!latest.TryGetValue(manifest.GameId, out GameInfoMsg? exist) || manifest.Version > exist.Version)
                    {
                        latest[manifest.GameId] = new GameInfoMsg
                        {
                            GameId = manifest.GameId,
                            Version = manifest.Version,
                            DisplayName = manifest.GameId,
                            MinPlayers = 2,
                            MaxPlayers = Math.Max(2, Math.Min(8, manifest.PlayerCount)),
                        };
                    }
                }
                catch (Exception ex)
                {
                    // A failure loading one manifest skips only that version directory, and the
                    // scan continues.
                    _logger.Warn($"skip invalid game manifest {manifestPath}: {ex.Message}");
                }
            }
        }

        GameListResponseMsg resp = new();
        foreach (GameInfoMsg g in latest.Values)
        {
            resp.Games.Add(g);
        }

        // Sorting by id makes the list order independent of directory enumeration order.
        resp.Games.Sort((a, b) => string.Compare(a.GameId, b.GameId, StringComparison.OrdinalIgnoreCase));
        return resp;
    }

    private void EnqueueMatch(int pid, string gameId, int version)
    {
        Session? s = _sessions.Get(pid);
        if (s is null)
        {
            return; // 未认证的匹配请求忽略
        }
        // Error code 2 means the player is already placed; a player in a room must wait for
        // RoomEnd, which clears RoomId, before matching again.
        if (s.RoomId is not null || _queuedPids.Contains(pid))
        {
            SendFramework(pid, FrameworkOpcode.Error,
                new ErrorMsg { Code = 2, Message = "already in room or queue" }.Encode());
            return;
        }

        // One cache key per game and version, e.g. "race@2". Only successful reads are cached, so
        // a missing manifest is looked up again on the next request.
        string key = $"{gameId}@{version}";
        if (!_playerCountCache.TryGetValue(key, out int playerCount))
        {
            string manifestPath = Path.Combine(_gamesRoot, gameId, version.ToString(), "game.json");
            // gameId comes from the client payload, so the combined path is checked to stay inside
            // the games root before any file is read; e.g. a gameId of "../x" resolves outside and
            // is answered with "game not found".
            if (!IsUnderGamesRoot(manifestPath))
            {
                _logger.Error($"读取 game.json 失败 {gameId}@{version}: path outside games root");
                SendFramework(pid, FrameworkOpcode.Error,
                    new ErrorMsg { Code = 1, Message = "game not found" }.Encode());
                return;
            }
            try
            {
                playerCount = GameManifest.Load(manifestPath).PlayerCount;
                _playerCountCache[key] = playerCount;
            }
            catch (Exception ex)
            {
                _logger.Error($"读取 game.json 失败 {gameId}@{version}: {ex.Message}");
                SendFramework(pid, FrameworkOpcode.Error,
                    new ErrorMsg { Code = 1, Message = "game not found" }.Encode());
                return;
            }
        }

        // The pid is marked queued before Enqueue, so a second request in the same drain gets the
        // code 2 error.
        _queuedPids.Add(pid);
        _matchmaker.Enqueue(pid, gameId, version, playerCount, _tick);
        _logger.Info($"enqueue match pid={pid} game={gameId}@{version} playerCount={playerCount} tick={_tick}");
    }

    private bool IsUnderGamesRoot(string path)
    {
        // An empty games root means the current directory.
        string root = Path.GetFullPath(string.IsNullOrEmpty(_gamesRoot) ? "." : _gamesRoot);
        // Example: root /g and path /g/../etc/1/game.json give the relative path
        // "../etc/1/game.json", which the prefix checks reject. A path on a different root comes
        // back rooted and is rejected as well.
        string rel = Path.GetRelativePath(root, Path.GetFullPath(path));
        return !Path.IsPathRooted(rel)
            && rel != ".."
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    private void CreateRoomForSeats(Matchmaker.Match match)
    {
        // Ids run "r1", "r2" and so on, one per attempted room, including rooms whose creation
        // fails.
        string roomId = "r" + (++_roomSeq);

        List<Matchmaker.Seat> seats = match.Seats;
        var infos = new PlayerInfo[seats.Count];
        int aiCount = 0;
        for (int i = 0; i < seats.Count; i++)
        {
            if (seats[i].IsAi)
            {
                aiCount++;
            }
        }

        _logger.Info($"create room {roomId} game={match.GameId}@{match.Version} real={seats.Count - aiCount} ai={aiCount}");

        var realPids = new List<int>();
        for (int i = 0; i < seats.Count; i++)
        {
            Matchmaker.Seat seat = seats[i];
            // Every seat, human or AI, gets a PlayerInfo in seat order, and humans are named "P"
            // plus their pid.
            infos[i] = new PlayerInfo
            {
                PlayerId = seat.PlayerId,
                Name = seat.IsAi ? "AI" : $"P{seat.PlayerId}",
                IsAI = seat.IsAi,
            };
            if (!seat.IsAi)
            {
                realPids.Add(seat.PlayerId);
                // Humans leave the queued set before the room is built, so after a failed build
                // they can send a new match request.
                _queuedPids.Remove(seat.PlayerId);
            }
        }

        RoomOutputSink sink = new(roomId, realPids, _sessions);
        // The seed is the room number, so room r5 gets seed 5, and the room with a given number
        // gets the same seed on every run.
        RoomConfig config = new()
        {
            GameId = match.GameId,
            Version = match.Version,
            Seed = (ulong)_roomSeq,
            PlayerCount = seats.Count,
        };

        Room room;
        try
        {
            room = _host.CreateRoom(roomId, match.GameId, match.Version, config, infos, sink);
        }
        catch (Exception ex)
        {
            // A failed build sends an Error to every human seat and leaves no room entry behind.
            _logger.Error($"建房失败 {match.GameId}@{match.Version}: {ex.Message}");
            byte[] err = new ErrorMsg { Code = 1, Message = "create room failed" }.Encode();
            foreach (int pid in realPids)
            {
                SendFramework(pid, FrameworkOpcode.Error, err);
            }
            return;
        }

        // 先绑 RoomId 再发 MatchFound，保证客户端收到 MatchFound 后发出的房间帧能路由到该房间。
        foreach (int pid in realPids)
        {
            Session? s = _sessions.Get(pid);
            if (s is not null)
            {
                s.RoomId = roomId;
            }

            // Each human gets the same seat list in seat order; only SelfPlayerId differs.
            MatchFoundMsg found = new()
            {
                RoomId = roomId,
                Version = match.Version,
                SelfPlayerId = pid,
            };
            foreach (PlayerInfo p in infos)
            {
                found.Players.Add(p);
            }

            SendFramework(pid, FrameworkOpcode.MatchFound, found.Encode());
        }

        // The room is registered before the active check so that OnRoomEnded can find its players.
        _roomPlayers[roomId] = realPids;
        _rooms[roomId] = room;
        // A room that is already inactive right after creation is closed at once, so its players
        // get RoomEnd right after MatchFound.
        if (!room.IsActive)
        {
            OnRoomEnded(roomId);
        }
    }

    private void OnRoomEnded(string roomId)
    {
        // Untracked ids return early, so a room already closed here is not closed twice.
        if (!_roomPlayers.TryGetValue(roomId, out List<int>? pids))
        {
            return;
        }
        _roomPlayers.Remove(roomId);
        _rooms.Remove(roomId, out Room? room);

        // The game's result when it ended the room with one; otherwise winner 0 and an empty blob.
        RoomEndResult? result = room?.Result;
        byte[] end = new RoomEndMsg { WinnerPlayerId = result?.WinnerPlayerId ?? 0, ResultBlob = result?.ResultBlob ?? Array.Empty<byte>() }.Encode();
        // RoomEnd reaches only players whose connection is live, but RoomId is cleared on every
        // remaining session, including offline ones still within the reconnect window.
        for (int i = 0; i < pids.Count; i++)
        {
            int pid = pids[i];
            SendFramework(pid, FrameworkOpcode.RoomEnd, end);
            Session? s = _sessions.Get(pid);
            if (s is not null)
            {
                s.RoomId = null; // 房间结束清 RoomId，允许再匹配
            }
        }
    }

    private void SendFramework(int pid, FrameworkOpcode op, byte[] payload)
    {
        IClientConnection? conn = _sessions.GetConnection(pid);
        // With no connection, the pid is unknown or offline, and the frame is dropped without
        // error.
        conn?.Send(FrameCodec.Encode(new Frame(Channel.Framework, (ushort)op, payload)));
    }
}
