/*
 * Holds byte arrays per key in memory. Load gives null for an unknown key, and Save overwrites any
 * earlier value.
 */
using System.Collections.Generic;
using SelvaVia.Framework;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// IStorage 的内存实现：暂存在内存里，进程生命周期内有效。
    /// 本地持久化（File/LocalDB 桥）属后续运营版本，进 Host，
    /// 不进内核。自有机密信道的 Key/Value 远端存取属远期，本实现只服务本地房间持续游戏。
    /// </summary>
    public sealed class InMemoryStorage : IStorage
    {
        private readonly Dictionary<string, byte[]> _data = new Dictionary<string, byte[]>();

        public byte[] Load(string key)
        {
            return _data.TryGetValue(key, out byte[] v) ? v : null;
        }

        public void Save(string key, byte[] data)
        {
            // The caller's array reference is stored as is, so later changes to that array show up
            // in Load.
            _data[key] = data;
        }
    }
}
