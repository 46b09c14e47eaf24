/*
 * Runs a two-seat fighting match on the server. At start, players are mapped to seats. Input
 * messages from seated players are decoded and stepped through the game logic, and each tick
 * advances the state and broadcasts an encoded snapshot. Every step replaces the whole state. When
 * the logic reports the Ended phase, the room reports a result once and then ignores further input
 * and ticks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fighter3D.Core;
using SelvaVia.Framework;
using SelvaVia.Framework.Protocol;

namespace Fighter3D.Server
{
    public sealed class FighterServerRoom : IGameServerRoom
    {
        public const ushort InputOpcode = 1;
        public const ushort SnapshotOpcode = 100;

        private readonly FighterLogic _logic = new FighterLogic();
        private IRoomCtx _ctx;
        private FighterState _state;
        private readonly Dictionary<int, int> _seatOfPlayer = new Dictionary<int, int>();
        /// <summary>
        /// Reverse of _seatOfPlayer; a seat that is never filled keeps player id 0.
        /// </summary>
        private readonly int[] _playerOfSeat = new int[2];
        private bool _ended;

        public void OnRoomStart(IReadOnlyList<PlayerInfo> players, IRoomCtx ctx)
        {
            _ctx = ctx;
            _state = _logic.CreateInitial(new RoomConfig
            {
                GameId = "fighter3d",
                Version = 1,
                Seed = 1UL,
                PlayerCount = players.Count
            }, ctx.Random);

            // Only the first two players get seats, so inputs from any others are dropped in
            // OnMessage.
            for (var seat = 0; seat < players.Count && seat < 2; seat++)
            {
                _seatOfPlayer[players[seat].PlayerId] = seat;
                _playerOfSeat[seat] = players[seat].PlayerId;
            }

            // Sends the starting state before the first tick.
            Broadcast();
        }

        public void OnMessage(int playerId, NetMessage message)
        {
            if (_ended || message.Opcode != InputOpcode) return;
            if (!_seatOfPlayer.TryGetValue(playerId, out var seat)) return;

            try
            {
                // The payload is a varint frame followed by one byte of button flags; a malformed
                // payload throws, is logged, and leaves the state unchanged.
                var reader = new PacketReader(message.Payload);
                var frame = reader.ReadVarInt();
                var buttons = (FighterButtons)reader.ReadByte();
                _state = _logic.Step(_state, FighterInput.Controls(seat, frame, buttons), _ctx.Random).State;
            }
            catch (Exception ex)
            {
                _ctx.Logger.Error($"fighter3d input decode failed: {ex.Message}");
            }
        }

        public void OnTick(float deltaTime)
        {
            if (_ended) return;
            _state = _logic.Step(_state, FighterInput.Tick(deltaTime), _ctx.Random).State;
            // Broadcasting before the end check means clients receive the final Ended snapshot.
            Broadcast();
            if (_state.Phase == FighterPhase.Ended) EndRoomOnce();
        }

        public void OnRoomEnd()
        {
            // The null-conditional call skips logging if no context was stored.
            _ctx?.Logger.Info("fighter3d room end");
        }

        private void Broadcast()
        {
            _ctx.Broadcast(new NetMessage(SnapshotOpcode, _logic.Encode(_state)));
        }

        private void EndRoomOnce()
        {
            if (_ended) return;
            _ended = true;
            // For example, WinnerSeat 1 yields _playerOfSeat[1], while a draw or any out-of-range
            // seat yields 0.
            var winnerPlayer = _state.WinnerSeat >= 0 && _state.WinnerSeat < 2 ? _playerOfSeat[_state.WinnerSeat] : 0;
            var reason = _state.WinnerSeat == FighterLogic.DrawSeat ? "Fighter3D draw" : $"Fighter3D winner seat {_state.WinnerSeat}";
            _ctx.EndRoom(new RoomEndResult
            {
                WinnerPlayerId = winnerPlayer,
                ResultBlob = Encoding.UTF8.GetBytes(reason)
            });
        }
    }
}
