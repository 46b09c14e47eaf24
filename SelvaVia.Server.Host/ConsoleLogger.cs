/*
 * Writes log lines to standard output as level tag, prefix and message: with prefix "room1",
 * Info("up") prints "[INFO]room1 up", and with the default empty prefix it prints "[INFO] up".
 */
using System;
using SelvaVia.Framework;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 最简单的控制台日志，服务端实现之一。Debug 暂失（无桌面客户端）。
    /// </summary>
    public sealed class ConsoleLogger : ILogger
    {
        private readonly string _prefix;

        public ConsoleLogger(string prefix = "")
        {
            _prefix = prefix;
        }

        public void Info(string message) { Console.WriteLine("[INFO]"  + _prefix + " " + message); }
        public void Warn(string message) { Console.WriteLine("[WARN]"  + _prefix + " " + message); }
        public void Error(string message){ Console.WriteLine("[ERROR]" + _prefix + " " + message); }
    }
}
