using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelvaVia.PublishTool;

/// <summary>
/// <c>files.txt</c> line format: each line is the LUA table constructor
/// <c>{'&lt;file&gt;','&lt;md5&gt;',&lt;size&gt;},</c>.
/// </summary>
public sealed class FilesManifest
{
    /// <summary>
    /// One file's recorded checksum and byte length, keyed by name in Entries.
    /// </summary>
    public sealed class Entry
    {
        public string Md5;
        public int Size;
    }

    public Dictionary<string, Entry> Entries { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A repeated name replaces the earlier entry, so the last Add wins.
    /// </summary>
    public void Add(string name, string md5, int size) => Entries[name] = new Entry { Md5 = md5, Size = size };

    /// <summary>Deterministic, name-sorted rendering.</summary>
    public string Render()
    {
        var s = new StringBuilder();
        foreach (var e in Entries.OrderBy(e => e.Key, StringComparer.Ordinal))
            s.Append("{'").Append(e.Key).Append("','").Append(e.Value.Md5).Append("',").Append(e.Value.Size).Append("},\n");
        return s.ToString();
    }

    /// <summary>
    /// Lenient reader: lines without a brace pair or with fewer than three fields are skipped, and
    /// an unparsable size becomes 0.
    /// </summary>
    public static FilesManifest Parse(string text)
    {
        var m = new FilesManifest();
        if (string.IsNullOrEmpty(text)) return m;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            int open = line.IndexOf('{'), close = line.LastIndexOf('}');
            if (open < 0 || close <= open) continue;
            // All quotes are stripped before splitting on commas, so a name containing a comma or
            // quote does not round-trip.
            var inner = line.Substring(open + 1, close - open - 1).Replace("'", "").Split(',');
            if (inner.Length < 3) continue;
            int.TryParse(inner[2].Trim(), out int size);
            m.Add(inner[0].Trim(), inner[1].Trim(), size);
        }
        return m;
    }

    /// <summary>Canonical digest fed to the RSA signature: sorted <c>name=md5;</c> lines. Not the
    /// raw rendered text, so formatting cannot silently invalidate an otherwise-good signature.</summary>
    public string Digest()
    {
        var s = new StringBuilder();
        // Size is left out, so two manifests that differ only in sizes produce the same digest and
        // signature.
        foreach (var e in Entries.OrderBy(e => e.Key, StringComparer.Ordinal)) s.Append(e.Key).Append('=').Append(e.Value.Md5).Append(';');
        return s.ToString();
    }
}
