using System;
using System.IO;
using System.Reflection;
using SelvaVia.Framework;
using SelvaVia.PublishTool;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 游戏模块加载器。
    ///
    /// 配置公钥时，加载前先验签名清单，通过后才在可回收上下文里加载游戏服务端
    /// DLL 并实例化 IGameServerRoom。
    /// </summary>
    public sealed class GameModuleLoader
    {
        private readonly string _publicKeyPem;

        public GameModuleLoader(string publicKeyPem = null)
        {
            _publicKeyPem = publicKeyPem;
        }

        /// <summary>
        /// 加载 games/{gameId}/{version}/ 下的模块包：
        /// 1) （可选）验签名清单 + md5；清单为包内 files.txt，签名为 files.txt.sig，
        ///    由传入的 PublicKeyPem 验证。
        /// 2) 解析 game.json → 校验 gameId/version/入口类型。
        /// 3) 在新 GameModuleAlc 中加载服务端 DLL，实例化 IGameServerRoom。
        /// </summary>
        public LoadedGameModule Load(string gamesRoot, string gameId, int version)
        {
            // Example: gamesRoot "games", gameId "snake", version 3 gives "<cwd>/games/snake/3"; made absolute
            // because the load context only loads assemblies from absolute paths.
            string dir = Path.GetFullPath(Path.Combine(gamesRoot, gameId, version.ToString()));
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("游戏模块目录不存在: " + dir);

            // Verification runs before game.json is read or any DLL loaded, so no module code is
            // touched until the file list checks out; only files it lists are loaded afterwards.
            FilesManifest signed = _publicKeyPem != null ? VerifySignature(dir) : null;

            GameManifest m = GameManifest.Load(Path.Combine(dir, "game.json"));
            // The directory path must agree with the manifest, so a package copied under the wrong
            // version folder is refused.
            if (m.GameId != gameId || m.Version != version)
                throw new InvalidDataException($"game.json 与目录不符: 期望 {gameId} v{version}, 实际 {m.GameId} v{m.Version}");
            // A module asking for a newer framework than FrameworkInfo.Version is refused.
            if (m.MinFrameworkVersion > FrameworkInfo.Version)
                throw new InvalidOperationException($"小游戏要求最小框架版本 {m.MinFrameworkVersion}，当前框架 {FrameworkInfo.Version}，请更新框架后重试");

            string serverDll = Path.Combine(dir, m.ServerAssembly);
            if (!File.Exists(serverDll)) throw new FileNotFoundException("服务端入口 DLL 不存在: " + serverDll);
            if (signed != null && !signed.Entries.ContainsKey(m.ServerAssembly))
                throw new InvalidOperationException("入口 DLL 未列入签名清单，拒绝加载: " + m.ServerAssembly);

            // One context per load; the name "gameId@version" matches the registry key.
            var alc = new GameModuleAlc($"{gameId}@{version}", dir, signed?.Entries.Keys);
            try
            {
                Assembly asm = alc.LoadEntry(serverDll);
                Type entryType = asm.GetType(m.ServerEntryType);
                if (entryType == null)
                    throw new InvalidOperationException($"在 {serverDll} 中找不到入口类型 {m.ServerEntryType}");
                if (!typeof(IGameServerRoom).IsAssignableFrom(entryType))
                    throw new InvalidOperationException($"{m.ServerEntryType} 未实现 IGameServerRoom");

                // The factory needs a public parameterless constructor; each call makes a fresh
                // room logic instance.
                Func<IGameServerRoom> factory = () => (IGameServerRoom)Activator.CreateInstance(entryType);
                return new LoadedGameModule(gameId, version, alc, factory);
            }
            catch
            {
                // Any failure after the context exists unloads it so a rejected module leaves no
                // loaded assemblies behind.
                alc.Unload();
                throw;
            }
        }

        private FilesManifest VerifySignature(string moduleDir)
        {
            string manifestPath = Path.Combine(moduleDir, "files.txt");
            string sigPath = Path.Combine(moduleDir, "files.txt.sig");
            if (!File.Exists(manifestPath) || !File.Exists(sigPath))
                throw new InvalidOperationException("缺少签名清单，拒绝加载: " + moduleDir);

            // 读取包内 files.txt，直接用自身的 Digest() 验签。
            FilesManifest m = FilesManifest.Parse(File.ReadAllText(manifestPath));
            // The signature covers the parsed manifest's digest, not the raw file bytes.
            string expectDigest = m.Digest();
            byte[] actual = File.ReadAllBytes(sigPath);
            if (!ManifestSigner.Verify(expectDigest, actual, _publicKeyPem))
                throw new InvalidOperationException("签名验证失败，拒绝加载: " + moduleDir);

            // 校验每个文件 md5
            foreach (var kv in m.Entries)
            {
                string file = Path.Combine(moduleDir, kv.Key);
                // Only files listed in files.txt are checked; extra files in the folder are never loaded.
                if (!File.Exists(file) || Md5Util.OfFile(file) != kv.Value.Md5)
                    throw new InvalidOperationException("文件 md5 不符或缺失，拒绝加载: " + kv.Key);
            }
            return m;
        }
    }
}
