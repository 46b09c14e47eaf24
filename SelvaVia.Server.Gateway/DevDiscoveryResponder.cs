/*
 * Answers UDP discovery queries on one socket. The constructor binds the port and prepares a reply
 * template, Start launches a single receive loop, and StopAsync cancels it. Each datagram must
 * decode as a query with the matching protocol version and exactly the same token, or it is
 * ignored. A match gets the template reply with the query's nonce echoed, sent back to the
 * sender's endpoint.
 */
using System.Net;
using System.Net.Sockets;
using SelvaVia.Framework.Protocol;

namespace SelvaVia.Server.Gateway;

/// <summary>开发便利：响应 UDP 发现探测</summary>
public sealed class DevDiscoveryResponder
{
    public int Port { get; }
    private readonly DevDiscoveryReply _template;
    private readonly string _token;
    private readonly UdpClient _udp;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public DevDiscoveryResponder(string serverName, string gatewayUrl,
                                 string resourceBaseUrl, string token,
                                 int listenPort = DevDiscovery.Port)
    {
        if (string.IsNullOrEmpty(token)) throw new ArgumentException("token cannot be empty", nameof(token));
        _token    = token;
        _template = new DevDiscoveryReply
            { ProtoVersion = DevDiscovery.ProtoVersion, ServerName = serverName ?? "dev-server",
              GatewayUrl = gatewayUrl ?? "", ResourceBaseUrl = resourceBaseUrl ?? "", Token = token };
        _udp = new UdpClient(AddressFamily.InterNetwork);
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // ⚠ 关键：同机两实例都能绑定
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, listenPort));
        // Read back after binding, so a listenPort of 0 reports the port the system picked.
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;   // 测试传 0 让系统分配
    }

    public void Start()
    {
        // Repeated Start calls are ignored while a loop exists.
        if (_loop is not null) return;
        _cts  = new CancellationTokenSource();
        _loop = ReceiveLoopAsync(_cts.Token);
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // ReceiveAsync takes no token, so cancellation closes the socket instead; the pending
        // receive then fails, and the catch blocks below end the loop.
        using var reg = ct.Register(() => { try { _udp.Close(); } catch { } });
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try { result = await _udp.ReceiveAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException)         { return; }
            if (!DevDiscoveryCodec.TryDecodeQuery(result.Buffer, out var q)) continue;
            if (q.ProtoVersion != DevDiscovery.ProtoVersion) continue;
            if (!string.Equals(q.Token, _token, StringComparison.Ordinal)) continue;
            var reply = _template;
            reply.Nonce = q.Nonce;
            var bytes = DevDiscoveryCodec.EncodeReply(reply);
            try { await _udp.SendAsync(bytes, bytes.Length, result.RemoteEndPoint).ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }  // 关闭期竞态：保持不抛
            catch (SocketException) { }                  // 偶发：不影响下次探测
        }
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        _cts.Cancel();
        // Errors from the loop are swallowed so that StopAsync itself does not throw.
        try { await _loop!.ConfigureAwait(false); } catch { }
        _cts.Dispose(); _cts = null; _loop = null;
    }
}
