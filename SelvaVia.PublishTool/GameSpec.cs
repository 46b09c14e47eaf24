using System.Collections.Generic;

namespace SelvaVia.PublishTool;

/// <summary>
/// The single input a developer fills in: everything else (paths, manifest, MD5) is
/// derived from this.
/// </summary>
public sealed class GameSpec
{
    /// <summary>
    /// GameId and Version become folder names under both server and client trees.
    /// </summary>
    public string GameId;
    public int Version;
    public int MinFrameworkVersion;
    public int PlayerCount;
    public int TickRateHz;

    // Server side: assembly file names placed in server/games/<game>/<version>/
    public string ServerAssembly;
    public string ServerEntryType;
    public string CoreDll;

    // Client side: DLL names shipped as *.bytes, and the asset bundle list for game.json
    public string ClientDll;
    public string ClientEntryType;
    /// <summary>
    /// Each entry is a bundle name without extension; "&lt;name&gt;.unity3d" must exist in the
    /// source folder.
    /// </summary>
    public List<string> Assets = new();
}
