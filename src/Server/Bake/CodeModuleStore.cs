/*
 * Persists named script modules in SQLite as content-hashed revisions, plus one mutable head row
 * per name, and resolves a module's transitive requirements into an ordered snapshot. Every public
 * operation runs inside one Read or Write transaction that first validates the schema. Row readers
 * rebuild each revision and throw the corrupt-store error on any mismatch instead of repairing it.
 * Saving has two phases: a read transaction resolves the graph with the unsaved candidate
 * substituted, then the caller's compile callback runs outside any transaction. A write
 * transaction then re-checks every head it depended on before inserting the revision and moving
 * the head. Edits and deletes are optimistic, keyed on the caller's expected head hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Scripting;

namespace RvtMcp.Server.Bake
{
    internal sealed class CodeModuleStore
    {
        /// <summary>
        /// Matches, case-insensitively and as a whole word, a credential-like name followed by =
        /// and a non-empty double-quoted literal, optionally verbatim; CheckPersistence runs it on
        /// the raw source.
        /// </summary>
        static readonly Regex CredentialAssignment = new Regex(@"(?i)\b(?:password|api_?key|access_?token|client_?secret|authorization)\b\s*=\s*@?""[^""]+""",
            RegexOptions.CultureInvariant);
        readonly BakeDb _db;
        /// <summary>
        /// Called with a step label at points inside write transactions; an exception from it
        /// aborts the transaction before Commit, so nothing from that call persists.
        /// </summary>
        internal Action<string> WriteCheckpointForTests { get; set; }
        internal CodeModuleStore(BakeDb db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }
        /// <summary>
        /// Returns the saved or unchanged head with the compile result and manifest hash. A null
        /// expectedHash means the name must not exist yet, because CheckExpected compares it
        /// against a missing head as null; a non-null one must equal the current head hash.
        /// </summary>
        internal async Task<CodeModuleSaveResult> SaveAsync(string name, string code, string description,
            IEnumerable<string> requires, string expectedHash, Func<CodeModuleSnapshot, CancellationToken, Task<CodeModuleCompilation>> compile,
            CancellationToken cancellation = default(CancellationToken))
        {
            var candidate = new ScriptModuleRevision(name, code, requires);
            if (candidate.Requires.Count > 32)
                throw Error("MODULE_LIMIT_EXCEEDED", "Too many direct dependencies.");
            // Optional here, but when given it must be 64 hex characters; lowercasing normalizes
            // case before the ordinal comparisons in CheckExpected.
            CheckHash(expectedHash, optional: true);
            expectedHash = expectedHash == null ? null : expectedHash.ToLowerInvariant();
            description = description ?? "";
            // Code and description are both rejected if credential-like; description is defaulted
            // first because CheckPersistence calls Replace on it and cannot take null.
            CheckPersistence(candidate.Code); CheckPersistence(description);
            if (compile == null) throw new ArgumentNullException(nameof(compile));
            cancellation.ThrowIfCancellationRequested();
            // Phase one: the head is checked and the graph resolved with the candidate in place of
            // the stored head, so the compile sees the code being saved alongside the current
            // heads of its dependencies.
            CodeModuleSnapshot snapshot = Read((connection, transaction) =>
            {
                CheckExpected(ReadHead(connection, transaction, name), expectedHash);
                return Resolve(connection, transaction, new[] { name }, candidate);
            });
            // No transaction is open while compiling; a null result counts as failure, and the
            // snapshot is revalidated below because heads may move meanwhile.
            CodeModuleCompilation validation = await compile(snapshot, cancellation).ConfigureAwait(false);
            if (validation == null) throw Error("SCRIPT_COMPILE_FAILED", "Module compile validation did not pass.");
            cancellation.ThrowIfCancellationRequested();
            return Write((connection, transaction) =>
            {
                // Phase two repeats the expected-hash check and requires every other module in the
                // snapshot to still have the hash it was compiled against, so a head validated
                // against stale dependencies is never stored.
                CodeModuleRecord oldHead = ReadHead(connection, transaction, name);
                CheckExpected(oldHead, expectedHash);
                foreach (var headed in snapshot.Modules.Where(m => m.Name != name))
                    if (ReadHead(connection, transaction, headed.Name)?.Revision.Hash != headed.Hash)
                        throw Error("MODULE_CONFLICT", "A module dependency changed during compile validation.");
                // Same code hash and same description is a no-op: nothing is written and the
                // existing head comes back with false, even if signatures or host data would now
                // differ.
                if (oldHead?.Revision.Hash == candidate.Hash && oldHead.Description == description)
                    return new CodeModuleSaveResult(oldHead, false, validation, snapshot.ManifestHash);
                // Revisions are keyed by hash, so an existing row is reused through INSERT OR
                // IGNORE; such a row must agree on name and hash, otherwise storage is treated as
                // corrupt.
                ScriptModuleRevision same = ReadRevision(connection, transaction, candidate.Hash);
                if (same != null && (same.Name != candidate.Name || same.Hash != candidate.Hash)) throw Corrupt();
                string now = DateTimeOffset.UtcNow.ToString("o");
                Execute(connection, transaction, @"INSERT OR IGNORE INTO code_module_revisions
(revision_hash,name,code,code_sha256,requires_json,created_at) VALUES($hash,$name,$code,$codeHash,$requires,$now)",
                    ("$hash", candidate.Hash), ("$name", name), ("$code", candidate.Code), ("$codeHash", candidate.CodeSha256),
                    ("$requires", JsonConvert.SerializeObject(candidate.Requires)), ("$now", now));
                // The revision row is written before the head; a throw from the hook or a
                // cancellation here leaves the transaction uncommitted, so neither row persists.
                WriteCheckpointForTests?.Invoke("after_revision");
                cancellation.ThrowIfCancellationRequested();
                // The upsert moves the head and stores host JSON built from the snapshot's
                // manifest hash, which ReadPage later compares against a fresh resolve to report
                // staleness.
                Execute(connection, transaction, @"INSERT INTO code_modules(name,revision_hash,description,signatures_json,compiled_host_json,updated_at)
VALUES($name,$hash,$description,$signatures,$host,$now) ON CONFLICT(name) DO UPDATE SET revision_hash=$hash,
description=$description,signatures_json=$signatures,compiled_host_json=$host,updated_at=$now",
                    ("$name", name), ("$hash", candidate.Hash), ("$description", description),
                    ("$signatures", JsonConvert.SerializeObject(validation.Signatures)),
                    ("$host", validation.Host(snapshot.ManifestHash).ToString(Formatting.None)), ("$now", now));
                WriteCheckpointForTests?.Invoke("after_head");
                cancellation.ThrowIfCancellationRequested();
                // Re-reading through ReadHead returns the head as stored, after the same integrity
                // checks as any later read.
                return new CodeModuleSaveResult(ReadHead(connection, transaction, name), true, validation, snapshot.ManifestHash);
            });
        }
        /// <summary>
        /// Resolves roots against current heads. With pinned entries, each pinned name must still
        /// have its pinned hash, and the resolved manifest must hash identically to the pinned
        /// list.
        /// </summary>
        internal CodeModuleSnapshot Resolve(IEnumerable<string> roots, IEnumerable<ScriptModuleManifestEntry> pinned = null)
        {
            var names = (roots ?? Enumerable.Empty<string>()).ToArray();
            foreach (string n in names) ScriptModuleRevision.ValidateName(n);
            // Roots must be distinct by ordinal comparison, so names differing only in case count
            // as different, and at most 32 are allowed.
            if (names.Distinct(StringComparer.Ordinal).Count() != names.Length)
                throw Error("SCRIPT_INPUT_INVALID", "Duplicate module roots.");
            if (names.Length > ScriptLimits.ModuleCount)
                throw Error("MODULE_LIMIT_EXCEEDED", "Too many module roots.");
            ScriptModuleManifestEntry[] manifest = pinned == null ? null : pinned.ToArray();
            string expectedManifest = manifest == null ? null : ScriptIdentity.ManifestHash(manifest);
            CodeModuleSnapshot snapshot = Read((connection, transaction) =>
            {
                // Pinned heads are checked in the same transaction as the resolve, so both see one
                // consistent state.
                if (manifest != null)
                    foreach (ScriptModuleManifestEntry entry in manifest)
                        if (ReadHead(connection, transaction, entry.Name)?.Revision.Hash != entry.Hash)
                            throw Error("MODULE_CHANGED", "A pinned module head changed or was deleted.");
                return Resolve(connection, transaction, names);
            });
            // This catches a changed module that the pinned list does not name, or a pinned list
            // that differs from the resolved set, even when every named pin still matches.
            if (manifest != null && snapshot.ManifestHash != expectedManifest)
                throw Error("MODULE_CHANGED", "Resolved modules no longer match the pinned manifest.");
            return snapshot;
        }
        /// <summary>
        /// Keeps names containing nameFilter as an ordinal substring (empty keeps all), pages over
        /// the binary-sorted names, then loads each head; a startIndex past the end yields an empty
        /// list.
        /// </summary>
        internal IReadOnlyList<CodeModuleRecord> List(string nameFilter = "", int startIndex = 0, int limit = 100)
        {
            if (startIndex < 0 || limit < 1 || limit > 500) throw Error("SCRIPT_INPUT_INVALID", "Invalid module page.");
            return Read((connection, transaction) => (IReadOnlyList<CodeModuleRecord>)Array.AsReadOnly(Names(connection, transaction)
                .Where(n => (n ?? "").IndexOf(nameFilter ?? "", StringComparison.Ordinal) >= 0)
                .Skip(startIndex).Take(limit).ToArray().Select(n => ReadHead(connection, transaction, n)).ToArray()));
        }
        /// <summary>
        /// Removes only the head row, leaving revision rows in place. expectedHash is required
        /// here, so a missing name fails as a conflict, because its null head cannot equal a valid
        /// hash.
        /// </summary>
        internal void Delete(string name, string expectedHash)
        {
            ScriptModuleRevision.ValidateName(name); CheckHash(expectedHash, false);
            Write((connection, transaction) =>
            {
                CheckExpected(ReadHead(connection, transaction, name), expectedHash.ToLowerInvariant());
                // Only current heads are scanned, so a module required solely by an older,
                // replaced revision can still be deleted.
                foreach (string other in Names(connection, transaction).Where(n => n != name))
                    if (ReadHead(connection, transaction, other).Revision.Requires.Contains(name, StringComparer.Ordinal))
                        throw Error("MODULE_IN_USE", "Another module requires this module.");
                Execute(connection, transaction, "DELETE FROM code_modules WHERE name=$name", ("$name", name));
                WriteCheckpointForTests?.Invoke("after_delete");
                return true;
            });
        }
        /// <summary>
        /// For each head on the page, reports current when the manifest hash stored at save time
        /// equals a fresh resolve, and changed when a dependency head has moved. It reports
        /// missing, cycle or limit_exceeded when the graph no longer resolves. The total is the
        /// filtered count before paging.
        /// </summary>
        internal CodeModulePage ReadPage(string nameFilter, int startIndex, int limit)
        {
            if (startIndex < 0 || limit < 1 || limit > 500) throw Error("SCRIPT_INPUT_INVALID", "Invalid module page.");
            return Read((connection, transaction) =>
            {
                string[] names = Names(connection, transaction).Where(n => (n ?? "").IndexOf(nameFilter ?? "", StringComparison.Ordinal) >= 0).ToArray();
                var items = new List<CodeModuleListItem>();
                foreach (string name in names.Skip(startIndex).Take(limit))
                {
                    CodeModuleRecord head = ReadHead(connection, transaction, name);
                    string state = "current";
                    try
                    {
                        // Resolves against current heads for every dependency; any other error,
                        // including corruption, propagates and fails the whole page.
                        CodeModuleSnapshot live = Resolve(connection, transaction, new[] { name });
                        JObject compiled = JObject.Parse(head.CompiledHostJson);
                        if (compiled.Value<string>("module_manifest_hash") != live.ManifestHash) state = "changed";
                    }
                    catch (ScriptContractException ex) when (ex.ErrorCode == "MODULE_NOT_FOUND" || ex.ErrorCode == "MODULE_CYCLE" ||
                        ex.ErrorCode == "MODULE_LIMIT_EXCEEDED")
                    {
                        state = ex.ErrorCode == "MODULE_NOT_FOUND" ? "missing" : ex.ErrorCode == "MODULE_CYCLE" ? "cycle" : "limit_exceeded";
                    }
                    items.Add(new CodeModuleListItem(head, state));
                }
                return new CodeModulePage(items, names.Length);
            });
        }
        /// <summary>
        /// A depth-first walk that appends each revision only after its requirements, so order
        /// lists dependencies before dependents, each module once. When given, candidate stands in
        /// for the stored head of its name.
        /// </summary>
        static CodeModuleSnapshot Resolve(SqliteConnection connection, SqliteTransaction transaction, string[] roots,
            ScriptModuleRevision candidate = null)
        {
            var loaded = new Dictionary<string, ScriptModuleRevision>(StringComparer.Ordinal);
            // heights memoises each finished module's longest chain, counting itself; active holds
            // the current path and detects cycles.
            var heights = new Dictionary<string, int>(StringComparer.Ordinal);
            var active = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<ScriptModuleRevision>();
            long bytes = 0;
            foreach (string root in roots) Visit(root, 1);
            return new CodeModuleSnapshot(roots, order);
            void Visit(string name, int depth)
            {
                // Roots start at depth 1, so a chain of 16 modules is the deepest allowed.
                if (depth > ScriptLimits.DependencyDepth)
                    throw Error("MODULE_LIMIT_EXCEEDED", "Module dependency graph is too deep.");
                if (active.Contains(name)) throw Error("MODULE_CYCLE", "Module dependency cycle.");
                // A finished module is not walked again, but its chain must still fit: reaching a
                // module of height 15 at depth 3 gives 3 + 15 - 1 = 17, over 16, so this throws.
                if (heights.TryGetValue(name, out int existingHeight))
                {
                    if (depth + existingHeight - 1 > ScriptLimits.DependencyDepth)
                        throw Error("MODULE_LIMIT_EXCEEDED", "Module dependency graph is too deep.");
                    return;
                }
                ScriptModuleRevision revision = candidate?.Name == name ? candidate
                    : ReadHead(connection, transaction, name)?.Revision;
                if (revision == null) throw Error("MODULE_NOT_FOUND", "A required module does not exist.");
                loaded.Add(name, revision);
                bytes += ScriptIdentity.Utf8Bytes(revision.Code);
                // A resolve allows at most 32 distinct modules and 262144 UTF-8 bytes of code,
                // with each module counted once.
                if (loaded.Count > ScriptLimits.ModuleCount || bytes > ScriptLimits.ResolvedModuleBytes)
                    throw Error("MODULE_LIMIT_EXCEEDED", "Resolved modules exceed their budget.");
                active.Add(name);
                foreach (string dependency in revision.Requires) Visit(dependency, depth + 1);
                active.Remove(name);
                // Every requirement is finished by now, so heights holds it; a module without
                // requirements gets height 1.
                heights[name] = 1 + revision.Requires.Select(d => heights[d]).DefaultIfEmpty(0).Max();
                order.Add(revision);
            }
        }
        T Read<T>(Func<SqliteConnection, SqliteTransaction, T> action) => Access(true, action);
        T Write<T>(Func<SqliteConnection, SqliteTransaction, T> action) => Access(false, action);
        /// <summary>
        /// Opens a fresh connection and transaction per call and commits only if action returns; a
        /// throw skips Commit, and disposal rolls the work back.
        /// </summary>
        T Access<T>(bool readOnly, Func<SqliteConnection, SqliteTransaction, T> action)
        {
            try
            {
                using (var connection = _db.OpenModuleConnection(readOnly))
                using (var transaction = connection.BeginTransaction(readOnly))
                {
                    BakeDb.ValidateModuleSchema(connection, transaction);
                    T value = action(connection, transaction);
                    transaction.Commit();
                    return value;
                }
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 1 || ex.SqliteErrorCode == 11 ||
                ex.SqliteErrorCode == 14 || ex.SqliteErrorCode == 26)
            {
                throw Corrupt();
            }
        }
        static List<string> Names(SqliteConnection connection, SqliteTransaction transaction)
        {
            using (var command = connection.CreateCommand())
            {
                // Binary collation gives the stable ordinal order that paging relies on; a NULL
                // name counts as corruption.
                command.Transaction = transaction; command.CommandText = "SELECT name FROM code_modules ORDER BY name COLLATE BINARY";
                using (var reader = command.ExecuteReader())
                {
                    var names = new List<string>();
                    while (reader.Read()) { if (reader.IsDBNull(0)) throw Corrupt(); names.Add(reader.GetString(0)); }
                    return names;
                }
            }
        }
        /// <summary>
        /// Returns null only when no head row exists. A NULL column, a missing or differently named
        /// revision, non-string signatures, or host JSON without compile_verified true all throw
        /// the corrupt error.
        /// </summary>
        static CodeModuleRecord ReadHead(SqliteConnection connection, SqliteTransaction transaction, string name)
        {
            string hash, description, signatures, compiled, updated;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT revision_hash,description,signatures_json,compiled_host_json,updated_at FROM code_modules WHERE name=$name";
                command.Parameters.AddWithValue("$name", name);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    if (Enumerable.Range(0, reader.FieldCount).Any(reader.IsDBNull)) throw Corrupt();
                    hash = reader.GetString(0); description = reader.GetString(1);
                    signatures = reader.GetString(2); compiled = reader.GetString(3); updated = reader.GetString(4);
                }
            }
            ScriptModuleRevision revision = ReadRevision(connection, transaction, hash);
            if (revision == null || revision.Name != name) throw Corrupt();
            try
            {
                if (JArray.Parse(signatures).Any(t => t.Type != JTokenType.String) ||
                    JObject.Parse(compiled)["compile_verified"]?.Value<bool>() != true)
                    throw Corrupt();
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidCastException || ex is ArgumentException)
            {
                throw Corrupt();
            }
            return new CodeModuleRecord(revision, description, signatures, compiled, updated);
        }
        /// <summary>
        /// Rebuilds the revision from the stored name, code and requires, then rechecks the
        /// recomputed hash and code SHA-256 against the stored columns, so an edited row reads as
        /// corrupt; null means no row has that hash.
        /// </summary>
        static ScriptModuleRevision ReadRevision(SqliteConnection connection, SqliteTransaction transaction, string hash)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT name,code,code_sha256,requires_json FROM code_module_revisions WHERE revision_hash=$hash";
                command.Parameters.AddWithValue("$hash", hash);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    if (Enumerable.Range(0, reader.FieldCount).Any(reader.IsDBNull)) throw Corrupt();
                    try
                    {
                        JArray requires = JArray.Parse(reader.GetString(3));
                        if (requires.Any(t => t.Type != JTokenType.String)) throw Corrupt();
                        var revision = new ScriptModuleRevision(reader.GetString(0), reader.GetString(1), requires.Values<string>());
                        if (revision.Hash != hash || revision.CodeSha256 != reader.GetString(2) ||
                            revision.Code != reader.GetString(1) || revision.Requires.Count > 32)
                            throw Corrupt();
                        return revision;
                    }
                    catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidCastException)
                    {
                        throw Corrupt();
                    }
                }
            }
        }
        static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql, params (string, object)[] parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction; command.CommandText = sql;
                foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Ordinal comparison where a missing head counts as null: a null expected value matches
        /// only an absent module, and a hash matches only that exact head.
        /// </summary>
        static void CheckExpected(CodeModuleRecord current, string expected)
        {
            if (current?.Revision.Hash != expected)
                throw Error("MODULE_CONFLICT", "Module head does not match expected_hash.");
        }
        static void CheckHash(string hash, bool optional)
        {
            if (hash == null && optional) return;
            // Exactly 64 hex digits of either case; \A and \z also reject a trailing newline.
            if (hash == null || !Regex.IsMatch(hash, @"\A[a-fA-F0-9]{64}\z"))
                throw Error("SCRIPT_INPUT_INVALID", "A valid expected_hash is required.");
        }
        static void CheckPersistence(string source)
        {
            // Collapses backslash-escaped and doubled quotes to a plain quote before masking; any
            // change SecretMasker makes means the source held something it masks. The regex runs
            // on the unmodified source.
            string bounded = source.Replace("\\\"", "\"").Replace("\"\"", "\"");
            if (SecretMasker.Mask(bounded) != bounded || CredentialAssignment.IsMatch(source))
                throw Error("SCRIPT_SOURCE_NOT_STORABLE", "Persisted source contains credential-like values; supply them at runtime instead.");
        }
        static ScriptContractException Error(string code, string message) => new ScriptContractException(code, message);
        /// <summary>
        /// Every integrity check uses this, so all storage faults surface under one error code.
        /// </summary>
        static ScriptContractException Corrupt() => Error("MODULE_STORE_CORRUPT", "Module storage failed integrity validation; it was not reset.");
    }
}
