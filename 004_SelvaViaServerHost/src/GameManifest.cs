using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvaVia.Server.Host {

    /// <summary>
    /// 游戏模块的 game.json（体系 §2.2）。
    /// </summary>
    public sealed class GameManifest
    {
        public string GameId { get; set; }
        public int Version { get; set; }
        public string ServerAssembly { get; set; }
        public string ServerEntryType { get; set; }
        public int MinFrameworkVersion { get; set; }
        public int PlayerCount { get; set; }
        public int TickRateHz { get; set; }

        public static GameManifest Parse(string json)
        {
            // Case-insensitive so "gameId" in the file binds to GameId.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            GameManifest m;
            try
            {
                // A JSON literal null deserializes to null without throwing, which the check below
                // catches.
                m = JsonSerializer.Deserialize<GameManifest>(json, options);
            }
            catch (JsonException e)
            {
                // Syntax errors become InvalidDataException so callers handle one exception type
                // for a bad manifest.
                throw new InvalidDataException("game.json: 无法解析", e);
            }
            if (m == null) throw new InvalidDataException("game.json: 内容为空");
            if (string.IsNullOrEmpty(m.GameId)) throw new InvalidDataException("game.json: 缺少 gameId");
            if (string.IsNullOrEmpty(m.ServerEntryType)) throw new InvalidDataException("game.json: 缺少 serverEntryType");
            if (string.IsNullOrEmpty(m.ServerAssembly)) throw new InvalidDataException("game.json: 缺少 serverAssembly");
            // PlayerCount, TickRateHz and MinFrameworkVersion are not checked here; a missing
            // field stays 0.
            if (m.Version <= 0) throw new InvalidDataException("game.json: version 必须为正");
            return m;
        }

        public static GameManifest Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }
    }
}
