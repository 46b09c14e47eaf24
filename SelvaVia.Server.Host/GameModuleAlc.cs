using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 游戏模块的可回收加载上下文。
    ///
    /// 设计：
    ///  - 单版本原则：本上下文内只装一份游戏代码（用于删除补丁升级）。
    ///    一个 (gameId, version) 进程内仅一个上下文实例，共享注册表保证
    ///    "全世界每人同时只有一个版本"。
    ///  - 框架契约汇编与系统装载器委派给父上下文（Default），天然共享类型身份，
    ///    跨上下文只能经契约互动。
    ///  - 其余依赖从模块目录加载，随上下文一同回收。
    /// </summary>
    internal sealed class GameModuleAlc : AssemblyLoadContext
    {
        private readonly string _moduleDir;
        /// <summary>验签时签名清单列出的文件名；null 表示未验签，目录内文件都可加载。</summary>
        private readonly ICollection<string> _listed;

        public GameModuleAlc(string name, string moduleDir, ICollection<string> listed = null)
            : base(name, isCollectible: true)
        {
            _moduleDir = moduleDir;
            _listed = listed;
        }

        protected override Assembly Load(AssemblyName assemblyName)
        {
            // 框架契约汇编委派给父上下文，与 Host 共享同一份类型身份。
            if (assemblyName.Name == "SelvaVia.Framework.Shared") return null;

            // 系统/平台件委派给父上下文（返回原型而非拷贝）：BCL 与框架类型必须跨上下文共享
            // 身份，否则 AssemblyLoadContext 会从不同路径各加载一份（两个 object、两个
            // IRoomCtx/MessageBus），反射装入时报 "Object does not match target type"。
            string an = assemblyName.Name;
            // Matching is ordinal and by name prefix only; any assembly named "System.x" or
            // "Microsoft.x" is always taken from the parent, never from the module folder.
            if (an != null && (an.StartsWith("System.", System.StringComparison.Ordinal)
                    || an.StartsWith("Microsoft.", System.StringComparison.Ordinal)
                    || an == "System" || an == "netstandard" || an == "mscorlib"))
                return null;

            // 其余依赖（Logic *.dll、游戏自带件）从模块目录解析
            string f = Path.Combine(_moduleDir, assemblyName.Name + ".dll");
            // Returning null when the file is absent, or not in the signed list, lets normal resolution
            // fail with a load error instead of a silent substitute.
            if (_listed != null && !_listed.Contains(assemblyName.Name + ".dll")) return null;
            return File.Exists(f) ? LoadFromAssemblyPath(f) : null;
        }

        public Assembly LoadEntry(string serverDllPath)
        {
            return LoadFromAssemblyPath(serverDllPath);
        }
    }
}
