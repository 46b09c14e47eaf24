/*
 * Tests the fighter game end to end and as pure rules. The end-to-end tests connect recorded fake
 * players to a ServerLoop through Wire, queue frames and then call DrainAndTick so the queued
 * commands are handled and the rooms advance one tick; the frames each Recorder captured are then
 * checked. The rule tests call FighterLogic directly: Fight builds a chosen state and Tick steps
 * it once with a fixed seed.
 */
using System.Text;
using Fighter3D.Core;
using SelvaVia.Framework;
using SelvaVia.Framework.Protocol;
using SelvaVia.Server.Gateway;
using Xunit;

namespace SelvaVia.Tests;

public class FighterTests
{
    /// <summary>
    /// One match request for fighter3d version 1, reused by every player and every test.
    /// </summary>
    private static readonly MatchRequestMsg Fighter = new() { GameId = "fighter3d", Version = 1 };

    [Fact]
    public void TwoPlayersMatchFightToKoAndMatchAgain()
    {
        ServerLoop loop = Wire.Loop(Wire.FighterRoot(1));
        Recorder a = Wire.Connect(loop, 1), b = Wire.Connect(loop, 2);
        Wire.Send(loop, 1, FrameworkOpcode.MatchRequest, Fighter.Encode());
        Wire.Send(loop, 2, FrameworkOpcode.MatchRequest, Fighter.Encode());
        // A single drain pairs both queued requests into one room.
        loop.DrainAndTick(0.1f);
        foreach (Recorder r in new[] { a, b })
        {
            MatchFoundMsg found = MatchFoundMsg.Decode(Assert.Single(r.Of(FrameworkOpcode.MatchFound)));
            Assert.Equal(r.PlayerId, found.SelfPlayerId);
            // The room lists its players ordered by player id, the same for each recipient.
            Assert.Equal(new[] { 1, 2 }, found.Players.Select(p => p.PlayerId));
        }

        // Frame 1 for each player; later inputs must use a higher frame or FighterLogic drops
        // them.
        Wire.Input(loop, 1, 1, FighterButtons.Right);
        Wire.Input(loop, 2, 1, FighterButtons.Left);
        loop.DrainAndTick(0.1f);
        FighterState seen = Wire.LastSnapshot(b);
        Assert.Equal((FighterButtons.Right, FighterButtons.Left), (seen.Fighters[0].Held, seen.Fighters[1].Held));
        // One 0.1 s tick is enough for both fighters to move toward the centre.
        Assert.True(seen.Fighters[0].X > -FighterLogic.StartX && seen.Fighters[1].X < FighterLogic.StartX);

        // At 0.3 per tick, five ticks in all take the fighters from ±2 to ±0.5. The gap of 1.0 is
        // within Reach.
        for (int i = 0; i < 4; i++) loop.DrainAndTick(0.1f);
        // Frame 2 replaces the held buttons, so both fighters stop walking and only seat 0
        // attacks.
        Wire.Input(loop, 1, 2, FighterButtons.Attack);
        Wire.Input(loop, 2, 2, FighterButtons.None);
        // Hits deal at most 12 and a swing needs its cooldown first, so a knockout from 100 health
        // takes several seconds. The cap of 200 ticks only bounds the wait.
        for (int i = 0; i < 200 && a.Of(FrameworkOpcode.RoomEnd).Count == 0; i++) loop.DrainAndTick(0.1f);

        FighterState last = Wire.LastSnapshot(a);
        Assert.Equal((FighterPhase.Ended, 0, 0), (last.Phase, last.WinnerSeat, last.Fighters[1].Health));
        foreach (Recorder r in new[] { a, b })
        {
            RoomEndMsg end = RoomEndMsg.Decode(Assert.Single(r.Of(FrameworkOpcode.RoomEnd)));
            // Player 1 held seat 0, so the room end names player 1 as the winner.
            Assert.Equal(1, end.WinnerPlayerId);
            Assert.Equal("Fighter3D winner seat 0", Encoding.UTF8.GetString(end.ResultBlob));
        }

        // Once a room has ended, its players can queue again. They get a new room, "r2".
        Wire.Send(loop, 1, FrameworkOpcode.MatchRequest, Fighter.Encode());
        Wire.Send(loop, 2, FrameworkOpcode.MatchRequest, Fighter.Encode());
        loop.DrainAndTick(0.1f);
        Assert.Equal("r2", MatchFoundMsg.Decode(a.Of(FrameworkOpcode.MatchFound).Last()).RoomId);
        Assert.Empty(a.Of(FrameworkOpcode.Error));
    }

