/*
 * Starts a static file server over a required root directory, keeps it running until Ctrl+C, then
 * stops it. Arguments are read as name/value pairs, and a bare --lan flag switches to listening on
 * all interfaces and advertising a LAN address.
 */
using SelvaVia.Server.Gateway;

namespace SelvaVia.Server.Cdn.Runner;

/// <summary>
/// SelvaVia CDN / Package 服务（静态文件服务）。
/// 提供静态根：&lt;c&gt;SelvaVia/&lt;平台&gt;/&lt;/c&gt;，&lt;c&gt;minigame/&lt;id&gt;/&lt;ver&gt;/&lt;/c&gt;。
/// </summary>
public static class Program {
    private const int DefaultCdnPort = 15081;

    public static async Task Main(string[] args) {
        string? root = GetArg(args, "--root");
        if (string.IsNullOrWhiteSpace(root)) {
            Console.Error.WriteLine("缺少必填参数 --root <目录>（指向发布产物 client/ 目录，含 minigame/<id>/<ver>/...）");
            // A missing or blank --root ends the run with exit code 2, before any server is
            // created.
            Environment.ExitCode = 2;
            return;
        }
        root = Path.GetFullPath(root);

        // An absent or non-numeric value, for example "--port abc", falls back to 15081.
        int port = int.TryParse(GetArg(args, "--port"), out int p) ? p : DefaultCdnPort;
        bool lan = Array.Exists(args, a => string.Equals(a, "--lan", StringComparison.OrdinalIgnoreCase));

        var cdn = new StaticFileServer(root, port, lan);
        await cdn.StartAsync();

        string ip = lan ? LanIp.Resolve() : "127.0.0.1";
        Console.WriteLine("SelvaVia CDN static file server started.");
        Console.WriteLine($"  root: {root}");
        Console.WriteLine($"  listen: {cdn.HttpBaseUrl}  {(lan ? "(all interfaces)" : "(loopback)")}");
        Console.WriteLine($"  advertise cdn root: http://{ip}:{port}/  (SelvaVia/<platform>/ , minigame/<id>/<ver>/)");
        Console.WriteLine("Press Ctrl+C to stop.");

        using var stop = new CancellationTokenSource();
        // Setting Cancel keeps the process alive so the wait below ends and StopAsync still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        try { await Task.Delay(Timeout.InfiniteTimeSpan, stop.Token); } catch (OperationCanceledException) { }
        await cdn.StopAsync();
    }

    private static string? GetArg(string[] args, string name) {
        // The loop stops one element early, so a name given last with no value yields null, and
        // the first match wins.
        for (int i = 0; i < args.Length - 1; i++) {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) {
                return args[i + 1];
            }
        }
        return null;
    }
}
