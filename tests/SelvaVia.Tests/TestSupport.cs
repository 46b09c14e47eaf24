using SelvaVia.Framework.Protocol;
using SelvaVia.Server.Gateway;
using SelvaVia.Server.Host;

namespace SelvaVia.Tests;

/// <summary>Plays the client's part: records every frame the server sends to this player.</summary>
public sealed class Recorder : IClientConnection
{
    public Recorder(int playerId) => PlayerId = playerId;
    public int PlayerId { get; }
    public List<Frame> Frames { get; } = new();
    public void Send(byte[] frame) => Frames.Add(FrameCodec.Decode(frame));

    public List<byte[]> Of(FrameworkOpcode op) =>
        Frames.Where(f => f.Channel == Channel.Framework && f.Opcode == (ushort)op).Select(f => f.Payload).ToList();
}

public static class Wire
{
    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "selvavia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static ServerLoop Loop(string gamesRoot, long matchTimeoutTicks = 150, string? publicKeyPem = null) =>
        new(gamesRoot, new ConsoleLogger("[test]"), 100, matchTimeoutTicks, publicKeyPem);

    public static Recorder Connect(ServerLoop loop, int pid)
    {
        var rec = new Recorder(pid);
        loop.Submit(new ConnectCommand { PlayerId = pid, Connection = rec });
        return rec;
    }

    public static void Send(ServerLoop loop, int pid, FrameworkOpcode op, byte[] payload) =>
        loop.Submit(new FrameCommand { PlayerId = pid, Frame = new Frame(Channel.Framework, (ushort)op, payload) });

    public static byte[] Frame(FrameworkOpcode op, byte[] payload) =>
        FrameCodec.Encode(new Frame(Channel.Framework, (ushort)op, payload));
}
