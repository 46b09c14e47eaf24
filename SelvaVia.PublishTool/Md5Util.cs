/*
 * Produces lowercase hex MD5 text, 32 characters for the 16-byte hash, from a byte array or a
 * whole file read into memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelvaVia.PublishTool;

public static class Md5Util
{
    public static string OfBytes(byte[] data)
    {
        using var md5 = MD5.Create();
        // A null array is hashed as empty input instead of throwing.
        var hash = md5.ComputeHash(data ?? Array.Empty<byte>());
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    public static string OfFile(string path) => OfBytes(File.ReadAllBytes(path));
}
