/*
 * Queues players per game and version and forms matches on Poll. A bucket releases players once
 * enough have joined or its oldest waiter has waited out the timeout. Empty seats are filled with
 * AI seats carrying unique negative ids.
 */
namespace SelvaVia.Server.Gateway;

public sealed class Matchmaker
{
    private readonly long _timeoutTicks;
    private readonly Dictionary<string, Bucket> _buckets = new();   // key: gameId@version
    private int _aiSeq;

    public Matchmaker(long timeoutTicks) => _timeoutTicks = timeoutTicks;

    private sealed class Waiter { public int Pid; public long EnqueuedTick; }
    private sealed class Bucket { public int PlayerCount; public List<Waiter> Waiters = new(); }

    public sealed class Seat { public int PlayerId; public bool IsAi; }   // IsAi = AI 补齐座位
    public sealed class Match
    {
        public string GameId;
        public int Version;
        public List<Seat> Seats = new();   // 人按入队顺序在前，AI 补齐在后（负 id）
    }

    private static string Key(string g, int v) => $"{g}@{v}";

    public void Enqueue(int pid, string gameId, int version, int playerCount, long tick)
    {
        var k = Key(gameId, version);
        // The first enqueue for a key fixes PlayerCount; later calls' playerCount is ignored for
        // that bucket.
        if (!_buckets.TryGetValue(k, out var b)) { b = new Bucket { PlayerCount = playerCount }; _buckets[k] = b; }
        b.Waiters.Add(new Waiter { Pid = pid, EnqueuedTick = tick });
    }

    /// <summary>从匹配队列里删掉某玩家（入队后临阵反悔）。</summary>
    public bool Remove(int pid)
    {
        foreach (var kv in _buckets)
        {
            var w = kv.Value.Waiters;
            // Removes only the first entry for pid and stops.
            for (int i = 0; i < w.Count; i++) if (w[i].Pid == pid) { w.RemoveAt(i); return true; }
        }
        return false;
    }

    /// <summary>人凑齐 playerCount 或最老等待者超时 → 出队匹配。</summary>
    public IReadOnlyList<Match> Poll(long currentTick)
    {
        List<Match>? matches = null;
        foreach (var kv in _buckets)
        {
            var b = kv.Value;
            var parts = kv.Key.Split('@');
            // Repeats per bucket. For example, with PlayerCount 4 and five waiters, one pass takes
            // four, and the fifth stays unless it has itself timed out.
            while (b.Waiters.Count > 0 &&
                   (b.Waiters.Count >= b.PlayerCount ||
                    currentTick - b.Waiters[0].EnqueuedTick >= _timeoutTicks))
            {
                var m = new Match { GameId = parts[0], Version = int.Parse(parts[1]) };
                // 超时但未凑满 → AI 补齐。人在前、AI 在后（负 id）
                int take = b.Waiters.Count >= b.PlayerCount ? b.PlayerCount : b.Waiters.Count;
                for (int i = 0; i < take; i++)
                    m.Seats.Add(new Seat { PlayerId = b.Waiters[i].Pid, IsAi = false });
                b.Waiters.RemoveRange(0, take);
                while (m.Seats.Count < b.PlayerCount)
                    m.Seats.Add(new Seat { PlayerId = -(++_aiSeq), IsAi = true });
                (matches ??= new List<Match>()).Add(m);
            }
        }
        return (IReadOnlyList<Match>?)matches ?? Array.Empty<Match>();
    }
}