    [Fact]
    public void LonePlayerGetsAnAiSeatAfterTimeoutAndQueueErrors()
    {
        // A games root given relative to the working directory, as the runner takes it.
        ServerLoop loop = Wire.Loop(Path.GetRelativePath(Environment.CurrentDirectory, Wire.FighterRoot(1)), matchTimeoutTicks: 3);
        Recorder a = Wire.Connect(loop, 1), b = Wire.Connect(loop, 2);
        Wire.Send(loop, 1, FrameworkOpcode.MatchRequest, Fighter.Encode());
        // A repeat request from a player already queued is refused with error code 2.
        Wire.Send(loop, 1, FrameworkOpcode.MatchRequest, Fighter.Encode());
        // An unknown game id is refused with error code 1.
        Wire.Send(loop, 2, FrameworkOpcode.MatchRequest, new MatchRequestMsg { GameId = "nosuch", Version = 1 }.Encode());
        loop.DrainAndTick(0.1f);
        Assert.Equal((2, "already in room or queue"), Err(a));
        Assert.Equal((1, "game not found"), Err(b));
        Assert.Empty(a.Of(FrameworkOpcode.MatchFound));

        // Three more ticks reach the timeout. The empty seat then gets an AI player with a
        // negative id.
        for (int i = 0; i < 3; i++) loop.DrainAndTick(0.1f);
        MatchFoundMsg found = MatchFoundMsg.Decode(Assert.Single(a.Of(FrameworkOpcode.MatchFound)));
        Assert.Equal((1, false), (found.Players[0].PlayerId, found.Players[0].IsAI));
        Assert.True(found.Players[1].PlayerId < 0 && found.Players[1].IsAI);
        // The room runs with the AI seat and is already sending fighting snapshots.
        Assert.Equal(FighterPhase.Fighting, Wire.LastSnapshot(a).Phase);

        static (int, string) Err(Recorder r)
        {
            ErrorMsg e = ErrorMsg.Decode(Assert.Single(r.Of(FrameworkOpcode.Error)));
            return (e.Code, e.Message);
        }
    }

    [Fact]
    public void ReconnectKeepsTheRoomAndADroppedWaiterLeavesTheQueue()
    {
        ServerLoop loop = Wire.Loop(Wire.FighterRoot(1));
        Recorder a = Wire.Connect(loop, 1);
        Wire.Connect(loop, 2);
        Wire.Send(loop, 1, FrameworkOpcode.MatchRequest, Fighter.Encode());
        Wire.Send(loop, 2, FrameworkOpcode.MatchRequest, Fighter.Encode());
        loop.DrainAndTick(0.1f);
        // Player 1 drops while in a room; five ticks later the room still exists.
        loop.Submit(new DisconnectCommand { PlayerId = 1, Connection = a });
        for (int i = 0; i < 5; i++) loop.DrainAndTick(0.1f);
        // Reconnecting with the same player id rejoins the room. Inputs reach seat 0 again and
        // snapshots go to the new connection.
        Recorder back = Wire.Connect(loop, 1);
        Wire.Input(loop, 1, 1, FighterButtons.Guard);
        loop.DrainAndTick(0.1f);
        Assert.Equal(FighterButtons.Guard, Wire.LastSnapshot(back).Fighters[0].Held);

        Recorder c = Wire.Connect(loop, 3), d = Wire.Connect(loop, 4);
        Wire.Send(loop, 3, FrameworkOpcode.MatchRequest, Fighter.Encode());
        loop.DrainAndTick(0.1f);
        // Player 3 drops while still queued, so player 4's request must not pair with it.
        loop.Submit(new DisconnectCommand { PlayerId = 3, Connection = c });
        Wire.Send(loop, 4, FrameworkOpcode.MatchRequest, Fighter.Encode());
        loop.DrainAndTick(0.1f);
        Assert.Empty(d.Of(FrameworkOpcode.MatchFound));
        Wire.Connect(loop, 5);
        Wire.Send(loop, 5, FrameworkOpcode.MatchRequest, Fighter.Encode());
        loop.DrainAndTick(0.1f);
        // The next live player, 5, is paired with 4.
        Assert.Equal(new[] { 4, 5 }, MatchFoundMsg.Decode(Assert.Single(d.Of(FrameworkOpcode.MatchFound))).Players.Select(p => p.PlayerId));
    }

    private static readonly FighterLogic Logic = new();

    /// <summary>
    /// Starts from CreateInitial and overrides only position, health and held buttons; the timer
    /// and other fields keep their start values.
    /// </summary>
    private static FighterState Fight(float x0, float x1, int h0 = 100, int h1 = 100, FighterButtons b0 = 0, FighterButtons b1 = 0)
    {
        FighterState s = Logic.CreateInitial(new RoomConfig { PlayerCount = 2 }, new DeterministicRandom(1));
        (s.Fighters[0].X, s.Fighters[0].Health, s.Fighters[0].Held) = (x0, h0, b0);
        (s.Fighters[1].X, s.Fighters[1].Health, s.Fighters[1].Held) = (x1, h1, b1);
        return s;
    }

