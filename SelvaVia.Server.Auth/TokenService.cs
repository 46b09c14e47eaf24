/*
 * Issues and checks tokens of the form v1.pid.exp.signature, where the signature is an HMAC-SHA256
 * over everything before the last dot. Verify recomputes and compares the signature first, and
 * parses the payload only after it matches.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SelvaVia.Server.Auth
{
    /// <summary>
    /// Stateless signed tokens:
    /// payload "v1.&lt;pid&gt;.&lt;expUnix&gt;" + "." + HMAC-SHA256(payload, key) encoded base64url.
    /// A token can be verified with the same key without any stored state.
    /// </summary>
    public sealed class TokenService
    {
        readonly byte[] _key;

        public TokenService(byte[] key)
        {
            if (key == null || key.Length < 16) throw new ArgumentException("key too short");
            _key = key;
        }

        public string Issue(int pid, TimeSpan ttl)
        {
            long exp = DateTimeOffset.UtcNow.Add(ttl).ToUnixTimeSeconds();
            string payload = "v1." + pid.ToString() + "." + exp.ToString();
            string sig = B64Url(Sign(payload));
            return payload + "." + sig;
        }

        /// <summary>Verify a token; on success sets <paramref name="pid"/> and returns true.</summary>
        public bool Verify(string token, out int pid)
        {
            pid = 0;
            if (string.IsNullOrEmpty(token)) return false;
            // Splits at the last dot because base64url signatures contain no dots while the
            // payload has two. For example, "v1.42.1000.abc" gives payload "v1.42.1000" and
            // signature "abc".
            int last = token.LastIndexOf('.');
            if (last <= 0) return false;
            string payload = token.Substring(0, last);
            string sigB64 = token.Substring(last + 1);
            byte[] expected = Sign(payload);
            byte[] given;
            // Malformed base64 makes FromBase64String throw, which counts as a failed check.
            try { given = FromB64Url(sigB64); } catch { return false; }
            if (!CryptographicOperations.FixedTimeEquals(expected, given)) return false;

            var parts = payload.Split('.');
            if (parts.Length != 3 || parts[0] != "v1") return false;
            // pid may already be set when a later check fails, so callers must go by the return
            // value.
            if (!int.TryParse(parts[1], out pid)) return false;
            if (!long.TryParse(parts[2], out long exp)) return false;
            // A token stays valid through its expiry second and fails from the next one.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) return false;
            return true;
        }

        byte[] Sign(string payload)
        {
            using var h = new HMACSHA256(_key);
            return h.ComputeHash(Encoding.UTF8.GetBytes(payload));
        }

        static string B64Url(byte[] b)
        {
            // A 32-byte HMAC becomes 44 base64 characters ending in one '='. Trimming leaves 43
            // characters, and '+' and '/' become '-' and '_'.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] FromB64Url(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding. For example, 43 characters leave remainder 3 and get one '=';
            // remainder 1 is left as is and fails to decode.
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
            }
            return Convert.FromBase64String(t);
        }
    }
}
