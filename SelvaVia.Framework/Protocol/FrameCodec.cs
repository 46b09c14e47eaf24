/*
 * Turns a channel, an opcode and a payload into one byte array and back, using PacketWriter and
 * PacketReader for the layout.
 */
namespace SelvaVia.Framework.Protocol
{
    /// <summary>
    /// 一个传输层帧：channel + opcode + 原生负载。
    /// </summary>
    public readonly struct Frame
    {
        public readonly Channel Channel;
        public readonly ushort Opcode;
        public readonly byte[] Payload;

        public Frame(Channel channel, ushort opcode, byte[] payload)
        {
            Channel = channel;
            Opcode = opcode;
            // A null payload becomes empty, which Encode relies on when it reads Payload.Length.
            Payload = payload ?? System.Array.Empty<byte>();
        }
    }

    /// <summary>帧的编解码：1 字节 channel + 2 字节 opcode(LE) + 长度前缀负载。</summary>
    public static class FrameCodec
    {
        public static byte[] Encode(Frame frame)
        {
            // The capacity covers the payload plus 1 channel byte, 2 opcode bytes and at most 5
            // varuint length bytes.
            var w = new PacketWriter(frame.Payload.Length + 8);
            w.WriteByte((byte)frame.Channel);
            w.WriteUInt16(frame.Opcode);
            w.WriteBytes(frame.Payload);
            return w.ToArray();
        }

        public static Frame Decode(byte[] data)
        {
            // Unlike the discovery codec, this lets FormatException from truncated or inconsistent
            // data propagate to the caller.
            var r = new PacketReader(data);
            var channel = (Channel)r.ReadByte();
            var opcode = r.ReadUInt16();
            var payload = r.ReadBytes();
            return new Frame(channel, opcode, payload);
        }
    }
}
