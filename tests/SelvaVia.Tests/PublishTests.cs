/*
 * Covers publishing and signed loading. Publish builds server and client trees, each with an MD5
 * manifest, and signs the server manifest with an RSA key. Matched builds a loop over a published
 * server tree and shows that only intact packages signed with the matching key become rooms. The
 * last tests cover the game list and versioned modules, where a registry loads versions side by
 * side and unloads a version once it has no rooms left.
 */
using System.Runtime.Loader;
using System.Security.Cryptography;
using SelvaVia.Framework;
using SelvaVia.Framework.Protocol;
using SelvaVia.PublishTool;
using SelvaVia.Server.Gateway;
using SelvaVia.Server.Host;
using Xunit;

namespace SelvaVia.Tests;

public class PublishTests
{
    /// <summary>Publishes the built fighter (with a client stand-in and the given asset bundles) under a new out root.</summary>
    private static string Publish(RSA key, params string[] assets)
    {
        string src = Wire.TempDir(), outRoot = Wire.TempDir();
        Wire.CopyFighterDlls(src);
        // The client DLL only needs to exist; its text content is never loaded.
        File.WriteAllText(Path.Combine(src, "Fighter3D.Client.dll"), "client stand-in");
        File.WriteAllText(Path.Combine(src, "ui.unity3d"), "bundle bytes");
        GameSpec spec = Wire.FighterSpec();
        // Names added to spec.Assets must exist as bundle files in src, or Publish throws
        // FileNotFoundException.
        spec.Assets.AddRange(assets);
        new PublishLayout().Publish(src, outRoot, spec, key.ExportPkcs8PrivateKeyPem());
        return outRoot;
    }

    [Fact]
    public void PublishLaysOutSignedServerAndClientTrees()
    {
        using RSA key = RSA.Create(2048);
        string outRoot = Publish(key, "ui");
        string server = Path.Combine(outRoot, "server", "games", "fighter3d", "1");
        FilesManifest sm = FilesManifest.Parse(File.ReadAllText(Path.Combine(server, "files.txt")));
        // The server manifest lists only server-side files; the client DLL and bundles are left
        // out.
        Assert.Equal(new[] { "Fighter3D.Core.dll", "Fighter3D.Server.dll", "game.json" }, sm.Entries.Keys.Order());
        foreach (var e in sm.Entries) Assert.Equal(e.Value.Md5, Md5Util.OfFile(Path.Combine(server, e.Key)));
        // The signature covers the manifest digest and checks against the public half of the key.
        Assert.True(ManifestSigner.Verify(sm.Digest(), File.ReadAllBytes(Path.Combine(server, "files.txt.sig")), key.ExportSubjectPublicKeyInfoPem()));
        Assert.Equal("Fighter3D.Server.FighterServerRoom", GameManifest.Load(Path.Combine(server, "game.json")).ServerEntryType);

        string client = Path.Combine(outRoot, "client", "minigame", "fighter3d", "1");
        FilesManifest cm = FilesManifest.Parse(File.ReadAllText(Path.Combine(client, "files.txt")));
        // In the client manifest, DLLs carry a ".bytes" suffix and bundles keep their names.
        Assert.Equal(new[] { "Fighter3D.Client.dll.bytes", "Fighter3D.Core.dll.bytes", "ui.unity3d" }, cm.Entries.Keys.Order());
        string md5 = cm.Entries["ui.unity3d"].Md5;
        // On disk each client file has its MD5 put before the extension, while its manifest key
        // has no hash.
        Assert.Equal(md5, Md5Util.OfFile(Path.Combine(client, $"ui_{md5}.unity3d")));
        md5 = cm.Entries["Fighter3D.Core.dll.bytes"].Md5;
        Assert.Equal(md5, Md5Util.OfFile(Path.Combine(client, $"Fighter3D.Core.dll_{md5}.bytes")));
        // game.json is copied to the client tree but is not listed in its manifest.
        Assert.True(File.Exists(Path.Combine(client, "game.json")));

        Assert.Throws<FileNotFoundException>(() => Publish(key, "missing"));
    }

    /// <summary>Two players ask for fighter3d@1 on a loop that verifies with the given key; true when they got a room.</summary>
    private static bool Matched(string outRoot, string publicKeyPem)
    {
        // Two drains: the room is created on the first and has sent game-channel frames by the
        // second. A refused package must show a single "create room failed" error and no game
        // frames at all.
        ServerLoop loop = Wire.Loop(Path.Combine(outRoot, "server", "games"), publicKeyPem: publicKeyPem);
        Recorder a = Wire.Connect(loop, 1);
        Wire.Connect(loop, 2);
        byte[] req = new MatchRequestMsg { GameId = "fighter3d", Version = 1 }.Encode();
        Wire.Send(loop, 1, FrameworkOpcode.MatchRequest, req);
        Wire.Send(loop, 2, FrameworkOpcode.MatchRequest, req);
        loop.DrainAndTick(0.1f);
        loop.DrainAndTick(0.1f);
        if (a.Of(FrameworkOpcode.MatchFound).Count == 1 && a.Frames.Any(f => f.Channel == Channel.Game)) return true;
        Assert.Equal("create room failed", ErrorMsg.Decode(Assert.Single(a.Of(FrameworkOpcode.Error))).Message);
        Assert.DoesNotContain(a.Frames, f => f.Channel == Channel.Game);
        return false;
    }

