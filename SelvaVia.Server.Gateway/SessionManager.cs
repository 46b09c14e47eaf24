/*
 * Keeps one Session per player id across disconnects. OnConnect creates the session or, on
 * reconnect, swaps in the new connection while the room id stays. OnDisconnect marks it offline
 * and stamps the tick, and SweepExpired later deletes sessions that have been offline longer than
 * the window.
 */
namespace SelvaVia.Server.Gateway;

/// <summary>玩家会话（断线不总退；重连窗口内保留）。</summary>
public sealed class Session
{
    public int PlayerId;
    public IClientConnection? Connection;
    public bool Connected;
    public string? RoomId;
    /// <summary>断线时记录的 tick，用于超时清除。</summary>
    public long DisconnectedAtTick;
}

/// <summary>
/// 玩家会话管理。
/// 【线程】仅服务端逻辑线程访问。
/// </summary>
public sealed class SessionManager
{
    private readonly Dictionary<int, Session> _byPid = new();

    public Session OnConnect(int pid, IClientConnection conn)
    {
        // 重连：原会话存在则接管连接并恢复在线状态，房间归属不变
        if (_byPid.TryGetValue(pid, out Session? s))
        {
            s.Connection = conn;
            s.Connected = true;
            return s;
        }

        s = new Session { PlayerId = pid, Connection = conn, Connected = true };
        _byPid[pid] = s;
        return s;
    }

    public void OnDisconnect(int pid, IClientConnection conn, long currentTick)
    {
        // Only the connection the session currently holds can take it offline, so a late
        // disconnect from a replaced connection leaves the reconnected session online.
        if (_byPid.TryGetValue(pid, out Session? s) && ReferenceEquals(s.Connection, conn))
        {
            s.Connected = false;
            s.DisconnectedAtTick = currentTick;
        }
    }

    public IClientConnection? GetConnection(int pid) =>
        _byPid.TryGetValue(pid, out Session? s) && s.Connected ? s.Connection : null;

    public bool IsConnected(int pid) => _byPid.TryGetValue(pid, out Session? s) && s.Connected;

    public Session? Get(int pid) => _byPid.TryGetValue(pid, out Session? s) ? s : null;

    /// <summary>删除在线=false 且 DisconnectedAtTick 超出重连窗口的会话，返回被清除的。</summary>
    public IReadOnlyList<Session> SweepExpired(long currentTick, long windowTicks)
    {
        // The list is created only when something expires. Removal waits until after the loop
        // because a Dictionary cannot be modified while it is being enumerated.
        List<Session>? removed = null;
        foreach (KeyValuePair<int, Session> kv in _byPid)
        {
            Session s = kv.Value;
            // The comparison is strict: with window 100 and a disconnect at tick 10, tick 110
            // keeps the session and tick 111 removes it.
            if (!s.Connected && currentTick - s.DisconnectedAtTick > windowTicks)
            {
                (removed ??= new List<Session>()).Add(s);
            }
        }

        if (removed is not null)
        {
            foreach (Session s in removed)
            {
                _byPid.Remove(s.PlayerId);
            }
        }

        return (IReadOnlyList<Session>?)removed ?? Array.Empty<Session>();
    }
}
