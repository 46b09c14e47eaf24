/*
 * Keeps player accounts in one SQLite table and checks passwords against it. The constructor opens
 * one connection, turns on write-ahead logging and creates the table if missing. The public
 * methods then run their commands on that shared connection under one lock. Each row stores its
 * own salt and iteration count, so verification rehashes with the settings used when the account
 * was created.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SelvaVia.Server.Auth
{
    /// <summary>
    /// SQLite-backed account store.
    /// Passwords are hashed with PBKDF2-HMAC-SHA256 (FIPS-approved, built-in .NET, no extra deps)
    /// with a per-account random salt and a high iteration count. The plaintext password
    /// is never stored, logged, or returned.
    /// </summary>
    public sealed class AccountStore : IDisposable
    {
        /// <summary>
        /// Sizes are in bytes. HashLen applies only to new accounts, because verification uses the
        /// length of the stored hash.
        /// </summary>
        const int SaltLen = 16;
        const int HashLen = 32;
        /// <summary>
        /// Written into each new row; verification reads the count back from the row instead of
        /// using this constant.
        /// </summary>
        const int Iterations = 100_000;

        readonly SqliteConnection _conn;
        readonly object _lock = new object();

        public AccountStore(string dbPath)
        {
            // Accept either a bare file path or a full connection string.
            var connectionString = dbPath.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
                ? dbPath
                : "Data Source=" + dbPath;
            _conn = new SqliteConnection(connectionString);
            _conn.Open();
            Exec("PRAGMA journal_mode=WAL;");
            // COLLATE NOCASE makes the UNIQUE check on username case-insensitive, so "Bob" and
            // "bob" cannot both register.
            Exec(@"CREATE TABLE IF NOT EXISTS accounts(
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                username TEXT UNIQUE NOT NULL COLLATE NOCASE,
                pwd_hash BLOB NOT NULL,
                salt BLOB NOT NULL,
                iter INTEGER NOT NULL,
                created_at INTEGER NOT NULL);");
        }

        /// <summary>Create an account; throws <see cref="DuplicateUsernameException"/> if the
        /// username already exists. Returns the new player id.</summary>
        public int CreateAccount(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("username");
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("password");

            // A fresh salt per account means equal passwords still give different stored hashes.
            var salt = RandomNumberGenerator.GetBytes(SaltLen);
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashLen);

            lock (_lock)
            {
                using var cmd = _conn.CreateCommand();
                cmd.CommandText =
                    "INSERT INTO accounts(username,pwd_hash,salt,iter,created_at) VALUES($u,$h,$s,$i,$t);";
                cmd.Parameters.AddWithValue("$u", username);
                cmd.Parameters.AddWithValue("$h", hash);
                cmd.Parameters.AddWithValue("$s", salt);
                cmd.Parameters.AddWithValue("$i", Iterations);
                cmd.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
                {
                    // Any constraint failure on this insert is reported as a taken username. The
                    // inputs were checked above, so the UNIQUE username column is the constraint a
                    // caller can hit.
                    throw new DuplicateUsernameException(username);
                }

                // last_insert_rowid is per connection, so reading it inside the same lock returns
                // this insert's id and not one from another thread's insert.
                using var idCmd = _conn.CreateCommand();
                idCmd.CommandText = "SELECT last_insert_rowid();";
                // ExecuteScalar returns a boxed long, which must be unboxed as long before it is
                // narrowed to int.
                return (int)(long)idCmd.ExecuteScalar()!;
            }
        }

        /// <summary>Verify username/password; returns pid on success, null otherwise.
        /// Timing-safe on the password comparison.</summary>
        public int? VerifyCredentials(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return null;
            lock (_lock)
            {
                using var cmd = _conn.CreateCommand();
                // Matches the column's collation, so login ignores case the same way registration
                // does.
                cmd.CommandText = "SELECT id,pwd_hash,salt,iter FROM accounts WHERE username=$u COLLATE NOCASE;";
                cmd.Parameters.AddWithValue("$u", username);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return null;
                int pid = (int)r.GetInt64(0);
                var hash = (byte[])r["pwd_hash"];
                var salt = (byte[])r["salt"];
                int iter = (int)r.GetInt64(3);

                // Uses the row's salt, iteration count and hash length, so rows written with other
                // settings still verify.
                var expected = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iter, HashAlgorithmName.SHA256, hash.Length);
                // Compares without stopping at the first differing byte; arrays of different
                // lengths give false.
                return CryptographicOperations.FixedTimeEquals(expected, hash) ? pid : null;
            }
        }

        /// <summary>Reports whether any stored hash or salt contains the given bytes.</summary>
        public bool DebugRawContains(byte[] needle)
        {
            lock (_lock)
            {
                using var cmd = _conn.CreateCommand();
                // Scans rows until a hash or salt contains needle, returning true at the first
                // hit; an empty table gives false.
                cmd.CommandText = "SELECT pwd_hash,salt FROM accounts;";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var hash = (byte[])r["pwd_hash"];
                    var salt = (byte[])r["salt"];
                    if (Contains(hash, needle) || Contains(salt, needle)) return true;
                }
                return false;
            }
        }

        static bool Contains(byte[] hay, byte[] needle)
        {
            // An empty needle, or one longer than hay, never matches. For example, a 4-byte hay
            // and a 2-byte needle try start offsets 0, 1 and 2.
            if (needle.Length == 0 || hay.Length < needle.Length) return false;
            for (int i = 0; i <= hay.Length - needle.Length; i++)
            {
                bool eq = true;
                for (int j = 0; j < needle.Length; j++)
                    if (hay[i + j] != needle[j]) { eq = false; break; }
                if (eq) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs without the lock; it is only called from the constructor, before the store is
        /// shared.
        /// </summary>
        void Exec(string sql)
        {
            using var c = _conn.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        public void Dispose() => _conn?.Dispose();
    }
}
