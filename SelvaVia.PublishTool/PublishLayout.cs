/*
 * Builds the server tree under outRoot/server/games/<GameId>/<Version> and the client tree under
 * outRoot/client/minigame/<GameId>/<Version> from files in srcDir. The server side copies the two
 * DLLs under their own names, writes game.json, then hashes all three into files.txt and signs
 * that manifest's Digest. The client side stores DLLs and asset bundles under MD5-suffixed names
 * while keying its manifest by their logical names, then writes game.json, files.txt and the
 * signature.
 */
using System.IO;

namespace SelvaVia.PublishTool;

/// <summary>
/// Lays out both the server artifact tree (<c>server/games/...</c>) and the
/// client artifact tree (<c>client/minigame/...</c>).
/// </summary>
public sealed class PublishLayout
{
    public void Publish(string srcDir, string outRoot, GameSpec spec, string privateKeyPem)
    {
        var serverDir = Path.Combine(outRoot, "server", "games", spec.GameId, spec.Version.ToString());
        var clientDir = Path.Combine(outRoot, "client", "minigame", spec.GameId, spec.Version.ToString());
        // Creating an existing directory does nothing, so files from an earlier run of the same
        // version stay and same-named ones are overwritten.
        Directory.CreateDirectory(serverDir);
        Directory.CreateDirectory(clientDir);

        // Server DLLs are plain files (no MD5 suffix).
        CopyTo(srcDir, spec.ServerAssembly, serverDir, spec.ServerAssembly);
        CopyTo(srcDir, spec.CoreDll, serverDir, spec.CoreDll);

        File.WriteAllText(Path.Combine(serverDir, "game.json"), GameJsonWriter.WriteServer(spec));

        var serverFm = new FilesManifest();
        foreach (var name in new[] { spec.ServerAssembly, spec.CoreDll, "game.json" })
        {
            // Bytes are read back from serverDir, so game.json must already be written above; if
            // ServerAssembly equals CoreDll, Add keeps a single entry.
            var bytes = File.ReadAllBytes(Path.Combine(serverDir, name));
            serverFm.Add(name, Md5Util.OfBytes(bytes), bytes.Length);
        }

        File.WriteAllText(Path.Combine(serverDir, "files.txt"), serverFm.Render());
        // The signature covers only names and MD5s, not sizes or the rendered text.
        File.WriteAllBytes(Path.Combine(serverDir, "files.txt.sig"),
            ManifestSigner.Sign(serverFm.Digest(), privateKeyPem));

        var clientFm = new FilesManifest();

        // Core and client DLLs are shipped as *.bytes filenames carrying an MD5 suffix.
        var coreBytesName = spec.CoreDll + ".bytes";
        var clientBytesName = spec.ClientDll + ".bytes";
        CopyBytes(srcDir, spec.CoreDll, clientDir, coreBytesName, clientFm);
        CopyBytes(srcDir, spec.ClientDll, clientDir, clientBytesName, clientFm);

        // Already-built *.unity3d asset bundles are copied as-is under an MD5-suffixed name.
        foreach (var asset in spec.Assets)
        {
            var logical = asset + ".unity3d";
            var bytes = File.ReadAllBytes(Path.Combine(srcDir, logical));
            var md5 = Md5Util.OfBytes(bytes);
            // For asset "ui" the file lands as ui_<md5>.unity3d, while the manifest key stays
            // ui.unity3d.
            var onDisk = asset + "_" + md5 + ".unity3d";
            File.WriteAllBytes(Path.Combine(clientDir, onDisk), bytes);
            clientFm.Add(logical, md5, bytes.Length);
        }

        // The client game.json is not added to clientFm, so files.txt neither hashes nor signs it.
        File.WriteAllText(Path.Combine(clientDir, "game.json"), GameJsonWriter.WriteClient(spec));

        File.WriteAllText(Path.Combine(clientDir, "files.txt"), clientFm.Render());
        File.WriteAllBytes(Path.Combine(clientDir, "files.txt.sig"),
            ManifestSigner.Sign(clientFm.Digest(), privateKeyPem));
    }

    private static void CopyTo(string srcDir, string srcName, string dstDir, string dstName)
        => File.Copy(Path.Combine(srcDir, srcName), Path.Combine(dstDir, dstName), overwrite: true);

    private static void CopyBytes(string srcDir, string srcDll, string dstDir, string logicalBytesName, FilesManifest fm)
    {
        var bytes = File.ReadAllBytes(Path.Combine(srcDir, srcDll));
        var md5 = Md5Util.OfBytes(bytes);
        var onDisk = Md5Name(logicalBytesName, md5);
        File.WriteAllBytes(Path.Combine(dstDir, onDisk), bytes);
        fm.Add(logicalBytesName, md5, bytes.Length);
    }

    /// <summary>Inserts <c>_&lt;md5&gt;</c> before the last extension: <c>SelvaViaGame.Red3.dll.bytes</c> → <c>SelvaViaGame.Red3.dll_&lt;md5&gt;.bytes</c>.</summary>
    private static string Md5Name(string filename, string md5)
    {
        var lastDot = filename.LastIndexOf('.');
        // Without a dot the hash is appended, so "data" becomes data_<md5>.
        return lastDot < 0 ? filename + "_" + md5 : filename[..lastDot] + "_" + md5 + filename[lastDot..];
    }
}
