/*
 * Turns a GameSpec into the server and client game.json texts by serializing anonymous objects,
 * whose snake_case property names become the JSON keys. The client text adds the entry type, both
 * DLL names and the asset list, and leaves out the server assembly, player count and tick rate.
 */
using System.Text.Json;

namespace SelvaVia.PublishTool;

public static class GameJsonWriter
{
    /// <summary>
    /// Server-side <c>game.json</c>
    /// (<c>game_id/version/assembly/entry_type/min_framework_version/max_players/tick_rate_hz</c>).
    /// </summary>
    public static string WriteServer(GameSpec s)
        => JsonSerializer.Serialize(new
        {
            game_id = s.GameId,
            version = s.Version,
            assembly = s.ServerAssembly,
            entry_type = s.ServerEntryType,
            min_framework_version = s.MinFrameworkVersion,
            max_players = s.PlayerCount,
            tick_rate_hz = s.TickRateHz,
        }, Opts);

    /// <summary>
    /// Client-side <c>game.json</c>: adds <c>client_entry</c>, the DLL names and an explicit
    /// <c>assets[]</c> list.
    /// </summary>
    public static string WriteClient(GameSpec s)
        => JsonSerializer.Serialize(new
        {
            game_id = s.GameId,
            version = s.Version,
            client_entry = s.ClientEntryType,
            core_dll = s.CoreDll,
            client_dll = s.ClientDll,
            min_framework_version = s.MinFrameworkVersion,
            assets = s.Assets,
        }, Opts);

    /// <summary>
    /// Indented output sets the exact bytes of game.json, and PublishLayout hashes the server copy
    /// into files.txt, so changing these options changes that recorded MD5.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
}
