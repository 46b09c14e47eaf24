/*
 * Drives a ServerLoop in memory, with no sockets. Recorder stands in for a player's connection and
 * keeps every frame the loop sends to it. Wire builds loops, submits connect, framework-frame and
 * game-input commands for a player id, and decodes the newest fighter snapshot a Recorder holds.
 * It also lays out games roots on disk from the build output.
 */
using Fighter3D.Core;
using Fighter3D.Server;
using SelvaVia.Framework.Protocol;
using SelvaVia.PublishTool;
using SelvaVia.Server.Gateway;
using SelvaVia.Server.Host;

namespace SelvaVia.Tests;

/// <summary>Plays the client's part: records every frame the server sends to this player.</summary>
public sealed class Recorder : IClientConnection
{
    public Recorder(int playerId) => PlayerId = playerId;
    public int PlayerId { get; }
    public List<Frame> Frames { get; } = new();
    /// <summary>
    /// Each frame is decoded as it arrives, so assertions can check channel, opcode and payload
    /// directly.
    /// </summary>
    public void Send(byte[] frame) => Frames.Add(FrameCodec.Decode(frame));

    /// <summary>
    /// Only framework-channel frames are kept, so a game frame with the same opcode number is not
    /// mixed in. Payloads stay in arrival order.
    /// </summary>
    public List<byte[]> Of(FrameworkOpcode op) =>
        Frames.Where(f => f.Channel == Channel.Framework && f.Opcode == (ushort)op).Select(f => f.Payload).ToList();
}

public static class Wire
{
    public static string TempDir()
    {
        // The "N" format gives 32 hex digits with no dashes, so each call makes a new directory;
        // nothing here deletes it.
        string dir = Path.Combine(Path.GetTempPath(), "selvavia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static ServerLoop Loop(string gamesRoot, long matchTimeoutTicks = 150, string? publicKeyPem = null) =>
        new(gamesRoot, new ConsoleLogger("[test]"), 100, matchTimeoutTicks, publicKeyPem);

    public static Recorder Connect(ServerLoop loop, int pid)
    {
        var rec = new Recorder(pid);
        // The same Recorder is both the loop's connection for pid and the handle returned, so
        // frames sent to pid collect in rec.Frames.
        loop.Submit(new ConnectCommand { PlayerId = pid, Connection = rec });
        return rec;
    }

    public static void Send(ServerLoop loop, int pid, FrameworkOpcode op, byte[] payload) =>
        loop.Submit(new FrameCommand { PlayerId = pid, Frame = new Frame(Channel.Framework, (ushort)op, payload) });

    public static void Input(ServerLoop loop, int pid, int frame, FighterButtons buttons)
    {
        // The input payload is the frame number as a varint, then the buttons cast to a single
        // byte.
        var w = new PacketWriter();
        w.WriteVarInt(frame);
        w.WriteByte((byte)buttons);
        loop.Submit(new FrameCommand { PlayerId = pid, Frame = new Frame(Channel.Game, FighterServerRoom.InputOpcode, w.ToArray()) });
    }

    /// <summary>
    /// Last throws if the recorder holds no game-channel snapshot frame.
    /// </summary>
    public static FighterState LastSnapshot(Recorder r) => new FighterLogic().Decode(
        r.Frames.Last(f => f.Channel == Channel.Game && f.Opcode == FighterServerRoom.SnapshotOpcode).Payload);

    public static GameSpec FighterSpec(int version = 1) => new()
    {
        GameId = "fighter3d", Version = version, MinFrameworkVersion = 1, PlayerCount = 2, TickRateHz = 20,
        ServerAssembly = "Fighter3D.Server.dll", ServerEntryType = "Fighter3D.Server.FighterServerRoom",
        CoreDll = "Fighter3D.Core.dll", ClientDll = "Fighter3D.Client.dll", ClientEntryType = "Fighter3D.Client.FighterClient",
    };

    /// <summary>Copies the built Fighter3D.Server.dll and Fighter3D.Core.dll into dir.</summary>
    public static void CopyFighterDlls(string dir)
    {
        foreach (string dll in new[] { "Fighter3D.Server.dll", "Fighter3D.Core.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(dir, dll));
    }

    /// <summary>A games root holding fighter3d at the given versions, laid out by hand from the build output.</summary>
    public static string FighterRoot(params int[] versions)
    {
        // Builds root/fighter3d/<version>/ for each version. A repeated version makes File.Copy
        // throw, because the DLLs would already exist there.
        string root = TempDir();
        foreach (int v in versions)
        {
            string dir = Path.Combine(root, "fighter3d", v.ToString());
            Directory.CreateDirectory(dir);
            CopyFighterDlls(dir);
            // game.json is written from the spec for the same version as its folder.
            File.WriteAllText(Path.Combine(dir, "game.json"), GameJsonWriter.WriteServer(FighterSpec(v)));
        }
        return root;
    }

    /// <summary>
    /// Produces the encoded bytes a real client sends over the websocket, the counterpart of
    /// Recorder's decode.
    /// </summary>
    public static byte[] Frame(FrameworkOpcode op, byte[] payload) =>
        FrameCodec.Encode(new Frame(Channel.Framework, (ushort)op, payload));
}
