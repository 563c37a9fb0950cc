using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Renvivo.GarroTo.Desktop
{
    /// <summary>
    /// Keeps the files on disk unreadable.
    ///
    /// The SQL is transparently encrypted. The key is derived in code with PBKDF2 and handed to
    /// SQLite as a raw key, which bypasses SQLite's own password-derivation entirely.
    /// </summary>
    internal static class BookCrypto
    {
        // Derived, not pasted: PBKDF2 over the assembled bytes, salted.
        private static readonly byte[] A = new byte[32];
        private static readonly byte[] B = new byte[32];
        private static readonly byte[] C = new byte[32];
        private const string Domain = "renvivo:books:v1";

        private const int KeepPlainForOpens = 3;
        private const int KeepPlainForDays = 30;

        private static readonly System.Lazy<string> KeyHex = new System.Lazy<string>(() =>
        {
            byte[] k = new byte[A.Length];
            for (int i = 0; i < k.Length; i++) k[i] = (byte)(A[i] ^ B[i] ^ C[i]);
            using var pbkdf = new Rfc2898DeriveBytes(k, System.Text.Encoding.UTF8.GetBytes(Domain),
                                                     120000, HashAlgorithmName.SHA256);
            byte[] key = pbkdf.GetBytes(32);
            System.Array.Clear(k);
            return System.Convert.ToHexString(key);
        });

        private static string KeyLiteral => "\"x'" + KeyHex.Value + "'\"";

        // Every connection to a sealed book presents the same raw key.
        internal static void Unlock(SqliteConnection cn)
        {
            using var x = cn.CreateCommand();
            x.CommandText = "PRAGMA key = " + KeyLiteral + ";";
            x.ExecuteNonQuery();
        }

        internal static void Attach(SqliteConnection cn, string path, string alias)
        {
            using var x = cn.CreateCommand();
            x.CommandText = "ATTACH DATABASE $p AS \"" + (alias ?? "").Replace("\"", "\"\"") + "\" KEY " + KeyLiteral + ";";
            x.Parameters.AddWithValue("$p", path);
            x.ExecuteNonQuery();
        }

        internal static void AttachPlain(SqliteConnection cn, string path, string alias)
        {
            using var x = cn.CreateCommand();
            x.CommandText = "ATTACH DATABASE $p AS \"" + (alias ?? "").Replace("\"", "\"\"") + "\" KEY '';";
            x.Parameters.AddWithValue("$p", path);
            x.ExecuteNonQuery();
        }

        internal static bool IsOurs(string path)
        {
            // No file, or the empty one an open has just made, holds nothing of ours.
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
            try
            {
                using var cn = Fresh(path, SqliteOpenMode.ReadOnly);
                cn.Open();
                Unlock(cn);
                using var x = cn.CreateCommand();
                x.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
                x.ExecuteScalar();
                return true;
            }
            catch (SqliteException)
            {
                return false;
            }
            finally
            {
                SqliteConnection.ClearAllPools();
            }
        }

        internal static bool IsPlainSqlite(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                using var cn = Fresh(path, SqliteOpenMode.ReadOnly);
                cn.Open();
                using var x = cn.CreateCommand();
                x.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
                x.ExecuteScalar();
                return true;
            }
            catch (SqliteException)
            {
                return false;
            }
            finally
            {
                SqliteConnection.ClearAllPools();
            }
        }

        internal static SqliteConnection Fresh(string path, SqliteOpenMode mode)
        {
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = mode,
                Pooling = false,
            };
            return new SqliteConnection(cs.ToString());
        }

        internal static void EncryptInPlace(string path)
        {
            if (!File.Exists(path)) return;
            if (!IsPlainSqlite(path)) return;                       // already sealed: idempotent by design

            string enc = path + ".enc.tmp";
            string bak = path + ".plain.bak";
            if (File.Exists(enc)) File.Delete(enc);

            // Squash the write-ahead log into the main file first, or the sealed copy would lack
            // anything that was committed but never checkpointed.
            using (var cn = Fresh(path, SqliteOpenMode.ReadWrite))
            {
                cn.Open();
                try
                {
                    using var x = cn.CreateCommand(); x.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    x.ExecuteNonQuery();
                }
                catch { /* no WAL is exactly what we want at the end */ }
            }
            SqliteConnection.ClearAllPools();

            using (var cn = Fresh(path, SqliteOpenMode.ReadWriteCreate))
            {
                cn.Open();
                Attach(cn, enc, "enc");
                using (var x = cn.CreateCommand())
                {
                    x.CommandText = "SELECT sqlcipher_export('enc');";
                    x.ExecuteNonQuery();
                }
                using (var x = cn.CreateCommand()) { x.CommandText = "DETACH DATABASE enc;"; x.ExecuteNonQuery(); }
            }
            SqliteConnection.ClearAllPools();

            // Read it back through the NEW path as a paranoid last check.
            if (!IsOurs(enc)) { throw new InvalidDataException("The converted books could not be read back. The original has not been touched."); }

            // Move it into place. Both files are on the same drive, so these are renames.
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(path, bak);
            File.SetLastWriteTimeUtc(bak, DateTime.UtcNow);         // the grace days count from the sealing
            File.Move(enc, path);
            File.WriteAllText(bak + ".opens", "0");

            // Sweep any sidecar the old build left behind for the sealed database.
            foreach (string s in new[] { path + "-wal", path + "-shm" })
                if (File.Exists(s)) { try { File.Delete(s); } catch { } }
        }

        internal static void EncryptStrayBackups(string booksFolder,
                                                 Action<string>? log = null)
        {
            foreach (string leaf in new[] { "Backups", Path.Combine("Backups", "Years") })
            {
                string folder = Path.Combine(booksFolder, leaf);
                if (!Directory.Exists(folder)) continue;

                string[] files;
                try { files = StorageNames.Files(folder, StorageNames.BackupGlobs).Select(f => f.FullName).ToArray(); }
                catch { continue; }

                foreach (string p in files)
                {
                    try
                    {
                        if (IsPlainSqlite(p))
                        {
                            EncryptInPlace(p);
                            log?.Invoke("encrypted a backup left plain by an older build: " + Path.GetFileName(p));
                        }
                        RetirePlainOriginal(p, log);
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke("could not encrypt " + Path.GetFileName(p) + ": " + ex.Message);
                    }
                }
            }
        }

        internal static void RetirePlainOriginal(string path,
                                                 Action<string>? log = null)
        {
            string orig  = path + ".plain.bak";
            string stamp = orig + ".opens";
            if (!File.Exists(orig)) return;

            try
            {
                int opens = 0;
                if (File.Exists(stamp)) int.TryParse(File.ReadAllText(stamp).Trim(), out opens);
                opens++;

                // The safety net runs out by time as well as by use.
                bool stale = (DateTime.UtcNow - File.GetLastWriteTimeUtc(orig)).TotalDays >= KeepPlainForDays;

                if (opens < KeepPlainForOpens && !stale)
                {
                    File.WriteAllText(stamp, opens.ToString());
                    return;
                }

                if (!IsOurs(path)) return;      // never throw away a plain copy we cannot replace

                File.Delete(orig);
                if (File.Exists(stamp)) File.Delete(stamp);
                log?.Invoke("removed the plain copy of " + Path.GetFileName(path) +
                            " after " + KeepPlainForOpens + " clean opens");
            }
            catch
            {
                // Best effort: a stray plain copy is a readable copy of data that is already here.
            }
        }
    }
}
