/*
 * Two-seat duel rules run as a pure step function: CreateInitial places the fighters, and Step
 * takes one input at a time and returns a new state plus the events it raised. A Controls input
 * only records one seat's held buttons. A tick input advances the timer, moves both fighters,
 * resolves attacks in seat order and ends the round on a knockout or when time runs out. Step
 * copies the state by encoding and then decoding it, so Encode and Decode must write and read the
 * same fields in the same order.
 */
using System;
using System.Collections.Generic;
using SelvaVia.Framework;
using SelvaVia.Framework.Protocol;

namespace Fighter3D.Core
{
    /// <summary>
    /// 双人格斗的确定性纯逻辑，服务端与客户端共用。随机只来自传入的 IRandom，不读时钟、IO 或全局状态。
    /// </summary>
    public sealed class FighterLogic : IGameLogic<FighterState, FighterInput, FighterEvent>
    {
        public const int MaxHealth = 100;
        /// <summary>
        /// TimeLeft starts here and each tick input subtracts its DeltaTime from it.
        /// </summary>
        public const float RoundSeconds = 60f;
        public const float ArenaHalfWidth = 5f;
        /// <summary>
        /// Seat 0 starts at -2 and seat 1 at +2, so they begin 4 apart, outside Reach, and must
        /// close in before any hit lands.
        /// </summary>
        public const float StartX = 2f;
        /// <summary>
        /// Units per second, scaled by the tick's DeltaTime: a 0.1 s tick moves a fighter 0.3.
        /// </summary>
        public const float MoveSpeed = 3f;
        /// <summary>
        /// A hit lands when the gap is at most this, since attacks are skipped only for a gap
        /// strictly greater; a gap of 1.6 misses.
        /// </summary>
        public const float Reach = 1.5f;
        /// <summary>
        /// Set on every attack attempt, including a miss out of reach.
        /// </summary>
        public const float AttackCooldown = 0.5f;
        /// <summary>A hit deals BaseDamage plus IRandom.Next(DamageSpread).</summary>
        public const int BaseDamage = 8;
        /// <summary>
        /// Assuming Next(n) returns 0..n-1 (as the tests check), a hit deals 8 to 12 before
        /// guarding.
        /// </summary>
        public const int DamageSpread = 5;
        /// <summary>Damage is divided by this while the target holds Guard.</summary>
        public const int GuardDivisor = 4;
        /// <summary>
        /// WinnerSeat value for a draw; it lies outside the real seat indices 0 and 1.
        /// </summary>
        public const int DrawSeat = 2;

        public FighterState CreateInitial(RoomConfig config, IRandom random)
        {
            var state = new FighterState { TimeLeft = RoundSeconds };
            for (int seat = 0; seat < 2; seat++)
            {
                // LastFrame -1 lets the first Controls input for a seat, even frame 0, pass the
                // frame check in Step.
                state.Fighters[seat] = new Fighter { X = seat == 0 ? -StartX : StartX, Health = MaxHealth, LastFrame = -1 };
            }
            return state;
        }

