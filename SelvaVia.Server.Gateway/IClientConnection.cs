namespace SelvaVia.Server.Gateway;

/// <summary>
/// 一个已认证的客户端连接。Send 把原始帧字节交给传输层写出（传输层负责异步发送与断线回调）。
/// </summary>
public interface IClientConnection
{
    /// <summary>
    /// Every frame sent through this connection goes to this player id, and the session table is
    /// keyed by it.
    /// </summary>
    int PlayerId { get; }
    void Send(byte[] frame);
}
