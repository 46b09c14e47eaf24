/*
 * Reads command-line options, builds an auth secret when an auth database path is given, starts a
 * GameServerHost with those settings, and prints its endpoints. It then waits until Ctrl+C cancels
 * a token and stops the host. Options are name/value pairs read by GetArg, and numeric options
 * that are missing or unparsable fall back to their defaults.
 */
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SelvaVia.Server.Gateway.Runner;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // Without --gamesRoot, the path climbs four directories from the executable's base
        // directory to Server.Host.Tests/TestGames.
        string gamesRoot = GetArg(args, "--gamesRoot")
            ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..",
                "Server.Host.Tests", "TestGames"));
        int port = int.TryParse(GetArg(args, "--port"), out int p) ? p : 5005;
        int tickMs = int.TryParse(GetArg(args, "--tickMs"), out int t) ? t : 100;
        long matchTimeoutTicks = long.TryParse(GetArg(args, "--matchTimeoutTicks"), out long mt) ? mt : 150;
        string? devToken = GetArg(args, "--devToken");
        string? advertiseWs = GetArg(args, "--advertiseWs");
        string? advertiseCdn = GetArg(args, "--advertiseCdn");
        // --lan: derive the advertised CDN origin from this machine's LAN IP.
        bool lan = Array.Exists(args, a => string.Equals(a, "--lan", StringComparison.OrdinalIgnoreCase));
        int cdnPort = int.TryParse(GetArg(args, "--cdnPort"), out int cp) ? cp : 15081;
        // The CDN origin is derived only when --lan is set and no explicit --advertiseCdn was
        // given.
        if (lan && string.IsNullOrEmpty(advertiseCdn))
        {
            advertiseCdn = $"http://{LanIp.Resolve()}:{cdnPort}/";
        }

        // --authDbPath enables account auth: /register and /login plus
        // session tokens on /ws?token=. The secret persists next to the db
        // (override with --authSecret, base64).
        string? authDbPath = GetArg(args, "--authDbPath");
        string? authSecretArg = GetArg(args, "--authSecret");
        byte[]? authSecret = null;
        // A secret is built only when --authDbPath is non-empty; otherwise authSecret stays null
        // and auth reports OFF. An explicit --authSecret takes precedence over the key file, and
        // malformed base64 throws at startup.
        if (!string.IsNullOrEmpty(authDbPath))
        {
            if (!string.IsNullOrEmpty(authSecretArg))
            {
                authSecret = Convert.FromBase64String(authSecretArg);
            }
            else
            {
                // GetDirectoryName returns null for a root path, in which case "." is used.
                string keyPath = Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(authDbPath)) ?? ".", "auth.key");
                if (File.Exists(keyPath))
                {
                    authSecret = Convert.FromBase64String(File.ReadAllText(keyPath).Trim());
                }
                else
                {
                    // The first run stores a 32-byte random secret as base64, so later runs read
                    // the same secret back.
                    authSecret = RandomNumberGenerator.GetBytes(32);
                    File.WriteAllText(keyPath, Convert.ToBase64String(authSecret));
                }
            }
        }

        var host = new GameServerHost();
        await host.StartAsync(gamesRoot, tickIntervalMs: tickMs, matchTimeoutTicks: matchTimeoutTicks,
            listenPort: port, bindAllInterfaces: lan, devDiscoveryToken: devToken,
            advertiseGatewayUrl: advertiseWs, advertiseResourceBaseUrl: advertiseCdn,
            authSecret: authSecret, authDbPath: authDbPath);

        Console.WriteLine("SelvaVia Gateway smoke server started.");
        Console.WriteLine($"  gamesRoot: {gamesRoot}");
        Console.WriteLine($"  tickMs: {tickMs}, matchTimeoutTicks: {matchTimeoutTicks}");
        Console.WriteLine($"  ws: {host.WsBaseUrl}/ws?pid=1");
        if (!string.IsNullOrEmpty(devToken))
        {
            Console.WriteLine($"  dev-discovery: ON (UDP {host.DevDiscoveryPort}), " +
                              $"advertise ws={(string.IsNullOrEmpty(advertiseWs) ? host.WsBaseUrl + "/ws" : advertiseWs)} cdn={advertiseCdn}");
        }
        Console.WriteLine($"  auth: {(authSecret != null ? $"ON (db={authDbPath}, /register /login /ws?token=)" : "OFF (dev ?pid=)")}");

        Console.WriteLine("Press Ctrl+C to stop.");
        using CancellationTokenSource stop = new();
        // Setting e.Cancel keeps the process alive, so the delay ends and StopAsync still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        try
        {
            await Task.Delay(Timeout.InfiniteTimeSpan, stop.Token);
        }
        catch (OperationCanceledException)
        {
        }

        await host.StopAsync();
    }

    private static string? GetArg(string[] args, string name)
    {
        // The loop stops one short of the end because a name needs a following value, so a
        // trailing name yields null; the first case-insensitive match wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