        public StepResult<FighterState, FighterEvent> Step(FighterState state, FighterInput input, IRandom random)
        {
            // A finished round is returned unchanged with null events, so callers must handle a
            // null event list.
            if (state.Phase == FighterPhase.Ended) return new StepResult<FighterState, FighterEvent>(state, null);
            // The given state is never changed: the step works on a copy.
            FighterState next = Decode(Encode(state));
            var events = new List<FighterEvent>();

            // Controls inputs cost no time and resolve no attacks; the new buttons take effect on
            // the next tick.
            if (input.Kind == FighterInputKind.Controls)
            {
                // Any other seat number is ignored, but the copied state is still returned.
                if (input.Seat == 0 || input.Seat == 1)
                {
                    Fighter f = next.Fighters[input.Seat];
                    // Only strictly newer frames count, so a repeated or older frame is dropped:
                    // frame 5 Right, then frame 5 Left, then frame 4 Left leaves Right held at
                    // frame 5.
                    if (input.Frame > f.LastFrame)
                    {
                        f.LastFrame = input.Frame;
                        f.Held = input.Buttons;
                    }
                }
                return new StepResult<FighterState, FighterEvent>(next, events);
            }

            float dt = input.DeltaTime;
            // Clamped so the timer never goes negative: 0.05 left minus a 0.1 tick gives 0.
            next.TimeLeft = Math.Max(0f, next.TimeLeft - dt);
            foreach (Fighter f in next.Fighters)
            {
                // Holding Right gives +1 and Left gives -1; holding both cancels out to 0.
                int dir = ((f.Held & FighterButtons.Right) != 0 ? 1 : 0) - ((f.Held & FighterButtons.Left) != 0 ? 1 : 0);
                // Positions stay inside the arena: 4.9 moving right for a 1 s tick would be 7.9,
                // which clamps to 5.
                f.X = Math.Clamp(f.X + dir * MoveSpeed * dt, -ArenaHalfWidth, ArenaHalfWidth);
                // Cooldown drops before attacks are checked, so a cooldown that reaches 0 on this
                // tick allows an attack on this same tick.
                f.Cooldown = Math.Max(0f, f.Cooldown - dt);
            }

            // Seat 0 strikes first. If that knocks seat 1 out, the loop stops before seat 1 can
            // hit back on the same tick.
            for (int seat = 0; seat < 2 && next.Phase != FighterPhase.Ended; seat++)
            {
                Fighter me = next.Fighters[seat], foe = next.Fighters[1 - seat];
                // A held Attack repeats whenever the cooldown allows; no fresh press is needed.
                if ((me.Held & FighterButtons.Attack) == 0 || me.Cooldown > 0f) continue;
                // The cooldown is set before the reach check, so a swing that misses still has to
                // wait.
                me.Cooldown = AttackCooldown;
                if (Math.Abs(me.X - foe.X) > Reach) continue;
                // A random draw happens only for a hit in reach, so the random sequence depends on
                // the hits. Every side stepping the same inputs with the same IRandom stays in
                // step.
                int damage = BaseDamage + random.Next(DamageSpread);
                bool guarded = (foe.Held & FighterButtons.Guard) != 0;
                // Integer division, so 8..12 damage becomes 2..3 against Guard.
                if (guarded) damage /= GuardDivisor;
                // Health floors at 0, which is the knockout test below.
                foe.Health = Math.Max(0, foe.Health - damage);
                // The event holds the attacker's seat and the damage after guarding.
                events.Add(new FighterEvent(guarded ? FighterEventKind.Guarded : FighterEventKind.Hit, seat, damage));
                if (foe.Health == 0) End(next, seat, events);
            }

            // A knockout on this tick wins over the timer, because the timer is checked only while
            // the round is still running.
            if (next.Phase != FighterPhase.Ended && next.TimeLeft <= 0f)
            {
                int h0 = next.Fighters[0].Health, h1 = next.Fighters[1].Health;
                // When time runs out, higher health wins and equal health is a draw: health 40
                // against 50 gives seat 1.
                End(next, h0 == h1 ? DrawSeat : h0 > h1 ? 0 : 1, events);
            }
            return new StepResult<FighterState, FighterEvent>(next, events);
        }

        /// <summary>
        /// Ends the round in place and reports the winner (or DrawSeat) in an Ended event whose
        /// damage is 0.
        /// </summary>
        private static void End(FighterState state, int winnerSeat, List<FighterEvent> events)
        {
            state.Phase = FighterPhase.Ended;
            state.WinnerSeat = winnerSeat;
            events.Add(new FighterEvent(FighterEventKind.Ended, winnerSeat, 0));
        }

        /// <summary>
        /// Layout: phase byte, winner varint, TimeLeft, then for each fighter X, Health, Held as
        /// one byte, LastFrame and Cooldown. Held must fit in 8 bits to survive the cast.
        /// </summary>
        public byte[] Encode(FighterState state)
        {
            var w = new PacketWriter();
            w.WriteByte((byte)state.Phase);
            w.WriteVarInt(state.WinnerSeat);
            w.WriteSingle(state.TimeLeft);
            foreach (Fighter f in state.Fighters)
            {
                w.WriteSingle(f.X);
                w.WriteVarInt(f.Health);
                w.WriteByte((byte)f.Held);
                w.WriteVarInt(f.LastFrame);
                w.WriteSingle(f.Cooldown);
            }
            return w.ToArray();
        }

        /// <summary>
        /// Reads the fields in exactly Encode's order. The fighter count comes from the new
        /// FighterState's own Fighters collection, not from the data.
        /// </summary>
        public FighterState Decode(byte[] data)
        {
            var r = new PacketReader(data);
            var state = new FighterState
            {
                Phase = (FighterPhase)r.ReadByte(),
                WinnerSeat = r.ReadVarInt(),
                TimeLeft = r.ReadSingle()
            };
            // Fields are written into the Fighter objects the new state already holds, so
            // FighterState must create both fighters when it is built.
            foreach (Fighter f in state.Fighters)
            {
                f.X = r.ReadSingle();
                f.Health = r.ReadVarInt();
                f.Held = (FighterButtons)r.ReadByte();
                f.LastFrame = r.ReadVarInt();
                f.Cooldown = r.ReadSingle();
            }
            return state;
        }
    }
}
