/*
 * Hosts the game server. StartAsync builds the server loop, configures Kestrel on loopback or all
 * interfaces, optionally maps account endpoints and token checks, and installs middleware that
 * turns each /ws WebSocket request into a Connection registered with the loop. After Kestrel
 * starts, it records the actual listen address, optionally starts the discovery responder with a
 * reachable gateway URL, and only then starts the loop's tick task. StopAsync tears down
 * discovery, then the loop, then the web host, then the account store.
 */
using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SelvaVia.Framework.Protocol;
using SelvaVia.Server.Auth;
using SelvaVia.Server.Host;

namespace SelvaVia.Server.Gateway;

/// <summary>
/// Kestrel 依附事件循环。
/// 端口可配置：listenPort，0=任意可用。
/// </summary>
public sealed class GameServerHost
{
    private WebApplication?                              _app;
    private ServerLoop?                                  _loop;
    private CancellationTokenSource?                     _cts;
    private Task?                                        _loopTask;
    private DevDiscoveryResponder?                       _discovery;
    private AccountStore?                                _accounts;
    public string WsBaseUrl { get; private set; }
    public int    DevDiscoveryPort => _discovery?.Port ?? 0;

    public async Task StartAsync(string gamesRoot, int tickIntervalMs,
                                 long reconnectWindowTicks = 100,
                                 long matchTimeoutTicks    = 150,
                                 float? logicalDt          = null,
                                 string? publicKeyPem      = null,
                                 int listenPort            = 0,
                                 bool bindAllInterfaces    = false,
                                 string? devDiscoveryToken = null,
                                 string? advertiseGatewayUrl   = null,
                                 string? advertiseResourceBaseUrl = null,
                                 int devDiscoveryPort      = DevDiscovery.Port,
                                 byte[]? authSecret        = null,
                                 string? authDbPath        = null)
    {
        _loop   = new ServerLoop(gamesRoot, new ConsoleLogger("[loop]"), reconnectWindowTicks, matchTimeoutTicks, publicKeyPem);
        _cts    = new CancellationTokenSource();
        // The logical step defaults to the tick interval in seconds; for example, 50 ms gives
        // 0.05.
        float dt = logicalDt ?? tickIntervalMs / 1000f;

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(
            bindAllInterfaces ? IPAddress.Any : IPAddress.Loopback, listenPort));

        TokenService? tokens = null;
        // Auth mode is chosen here once: with a secret, /ws requires a verified token; without
        // one, the client names its own pid in the query.
        if (authSecret is not null)
        {
            tokens    = new TokenService(authSecret);
            _accounts = new AccountStore(string.IsNullOrEmpty(authDbPath)
                                             ? "Data Source=accounts.db"   // 默认当前工作目录
                                             : authDbPath);
        }
        var app = builder.Build();
        app.UseWebSockets();
        if (tokens is not null)
            AuthEndpoints.Map(app, _accounts!, tokens, TimeSpan.FromDays(7));  // 登录/注册

        app.Use(async (ctx, next) =>
        {
            // Any other request, including a non-WebSocket request to /ws, falls through to the
            // next middleware.
            if (ctx.Request.Path == "/ws" && ctx.WebSockets.IsWebSocketRequest)
            {
                // ws 接受时鉴权：token → pid
                int pid;
                if (tokens is not null)
                {
                    var raw = (string?)ctx.Request.Query["token"];
                    // A token that fails verification yields 401 before the WebSocket is accepted,
                    // so no Connection or command is created.
                    if (!tokens.Verify(raw, out pid)) { ctx.Response.StatusCode = 401; return; }
                }
                else
                {
                    if (!int.TryParse(ctx.Request.Query["pid"], out pid)) { ctx.Response.StatusCode = 400; return; }
                }
                // The socket is disposed when this middleware returns, after the finally block has
                // closed it and submitted Disconnect.
                using var sock = await ctx.WebSockets.AcceptWebSocketAsync();
                var conn = new Connection(pid, sock, _loop);
                // Connect is submitted before RunAsync starts, so it precedes every FrameCommand
                // this connection submits.
                _loop.Submit(new ConnectCommand { PlayerId = pid, Connection = conn });
                Exception? pending = null;
                try { await conn.RunAsync(ctx.RequestAborted); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { pending = ex; }  // 记下但不 rethrow：finally 必须先跑
                finally
                {
                    // ⚠ 关键：任务取消或意外异常都会进 finally，DisconnectCommand 必做
                    if (sock.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        try { await sock.CloseAsync(WebSocketCloseStatus.NormalClosure, "server stopping", CancellationToken.None); }
                        catch { }
                    _loop.Submit(new DisconnectCommand { PlayerId = pid, Connection = conn });
                    // Rethrowing only after the Disconnect submit keeps the original stack trace
                    // and still guarantees the loop is told the player left.
                    if (pending is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pending).Throw();
                }
            }
            else await next();
        });

        // 启动失败（如端口被占）在此释放，StopAsync 够不到它们
        try { await app.StartAsync(); }
        catch { await app.DisposeAsync(); _accounts?.Dispose(); _accounts = null; throw; }
        _app = app;

        // ⚠ 取第一个地址，绝不假定只监听 loopback（端口可能是 0）
        var first = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                       .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!
                       .Addresses.FirstOrDefault()
                    ?? throw new InvalidOperationException("Kestrel 已启动但未注册任何监听地址");
        WsBaseUrl = first.Replace("http://", "ws://");

        if (!string.IsNullOrEmpty(devDiscoveryToken))
        {
            var advUrl = advertiseGatewayUrl;
            // An explicit advertise URL wins. Otherwise, loopback binding advertises WsBaseUrl
            // plus /ws, and all-interface binding advertises the LAN IPv4 address with the same
            // port.
            if (string.IsNullOrEmpty(advUrl))
            {
                // ⚠ 绑 Any 时探测回包不能写 127.0.0.1（真机连非本机端口）——回包里放可路由地址
                advUrl = bindAllInterfaces
                    ? $"ws://{LanIp.Resolve()}:{new Uri(WsBaseUrl).Port}/ws"
                    : WsBaseUrl + "/ws";
            }
            _discovery = new DevDiscoveryResponder(Environment.MachineName,
                                                   advUrl,
                                                   advertiseResourceBaseUrl ?? "",
                                                   devDiscoveryToken,
                                                   devDiscoveryPort);
            _discovery.Start();
        }

        // Started last, so the tick loop never runs if anything above throws.
        _loopTask = _loop.RunAsync(tickIntervalMs, dt, _cts.Token);
    }

    /// <summary>
    /// Assumes StartAsync completed; the null-forgiving uses here would throw otherwise.
    /// </summary>
    public async Task StopAsync()
    {
        if (_discovery is not null)   // 探测响应器在事件循环停之前结束
        {
            await _discovery.StopAsync();
            _discovery = null;
        }
        _cts!.Cancel();
        // Exceptions from the loop, including cancellation, are swallowed so the web host and
        // account store are still released.
        try { await _loopTask!; } catch { }
        await _app!.StopAsync();
        await _app.DisposeAsync();
        _accounts?.Dispose();
        _accounts = null;
    }
}
