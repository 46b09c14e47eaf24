using System;

namespace Fighter3D.Core
{
    /// <summary>一名玩家按住的按键（输入负载中的一个字节）。</summary>
    [Flags]
    public enum FighterButtons : byte
    {
        None = 0,
        Left = 1,
        Right = 2,
        Attack = 4,
        Guard = 8
    }

    public enum FighterPhase : byte
    {
        Fighting = 0,
        Ended = 1
    }

    /// <summary>一个座位上的斗士。</summary>
    public sealed class Fighter
    {
        /// <summary>Position on the arena's one axis; seat 0 starts left, seat 1 right.</summary>
        public float X;
        public int Health;
        public FighterButtons Held;
        /// <summary>Newest client frame taken from this seat; older or repeated frames are dropped.</summary>
        public int LastFrame;
        /// <summary>Seconds until the next swing.</summary>
        public float Cooldown;
    }

    /// <summary>一局格斗的全部状态（快照即其编码）。</summary>
    public sealed class FighterState
    {
        public FighterPhase Phase;
        /// <summary>-1 while fighting, 0 or 1 for the winner, 2 for a draw.</summary>
        public int WinnerSeat = -1;
        public float TimeLeft;
        public Fighter[] Fighters = { new Fighter(), new Fighter() };
    }

    public enum FighterInputKind : byte
    {
        Controls = 0,
        Tick = 1
    }

    /// <summary>一步的输入：某座位的按键，或时间推进。</summary>
    public readonly struct FighterInput
    {
        public readonly FighterInputKind Kind;
        public readonly int Seat;
        public readonly int Frame;
        public readonly FighterButtons Buttons;
        public readonly float DeltaTime;

        private FighterInput(FighterInputKind kind, int seat, int frame, FighterButtons buttons, float deltaTime)
        {
            Kind = kind;
            Seat = seat;
            Frame = frame;
            Buttons = buttons;
            DeltaTime = deltaTime;
        }

        public static FighterInput Controls(int seat, int frame, FighterButtons buttons)
            => new FighterInput(FighterInputKind.Controls, seat, frame, buttons, 0f);

        public static FighterInput Tick(float deltaTime)
            => new FighterInput(FighterInputKind.Tick, 0, 0, FighterButtons.None, deltaTime);
    }

    public enum FighterEventKind : byte
    {
        Hit = 0,
        Guarded = 1,
        Ended = 2
    }

    /// <summary>一步产生、客户端要表现的事件。</summary>
    public readonly struct FighterEvent
    {
        public readonly FighterEventKind Kind;
        /// <summary>The attacker for Hit and Guarded; the WinnerSeat for Ended.</summary>
        public readonly int Seat;
        public readonly int Damage;

        public FighterEvent(FighterEventKind kind, int seat, int damage)
        {
            Kind = kind;
            Seat = seat;
            Damage = damage;
        }
    }
}
