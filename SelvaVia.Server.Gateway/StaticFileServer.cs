/*
 * Serves the files under a root directory over HTTP through Kestrel, on loopback or on all
 * interfaces, and reports the bound address. HttpBaseUrl is set only after StartAsync succeeds.
 * StopAsync stops and disposes the app, and calling it before any start or a second time just
 * returns.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace SelvaVia.Server.Gateway;

public sealed class StaticFileServer
{
    private readonly string _root;
    private readonly int _port;
    private readonly bool _bindAll;
    private WebApplication? _app;

    public string? HttpBaseUrl { get; private set; }

    public StaticFileServer(string root, int port = 15081, bool bindAllInterfaces = false)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("root 不能为空", nameof(root));
        }

        // The root is made absolute once, so later changes of the current directory do not move
        // it.
        _root = Path.GetFullPath(root);
        _port = port;
        _bindAll = bindAllInterfaces;
    }

    public async Task StartAsync()
    {
        // The root is created if missing so that the file provider can be built over it.
        Directory.CreateDirectory(_root);

        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o =>
        {
            // Loopback is the default; only bindAllInterfaces opens the port to other machines.
            o.Listen(_bindAll ? IPAddress.Any : IPAddress.Loopback, _port);
        });

        WebApplication app = builder.Build();
        PhysicalFileProvider provider = new(_root);
        // Files with unknown extensions are served as application/octet-stream instead of being
        // refused.
        StaticFileOptions options = new()
        {
            FileProvider = provider,
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        };
        app.UseStaticFiles(options);

        // A failed start (e.g. the port is taken) disposes the app here, as StopAsync cannot reach it.
        try { await app.StartAsync(); }
        catch { await app.DisposeAsync(); throw; }
        _app = app;
        // The base URL is the first address Kestrel reports after start, and an empty address list
        // makes StartAsync throw.
        HttpBaseUrl = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.FirstOrDefault()
            ?? throw new InvalidOperationException("Kestrel 已启动但未注册任何监听地址");
    }

    public async Task StopAsync()
    {
        if (_app is null)
        {
            return;
        }

        await _app.StopAsync();
        await _app.DisposeAsync();
        // Clearing the field makes a later StopAsync return at once.
        _app = null;
    }
}