    /// <summary>
    /// A fresh DeterministicRandom(7) on every call gives the same damage roll for the same state,
    /// which lets the guarded and open hits be compared.
    /// </summary>
    private static StepResult<FighterState, FighterEvent> Tick(FighterState s, float dt = 0.1f) =>
        Logic.Step(s, FighterInput.Tick(dt), new DeterministicRandom(7));

    [Fact]
    public void FighterRulesEndOnKoOrTimerWithWinnerOrDraw()
    {
        // One apart is in reach, and with 3 health any hit of at least 8 knocks seat 1 out on the
        // first tick.
        FighterState start = Fight(0f, 1f, h1: 3, b0: FighterButtons.Attack);
        StepResult<FighterState, FighterEvent> ko = Tick(start);
        Assert.Equal((FighterPhase.Ended, 0, 0), (ko.State.Phase, ko.State.WinnerSeat, ko.State.Fighters[1].Health));
        Assert.Equal(new[] { FighterEventKind.Hit, FighterEventKind.Ended }, ko.Events.Select(e => e.Kind));
        // The input state is untouched because Step works on a copy.
        Assert.Equal((FighterPhase.Fighting, -1, 3), (start.Phase, start.WinnerSeat, start.Fighters[1].Health));

        FighterState late = Fight(-2f, 2f, h0: 40, h1: 50);
        late.TimeLeft = 0.05f;
        // 0.05 - 0.01 leaves 0.04, so the round goes on and WinnerSeat stays -1.
        Assert.Equal(-1, Tick(late, 0.01f).State.WinnerSeat);
        // The state is reused since Step does not change it. A 0.1 tick empties the timer, and 50
        // health beats 40, so seat 1 wins.
        Assert.Equal(1, Tick(late).State.WinnerSeat);
        late.Fighters[0].Health = 50;
        // With equal health, the timeout ends in a draw.
        FighterState draw = Tick(late).State;
        Assert.Equal((FighterPhase.Ended, FighterLogic.DrawSeat), (draw.Phase, draw.WinnerSeat));
    }

    [Fact]
    public void FighterRulesGuardStaleFramesArenaAndReach()
    {
        int open = Tick(Fight(0f, 1f, b0: FighterButtons.Attack)).Events[0].Damage;
        FighterEvent guarded = Tick(Fight(0f, 1f, b0: FighterButtons.Attack, b1: FighterButtons.Guard)).Events[0];
        Assert.InRange(open, FighterLogic.BaseDamage, FighterLogic.BaseDamage + FighterLogic.DamageSpread - 1);
        // Same seed, same roll: the guarded damage is the open damage divided by 4, using integer
        // division.
        Assert.Equal((FighterEventKind.Guarded, open / FighterLogic.GuardDivisor), (guarded.Kind, guarded.Damage));
        // A gap of 1.6 is just past Reach 1.5, so no event is raised.
        Assert.Empty(Tick(Fight(0f, 1.6f, b0: FighterButtons.Attack)).Events);

        FighterState s = Fight(4.9f, -4.9f);
        var rnd = new DeterministicRandom(1);
        // Seat 0 frame 5 is accepted, frame 5 again and frame 4 are dropped, and seat 1's frame 1
        // passes against its starting LastFrame of -1.
        s = Logic.Step(s, FighterInput.Controls(0, 5, FighterButtons.Right), rnd).State;
        s = Logic.Step(s, FighterInput.Controls(0, 5, FighterButtons.Left), rnd).State;
        s = Logic.Step(s, FighterInput.Controls(0, 4, FighterButtons.Left), rnd).State;
        s = Logic.Step(s, FighterInput.Controls(1, 1, FighterButtons.Left), rnd).State;
        Assert.Equal((FighterButtons.Right, 5), (s.Fighters[0].Held, s.Fighters[0].LastFrame));
        // A 1 s tick would push each fighter 3 units past its wall, so both clamp to ±5.
        s = Tick(s, 1f).State;
        Assert.Equal((FighterLogic.ArenaHalfWidth, -FighterLogic.ArenaHalfWidth), (s.Fighters[0].X, s.Fighters[1].X));

        byte[] bytes = Logic.Encode(s);
        FighterState back = Logic.Decode(bytes);
        // Encoding, decoding and encoding again gives identical bytes, so Decode restores
        // everything Encode writes.
        Assert.Equal(bytes, Logic.Encode(back));
        Assert.Equal((s.TimeLeft, s.Fighters[1].LastFrame), (back.TimeLeft, back.Fighters[1].LastFrame));
    }
}
