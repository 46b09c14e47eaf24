/*
 * Encodes and decodes the two UDP discovery packets. Both start with the same four magic bytes and
 * a type byte, then a varuint ProtoVersion and Nonce, then length-prefixed UTF-8 strings. They are
 * written with PacketWriter and read with PacketReader. Decoding turns any FormatException from
 * PacketReader into a false result, so garbage, truncated or wrong-type datagrams are rejected
 * without an exception escaping.
 */
using System;

namespace SelvaVia.Framework.Protocol
{
    /// <summary>
    /// 开发期 LAN 发现协议：客户端向固定 UDP 端口广播 Query，服务器回单播 Reply 告知
    /// 连接信息——客户端不需要预先知道服务器 IP、无需扫描整个网段。
    /// </summary>
    public static class DevDiscovery
    {
        /// <summary>开发发现端口。</summary>
        public const int Port = 48923;

        /// <summary>协议版本，与 FrameworkInfo.Version 解耦，发现链路可独立演进。</summary>
        public const uint ProtoVersion = 1;

        /// <summary>报文魔数 "XWDL"，Query/Reply 共用此读头字节。</summary>
        public static readonly byte[] Magic = { 0x58, 0x57, 0x44, 0x4C };

        /// <summary>
        /// This type byte follows the magic, so a Reply fails TryDecodeQuery's header check and a
        /// Query fails TryDecodeReply's.
        /// </summary>
        public const byte TypeQuery = 1;
        public const byte TypeReply = 2;

    }

    /// <summary>客户端 → 服务器的广播查询。</summary>
    public struct DevDiscoveryQuery
    {
        public uint ProtoVersion;
        public uint Nonce;
        public string Token;
    }

    /// <summary>服务器 → 客户端的单播回复。</summary>
    public struct DevDiscoveryReply
    {
        public uint ProtoVersion;
        public uint Nonce;
        public string ServerName;
        /// <summary>网关连接地址。</summary>
        public string GatewayUrl;
        /// <summary>资源服务的基础地址。</summary>
        public string ResourceBaseUrl;
        /// <summary>服务器 token，用于客户端过滤陌生回复。</summary>
        public string Token;
    }

    /// <summary>发现报文编解码。边界防卫同帧头：魔数、类型、长度全部校验。</summary>
    public static class DevDiscoveryCodec
    {
        /// <summary>构造广播查询报文的原生二进制。</summary>
        public static byte[] EncodeQuery(DevDiscoveryQuery q)
        {
            // This is only the initial capacity; the underlying list grows if the token is longer.
            var w = new PacketWriter(32);
            WriteHeader(w, DevDiscovery.TypeQuery);
            w.WriteVarUInt(q.ProtoVersion);
            w.WriteVarUInt(q.Nonce);
            // A null Token is written with length 0 and decodes as an empty string, not null.
            w.WriteString(q.Token);
            return w.ToArray();
        }

        /// <summary>服务端构造单播回复报文。</summary>
        public static byte[] EncodeReply(DevDiscoveryReply r)
        {
            var w = new PacketWriter(96);
            WriteHeader(w, DevDiscovery.TypeReply);
            w.WriteVarUInt(r.ProtoVersion);
            w.WriteVarUInt(r.Nonce);
            w.WriteString(r.ServerName);
            w.WriteString(r.GatewayUrl);
            w.WriteString(r.ResourceBaseUrl);
            w.WriteString(r.Token);
            return w.ToArray();
        }

        /// <summary>
        /// 解码查询报文。非魔数/类型错/长度异常均返回 false（不抛异常）——UDP 不可靠
        /// 且网络中会有噪声报文，边界必须吞下畸形包。
        /// </summary>
        public static bool TryDecodeQuery(byte[] data, out DevDiscoveryQuery q)
        {
            // Assigned before the try, so the out value is default on every false return.
            q = default;
            try
            {
                // A null data array is read as empty, so the first header read throws and the
                // method returns false.
                var r = new PacketReader(data);
                if (!ReadAndCheckHeader(r, DevDiscovery.TypeQuery)) return false;
                q.ProtoVersion = r.ReadVarUInt();
                q.Nonce = r.ReadVarUInt();
                q.Token = r.ReadString();
                // Bytes after the Token are never inspected and do not cause rejection.
                return true;
            }
            catch (FormatException) { return false; }
        }

        /// <summary>解码回复报文；边界同 TryDecodeQuery，噪声报文返回 false。</summary>
        public static bool TryDecodeReply(byte[] data, out DevDiscoveryReply reply)
        {
            reply = default;
            try
            {
                var r = new PacketReader(data);
                // The field order below must mirror EncodeReply exactly; adding or reordering a
                // field breaks parsing for peers that use the other layout.
                if (!ReadAndCheckHeader(r, DevDiscovery.TypeReply)) return false;
                reply.ProtoVersion = r.ReadVarUInt();
                reply.Nonce = r.ReadVarUInt();
                reply.ServerName = r.ReadString();
                reply.GatewayUrl = r.ReadString();
                reply.ResourceBaseUrl = r.ReadString();
                reply.Token = r.ReadString();
                // ProtoVersion, Nonce and Token are only parsed here; this codec does not compare
                // them against DevDiscovery.ProtoVersion or any expected value.
                return true;
            }
            catch (FormatException) { return false; }
        }

        private static void WriteHeader(PacketWriter w, byte type)
        {
            // The header is five bytes: the magic in array order, then the type.
            foreach (var m in DevDiscovery.Magic) w.WriteByte(m);
            w.WriteByte(type);
        }

        private static bool ReadAndCheckHeader(PacketReader r, byte expectedType)
        {
            // Stops at the first mismatching byte. Input shorter than five bytes throws
            // FormatException, which both callers turn into false.
            foreach (var m in DevDiscovery.Magic)
                if (r.ReadByte() != m) return false;
            return r.ReadByte() == expectedType;
        }
    }
}