    [Fact]
    public void SignedLoadingAcceptsOnlyIntactPackagesSignedWithTheKey()
    {
        using RSA key = RSA.Create(2048), other = RSA.Create(2048);
        string outRoot = Publish(key);
        string pub = key.ExportSubjectPublicKeyInfoPem();
        Assert.True(Matched(outRoot, pub));
        Assert.False(Matched(outRoot, other.ExportSubjectPublicKeyInfoPem()));

        string dll = Path.Combine(outRoot, "server", "games", "fighter3d", "1", "Fighter3D.Server.dll");
        byte[] bytes = File.ReadAllBytes(dll);
        // Flipping one bit of the server DLL changes its MD5, so it no longer matches the signed
        // manifest.
        bytes[^1] ^= 0x01;
        File.WriteAllBytes(dll, bytes);
        Assert.False(Matched(outRoot, pub));

        string unsigned = Publish(key);
        // With no signature file, the package is refused even though the manifest itself is
        // intact.
        File.Delete(Path.Combine(unsigned, "server", "games", "fighter3d", "1", "files.txt.sig"));
        Assert.False(Matched(unsigned, pub));

        // A DLL in the folder that the signed files.txt does not list is loaded neither as the entry nor as a dependency.
        foreach (string unlisted in new[] { "Fighter3D.Server.dll", "Fighter3D.Core.dll" })
        {
            string root = Publish(key), dir = Path.Combine(root, "server", "games", "fighter3d", "1");
            FilesManifest fm = FilesManifest.Parse(File.ReadAllText(Path.Combine(dir, "files.txt")));
            fm.Entries.Remove(unlisted);
            File.WriteAllText(Path.Combine(dir, "files.txt"), fm.Render());
            // The shortened manifest is signed again with the right key, so only the missing entry
            // can block loading. The result of Matched is ignored; only the loaded assemblies are
            // checked.
            File.WriteAllBytes(Path.Combine(dir, "files.txt.sig"), ManifestSigner.Sign(fm.Digest(), key.ExportPkcs8PrivateKeyPem()));
            Matched(root, pub);
            Assert.DoesNotContain(AssemblyLoadContext.All.SelectMany(c => c.Assemblies), a => a.Location == Path.Combine(dir, unlisted));
        }
    }

    [Fact]
    public void GameListShowsHighestVersionAndSkipsLobbyAndBrokenManifests()
    {
        // Versions 1 and 2 of fighter3d, plus a lobby game and a game.json cut off mid-file.
        string root = Wire.FighterRoot(1, 2);
        GameSpec lobby = Wire.FighterSpec();
        lobby.GameId = "lobby";
        lobby.PlayerCount = 8;
        Directory.CreateDirectory(Path.Combine(root, "lobby", "1"));
        File.WriteAllText(Path.Combine(root, "lobby", "1", "game.json"), GameJsonWriter.WriteServer(lobby));
        Directory.CreateDirectory(Path.Combine(root, "broken", "1"));
        File.WriteAllText(Path.Combine(root, "broken", "1", "game.json"), "{ \"game_id\": ");

        ServerLoop loop = Wire.Loop(root);
        Recorder a = Wire.Connect(loop, 1);
        Wire.Send(loop, 1, FrameworkOpcode.GameListRequest, Array.Empty<byte>());
        loop.DrainAndTick(0.1f);
        GameInfoMsg g = Assert.Single(GameListResponseMsg.Decode(Assert.Single(a.Of(FrameworkOpcode.GameListResponse))).Games);
        // Only the highest fighter version appears; the lobby entry and the broken manifest are
        // left out.
        Assert.Equal(("fighter3d", 2, 2, 2), (g.GameId, g.Version, g.MinPlayers, g.MaxPlayers));
    }

    [Fact]
    public void NewVersionLoadsBesideOldAndOldUnloadsWithItsLastRoom()
    {
        var registry = new GameModuleRegistry(new GameModuleLoader(), Wire.FighterRoot(1, 2, 3));
        var host = new RoomHost(registry, new ConsoleLogger("[test]"));
        var players = new[] { new PlayerInfo { PlayerId = 1 }, new PlayerInfo { PlayerId = 2 } };
        // A sink with no recipient ids, so room output goes nowhere.
        var sink = new RoomOutputSink("x", Array.Empty<int>(), new SessionManager());
        Room old = host.CreateRoom("old", "fighter3d", 1, new RoomConfig { Seed = 1 }, players, sink);
        // After 30 s the 60 s round is still running.
        host.TickAll(30f);
        Room next = host.CreateRoom("new", "fighter3d", 2, new RoomConfig { Seed = 2 }, players, sink);
        Assert.True(old.IsActive && next.IsActive && registry.IsLoaded("fighter3d", 1));

        // The old room reaches 60 s and ends on its timer. TickAll returns the ids of ended rooms,
        // and version 1 unloads together with its last room.
        Assert.Equal(new[] { "old" }, host.TickAll(30f));
        Assert.False(registry.IsLoaded("fighter3d", 1));
        Assert.True(next.IsActive && registry.IsLoaded("fighter3d", 2));
        // The count is one per live room on that version.
        Assert.Equal(1, registry.RefCount("fighter3d", 2));

        // A version left with no rooms unloads as soon as a newer one loads.
        Assert.Equal(new[] { "new" }, host.TickAll(30f));
        // Version 2 stays loaded with no rooms while it is still the newest.
        Assert.True(registry.IsLoaded("fighter3d", 2));
        host.CreateRoom("v3", "fighter3d", 3, new RoomConfig { Seed = 3 }, players, sink);
        Assert.False(registry.IsLoaded("fighter3d", 2));
    }
}
