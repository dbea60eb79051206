/*
 * The local SQLite database of saved code modules, under the data folder. BakePaths names the
 * files; BakeDb creates the two module tables on first open (code_module_revisions keyed by
 * revision hash, code_modules holding one head per name) and opens connections for the store.
 * ValidateModuleSchema checks, inside the store's transaction, that both tables still have the
 * columns and keys the store's SQL relies on; it never repairs or resets them.
 */
using Microsoft.Data.Sqlite;
using RvtMcp.Scripting;

namespace RvtMcp.Server.Bake;

internal sealed class BakePaths
{
    /// <summary>Defaults to the bake folder under the data folder (AuthToken.DiscoveryDir, which
    /// follows DiagnosticLog.LocalAppDataOverride like the logs do).</summary>
    internal BakePaths(string? root = null)
    {
        Root = root ?? Path.Combine(AuthToken.DiscoveryDir(), "bake");
    }

    internal string Root { get; }
    internal string ModuleDatabase => Path.Combine(Root, "code-modules.db");
}

internal sealed class BakeDb : IDisposable
{
    /// <summary>Column names of each module table; the first one is its primary key.</summary>
    static readonly (string Table, string[] Columns)[] ModuleTables =
    {
        ("code_module_revisions", new[] { "revision_hash", "name", "code", "code_sha256", "requires_json", "created_at" }),
        ("code_modules", new[] { "name", "revision_hash", "description", "signatures_json", "compiled_host_json", "updated_at" })
    };

    readonly BakePaths _paths;
    bool _created;
    bool _disposed;

    internal BakeDb(BakePaths paths) => _paths = paths ?? throw new ArgumentNullException(nameof(paths));

    /// <summary>
    /// Opens a new connection; the caller owns and disposes it. The folder, file and tables are
    /// created on the first call of this instance (CREATE TABLE IF NOT EXISTS, so existing tables
    /// are left as they are). Pooling is off so no file handle outlives its connection.
    /// </summary>
    internal SqliteConnection OpenModuleConnection(bool readOnly)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_created)
        {
            Directory.CreateDirectory(_paths.Root);
            using var create = Open(SqliteOpenMode.ReadWriteCreate);
            using var command = create.CreateCommand();
            command.CommandText = @"CREATE TABLE IF NOT EXISTS code_module_revisions(
revision_hash TEXT NOT NULL PRIMARY KEY, name TEXT NOT NULL, code TEXT NOT NULL, code_sha256 TEXT NOT NULL,
requires_json TEXT NOT NULL, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS code_modules(
name TEXT NOT NULL PRIMARY KEY, revision_hash TEXT NOT NULL REFERENCES code_module_revisions(revision_hash),
description TEXT NOT NULL, signatures_json TEXT NOT NULL, compiled_host_json TEXT NOT NULL, updated_at TEXT NOT NULL);";
            command.ExecuteNonQuery();
            _created = true;
        }
        return Open(readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite);
    }

    SqliteConnection Open(SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _paths.ModuleDatabase,
            Mode = mode,
            Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Throws MODULE_STORE_CORRUPT when a module table is missing, lacks a column the store reads
    /// or writes, or has another primary key than the one its upsert and lookups rely on.
    /// </summary>
    internal static void ValidateModuleSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        foreach (var (table, columns) in ModuleTables)
        {
            var found = new Dictionary<string, long>(StringComparer.Ordinal);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT name, pk FROM pragma_table_info($table)";
                command.Parameters.AddWithValue("$table", table);
                using var reader = command.ExecuteReader();
                while (reader.Read()) found[reader.GetString(0)] = reader.GetInt64(1);
            }
            if (columns.Any(c => !found.ContainsKey(c)) || found[columns[0]] != 1 || found.Values.Count(pk => pk > 0) != 1)
                throw new ScriptContractException(ScriptErrorCodes.ModuleStoreCorrupt,
                    "Module storage failed integrity validation; it was not reset.");
        }
    }

    public void Dispose() => _disposed = true;
}
