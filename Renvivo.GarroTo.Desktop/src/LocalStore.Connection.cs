using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Renvivo.GarroTo.Desktop {
/// <summary>Stores the books in SQLite.</summary>
public sealed partial class LocalStore : IBookStore, IDisposable
{
    private SqliteConnection Conn(string path)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A cached connection skips every setup step below, encryption included.
        if (_open.TryGetValue(path, out var existing)) return existing;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A failed encryption is logged, and the file is still opened.
        try { BookCrypto.EncryptInPlace(path); } catch (Exception ex) { LogEncryptFailure(path, ex); }
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Private };
        var cn = new SqliteConnection(builder.ToString());
        try
        {
            cn.Open();
            BookCrypto.Unlock(cn);
            BookCrypto.RetirePlainOriginal(path, m => LogSecurityNote(m));
            Exec(cn, "PRAGMA journal_mode=WAL;");
            Exec(cn, "PRAGMA synchronous=FULL;");
            Exec(cn, "PRAGMA busy_timeout=5000;");
            Exec(cn, "PRAGMA wal_autocheckpoint=64;");
            Exec(cn, "CREATE TABLE IF NOT EXISTS kv(\r\n    key        TEXT PRIMARY KEY,\r\n    value      TEXT NOT NULL,\r\n    updated_at TEXT NOT NULL\r\n);");
            // LegacyPurchaseDuplicates still holds the previously opened file's count, so a note
            // is written only when this file's count is above zero and differs from that one.
            var before = LegacyPurchaseDuplicates;
            CreateRowsSchema(cn);
            if (LegacyPurchaseDuplicates > 0 && LegacyPurchaseDuplicates != before)
                LogSecurityNote($"Purchase identity: {Path.GetFileName(path)} already holds {LegacyPurchaseDuplicates} supplier bill(s) entered twice - kept as they are; no third copy can be saved.");
            // A failed checkpoint is ignored, and the book stays open.
            try { Exec(cn, "PRAGMA wal_checkpoint(TRUNCATE);"); } catch { }
        }
        catch { SqliteConnection.ClearPool(cn); cn.Dispose(); throw; }   // a half-opened book keeps no handle
        // The connection is cached only after every step has succeeded, so a failed open leaves no
        // entry and the next call tries again.
        _open[path] = cn;
        return cn;
    }
    private static void LogEncryptFailure(string path, Exception ex) => LogSecurityNote("could not encrypt " + Path.GetFileName(path) + ": " + ex.Message);
    /// <summary>
    /// Errors while writing the log are swallowed, so they never stop the caller.
    /// </summary>
    private static void LogSecurityNote(string message) { try { LogFile.Append(Path.Combine(AppPaths.LogsDir, "security.log"), $"{DateTime.Now:u}  {message}" + Environment.NewLine, System.Text.Encoding.UTF8); } catch { /* notice only */ } }
    private static void Exec(SqliteConnection cn, string sql) { using var c = cn.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
}
}
