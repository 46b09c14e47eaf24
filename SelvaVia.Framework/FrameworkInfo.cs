/*
 * Exposes one compile-time version number for the framework.
 */
namespace SelvaVia.Framework
{
    /// <summary>框架版本信息。</summary>
    public static class FrameworkInfo
    {
        /// <summary>
        /// Because this is a const, callers copy its value at compile time, so assemblies built
        /// against an older value keep it until they are rebuilt.
        /// </summary>
        public const int Version = 1;
    }
}
