/*
 * Launches the runner programs as child processes through dotnet and checks only what they show
 * from outside. The gateway runner must print a websocket URL on stdout, accept a client there and
 * send a heartbeat frame straight back. The CDN runner, started with no arguments, must exit with
 * code 2 and mention --root on stderr.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using SelvaVia.Framework.Protocol;
using Xunit;

namespace SelvaVia.Tests;

public class RunnerTests
{
    private static Process Start(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The runner DLLs are expected in the test assembly's base directory, and ArgumentList
        // passes each argument on its own, so no quoting is needed.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    [Fact]
    public async Task GatewayRunnerAcceptsClientAndEchoesHeartbeat()
    {
        using Process p = Start("SelvaVia.Server.Gateway.Runner.dll", "--port", "0", "--gamesRoot", Wire.TempDir());
        try
        {
            // The 30-second token covers the output read, the connect and the receive, so a
            // stalled runner fails the test instead of hanging it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            string? line;
            // Log lines are skipped until one begins with "ws: ". A null line means stdout closed
            // before any URL appeared.
            do line = await p.StandardOutput.ReadLineAsync(cts.Token);
            while (line is not null && !line.TrimStart().StartsWith("ws: "));
            Assert.NotNull(line);
            Assert.EndsWith("/ws?pid=1", line);

            using var ws = new ClientWebSocket();
            // After trimming, [4..] drops the "ws: " prefix and leaves the URL.
            await ws.ConnectAsync(new Uri(line.Trim()[4..]), cts.Token);
            byte[] payload = new HeartbeatMsg { ClientTimeMs = -1234567890123 }.Encode();
            await ws.SendAsync(Wire.Frame(FrameworkOpcode.Heartbeat, payload), WebSocketMessageType.Binary, true, cts.Token);
            var buf = new byte[1024];
            // The echo is assumed to arrive whole in one receive of at most 1024 bytes.
            WebSocketReceiveResult r = await ws.ReceiveAsync(buf, cts.Token);
            Frame echo = FrameCodec.Decode(buf[..r.Count]);
            Assert.Equal((ushort)FrameworkOpcode.Heartbeat, echo.Opcode);
            Assert.Equal(payload, echo.Payload);
        }
        finally { p.Kill(true); }
    }

    [Fact]
    public async Task CdnRunnerWithoutRootExitsWithCode2()
    {
        using Process p = Start("SelvaVia.Server.Cdn.Runner.dll");
        string err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        Assert.Equal(2, p.ExitCode);
        Assert.Contains("--root", err);
    }
}
