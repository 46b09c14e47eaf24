/*
 * Keeps one loaded module per game id and version and counts the rooms using each. Acquire loads a
 * version on first use and marks lower versions of the same game as superseded. Release lowers the
 * count and unloads a superseded version once it reaches zero. LoadedGameModule wraps the load
 * context and room factory, and on Unload swaps in a factory that throws.
 */
using System;
using System.Collections.Generic;
using SelvaVia.Framework;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 游戏模块注册表。
    ///
    /// 保证每个进程内每个 gameId 仅保留一个版本，支持删除补丁升级：
    /// 服务端不替换老版本的房间，而是新版本开始加载，老版本下"最后"一个使用它的
    /// 房间结束时才释放整个模块。引用计数达零 → ALC.Unload，内存与可执行文件句柄
    /// 全释放，玩家才能安全删文件。
    ///
    /// 本类方法（Acquire / Release）不自行加锁，须由调用方（RoomHost）串行调用。
    /// </summary>
    public sealed class GameModuleRegistry
    {
        private readonly GameModuleLoader _loader;
        private readonly string _gamesRoot;
        /// <summary>
        /// An entry stays even at zero count until a newer version of its game supersedes it.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public GameModuleRegistry(GameModuleLoader loader, string gamesRoot)
        {
            _loader = loader;
            _gamesRoot = gamesRoot;
        }

        /// <summary>
        /// For example, game "snake" at version 3 gives "snake@3".
        /// </summary>
        private static string Key(string gameId, int version) => $"{gameId}@{version}";

        /// <summary>方法内部不加锁，由调用方串行化。</summary>
        public LoadedGameModule Acquire(string gameId, int version)
        {
            string key = Key(gameId, version);

            if (!_entries.TryGetValue(key, out Entry entry))
            {
                // A failed load throws here before anything is recorded, so nothing needs undoing.
                LoadedGameModule m = _loader.Load(_gamesRoot, gameId, version);
                entry = new Entry { Module = m, RefCount = 0, Superseded = false };
                _entries[key] = entry;

                // 新版本入场 → 标记该游戏的老版本为"被取代"，等它们的房间打完；已无房间的老版本立即卸载
                foreach (var kv in _entries)
                    if (kv.Value.Module.GameId == gameId && kv.Value.Module.Version < version)
                    {
                        // Example: snake@2 holds one room and snake@1 none when snake@3 first
                        // loads. snake@1 is removed and unloaded now, while snake@2 stays until
                        // its last room is released. Only lower versions are marked, so loading an
                        // older version later supersedes nothing.
                        kv.Value.Superseded = true;
                        if (kv.Value.RefCount <= 0) { _entries.Remove(kv.Key); kv.Value.Module.Unload(); }
                    }
            }

            // Counted on every call, including the one that loaded the module, so each Acquire
            // needs exactly one matching Release.
            entry.RefCount++;
            return entry.Module;
        }

        /// <summary>方法内部不加锁，由调用方串行化。</summary>
        public void Release(LoadedGameModule module)
        {
            string key = Key(module.GameId, module.Version);
            // A module that is no longer registered, such as one already unloaded, is ignored.
            if (!_entries.TryGetValue(key, out Entry entry)) return;
            if (entry.RefCount <= 0)
                throw new InvalidOperationException($"重复释放模块 {module.GameId}@{module.Version}");

            entry.RefCount--;
            // A version that is not superseded stays loaded at zero count, so the next Acquire
            // reuses it without reloading.
            if (entry.RefCount <= 0 && entry.Superseded)
            {
                _entries.Remove(key);
                module.Unload();
            }
        }

        /// <summary>方法内部不加锁，由调用方串行化。</summary>
        public int RefCount(string gameId, int version)
        {
            return _entries.TryGetValue(Key(gameId, version), out Entry e) ? e.RefCount : 0;
        }

        public bool IsLoaded(string gameId, int version) => _entries.ContainsKey(Key(gameId, version));

        private sealed class Entry
        {
            public LoadedGameModule Module;
            public int RefCount;
            public bool Superseded;
        }
    }

    /// <summary>
    /// 已加载的游戏模块（ALC 一份 + 实例化工厂）。
    ///
    /// Unload 后工厂作废（再调抛 ObjectDisposedException），ALC 内的类型不可用，
    /// 调用方应丢弃本实例。本类不自行加锁。
    /// </summary>
    public sealed class LoadedGameModule
    {
        private GameModuleAlc _alc;
        public string GameId { get; }
        public int Version { get; }
        public Func<IGameServerRoom> CreateRoom { get; private set; }

        internal LoadedGameModule(string gameId, int version, GameModuleAlc alc, Func<IGameServerRoom> factory)
        {
            GameId = gameId;
            Version = version;
            _alc = alc;
            CreateRoom = factory;
        }

        /// <summary>卸载上下文并返回弱引用（调用方用其验证回收，不强制 GC.Collect）。</summary>
        public WeakReference Unload()
        {
            // The field is cleared and the factory swapped before unloading, so later CreateRoom
            // calls fail with ObjectDisposedException instead of touching unloaded types. The weak
            // reference shows when the context has really been collected.
            GameModuleAlc alc = _alc;
            _alc = null;
            CreateRoom = () => throw new ObjectDisposedException($"GameModule {GameId}@{Version} 已卸载");
            var wr = new WeakReference(alc);
            alc.Unload();
            return wr;
        }
    }
}
