/*
 * Bridges one player's WebSocket to the server loop. RunAsync first starts a send loop that drains
 * the outbound channel filled by Send, then runs the receive loop. The receive loop reassembles
 * fragmented messages, decodes each into a Frame and submits it to the loop tagged with PlayerId.
 * When receiving ends, the finally block completes the channel, so the send loop finishes the
 * queued frames and exits before RunAsync returns.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using SelvaVia.Framework.Protocol;

namespace SelvaVia.Server.Gateway;

public sealed class Connection : IClientConnection
{
    private readonly WebSocket _socket;
    private readonly ServerLoop _loop;
    private readonly Channel<byte[]> _outbound = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
    public int PlayerId { get; }
    /// <summary>一条消息（含全部分片）的最大字节数；超出即以 MessageTooBig 关闭连接。</summary>
    public const int MaxMessageBytes = 1 << 20;

    public Connection(int playerId, WebSocket socket, ServerLoop loop)
    {
        PlayerId = playerId; _socket = socket; _loop = loop;
    }

    /// <summary>
    /// Never blocks, because the channel is unbounded. Once RunAsync has completed the writer,
    /// TryWrite returns false, so frames sent after that are silently dropped.
    /// </summary>
    public void Send(byte[] frame) => _outbound.Writer.TryWrite(frame);

    public async Task RunAsync(CancellationToken ct)
    {
        var sendTask = SendLoopAsync(ct);
        try { await ReceiveLoopAsync(ct).ConfigureAwait(false); }
        finally
        {
            // Without completing the writer, ReadAllAsync would wait forever and the await below
            // would hang until cancellation.
            _outbound.Writer.TryComplete();
            await sendTask.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// WebSocket 消息可能跨多个帧传输（EndOfMessage=false），必须累积到结尾再解码。
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buf = new byte[8192];
        using var ms = new MemoryStream();
        try
        {
            while (_socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                ms.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await _socket.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return;   // 收到关闭帧即返回，由宿主回关闭帧完成握手
                    ms.Write(buf, 0, r.Count);
                    // Checked after each chunk, and the limit is inclusive: 128 full 8192-byte
                    // reads make exactly 1,048,576 bytes and pass, while a 129th read goes over.
                    if (ms.Length > MaxMessageBytes)
                    {
                        // 只发关闭帧不等回应，不再累积该消息
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "message too big", ct).ConfigureAwait(false);
                        return;
                    }
                } while (!r.EndOfMessage);

                Frame frame;
                try { frame = FrameCodec.Decode(ms.ToArray()); }
                catch (FormatException) { continue; }   // 解码失败：丢弃本帧，连接继续
                _loop.Submit(new FrameCommand { PlayerId = PlayerId, Frame = frame });
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var f in _outbound.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                if (_socket.State != WebSocketState.Open) break;
                await _socket.SendAsync(new ArraySegment<byte>(f), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
    }
}
