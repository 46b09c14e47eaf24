/*
 * Reads a game module's game.json and rejects it unless the identifying fields are present. Load
 * reads the file and passes the text to Parse. Parse deserializes it and requires game_id,
 * entry_type, assembly and a positive version. The remaining numbers are not checked and stay 0
 * when absent.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 游戏模块的 game.json。
    /// </summary>
    public sealed class GameManifest
    {
        [JsonPropertyName("game_id")] public string GameId { get; set; }
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("assembly")] public string ServerAssembly { get; set; }
        [JsonPropertyName("entry_type")] public string ServerEntryType { get; set; }
        [JsonPropertyName("min_framework_version")] public int MinFrameworkVersion { get; set; }
        [JsonPropertyName("max_players")] public int PlayerCount { get; set; }
        [JsonPropertyName("tick_rate_hz")] public int TickRateHz { get; set; }

        public static GameManifest Parse(string json)
        {
            // Names come from GameJsonWriter.WriteServer (e.g. "game_id" binds to GameId); case-insensitive.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            GameManifest m;
            try
            {
                m = JsonSerializer.Deserialize<GameManifest>(json, options);
            }
            catch (JsonException e)
            {
                // Malformed JSON is rethrown as InvalidDataException with the parser error as
                // inner exception, so callers catch one exception type for bad content.
                throw new InvalidDataException("game.json: 无法解析", e);
            }
            // Deserializing the JSON literal null gives a null object rather than an exception.
            if (m == null) throw new InvalidDataException("game.json: 内容为空");
            if (string.IsNullOrEmpty(m.GameId)) throw new InvalidDataException("game.json: 缺少 game_id");
            if (string.IsNullOrEmpty(m.ServerEntryType)) throw new InvalidDataException("game.json: 缺少 entry_type");
            if (string.IsNullOrEmpty(m.ServerAssembly)) throw new InvalidDataException("game.json: 缺少 assembly");
            if (m.Version <= 0) throw new InvalidDataException("game.json: version 必须为正");
            return m;
        }

        public static GameManifest Load(string path)
        {
            // Read errors such as a missing file propagate as their own IO exceptions, not as
            // InvalidDataException.
            return Parse(File.ReadAllText(path));
        }
    }
}
