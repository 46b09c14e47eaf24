/*
 * Appends values to a growable byte list in the layout PacketReader expects; ToArray returns the
 * accumulated bytes. Unsigned integers are written as LEB128 7-bit groups, with the high bit
 * marking continuation. Signed values are zigzag-mapped first so small negatives stay short.
 * Floats and UInt16 are fixed little-endian, and byte arrays and strings carry a varuint length
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelvaVia.Framework.Protocol
{
    /// <summary>
    /// 有状态的二进制写缓冲。对字节序与布局做显式版本化约定（LEB128 变长整数）。
    /// 不依赖系统整数对齐，zigzag 变长编码紧凑且与平台无关。
    /// </summary>
    public sealed class PacketWriter
    {
        private readonly List<byte> _buf;

        public PacketWriter(int capacity = 64)
        {
            _buf = new List<byte>(capacity);
        }

        public void WriteByte(byte v) => _buf.Add(v);

        public void WriteBool(bool v) => _buf.Add(v ? (byte)1 : (byte)0);

        /// <summary>固定 2 字节小端序（上限 65535）。</summary>
        public void WriteUInt16(ushort v)
        {
            _buf.Add((byte)(v & 0xFF));
            _buf.Add((byte)((v >> 8) & 0xFF));
        }

        public void WriteVarUInt(uint v)
        {
            while (v >= 0x80)
            {
                // The cast to byte keeps the low 8 bits, so OR-ing 0x80 sets the continuation bit
                // above the low 7. For example, 300 is written as 0xAC then 0x02.
                _buf.Add((byte)(v | 0x80));
                v >>= 7;
            }
            _buf.Add((byte)v);
        }

        /// <summary>ZigZag 变长有符号整数（Protobuf 兼容移位法）。</summary>
        public void WriteVarInt(int v)
        {
            // An arithmetic shift by 31 gives all ones for negative values, so -1 maps to 1, 1 to
            // 2, and -2 to 3.
            uint u = (uint)((v << 1) ^ (v >> 31));
            WriteVarUInt(u);
        }

        public void WriteVarLong(long v)
        {
            // An inline 64-bit version of the same loop, shifting by 63 for the sign; it matches
            // PacketReader.ReadVarLong.
            ulong u = (ulong)((v << 1) ^ (v >> 63));
            while (u >= 0x80)
            {
                _buf.Add((byte)(u | 0x80));
                u >>= 7;
            }
            _buf.Add((byte)u);
        }

        /// <summary>规范小端 IEEE-754 单精度浮点（大厅同步的位移/朝向）。</summary>
        public void WriteSingle(float v)
        {
            var b = BitConverter.GetBytes(v);
            // Reversed on big-endian hosts, so the wire bytes are always little-endian.
            if (!BitConverter.IsLittleEndian) Array.Reverse(b);
            _buf.Add(b[0]); _buf.Add(b[1]); _buf.Add(b[2]); _buf.Add(b[3]);
        }

        /// <summary>长度前缀原始字节（null 写入长度 0，解码回 empty）。</summary>
        public void WriteBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                WriteVarUInt(0);
                return;
            }
            WriteVarUInt((uint)data.Length);
            _buf.AddRange(data);
        }

        /// <summary>长度前缀 UTF-8 字符串。</summary>
        public void WriteString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                WriteVarUInt(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            // The prefix counts UTF-8 bytes, not characters; a non-ASCII character can take
            // several bytes.
            WriteVarUInt((uint)bytes.Length);
            _buf.AddRange(bytes);
        }

        /// <summary>复制输出数组。</summary>
        public byte[] ToArray() => _buf.ToArray();
    }
}
