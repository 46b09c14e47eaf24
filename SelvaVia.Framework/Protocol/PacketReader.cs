/*
 * Reads values in sequence from a byte array through one shared cursor, so callers must read
 * fields in exactly the order they were written. Every failure throws FormatException, so callers
 * such as DevDiscoveryCodec catch a single exception type. Failures include reading past the end,
 * an over-long or overflowing varint, and a length prefix larger than the remaining data. Integers
 * use LEB128 7-bit groups, with signed values zigzag-mapped; fixed-width values are little-endian.
 */
using System;
using System.Text;

namespace SelvaVia.Framework.Protocol
{
    /// <summary>
    /// 有状态的二进制解码游标。对字节序与布局做显式版本化约定（LEB128 变长整数）。
    /// 不依赖系统整数对齐或反射式序列化。
    /// </summary>
    public sealed class PacketReader
    {
        private readonly byte[] _buf;
        private int _pos;

        public PacketReader(byte[] data)
        {
            // Null is treated as an empty buffer, so the first read throws FormatException rather
            // than NullReferenceException.
            _buf = data ?? Array.Empty<byte>();
            _pos = 0;
        }

        public int Position => _pos;
        public bool HasMore => _pos < _buf.Length;

        public byte ReadByte()
        {
            if (_pos >= _buf.Length) throw new FormatException("PacketReader: read past end");
            return _buf[_pos++];
        }

        public bool ReadBool() => ReadByte() != 0;

        public ushort ReadUInt16()
        {
            byte lo = ReadByte();
            byte hi = ReadByte();
            // The low byte comes first, so the bytes 0x34 0x12 give 0x1234.
            return (ushort)(lo | (hi << 8));
        }

        public uint ReadVarUInt()
        {
            uint result = 0;
            int shift = 0;
            for (;;)
            {
                // A uint needs at most five groups, at shifts 0 through 28. A fifth byte with its
                // continuation bit set brings the shift to 35 and is rejected here.
                if (shift > 28) throw new FormatException("PacketReader: varuint too long");
                byte b = ReadByte();
                // At shift 28 only 4 bits remain in a uint, so payload bits 4 to 6 of the fifth
                // byte would be lost; they are rejected instead.
                if (shift == 28 && (b & 0x70) != 0) throw new FormatException("PacketReader: varuint overflow");
                result |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
            }
            return result;
        }

        public int ReadVarInt()
        {
            uint u = ReadVarUInt();
            // Undoes zigzag: 1 becomes -1, 2 becomes 1, and 3 becomes -2.
            return (int)(u >> 1) ^ -(int)(u & 1);
        }

        public long ReadVarLong()
        {
            ulong result = 0;
            int shift = 0;
            for (;;)
            {
                // The same scheme for 64 bits allows at most ten groups; the tenth, at shift 63,
                // may carry only its lowest bit.
                if (shift > 63) throw new FormatException("PacketReader: varlong too long");
                byte b = ReadByte();
                if (shift == 63 && (b & 0x7E) != 0) throw new FormatException("PacketReader: varlong overflow");
                result |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
            }
            return (long)(result >> 1) ^ -(long)(result & 1);
        }

        public float ReadSingle()
        {
            byte[] b = new byte[4];
            b[0] = ReadByte(); b[1] = ReadByte(); b[2] = ReadByte(); b[3] = ReadByte();
            if (!BitConverter.IsLittleEndian) Array.Reverse(b);
            return BitConverter.ToSingle(b, 0);
        }

        public byte[] ReadBytes()
        {
            uint len = ReadVarUInt();
            if (len == 0) return Array.Empty<byte>();
            // Widening to long keeps _pos + len from overflowing int when len is huge.
            if (_pos + (long)len > _buf.Length)
                throw new FormatException("PacketReader: bytes length exceeds buffer");
            var result = new byte[len];
            Array.Copy(_buf, _pos, result, 0, (int)len);
            _pos += (int)len;
            return result;
        }

        public string ReadString()
        {
            uint len = ReadVarUInt();
            if (len == 0) return string.Empty;
            if (_pos + (long)len > _buf.Length)
                throw new FormatException("PacketReader: string length exceeds buffer");
            // Encoding.UTF8 replaces invalid byte sequences rather than throwing, so malformed
            // text still decodes.
            string s = Encoding.UTF8.GetString(_buf, _pos, (int)len);
            _pos += (int)len;
            return s;
        }
    }
}
