/*
 * Persists the failure registry in a WAL-mode SQLite file and decides, for each model scope,
 * whether further edits are gated. ResolveModel maps a document identity to a scope row.
 * SaveOperation, ReserveOperation and RecordIncident write through Persist, which holds a shared
 * activity file; when SQLite fails, Persist marks the scopes uncertain in memory and spools the
 * payload to a pending folder. GetGate combines open incidents, unreviewed operations, pending
 * files, uncertain scopes and linked candidate scopes into one verdict, and ApplyDecision records
 * the human review that clears them. RecoverPending replays spooled files, and Reset takes the
 * activity file exclusively, snapshots the database and empties every table.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace RvtMcp.Failures;
/// <summary>Durable SQLite store for the local Revit failure registry.</summary>
public sealed class FailureLedgerStore
{
    /// <summary>
    /// Optional sink for failure text from Persist and UpdateWindowWait; when unset, those failures
    /// show only through their return values.
    /// </summary>
    public static Action<string>? Diagnostic;
    /// <summary>
    /// Set once by the constructor; every mutating entry point calls Writer first, so a read-only
    /// store throws before touching the file.
    /// </summary>
    private readonly bool _readOnly;
    private const string CleanRollback = "(json_extract(payload,'$.action') IN ('rolled_back','cancelled') AND json_extract(payload,'$.complete')=1)";
    private const string BlockingIncident = "state='open' AND NOT " + CleanRollback;
    private const string IncidentRevitYear = "COALESCE(NULLIF(json_extract(i.payload,'$.revitYear'),0),NULLIF(json_extract(o.payload,'$.revitYear'),0),0)";
    /// <summary>
    /// Absolute path fixed at construction; the activity file and the active, pending and backups
    /// folders all derive from its directory.
    /// </summary>
    public string DatabasePath { get; }
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Dalnorix", "rvt-mcp", "failures", "ledger.db");
    /// <summary>
    /// Holds one JSON envelope per write that SQLite rejected; GetGate and LinkUncertainIdentity
    /// treat any file here that names a scope as a blocker until RecoverPending or Reset moves it
    /// away.
    /// </summary>
    private string PendingPath => Path.Combine(Path.GetDirectoryName(DatabasePath)!, "pending");
    /// <summary>
    /// Scopes whose last write failed in this process. They stay blocked with
    /// FAILURE_STORAGE_FAILED until RecoverPending completes a full pass, a verified decision
    /// clears one that has no pending file, or a change of reset generation empties the set.
    /// </summary>
    private readonly HashSet<string> _uncertainScopes = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _uncertainScopes, _resetGeneration, first-time database creation and Reset, within
    /// this instance only.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Last reset generation this instance has seen; null until a reset_state row exists.
    /// </summary>
    private string? _resetGeneration;
    /// <summary>
    /// Only resolves the path to an absolute one; nothing touches the disk until the first call.
    /// </summary>
    public FailureLedgerStore(string? dbPath = null, bool readOnly = false)
    {
        DatabasePath = Path.GetFullPath(dbPath ?? DefaultPath); _readOnly = readOnly;
    }
    private void Writer() { if (_readOnly) throw new InvalidOperationException("Failure ledger is read-only."); }
    /// <summary>
    /// Opens a new connection for each call; with pooling off, disposing it closes the database
    /// handle. Read callers use ReadOnly mode, which fails if the file is missing, so they call
    /// EnsureDatabaseFile first.
    /// </summary>
    private SqliteConnection Open(bool write)
    {
        SQLitePCL.Batteries_V2.Init();
        // Both timeouts are short, so a locked database makes a statement fail quickly instead of
        // hanging, and Persist turns such a failure into the pending fallback.
        var b = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath, Mode = write ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadOnly,
            Pooling = false, DefaultTimeout = 1
        };
        var c = new SqliteConnection(b.ToString()); c.Open();
        // SQLite enforces foreign keys per connection and leaves them off by default, so every new
        // connection must enable them for the REFERENCES clauses to be checked.
        Execute(c, null, "PRAGMA busy_timeout=500; PRAGMA foreign_keys=ON;"); return c;
    }
    public void Initialize()
    {
        Writer(); CreateOrMigrate();
    }
    /// <summary>
    /// Creates the database only when the file is absent, checking again under _sync so two threads
    /// of this instance do not both create it; an existing file is never migrated here.
    /// </summary>
    private void EnsureDatabaseFile()
    {
        if (File.Exists(DatabasePath)) return;
        lock (_sync)
        {
            if (File.Exists(DatabasePath)) return;
            CreateOrMigrate();
        }
    }
    /// <summary>
    /// Brings the file to schema version 1: creates missing tables and adds the columns that older
    /// files lack.
    /// </summary>
    private void CreateOrMigrate()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        using var c = Open(true);
        // user_version 0 means a new or unversioned file and 1 the current schema; a higher value
        // comes from a newer schema than this code reads.
        if (Convert.ToInt32(Scalar(c, null, "PRAGMA user_version;")) > 1) throw new InvalidOperationException("Unsupported failure ledger version.");
        // WAL journaling lets readers such as GetGate, and the VACUUM INTO backup in Reset, read
        // while a writer holds its transaction.
        Execute(c, null, "PRAGMA journal_mode=WAL;");
        // Every statement uses IF NOT EXISTS, so rerunning on an existing file only fills gaps;
        // existing tables keep their old columns, which is why the column checks below follow.
        Execute(c, null, @"
CREATE TABLE IF NOT EXISTS models(scope TEXT PRIMARY KEY,physical_key TEXT UNIQUE,model_key TEXT,title TEXT,transient INTEGER NOT NULL,revision INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS model_aliases(scope TEXT NOT NULL REFERENCES models(scope),model_key TEXT NOT NULL,PRIMARY KEY(scope,model_key));
CREATE TABLE IF NOT EXISTS physical_aliases(physical_key TEXT PRIMARY KEY,scope TEXT NOT NULL REFERENCES models(scope));
CREATE TABLE IF NOT EXISTS identity_candidates(scope TEXT NOT NULL REFERENCES models(scope),candidate_scope TEXT NOT NULL REFERENCES models(scope),PRIMARY KEY(scope,candidate_scope));
CREATE TABLE IF NOT EXISTS operations(id TEXT PRIMARY KEY,host TEXT,execution TEXT NOT NULL,outcome TEXT NOT NULL,review_required INTEGER NOT NULL DEFAULT 1,updated TEXT NOT NULL,payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS operation_scopes(operation_id TEXT NOT NULL REFERENCES operations(id),scope TEXT NOT NULL REFERENCES models(scope),PRIMARY KEY(operation_id,scope));
CREATE TABLE IF NOT EXISTS incidents(seq INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,operation_id TEXT NOT NULL REFERENCES operations(id),scope TEXT NOT NULL REFERENCES models(scope),state TEXT NOT NULL,created TEXT NOT NULL,payload TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_incidents_scope ON incidents(scope,seq);
CREATE TABLE IF NOT EXISTS failure_messages(incident_id TEXT NOT NULL REFERENCES incidents(id),sequence INTEGER NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(incident_id,sequence));
CREATE TABLE IF NOT EXISTS failure_elements(incident_id TEXT NOT NULL REFERENCES incidents(id),element_id INTEGER NOT NULL,PRIMARY KEY(incident_id,element_id));
CREATE INDEX IF NOT EXISTS ix_failure_elements ON failure_elements(element_id,incident_id);
CREATE TABLE IF NOT EXISTS decisions(id TEXT PRIMARY KEY,scope TEXT NOT NULL REFERENCES models(scope),incident_id TEXT,created TEXT NOT NULL,payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS operation_reviews(operation_id TEXT NOT NULL REFERENCES operations(id),scope TEXT NOT NULL REFERENCES models(scope),decision_id TEXT NOT NULL,PRIMARY KEY(operation_id,scope));
CREATE TABLE IF NOT EXISTS rules(id TEXT PRIMARY KEY,scope TEXT NOT NULL REFERENCES models(scope),enabled INTEGER NOT NULL,payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS grants(id TEXT PRIMARY KEY,scope TEXT NOT NULL REFERENCES models(scope),enabled INTEGER NOT NULL,consumed_operation TEXT,payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS recovered(id TEXT PRIMARY KEY);
PRAGMA user_version=1;");
        // CREATE TABLE IF NOT EXISTS does not change an older operations table; the DEFAULT 1 on
        // the added column makes old rows count as still needing review.
        bool hasReviewRequired = false;
        using (var pragma = Command(c, null, "PRAGMA table_info(operations);"))
            using (var reader = pragma.ExecuteReader())
                while (reader.Read()) if (reader.GetString(1) == "review_required") hasReviewRequired = true;
        if (!hasReviewRequired)
            Execute(c, null, "ALTER TABLE operations ADD COLUMN review_required INTEGER NOT NULL DEFAULT 1;");
        using var migration = c.BeginTransaction();
        // HasModelKindColumn is checked again at every read and write, so callers stay correct on
        // a file where this step has not run.
        if (!HasModelKindColumn(c, migration)) Execute(c, migration, "ALTER TABLE models ADD COLUMN is_family_document INTEGER;");
        migration.Commit();
    }
    /// <summary>
    /// Shared guard for write paths: rejects a read-only store, then makes sure the database file
    /// exists.
    /// </summary>
    private void EnsureInitialized()
    {
        Writer(); EnsureDatabaseFile();
    }
    /// <summary>
    /// Maps a document identity to a models row and returns it, all in one transaction. Without a
    /// physical key, a known scope key is reused when its row exists. Otherwise the scope comes
    /// from a physical alias or the physical-key fingerprint, or, for keyless documents, from host
    /// instance plus live document ID. The row is created if missing, then title, model key and
    /// family flag are refreshed.
    /// </summary>
    public FailureModel ResolveModel(FailureModelIdentity identity)
    {
        if (identity == null) throw new ArgumentNullException(nameof(identity));
        EnsureInitialized();
        // Transient documents are always treated as keyless, even when a physical key was
        // supplied.
        string? physical = identity.IsTransient ? null : identity.PhysicalKey;
        if (physical != null) FailureCapture.RequireKey(physical, "physical key");
        using var c = Open(true);
        using var tx = c.BeginTransaction();
        // Reusing the known scope keeps an unsaved document on the same scope across calls; this
        // applies only when no physical key is in play, so a saved file always resolves by its
        // file identity.
        if (physical == null && !string.IsNullOrEmpty(identity.KnownScopeKey))
        {
            FailureCapture.RequireKey(identity.KnownScopeKey!, "known scope key");
            var known = ReadModel(c, tx, identity.KnownScopeKey!);
            if (known != null)
            {
                UpdateModelKind(c, tx, known.ModelScopeKey, identity.IsFamilyDocument);
                // A scope first stored as transient that is now reported as persistent, still
                // without a physical key, is checked against other models that share its model
                // key.
                if (known.IsTransient && !identity.IsTransient) LinkUncertainIdentity(c, tx, known.ModelScopeKey, identity);
                tx.Commit(); return known;
            }
        }
        string scope;
        // An alias from RecordPhysicalAlias wins, so a file whose physical key changed keeps the
        // old scope and its records; otherwise the scope derives from the key itself.
        if (physical != null)
            scope = Scalar(c, tx, "SELECT scope FROM physical_aliases WHERE physical_key=$p;", "$p", physical) as string
                ?? FailureCapture.Fingerprint("physical:" + physical);
        else
        {
            FailureCapture.RequireKey(identity.HostInstanceId, "host instance");
            FailureCapture.RequireKey(identity.LiveDocumentId, "live document");
            // Keyless documents get one scope per host instance and live document, so each session
            // of an unsaved document starts a separate scope.
            scope = FailureCapture.Fingerprint("session:" + identity.HostInstanceId + ":" + identity.LiveDocumentId);
        }
        // INSERT OR IGNORE leaves an existing row's physical key and transient flag untouched.
        // Transient is 1 whenever no physical key is used, including a non-transient identity that
        // only lacks one.
        Execute(c, tx, "INSERT OR IGNORE INTO models(scope,physical_key,model_key,title,transient) VALUES($s,$p,$m,$t,$x);",
            "$s", scope, "$p", physical, "$m", SafeKey(identity.ModelKey), "$t", FailureCapture.SafeText(identity.Title), "$x", physical == null ? 1 : 0);
        // COALESCE keeps the stored model key when the identity carries none, while the title is
        // always overwritten, null included.
        Execute(c, tx, "UPDATE models SET title=$t,model_key=COALESCE($m,model_key) WHERE scope=$s;",
            "$s", scope, "$m", SafeKey(identity.ModelKey), "$t", FailureCapture.SafeText(identity.Title));
        UpdateModelKind(c, tx, scope, identity.IsFamilyDocument);
        // Aliases accumulate: every model key reported for this scope stays, and
        // LinkUncertainIdentity searches these.
        if (!string.IsNullOrEmpty(identity.ModelKey))
            Execute(c, tx, "INSERT OR IGNORE INTO model_aliases(scope,model_key) VALUES($s,$m);", "$s", scope, "$m", SafeKey(identity.ModelKey));
        // A non-transient document without a physical key is matched to other models by model key.
        if (physical == null && !identity.IsTransient) LinkUncertainIdentity(c, tx, scope, identity);
        // Reading back after the upserts returns the stored revision and any model key that
        // COALESCE kept.
        var model = ReadModel(c, tx, scope)!; tx.Commit(); return model;
    }
    /// <summary>
    /// Stores every persistent scope that shares this identity's model key as a candidate of scope.
    /// If any candidate has unfinished work, scope gets its own operation and open incident so
    /// GetGate blocks it too. Example: a keyless document with model key K, where persistent scope
    /// P also has alias K and an open incident. P is stored as a candidate, and an
    /// identity_resolution operation plus an identity_uncertain incident are written for this
    /// scope.
    /// </summary>
    private void LinkUncertainIdentity(SqliteConnection c, SqliteTransaction tx, string scope, FailureModelIdentity identity)
    {
        if (string.IsNullOrEmpty(identity.ModelKey)) return;
        var candidates = new List<string> { };
        using (var cmd = Command(c, tx, "SELECT DISTINCT a.scope FROM model_aliases a JOIN models m ON m.scope=a.scope\nWHERE a.model_key=$k AND m.transient=0 AND a.scope!=$s;", "$k", identity.ModelKey!, "$s", scope))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) candidates.Add(reader.GetString(0));
        foreach (var candidate in candidates)
            Execute(c, tx, "INSERT OR IGNORE INTO identity_candidates(scope,candidate_scope) VALUES($s,$c);", "$s", scope, "$c", candidate);
        // A candidate counts when it has a database blocker, a pending file, or a failed write
        // recorded in this process.
        var blockingCandidates = candidates.Where(candidate =>
            HasDatabaseBlocker(c, tx, candidate, null) || PendingFor(candidate) || IsUncertain(candidate)).ToList();
        if (blockingCandidates.Count == 0) return;
        // The existence check stops repeated calls from stacking a second operation;
        // HasDatabaseBlocker and GetGate build the same "identity-uncertain:" input to pick this
        // operation out.
        var opId = FailureCapture.Fingerprint("identity-uncertain:" + scope);
        if (Scalar(c, tx, "SELECT 1 FROM operations WHERE id=$i;", "$i", opId) != null) return;
        // RequiresReview and Complete=false make WriteOperation store review_required=1, so this
        // operation blocks until a human review is recorded.
        WriteOperation(c, tx, new FailureOperation
        {
            OperationId = opId, HostInstanceId = identity.HostInstanceId, Tool = "identity_resolution",
            ModelScopeKeys = new List<string> { scope }, Execution = "completed", Outcome = "unknown", Complete = false, RequiresReview = true
        });
        WriteIncident(c, tx, new FailureIncident
        {
            IncidentId = FailureCapture.Fingerprint("identity-incident:" + scope), OperationId = opId,
            ModelScopeKey = scope, ModelTitle = FailureCapture.SafeText(identity.Title),
            Source = "identity_resolution", Action = "identity_uncertain", State = "open", Complete = false,
            RelatedModelScopeKeys = blockingCandidates,
            NativeContextDescription = "Physical file identity is unavailable. This document may match a model with unresolved work. Restore file identity or review the related model issues before continuing; no rules were inherited."
        });
    }
    private bool IsUncertain(string scope) { lock (_sync) return _uncertainScopes.Contains(scope); }
    /// <summary>
    /// Returns scope itself plus every candidate recorded for it; the first element is always
    /// scope.
    /// </summary>
    private static List<string> CandidateScopes(SqliteConnection c, SqliteTransaction? tx, string scope)
    {
        var candidates = new List<string>(new[] { scope });
        using var cmd = Command(c, tx, "SELECT candidate_scope FROM identity_candidates WHERE scope=$s;", "$s", scope);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) candidates.Add(reader.GetString(0));
        return candidates;
    }
    /// <summary>
    /// Reverse lookup: the scopes that list this one as a candidate; scope itself is not included.
    /// </summary>
    private static List<string> InverseCandidateScopes(SqliteConnection c, SqliteTransaction? tx, string scope)
    {
        var candidates = new List<string>();
        using var cmd = Command(c, tx, "SELECT scope FROM identity_candidates WHERE candidate_scope=$s;", "$s", scope);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) candidates.Add(reader.GetString(0));
        return candidates;
    }
    /// <summary>
    /// Extends the candidate relation one step in both directions and returns a sorted set without
    /// duplicates. Example: rows (A,B) and (C,B). For A, CandidateScopes gives A and B, and the
    /// inverse of B adds A and C, so the result is A, B, C. For B, the result is B plus A and C
    /// from the inverse lookup.
    /// </summary>
    private static List<string> ConflictingScopes(SqliteConnection c, SqliteTransaction? tx, string scope)
    {
        var candidates = CandidateScopes(c, tx, scope);
        var all = new HashSet<string>(candidates, StringComparer.Ordinal);
        foreach (var candidate in candidates)
            foreach (var inverse in InverseCandidateScopes(c, tx, candidate)) all.Add(inverse);
        return all.OrderBy(static s => s, StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// True when scope has a blocking open incident, or an operation that is unfinished or flagged
    /// for review and has not been reviewed for this scope. excludedOperation removes one operation
    /// from the operation check only. excludeDerivedIdentity removes the scope's own
    /// identity-uncertain operation, and that operation's incidents, from both checks.
    /// </summary>
    private static bool HasDatabaseBlocker(SqliteConnection c, SqliteTransaction? tx, string scope, string? excludedOperation, bool excludeDerivedIdentity = false)
    {
        // A complete rollback or cancellation left the model unchanged, so it does not block. An
        // operation_reviews row lifts only an operation whose execution is completed or
        // interrupted_unknown; a reviewed operation that is still running keeps blocking.
        return Scalar(c, tx, @"SELECT 1 FROM incidents WHERE scope=$s AND state='open' AND NOT (json_extract(payload,'$.action') IN ('rolled_back','cancelled') AND json_extract(payload,'$.complete')=1) AND ($d IS NULL OR operation_id!=$d)
UNION SELECT 1 FROM operations o JOIN operation_scopes s ON s.operation_id=o.id
WHERE s.scope=$s AND ($x IS NULL OR o.id!=$x) AND (o.execution!='completed' OR o.review_required=1)
AND ($d IS NULL OR o.id!=$d)
AND NOT ((o.execution='completed' OR o.execution='interrupted_unknown') AND EXISTS
(SELECT 1 FROM operation_reviews r WHERE r.operation_id=o.id AND r.scope=s.scope)) LIMIT 1;", "$s", scope, "$x", excludedOperation,
            "$d", excludeDerivedIdentity ? FailureCapture.Fingerprint("identity-uncertain:" + scope) : null) != null;
    }
    /// <summary>
    /// Checks non-null values with FailureCapture.RequireKey and passes null through, so optional
    /// keys can stay absent.
    /// </summary>
    private static string? SafeKey(string? value) { if (value != null) FailureCapture.RequireKey(value, "identifier"); return value; }
    /// <summary>
    /// Lets an existing persistent scope claim a new physical key through Persist. The affected
    /// scopes are the existing scope and the scope the new key would otherwise fingerprint to, so a
    /// failed write blocks both until recovery.
    /// </summary>
    public FailurePersistenceResult RecordPhysicalAlias(string existingScope, string newPhysicalKey)
    {
        FailureCapture.RequireKey(existingScope, "existing model scope");
        FailureCapture.RequireKey(newPhysicalKey, "physical key");
        return Persist("physical_alias", new { ModelScopeKey = existingScope, PhysicalKey = newPhysicalKey },
            new[] { existingScope, FailureCapture.Fingerprint("physical:" + newPhysicalKey) }, (c, tx) => WritePhysicalAlias(c, tx, existingScope, newPhysicalKey));
    }
    /// <summary>
    /// RecoverPending also calls this when replaying a spooled alias, so the checks run again
    /// against the database as it is then.
    /// </summary>
    private static void WritePhysicalAlias(SqliteConnection c, SqliteTransaction tx, string scope, string physical)
    {
        var model = ReadModel(c, tx, scope);
        if (model == null || model.IsTransient) throw new InvalidOperationException("A persistent existing model is required for a physical alias.");
        // A key can be owned as a model's own physical key or through an earlier alias; one query
        // checks both.
        var existing = Scalar(c, tx, "SELECT scope FROM models WHERE physical_key=$p UNION SELECT scope FROM physical_aliases WHERE physical_key=$p;", "$p", physical) as string;
        // Adding the same key to the same scope again passes, and the INSERT OR IGNORE below does
        // nothing, though the revision still increases.
        if (existing != null && existing != scope) throw new InvalidOperationException("Physical file already belongs to another model scope.");
        Execute(c, tx, "INSERT OR IGNORE INTO physical_aliases(physical_key,scope) VALUES($p,$s);", "$p", physical, "$s", scope);
        // Every change to what GetGate can report for a scope increments models.revision, which
        // GetGate returns as FailureGate.Revision.
        Execute(c, tx, "UPDATE models SET revision=revision+1 WHERE scope=$s;", "$s", scope);
    }
    private static FailureModel? ReadModel(SqliteConnection c, SqliteTransaction? tx, string scope)
    {
        using var cmd = Command(c, tx, "SELECT scope,model_key,title,transient,revision FROM models WHERE scope=$s;", "$s", scope);
        using var r = cmd.ExecuteReader(); return r.Read() ? Model(r) : null;
    }
    /// <summary>
    /// Column order must match both SELECTs that feed this: scope, model_key, title, transient,
    /// revision.
    /// </summary>
    private static FailureModel Model(SqliteDataReader r) => new()
    {
        ModelScopeKey = r.GetString(0), ModelKey = r.IsDBNull(1) ? null : r.GetString(1),
        Title = r.IsDBNull(2) ? null : r.GetString(2), IsTransient = r.GetInt32(3) != 0, Revision = r.GetInt64(4)
    };
    /// <summary>
    /// Sorted by title, then scope; SQLite sorts NULL first, so models without a title come before
    /// titled ones.
    /// </summary>
    public List<FailureModel> GetModels()
    {
        var list = new List<FailureModel>(); EnsureDatabaseFile();
        using var c = Open(false);
        using var cmd = Command(c, null, "SELECT scope,model_key,title,transient,revision FROM models ORDER BY title,scope;");
        using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(Model(r));
        return list;
    }
    private static bool HasModelKindColumn(SqliteConnection c, SqliteTransaction? tx)
    {
        using var cmd = Command(c, tx, "PRAGMA table_info(models);");
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (r.GetString(1) == "is_family_document") return true;
        return false;
    }
    /// <summary>
    /// A null flag leaves the stored value unchanged, and on a file without the column nothing is
    /// written.
    /// </summary>
    private static void UpdateModelKind(SqliteConnection c, SqliteTransaction? tx, string scope, bool? isFamily)
    {
        if (isFamily.HasValue && HasModelKindColumn(c, tx))
            Execute(c, tx, "UPDATE models SET is_family_document=$f WHERE scope=$s;", "$s", scope, "$f", isFamily.Value ? 1 : 0);
    }
    /// <summary>
    /// Lists models that have incidents, with one row per scope and Revit year plus the incident
    /// count, optionally for one incident state. The year is the incident's revitYear, else the
    /// operation's, else 0, so a model with incidents from two years appears twice. A blank model
    /// title falls back to the largest non-blank modelTitle in the group. Rows sort by title
    /// ignoring case, then newest year, then scope.
    /// </summary>
    public List<FailureIssueModel> GetIssueModels(string? state = null)
    {
        ValidateState(state);
        var list = new List<FailureIssueModel>(); EnsureDatabaseFile();
        using var c = Open(false);
        // On a file without the family column the query selects NULL, which becomes
        // IsFamilyDocument = null.
        var kindSelect = HasModelKindColumn(c, null) ? "m.is_family_document" : "NULL";
        using var cmd = Command(c, null, @"SELECT m.scope,
COALESCE(NULLIF(trim(m.title),''),MAX(NULLIF(trim(json_extract(i.payload,'$.modelTitle')),''))),COALESCE(NULLIF(json_extract(i.payload,'$.revitYear'),0),NULLIF(json_extract(o.payload,'$.revitYear'),0),0)," + kindSelect + @",COUNT(*)
FROM models m JOIN incidents i ON i.scope=m.scope JOIN operations o ON o.id=i.operation_id
WHERE ($st IS NULL OR i.state=$st)
GROUP BY m.scope,COALESCE(NULLIF(json_extract(i.payload,'$.revitYear'),0),NULLIF(json_extract(o.payload,'$.revitYear'),0),0) ORDER BY 2 COLLATE NOCASE,3 DESC,m.scope;", "$st", state);
        using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(new FailureIssueModel
        {
            ModelScopeKey = r.GetString(0), Title = r.IsDBNull(1) ? null : r.GetString(1),
            RevitYear = r.GetInt32(2), IsFamilyDocument = r.IsDBNull(3) ? (bool?)null : r.GetInt32(3) != 0, IssueCount = r.GetInt64(4)
        });
        return list;
    }
    public string BackupFolder => Path.Combine(Path.GetDirectoryName(DatabasePath)!, "backups");
    /// <summary>
    /// Only finished .json files count; a .tmp file that Persist is still writing is ignored.
    /// </summary>
    public bool HasPendingRecords() => Directory.Exists(PendingPath) && Directory.EnumerateFiles(PendingPath, "*.json").Any();
    /// <summary>
    /// Returns a handle that must be disposed to end the activity. The ledger handle is the shared
    /// activity file, which only excludes Reset. With an operation ID, the handle also holds
    /// active/&lt;id&gt;.lock exclusively, which ReserveOperation probes to tell a live predecessor
    /// from one whose host is gone. DeleteOnClose removes the lock file when the handle closes.
    /// </summary>
    public IDisposable BeginActivity(string? operationId = null)
    {
        Writer();
        var ledger = OpenActivity(false);
        if (operationId == null) return ledger;
        // If the lock file cannot be opened, for example because another process holds the same
        // operation, the shared handle is released before the error propagates.
        try
        {
            FailureCapture.RequireKey(operationId, "operation ID");
            var root = Path.Combine(Path.GetDirectoryName(DatabasePath)!, "active");
            Directory.CreateDirectory(root);
            var operation = new FileStream(Path.Combine(root, operationId + ".lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            return new OperationActivity(ledger, operation);
        }
        catch
        {
            ledger.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Probes an operation lock by opening it exclusively. Success means nobody holds it, and the
    /// probe handle closes at once. The low 16 bits of HResult hold the Windows error code; 32 and
    /// 33 are the sharing and lock violation codes, meaning the owner still has the file open. A
    /// file that is missing, or deleted between the check and the open, counts as inactive.
    /// </summary>
    private bool IsOperationActive(string operationId)
    {
        var path = Path.Combine(Path.GetDirectoryName(DatabasePath)!, "active", operationId + ".lock");
        if (!File.Exists(path)) return false;
        try
        {
            using var contention = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33)
        {
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }
    /// <summary>
    /// Opens the .activity file next to the database. Shared opens allow each other, so any number
    /// of writers run together, while an exclusive open succeeds only when no other handle in any
    /// process is open.
    /// </summary>
    private FileStream OpenActivity(bool exclusive)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        try
        {
            return new FileStream(DatabasePath + ".activity", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                exclusive ? FileShare.None : FileShare.Read | FileShare.Write);
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33)
        {
            // Either side ends here on a conflict: a shared opener fails while Reset holds the
            // file, and Reset fails while any activity is open; both report FAILURE_RESET_BUSY.
            throw new InvalidOperationException("FAILURE_RESET_BUSY", ex);
        }
    }
    /// <summary>Clears process-local uncertainty when another process has reset the ledger database.</summary>
    public string? RefreshResetState()
    {
        lock (_sync)
        {
            EnsureDatabaseFile();
            string? generation;
            using (var c = Open(false))
            {
            // The reset_state table exists only after the first Reset, so its presence is checked
            // first; without it the generation is null.
            generation = Scalar(c, null, "SELECT 1 FROM sqlite_master WHERE type='table' AND name='reset_state';") == null
                ? null : Scalar(c, null, "SELECT generation FROM reset_state WHERE id=1;") as string;
            }
            // A different generation means another process emptied the ledger since this instance
            // last looked, so in-memory uncertainty is dropped. Example: this process marked scope
            // S uncertain, and another process resets and writes generation G. The next GetGate
            // here sees G, clears S and stores G.
            if (generation != _resetGeneration) { _uncertainScopes.Clear(); _resetGeneration = generation; }
            return generation;
        }
    }
    /// <summary>
    /// Counts all incidents, open incidents and models with incidents, then runs GetGate for every
    /// known model on one read connection. Scopes passed in alsoBlocked join the blocked set, so
    /// blocks known only to the caller are counted without counting a scope twice.
    /// </summary>
    public FailureLedgerSummary GetSummary(IEnumerable<string>? alsoBlocked = null)
    {
        var summary = new FailureLedgerSummary();
        // Besides syncing the reset generation, this creates the database file if it is missing,
        // so the read-only Open below does not fail.
        RefreshResetState();
        var blocked = new HashSet<string>(alsoBlocked ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        using (var c = Open(false))
        {
            summary.IssueCount = Convert.ToInt64(Scalar(c, null, "SELECT COUNT(*) FROM incidents;"));
            summary.OpenIssueCount = Convert.ToInt64(Scalar(c, null, "SELECT COUNT(*) FROM incidents WHERE state='open';"));
            summary.ModelCount = Convert.ToInt32(Scalar(c, null, "SELECT COUNT(DISTINCT scope) FROM incidents;"));
            var scopes = new List<string>();
            using (var cmd = Command(c, null, "SELECT scope FROM models;"))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) scopes.Add(reader.GetString(0));
            foreach (var scope in scopes) if (GetGate(c, scope, null).Blocked) blocked.Add(scope);
        }
        summary.BlockedModelCount = blocked.Count;
        return summary;
    }
    /// <summary>
    /// Archives and empties the ledger, then returns the backup path. The exclusive activity file
    /// keeps Persist, RecoverPending and window updates out for the whole reset. The backup is
    /// taken before any delete. The pending folder moves beside the backup so old fallbacks are not
    /// replayed into the empty ledger. The new generation commits together with the deletes, so
    /// other processes drop their uncertainty.
    /// </summary>
    public string Reset(DateTime localTime)
    {
        Writer();
        lock (_sync)
        using (OpenActivity(true))
        {
            EnsureInitialized();
            Directory.CreateDirectory(BackupFolder);
            // Two resets in the same second produce ledger-<stamp>.db, then ledger-<stamp>-2.db; a
            // leftover .pending folder with a candidate name also moves on to the next suffix.
            var stamp = "ledger-" + localTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var backup = Path.Combine(BackupFolder, stamp + ".db");
            for (int n = 2; File.Exists(backup) || Directory.Exists(backup + ".pending"); n++)
                backup = Path.Combine(BackupFolder, stamp + "-" + n + ".db");
            bool archived = false;
            var generation = Guid.NewGuid().ToString("N");
            try
            {
                using (var c = Open(true))
                using (var tx = c.BeginTransaction())
                {
                    // VACUUM INTO runs on a separate connection, so the copy holds the committed
                    // state from before any delete in tx.
                    using (var backupDb = Open(true)) Execute(backupDb, null, "VACUUM INTO $p;", "$p", backup);
                    // Once the pending folder has moved, the failure path below must move it back;
                    // the flag records that.
                    if (Directory.Exists(PendingPath)) { Directory.Move(PendingPath, backup + ".pending"); archived = true; }
                    var tables = new List<string>();
                    // Descending rowid deletes tables created later first, which in this schema
                    // puts children before parents; reset_state is skipped so the generation row
                    // survives.
                    using (var cmd = Command(c, tx, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name!='reset_state' ORDER BY rowid DESC;"))
                    using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));
                    // Foreign key checks wait until commit, when all rows are gone, so the delete
                    // order cannot trip them.
                    Execute(c, tx, "PRAGMA defer_foreign_keys=ON;");
                    foreach (var t in tables) Execute(c, tx, $"DELETE FROM \"{t}\";");
                    // Clearing sqlite_sequence restarts the AUTOINCREMENT counter, so the next
                    // incident gets seq 1.
                    Execute(c, tx, "DELETE FROM sqlite_sequence;");
                    Execute(c, tx, "CREATE TABLE IF NOT EXISTS reset_state(id INTEGER PRIMARY KEY CHECK(id=1),generation TEXT NOT NULL);");
                    Execute(c, tx, "INSERT OR REPLACE INTO reset_state(id,generation) VALUES(1,$g);", "$g", generation);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // Moves the pending files back so records spooled before the failed reset stay
                // recoverable; if that move also fails, the error names the archive folder and
                // carries both exceptions.
                if (archived)
                {
                    try { Directory.Move(backup + ".pending", PendingPath); }
                    catch (Exception restoreFailure) { throw new IOException("Reset failed; pending records remain archived at " + backup + ".pending", new AggregateException(ex, restoreFailure)); }
                }
                throw;
            }
            // Storing the committed generation means this instance's next RefreshResetState sees
            // no change and does not clear again.
            _uncertainScopes.Clear();
            _resetGeneration = generation;
            // Prune older backups once the reset succeeded. Best-effort and bounded —
            // a crash here must not fail the reset, and repeated resets must not fill
            // the disk with database and pending copies.
            if (!Plugin.LogRetentionPolicy.KeepAll)
                PruneBackups(BackupFolder, backup, KeptResetBackups);
            return backup;
        }
    }
    /// <summary>
    /// Number of reset backups kept by default, the current one included.
    /// </summary>
    public const int KeptResetBackups = 5;
    /// <summary>
    /// Matches exactly the names Reset produces: the stamp, an optional -n suffix and the .db
    /// extension.
    /// </summary>
    static readonly Regex ResetBackupName = new(
        @"^ledger-\d{8}-\d{6}(-\d+)?\.db$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Deletes reset backups beyond the newest <paramref name="keep"/>, always keeping the current one.
    /// Only files whose name matches the reset backup pattern are considered, so the
    /// rest of a managed data folder is never touched. Best-effort.
    /// </summary>
    internal static int PruneBackups(
        string folder, string current, int keep)
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(folder)) return 0;
            // Ranks the current backup first, then newer write times, then names in descending
            // ordinal order. Skipping at least one entry keeps the current backup even when keep
            // is 0 or negative. Example: with keep 5 and eight backups, the three oldest by write
            // time are deleted. Reparse points such as symbolic links are never deleted.
            foreach (var file in new DirectoryInfo(folder)
                .GetFiles("ledger-*.db")
                .Where(f => ResetBackupName.IsMatch(f.Name)
                    && (f.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderByDescending(f => string.Equals(
                    f.FullName, current, StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(f => f.LastWriteTimeUtc)
                    .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .ToList()
                .Skip(Math.Max(1, keep)))
            {
                try
                {
                    var pending = file.FullName + ".pending";
                    // The pending folder archived with that backup is deleted along with it.
                    if (Directory.Exists(pending)) Directory.Delete(pending, true);
                    file.Delete();
                    removed++;
                }
                catch { /* held by another reader; leave it */ }
            }
        }
        catch { }
        return removed;
    }
    /// <summary>
    /// Stores the prepared operation with no check for a live predecessor.
    /// </summary>
    public FailurePersistenceResult SaveOperation(FailureOperation operation)
    {
        var safe = PrepareOperation(operation);
        return Persist("operation", safe, safe.ModelScopeKeys, (c,tx) => WriteOperation(c,tx,safe));
    }
    /// <summary>
    /// Like SaveOperation, but inside the write transaction it refuses while another unfinished
    /// operation on any model scope, or on a related scope, still holds its live lock file.
    /// Unfinished operations whose lock is gone, such as those of a crashed host, do not stop the
    /// reservation; GetGate still reports them.
    /// </summary>
    public FailurePersistenceResult ReserveOperation(FailureOperation operation)
    {
        var safe = PrepareOperation(operation);
        return Persist("operation", safe, safe.ModelScopeKeys, (c,tx) =>
        {
            foreach (var model in safe.ModelScopeKeys)
                foreach (var related in ConflictingScopes(c, tx, model))
                {
            // Predecessors are operations on the related scope, other than this one, that are
            // neither completed nor interrupted_unknown.
            var blockingPredecessors = new List<string>();
            using (var cmd = Command(c, tx, @"SELECT o.id FROM operations o JOIN operation_scopes s ON s.operation_id=o.id
WHERE s.scope=$s AND o.id!=$i AND o.execution!='completed' AND o.execution!='interrupted_unknown';", "$s", related, "$i", safe.OperationId))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) blockingPredecessors.Add(reader.GetString(0));
            // Persist catches OperationBusyException and returns REVIT_BUSY, without marking
            // scopes uncertain or spooling a pending file.
            if (blockingPredecessors.Any(IsOperationActive))
                throw new OperationBusyException();
                }
            WriteOperation(c,tx,safe);
        });
    }
    /// <summary>
    /// Checks the IDs, then works on the JSON round-tripped object instead of the argument. Only
    /// the listed FinalResult keys are kept. These keys and any report capture are redacted, task
    /// and script telemetry are bounded by ScriptTelemetry, and a result over 4096 UTF-8 bytes is
    /// replaced by CompactFinalResult.
    /// </summary>
    private static FailureOperation PrepareOperation(FailureOperation operation)
    {
        if (operation == null) throw new ArgumentNullException(nameof(operation));
        FailureCapture.RequireKey(operation.OperationId, "operation ID");
        operation.ModelScopeKeys.ForEach(s => FailureCapture.RequireKey(s, "model scope key"));
        var safe = FailureJson.Deserialize<FailureOperation>(FailureJson.Serialize(operation));
        safe.Tool = FailureCapture.SafeText(safe.Tool, 128);
        safe.RequestHash = SafeKey(safe.RequestHash);
        if (safe.FinalResult != null)
        {
            var result = new JObject();
            foreach (var key in new[] { "success", "error", "_failure", "_operation", "_changes", "_history" })
                if (safe.FinalResult[key] != null) result[key] = safe.FinalResult[key]!.DeepClone();
            // The report capture is attached before RedactResult, so its keys and strings are
            // redacted too; task and script telemetry are attached afterwards and only bounded.
            if (safe.FinalResult["_report_capture"] is JObject reportCapture)
                Plugin.SafetyResponseMetadata.Attach(result, new JObject { ["_report_capture"] = reportCapture },
                    false);
            RedactResult(result);
            if (safe.FinalResult["_task"] is JObject task)
                result["_task"] = RvtMcp.Scripting.ScriptTelemetry.BoundTask(
                    task, false);
            if (safe.FinalResult["_script"] is JObject script)
                result["_script"] = RvtMcp.Scripting.ScriptTelemetry.BoundScript(script, false);
            var json = result.ToString(Formatting.None);
            // Size is measured in UTF-8 bytes of the unindented JSON, so non-ASCII text counts at
            // its encoded length.
            safe.FinalResult = Encoding.UTF8.GetByteCount(json) <= 4096 ? result : CompactFinalResult(result, safe);
        }
        return safe;
    }
    // Secrets are removed by construction; bounded strings elsewhere remain readable.
    private static void RedactResult(JToken token)
    {
        // Walks the tree in place. Properties with the listed names are removed at any depth,
        // ignoring case, and every other string value goes through SafeText with a 4096 limit.
        // Example: {"error":{"Path":"x","msg":"y"}} loses Path and keeps a bounded msg.
        if (token is JObject o)
            foreach (var p in o.Properties().ToList())
            {
                if (new[] { "code", "arguments", "args", "token", "path", "physicalKey", "identity" }
                    .Contains(p.Name, StringComparer.OrdinalIgnoreCase)) p.Remove();
                else RedactResult(p.Value);
            }
        else if (token is JArray a) foreach (var v in a) RedactResult(v);
        else if (token is JValue v2 && v2.Type == JTokenType.String) v2.Value = FailureCapture.SafeText((string)v2.Value!, 4096);
    }
    /// <summary>
    /// Builds a summary marked complete=false from the full result. Each of the four record objects
    /// keeps only the listed fields, with arrays cut to 20 items and strings bounded to 64, and is
    /// flagged compacted. While the summary is still over 4096 bytes, history, changes and the
    /// report capture are dropped first, then the failure and operation incident lists are each cut
    /// to five IDs and flagged as partial.
    /// </summary>
    private static JObject CompactFinalResult(JObject result, FailureOperation op)
    {
        var compact = new JObject { ["complete"] = false, ["operationId"] = op.OperationId, ["outcome"] = op.Outcome };
        if (result["success"] is JValue s) compact["success"] = s.DeepClone();
        if (result["error"] != null) compact["error"] = FailureCapture.SafeText(result["error"]!.ToString());
        if (result["_task"] is JObject task)
            compact["_task"] = Scripting.ScriptTelemetry.BoundTask(task, true);
        if (result["_script"] is JObject script)
            compact["_script"] = RvtMcp.Scripting.ScriptTelemetry.BoundScript(script, true);
        foreach (var key in new[] { "_failure", "_operation", "_changes", "_history" })
            if (result[key] is JObject src)
            {
                var dst = new JObject();
                foreach (var f in new[] { "schemaVersion","operationId","incidentIds","modelScopeKey","action","outcome","execution","gate","requiresReview","warningPolicy","persistence","complete","mutationApplied","activeDocumentChanged","activeModelBefore","activeModelAfter","messageCount","countKind","id","callId","recorded","modelKey" })
                {
                    if (src[f] is JArray arr) dst[f] = new JArray(arr.Take(20));
                    else if (src[f] is JValue val) dst[f] = val.Type == JTokenType.String ? FailureCapture.SafeText(val.Value<string>(), 64) : val.DeepClone();
                }
                dst["compacted"] = true; compact[key] = dst;
            }
        if (result["_report_capture"] is JObject reportCapture)
            Plugin.SafetyResponseMetadata.Attach(compact, new JObject { ["_report_capture"] = reportCapture },
                false);
        if (Encoding.UTF8.GetByteCount(compact.ToString(Formatting.None)) > 4096)
        {
            compact.Remove("_history");
            compact.Remove("_changes");
            compact.Remove("_report_capture");
        }
        if (compact["_failure"] is JObject failure && failure["incidentIds"] is JArray ids
            && Encoding.UTF8.GetByteCount(compact.ToString(Formatting.None)) > 4096)
        {
            failure["incidentIds"] = new JArray(ids.Take(5));
            failure["incidentIdsComplete"] = false;
        }
        if (compact["_operation"] is JObject operation && operation["incidentIds"] is JArray operationIds
            && Encoding.UTF8.GetByteCount(compact.ToString(Formatting.None)) > 4096)
        {
            operation["incidentIds"] = new JArray(operationIds.Take(5));
            operation["incidentIdsComplete"] = false;
        }
        return compact;
    }
    /// <summary>
    /// Upserts the operation and its scope links. review_required is 1 when review is requested,
    /// when the record is incomplete, or when the outcome is unknown, unless coverage is
    /// dynamic_code_unverified. Example: Complete=true, outcome unknown, coverage
    /// dynamic_code_unverified and no review request give 0, so the finished operation does not
    /// block.
    /// </summary>
    private static void WriteOperation(SqliteConnection c, SqliteTransaction tx, FailureOperation op)
    {
        bool reviewRequired = op.RequiresReview || !op.Complete || (op.Outcome == "unknown" && op.ObservationCoverage != "dynamic_code_unverified");
        // A retried reservation can complete on another thread while this update is waiting
        // for SQLite. Never replace a newer durable fact with an older snapshot.
        Execute(c, tx, @"INSERT INTO operations(id,host,execution,outcome,review_required,updated,payload) VALUES($id,$h,$e,$o,$r,$u,$p)
ON CONFLICT(id) DO UPDATE SET execution=$e,outcome=$o,review_required=$r,updated=$u,payload=$p WHERE operations.updated <= $u;",
            "$id", op.OperationId, "$h", op.HostInstanceId, "$e", op.Execution, "$o", op.Outcome, "$r", reviewRequired ? 1 : 0,
            "$u", Stamp(op.UpdatedUtc), "$p", FailureJson.Serialize(op));
        // Links are insert-only and are written even when the timestamp guard skipped the row
        // update.
        foreach (var s in op.ModelScopeKeys.Distinct())
            Execute(c, tx, "INSERT OR IGNORE INTO operation_scopes(operation_id,scope) VALUES($i,$s);", "$i", op.OperationId, "$s", s);
    }
    /// <summary>
    /// Checks and bounds the incident, then writes it inside Persist. In the transaction, an
    /// incident ID that is already stored makes the call do nothing. A payload that pushes the
    /// operation's incidents past 32 MiB drops the messages and turns the incident into an open
    /// capture_incomplete record. Policy acceptance and rule and grant coverage are checked again
    /// against the current database. Each matched grant is marked consumed by this operation before
    /// the incident row is written.
    /// </summary>
    public FailurePersistenceResult RecordIncident(FailureIncident incident,
        IEnumerable<string>? matchedGrantIds = null)
    {
        FailureCapture.RequireKey(incident?.IncidentId, "incident ID"); FailureCapture.RequireKey(incident!.OperationId,"operation ID"); FailureCapture.RequireKey(incident.ModelScopeKey,"model scope key");
        var bounded = FailureCapture.Bound(incident);
        // An incident answered by the agent must arrive complete; otherwise the write throws.
        var agentAuthorization = bounded.State == "answered_by_agent"
            && bounded.Action == "dialog_answer_authorized";
        bounded.NativeContextDescription = FailureCapture.SafeText(bounded.NativeContextDescription, 512);
        // Explicit matchedGrantIds take precedence over the IDs carried on the incident;
        // duplicates are removed so each grant is checked and consumed once.
        var grantIds = (matchedGrantIds ?? bounded.GrantIds).Distinct().ToList();
        bool acceptedByPolicy = bounded.State == "accepted_by_policy";
        return Persist("incident", bounded, new[] { bounded.ModelScopeKey }, (c, tx) =>
        {
            if (Scalar(c, tx, "SELECT 1 FROM incidents WHERE id=$i;", "$i", bounded.IncidentId) != null) return;
            if (agentAuthorization && !bounded.Complete)
                throw new InvalidOperationException("Agent authorization capture is incomplete.");
            // FailureCapture.MaxOperationBytes, 32 MiB, bounds the summed stored payload bytes of this
            // operation's incidents plus this incident's JSON. Example: 31.5 MiB already stored plus a 1 MiB
            // incident goes over the limit.
            if (Convert.ToInt64(Scalar(c, tx, "SELECT COALESCE(SUM(length(CAST(payload AS BLOB))),0) FROM incidents WHERE operation_id=$o;", "$o", bounded.OperationId))
                + Encoding.UTF8.GetByteCount(FailureJson.Serialize(bounded)) > FailureCapture.MaxOperationBytes)
            {
                bounded.OmittedMessageCount += bounded.Messages.Count;
                bounded.Messages.Clear();
                bounded.Complete = false;
                bounded.CountKind = "at_least";
                bounded.State = "open";
                bounded.Action = "capture_incomplete";
                // An incident that claims any kind of acceptance cannot be stored without its
                // messages, so the write throws instead.
                if (acceptedByPolicy || grantIds.Count > 0 || bounded.RuleIds.Count > 0 || agentAuthorization)
                    throw new InvalidOperationException("Acceptance capture limit exceeded.");
            }
            if (acceptedByPolicy)
            {
                var operation = ReadPayload<FailureOperation>(c, tx, "operations", bounded.OperationId);
                // Policy acceptance stands only if the operation and the incident both opted into
                // accept-and-log, and the capture is exact and complete with nothing omitted. At
                // least one message must be captured, all of them present, and no grant or rule
                // involved. FailurePolicy.Evaluate on the stored messages must also give
                // accepted_by_policy on its own.
                if (operation?.WarningPolicy != "accept-and-log"
                    || bounded.WarningPolicy != "accept-and-log" || !bounded.Complete
                    || bounded.CountKind != "exact" || bounded.OmittedMessageCount != 0
                    || bounded.OmittedElementCount != 0 || bounded.MessageCount == 0
                    || bounded.MessageCount != bounded.Messages.Count || grantIds.Count > 0
                    || bounded.RuleIds.Count > 0
                    || FailurePolicy.Evaluate(
                        bounded.Messages, true, bounded.ModelScopeKey, bounded.RevitYear,
                        bounded.OperationContext, bounded.RequestHash, bounded.DocumentRevision,
                        null, null, default, bounded.WarningPolicy).Reason != "accepted_by_policy")
                    throw new InvalidOperationException(
                        "Policy acceptance requires complete captured warnings and an opted-in operation.");
            }
            // Rules are read again from the database, so a rule changed since matching is judged
            // as it is now; RuleRevisions records the revisions seen. Grants take this check only
            // when there is no native action; native grants are matched in the loop below.
            if (bounded.RuleIds.Count > 0 || (grantIds.Count > 0 && string.IsNullOrEmpty(bounded.NativeAction)))
            {
                var rules = bounded.RuleIds.Select(id => ReadPayload<FailureRule>(c, tx, "rules", id)).ToList();
                bounded.RuleRevisions = rules.Where(r => r != null).ToDictionary(r => r!.RuleId, r => r!.Revision);
                var grants = grantIds.Select(id => ReadPayload<FailureGrant>(c, tx, "grants", id)).ToList();
                if (EvaluateAcceptance(bounded, rules!, grants!).Action != "continue")
                    throw new InvalidOperationException("Acceptance no longer covers the captured failures.");
            }
            foreach (var grantId in grantIds)
            {
                var grant = ReadPayload<FailureGrant>(c, tx, "grants", grantId);
                // A grant is single-use and bound to one model: it must exist, be enabled,
                // unconsumed and unexpired, and belong to this incident's scope.
                if (grant == null || !grant.Enabled || grant.ConsumedOperationId != null || grant.ExpiresUtc <= DateTimeOffset.UtcNow || grant.ModelScopeKey != bounded.ModelScopeKey)
                    throw new InvalidOperationException("Grant is no longer valid.");
                if (!string.IsNullOrEmpty(bounded.NativeAction) && FailurePolicy.MatchNativeGrant(new[] { grant },
                    bounded.ModelScopeKey, bounded.RevitYear, bounded.NativeAction, bounded.NativeContextHash,
                    bounded.RequestHash, bounded.DocumentRevision) == null)
                    throw new InvalidOperationException("Native grant no longer matches this attempt.");
                grant.ConsumedOperationId = bounded.OperationId;
                // The consumed_operation IS NULL condition writes only when the grant is still
                // unconsumed at write time.
                Execute(c, tx, "UPDATE grants SET consumed_operation=$o,payload=$p WHERE id=$i AND consumed_operation IS NULL;",
                    "$o", bounded.OperationId, "$p", FailureJson.Serialize(grant), "$i", grantId);
            }
            WriteIncident(c, tx, bounded);
        });
    }
    /// <summary>
    /// Writes the incident, its messages numbered from 0, and the distinct failing and additional
    /// element IDs, then increments the model revision. INSERT OR IGNORE leaves an existing
    /// incident row unchanged, while the revision still increases.
    /// </summary>
    private static void WriteIncident(SqliteConnection c, SqliteTransaction tx, FailureIncident incident)
    {
        Execute(c, tx, "INSERT OR IGNORE INTO incidents(id,operation_id,scope,state,created,payload) VALUES($i,$o,$s,$st,$t,$p);", "$i", incident.IncidentId, "$o", incident.OperationId, "$s", incident.ModelScopeKey, "$st", incident.State, "$t", Stamp(incident.CreatedUtc), "$p", FailureJson.Serialize(incident));
        for (int i=0;i<incident.Messages.Count;i++) Execute(c, tx, "INSERT OR IGNORE INTO failure_messages(incident_id,sequence,payload) VALUES($i,$n,$p);", "$i", incident.IncidentId, "$n", i, "$p", FailureJson.Serialize(incident.Messages[i]));
        foreach (var id in incident.Messages.SelectMany(m => m.FailingElementIds.Concat(m.AdditionalElementIds)).Distinct()) Execute(c, tx, "INSERT OR IGNORE INTO failure_elements(incident_id,element_id) VALUES($i,$e);", "$i", incident.IncidentId, "$e", id);
        Execute(c, tx, "UPDATE models SET revision=revision+1 WHERE scope=$s;", "$s", incident.ModelScopeKey);
    }
    /// <summary>
    /// Moves a running operation to waiting_for_user and stores the dialog; a dialog without an
    /// appearanceId is rejected before any database access. An operation that is already waiting
    /// gets its dialog replaced.
    /// </summary>
    public bool MarkWindowWait(string? operationId, JObject? dialog)
    {
        if (string.IsNullOrEmpty(dialog?.Value<string>("appearanceId"))) return false;
        return UpdateWindowWait(operationId, op =>
        {
            // Only a running operation may wait for its dialog.
            if (op.Execution != "running" && op.Execution != "waiting_for_user") return false;
            op.Execution = "waiting_for_user";
            op.WindowDialog = (JObject)dialog.DeepClone();
            return true;
        });
    }
    /// <summary>
    /// Returns an operation to running only when it waits on the same dialog appearance; a clear
    /// for an earlier dialog returns false and changes nothing.
    /// </summary>
    public bool ClearWindowWait(string? operationId, string? appearanceId)
    {
        if (string.IsNullOrEmpty(appearanceId)) return false;
        return UpdateWindowWait(operationId, op =>
        {
            if (op.Execution != "waiting_for_user"
                || op.WindowDialog?.Value<string>("appearanceId") != appearanceId) return false;
            op.Execution = "running";
            op.WindowDialog = null;
            return true;
        });
    }
    /// <summary>
    /// Read-modify-write with an optimistic check. The updated value read first must still match
    /// when writing, so if a concurrent WriteOperation has advanced it, this update affects no rows
    /// and returns false. The updated column itself is left unchanged. Every failure, including a
    /// bad ID, a missing file or a read-only store, is reported through Diagnostic and returned as
    /// false.
    /// </summary>
    private bool UpdateWindowWait(string? operationId, Func<FailureOperation, bool> change)
    {
        try
        {
            FailureCapture.RequireKey(operationId, "operation ID");
            // The activity lock is also the reset/persist critical section; never
            // create or resurrect state that is missing or has changed meanwhile.
            using var activity = BeginActivity();
            Writer();
            if (!File.Exists(DatabasePath)) return false;
            using var c = Open(true);
            using var tx = c.BeginTransaction();
            var updated = Scalar(c, tx, "SELECT updated FROM operations WHERE id=$i;", "$i", operationId) as string;
            var op = updated == null ? null : ReadPayload<FailureOperation>(c, tx, "operations", operationId!);
            if (op == null || !change(op)) return false;
            int rows;
            using (var cmd = Command(c, tx,
                "UPDATE operations SET execution=$e,payload=$p WHERE id=$i AND updated=$u;",
                "$e", op.Execution, "$p", FailureJson.Serialize(op), "$i", operationId, "$u", updated))
                rows = cmd.ExecuteNonQuery();
            if (rows != 1) return false;
            tx.Commit();
            return true;
        }
        catch (Exception ex)
        {
            Diagnostic?.Invoke("Failure ledger window update failed: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Read path: creates the file if it is missing, then returns the stored payload or null.
    /// </summary>
    public FailureOperation? GetOperation(string operationId)
    {
        FailureCapture.RequireKey(operationId, "operation ID"); EnsureDatabaseFile();
        using var c = Open(false); return ReadPayload<FailureOperation>(c, null, "operations", operationId);
    }
    public List<FailureRule> GetRules(string scope) => Policies<FailureRule>("rules", scope);
    public List<FailureGrant> GetGrants(string scope) => Policies<FailureGrant>("grants", scope);
    /// <summary>
    /// table comes only from GetRules and GetGrants, so the SQL text is always built from one of
    /// those two table names; rows are ordered by ID.
    /// </summary>
    private List<T> Policies<T>(string table, string scope)
    {
        FailureCapture.RequireKey(scope, "model scope key");
        EnsureDatabaseFile();
        var list = new List<T>();
        using var c=Open(false);
        using (var cmd=Command(c,null,"SELECT payload FROM "+table+" WHERE scope=$s ORDER BY id;","$s",scope))
        using (var r=cmd.ExecuteReader()) while(r.Read()) list.Add(FailureJson.Deserialize<T>(r.GetString(0)));
        return list;
    }
    /// <summary>
    /// Syncs the reset generation, which also creates the file if needed, before reading.
    /// excludingOperationId lets an operation ask about its scope while ignoring itself.
    /// </summary>
    public FailureGate GetGate(string scope, string? excludingOperationId = null)
    {
        FailureCapture.RequireKey(scope, "model scope key");
        RefreshResetState();
        using var c = Open(false); return GetGate(c, scope, excludingOperationId);
    }
    /// <summary>
    /// Sets the reason in order, so a later reason overwrites an earlier one. Uncertainty or a
    /// pending file on this scope gives FAILURE_STORAGE_FAILED, and unfinished work on a related
    /// scope gives FAILURE_IDENTITY_UNCERTAIN. Any blocking incident or operation on the scope or
    /// its related scopes blocks too, with REVIT_MODEL_BLOCKED when no other reason was set. IDs
    /// from all related scopes are collected in sorted scope order.
    /// </summary>
    private FailureGate GetGate(SqliteConnection c, string scope, string? excludingOperationId)
    {
        FailureCapture.RequireKey(scope, "model scope key");
        var gate = new FailureGate();
        lock (_sync) if (_uncertainScopes.Contains(scope)) { gate.Blocked = true; gate.Reason = "FAILURE_STORAGE_FAILED"; }
        if (PendingFor(scope)) { gate.Blocked = true; gate.Reason = "FAILURE_STORAGE_FAILED"; }
        gate.Revision = ReadModel(c, null, scope)?.Revision ?? 0;
        // ConflictingScopes includes scope itself, whose own blockers are listed without excluding
        // its identity-uncertain operation.
        foreach (var related in ConflictingScopes(c, null, scope))
        {
            if (related != scope && (HasDatabaseBlocker(c, null, related, excludingOperationId, true) || PendingFor(related) || IsUncertain(related)))
            { gate.Blocked = true; gate.Reason = "FAILURE_IDENTITY_UNCERTAIN"; }
            // For other scopes, their own identity-uncertain operation and its incidents are left
            // out, so only their other work counts here.
            var derivedIdentityOperation = related == scope ? null : FailureCapture.Fingerprint("identity-uncertain:" + related);
            using (var cmd = Command(c, null, "SELECT id FROM incidents WHERE scope=$s AND state='open' AND NOT (json_extract(payload,'$.action') IN ('rolled_back','cancelled') AND json_extract(payload,'$.complete')=1) AND ($d IS NULL OR operation_id!=$d) ORDER BY seq;", "$s", related,
            "$d", derivedIdentityOperation))
            using (var r = cmd.ExecuteReader()) while (r.Read()) gate.IncidentIds.Add(r.GetString(0));
            // excludingOperationId applies only to this operation list; incidents of that
            // operation still count.
            using (var cmd = Command(c, null, @"SELECT o.id FROM operations o JOIN operation_scopes s ON s.operation_id=o.id
WHERE s.scope=$s AND ($d IS NULL OR o.id!=$d) AND ($x IS NULL OR o.id!=$x) AND (o.execution!='completed' OR o.review_required=1)
AND NOT ((o.execution='completed' OR o.execution='interrupted_unknown') AND EXISTS
(SELECT 1 FROM operation_reviews r WHERE r.operation_id=o.id AND r.scope=s.scope));", "$s", related,
            "$d", derivedIdentityOperation, "$x", excludingOperationId))
            using (var r=cmd.ExecuteReader()) while(r.Read()) gate.OperationIds.Add(r.GetString(0));
        }
        gate.Blocked |= gate.IncidentIds.Count>0 || gate.OperationIds.Count>0;
        if (gate.Blocked && gate.Reason == null) gate.Reason = "REVIT_MODEL_BLOCKED";
        return gate;
    }
    /// <summary>
    /// Returns open incidents on the scope that are complete rollbacks or cancellations of the same
    /// request hash, oldest first; these are the incidents GetGate does not count. An empty hash
    /// returns an empty list without touching the database.
    /// </summary>
    public List<string> GetRepeatedRequestIncidents(string scope, string requestHash)
    {
        FailureCapture.RequireKey(scope, "model scope key");
        var list=new List<string>();
        if (string.IsNullOrEmpty(requestHash)) return list;
        EnsureDatabaseFile();
        using var c=Open(false);
        using var cmd=Command(c,null,"SELECT id FROM incidents WHERE scope=$s AND state='open' AND (json_extract(payload,'$.action') IN ('rolled_back','cancelled') AND json_extract(payload,'$.complete')=1) AND json_extract(payload,'$.requestHash')=$h ORDER BY seq;","$s",scope,"$h",requestHash);
        using var r=cmd.ExecuteReader(); while(r.Read()) list.Add(r.GetString(0)); return list;
    }
    /// <summary>
    /// Pages through incidents by seq with a cursor. The first call fixes an upper seq bound at the
    /// current maximum, so incidents added later never appear in that paging run. The cursor reads
    /// "after.upper.fingerprint", and the fingerprint covers every filter, so a changed filter or a
    /// malformed cursor is rejected. One row beyond Limit is fetched only to decide whether a next
    /// cursor is needed.
    /// </summary>
    public FailureRecordPage Query(FailureRecordQuery query)
    {
        if (query==null) throw new ArgumentNullException(nameof(query));
        foreach (var id in new[] { query.ModelScopeKey, query.IncidentId, query.OperationId })
            if (id != null) FailureCapture.RequireKey(id, "query identifier");
        if (query.Limit<1||query.Limit>100) throw new ArgumentOutOfRangeException("Limit");
        ValidateState(query.State);
        long after=0, upper=long.MaxValue;
        // Limit and IncludeDetails are not part of the fingerprint, so page size and detail level
        // may change between pages.
        var fingerprint=FailureCapture.Fingerprint(FailureJson.Serialize(new { query.ModelScopeKey,query.RevitYear,query.IncidentId,query.OperationId,query.State,query.ElementId,query.From,query.Until,query.NewestFirst }));
        // NumberStyles.None rejects signs, spaces and separators, so both numbers must be plain
        // digit strings.
        if (query.Cursor!=null){var p=query.Cursor.Split('.');if(p.Length!=3||!long.TryParse(p[0],NumberStyles.None,CultureInfo.InvariantCulture,out after)||!long.TryParse(p[1],NumberStyles.None,CultureInfo.InvariantCulture,out upper)||p[2]!=fingerprint)throw new ArgumentException("Invalid cursor or changed query filters.");}
        var page=new FailureRecordPage();
        EnsureDatabaseFile();
        using var c=Open(false);
        // A deferred read transaction keeps the MAX(seq) read and the page query on one snapshot.
        using var tx=c.BeginTransaction(true);
        if(query.Cursor==null)upper=Convert.ToInt64(Scalar(c,tx,"SELECT COALESCE(MAX(seq),0) FROM incidents;"));
        const string select=@"SELECT i.seq,i.payload FROM incidents i JOIN operations o ON o.id=i.operation_id WHERE i.seq>$a AND i.seq<=$z
AND ($s IS NULL OR i.scope=$s) AND ($i IS NULL OR i.id=$i) AND ($o IS NULL OR i.operation_id=$o)
AND ($y IS NULL OR COALESCE(NULLIF(json_extract(i.payload,'$.revitYear'),0),NULLIF(json_extract(o.payload,'$.revitYear'),0),0)=$y)
AND ($st IS NULL OR i.state=$st) AND ($f IS NULL OR i.created >= $f) AND ($u IS NULL OR i.created <= $u)
AND ($e IS NULL OR EXISTS(SELECT 1 FROM failure_elements f WHERE f.incident_id=i.id AND f.element_id=$e)) ORDER BY i.seq";
        using var cmd=Command(c,tx,select+(query.NewestFirst?" DESC":"")+" LIMIT $n;","$a",after,"$z",upper,"$s",query.ModelScopeKey,"$i",query.IncidentId,"$o",query.OperationId,"$y",query.RevitYear,"$st",query.State,"$f",query.From.HasValue?Stamp(query.From.Value):null,"$u",query.Until.HasValue?Stamp(query.Until.Value):null,"$e",query.ElementId,"$n",query.Limit+1);
        using(var r=cmd.ExecuteReader())while(r.Read()){
            // Example with Limit 2 and matching seqs 3, 5 and 8. Oldest first returns 3 and 5, and
            // reading 8 gives the cursor "5.<upper>.<fp>", so the next page starts after 5. Newest
            // first returns 8 and 5, and reading 3 gives "0.4.<fp>", so the next page covers seqs
            // up to 4.
            if(page.Records.Count==query.Limit){page.NextCursor=(query.NewestFirst?"0."+(after-1):after+"."+upper)+"."+fingerprint;break;}
            after=r.GetInt64(0);
            var incident=FailureJson.Deserialize<FailureIncident>(r.GetString(1));
            // Any incomplete record on the page clears Complete for the whole page.
            page.Complete&=incident.Complete;
            if (!query.IncludeDetails) incident.Messages.Clear();
            page.Records.Add(incident);
        }
        page.Available = true;
        tx.Commit();
        return page;
    }
    /// <summary>
    /// The accepted incident states; null means no state filter.
    /// </summary>
    private static void ValidateState(string? state) { if(state!=null&&!new[]{"observed","open","resolved_rework","resolved_abandoned","accepted_once","accepted_by_rule","accepted_by_policy","answered_by_agent"}.Contains(state))throw new ArgumentException("Invalid incident state."); }
    /// <summary>
    /// Records a human decision on an incident in one transaction: rework, abandonment, acceptance
    /// once or by rule, a native grant, or revoking a rule. Validation failures surface as
    /// ArgumentException or its subclasses. Any other failure returns a failed result without
    /// spooling, so decisions never pass through the pending folder. A decision ID that is already
    /// stored returns recorded and changes nothing.
    /// </summary>
    public FailurePersistenceResult ApplyDecision(FailureDecision decision)
    {
        Writer(); ValidateDecision(decision);
        try {
        EnsureInitialized();
        using var c=Open(true); using var tx=c.BeginTransaction();
        if (Scalar(c,tx,"SELECT 1 FROM decisions WHERE id=$i;","$i",decision.DecisionId) != null) return Recorded();
        // revoke_rule builds an incident that carries only the model scope, so the ownership check
        // passes and no operation is loaded.
        var incident = decision.Action == "revoke_rule" ? new FailureIncident { ModelScopeKey = decision.ModelScopeKey } : ReadPayload<FailureIncident>(c,tx,"incidents",decision.IncidentId);
        if (incident == null || incident.ModelScopeKey!=decision.ModelScopeKey) throw new ArgumentException("Incident does not belong to this model.");
        // Only open incidents take a decision, except that a rule may also be created from an
        // observed incident that is a supported dialog.
        if (decision.Action != "revoke_rule" && incident.State != "open"
            && !(decision.Action == "create_rule" && incident.State == "observed" && IsSupportedDialog(incident)))
            throw new ArgumentException("This incident is no longer open.");
        var operation = incident.OperationId == null ? null : ReadPayload<FailureOperation>(c,tx,"operations",incident.OperationId);
        // A partial, unknown, review-flagged or incomplete operation can be closed only by someone
        // who asserts they checked the model.
        if ((operation?.Outcome=="partial"||operation?.Outcome=="unknown"||operation?.RequiresReview==true||operation?.Complete==false) && !decision.VerifiedModel)
            throw new ArgumentException("The model must be checked before closing a partial or unknown outcome.");
        // Decisions wait until the operation has finished or been declared interrupted.
        if (operation!=null && operation.Execution!="completed" && operation.Execution!="interrupted_unknown")
            throw new ArgumentException("The operation is still executing.");
        // The boolean means the person inspected the model.
        if (decision.VerifiedModel) decision.Verification = "human_asserted";
        // The single Rule and Grant fields are merged with the lists, so callers may use either
        // form.
        var rules = decision.Rules.Concat(decision.Rule!=null?new[]{decision.Rule}:Enumerable.Empty<FailureRule>()).ToList();
        var grants = decision.Grants.Concat(decision.Grant!=null?new[]{decision.Grant}:Enumerable.Empty<FailureGrant>()).ToList();
        var model=ReadModel(c,tx,decision.ModelScopeKey) ?? throw new ArgumentException("Model scope was not found.");
        if (decision.Action=="create_rule" || decision.Action=="accept_once") {
            // Every incident message must be accepted independently.
            if (!incident.Complete || incident.Messages.Count == 0 || incident.Messages.Any(m => !m.Complete)
                || (incident.Messages.Any(m => m.Severity != "Warning") && !IsSupportedDialog(incident)))
                throw new ArgumentException("Only completely captured warnings or supported exact dialogs may be accepted.");
            // Grants also go through ValidateWarning, because the loop treats them as rules. Each
            // is stamped with the revision the model will have after this decision's own
            // increment: at model revision 7 they get 8, which the final UPDATE sets.
            foreach (var r in rules.Concat(grants)) ValidateWarning(r, incident, model.Revision + 1);
            // create_rule needs at least one rule and no grants; accept_once needs at least one
            // grant and no rules.
            if ((decision.Action=="create_rule" && (rules.Count==0 || grants.Count!=0)) || (decision.Action=="accept_once" && (grants.Count==0 || rules.Count!=0))) throw new ArgumentException("Missing acceptance constraints.");
            foreach (var grant in grants) ValidateGrant(grant, incident, false, decision.DocumentRevision, decision.VerifiedModel);
            // The rules and grants together must cover every message in the incident.
            if (EvaluateAcceptance(incident, rules, grants, decision.DocumentRevision).Action != "continue")
                throw new ArgumentException("Acceptance must cover every warning.");
        }
        if (decision.Action=="native_grant") {
            if (grants.Count!=1 || rules.Count!=0) throw new ArgumentException("One exact native grant is required.");
            ValidateGrant(grants[0],incident,true, decision.DocumentRevision, decision.VerifiedModel);
        }
        if (decision.Action=="revoke_rule") {
            if (rules.Count!=1) throw new ArgumentException("One rule is required.");
            // Revoking keeps the stored rule but disables it and stamps the new revision; the
            // stored copy replaces the caller's rule, so only those two fields change.
            var existing=ReadPayload<FailureRule>(c,tx,"rules",rules[0].RuleId); if(existing==null||existing.ModelScopeKey!=incident.ModelScopeKey)throw new ArgumentException("Rule does not belong to this model.");
            existing.Enabled=false; existing.Revision=model.Revision+1; rules=new List<FailureRule>{existing};
        }
        // A rule ID stored for another model is rejected; otherwise the rule is inserted, or its
        // enabled flag and payload are replaced.
        foreach (var r in rules){var old=ReadPayload<FailureRule>(c,tx,"rules",r.RuleId); if(old!=null&&old.ModelScopeKey!=decision.ModelScopeKey)throw new ArgumentException("Rule ID belongs to another model."); Execute(c,tx,"INSERT INTO rules(id,scope,enabled,payload) VALUES($i,$s,$e,$p) ON CONFLICT(id) DO UPDATE SET enabled=$e,payload=$p;","$i",r.RuleId,"$s",r.ModelScopeKey,"$e",r.Enabled==false?0:1,"$p",FailureJson.Serialize(r));}
        // Grants are plain inserts, so a grant ID that is already stored fails the insert and the
        // decision returns as failed.
        foreach (var g in grants) Execute(c,tx,"INSERT INTO grants(id,scope,enabled,payload) VALUES($i,$s,1,$p);","$i",g.GrantId,"$s",g.ModelScopeKey,"$p",FailureJson.Serialize(g));
        if (decision.Action!="revoke_rule") {
            // native_grant and accept_once both end in accepted_once.
            incident.State=decision.Action=="rework"?"resolved_rework":decision.Action=="abandon"?"resolved_abandoned":decision.Action=="create_rule"?"accepted_by_rule":"accepted_once";
            Execute(c,tx,"UPDATE incidents SET state=$s,payload=$p WHERE id=$i;","$s",incident.State,"$p",FailureJson.Serialize(incident),"$i",incident.IncidentId);
        }
        // A verified decision writes an operation_reviews row, which stops the operation from
        // blocking once it has finished.
        if (operation!=null && decision.VerifiedModel && (operation.Outcome=="unknown" || operation.Execution=="interrupted_unknown" || operation.RequiresReview || !operation.Complete))
            Execute(c,tx,"INSERT OR REPLACE INTO operation_reviews(operation_id,scope,decision_id) VALUES($o,$s,$d);","$o",operation.OperationId,"$s",decision.ModelScopeKey,"$d",decision.DecisionId);
        Execute(c,tx,"INSERT INTO decisions(id,scope,incident_id,created,payload) VALUES($i,$s,$n,$t,$p);","$i",decision.DecisionId,"$s",decision.ModelScopeKey,"$n",decision.IncidentId,"$t",Stamp(decision.CreatedUtc),"$p",FailureJson.Serialize(decision));
        Execute(c,tx,"UPDATE models SET revision=revision+1 WHERE scope=$s;","$s",decision.ModelScopeKey);
        tx.Commit();
        // Uncertainty is cleared only after commit, and only when no pending file still names this
        // scope.
        if (decision.VerifiedModel && !PendingFor(decision.ModelScopeKey)) lock(_sync) _uncertainScopes.Remove(decision.ModelScopeKey);
        return Recorded();
        } catch (ArgumentException) { throw; }
        catch (Exception) { return new FailurePersistenceResult { Persistence = "failed", ErrorCode = "FAILURE_STORAGE_FAILED" }; }
    }
    /// <summary>
    /// Allows only the listed actions, from the revit_ui channel with a non-blank Windows user. The
    /// reason and user names are normalised and bounded in place, and resolutions may not carry
    /// rules or grants.
    /// </summary>
    private static void ValidateDecision(FailureDecision d)
    {
        if (d == null) throw new ArgumentNullException(nameof(d));
        FailureCapture.RequireKey(d.DecisionId, "decision ID"); FailureCapture.RequireKey(d.ModelScopeKey, "model scope key");
        if (d.Action != "revoke_rule") FailureCapture.RequireKey(d.IncidentId, "incident ID");
        if (!(d.Channel=="revit_ui" && !string.IsNullOrWhiteSpace(d.WindowsUser)
                && new[]{"rework","abandon","accept_once","create_rule","revoke_rule",
                         "native_grant"}.Contains(d.Action)))
            throw new ArgumentException("A valid action and Revit UI actor are required.");
        d.Reason = FailureCapture.SafeText(FailureDecision.NormalizeReason(d.Reason), 4096); d.WindowsUser = FailureCapture.SafeText(d.WindowsUser, 256); d.RevitUser = FailureCapture.SafeText(d.RevitUser, 256);
        if ((d.Action=="rework"||d.Action=="abandon") && (d.Rule!=null||d.Grant!=null||d.Rules.Count!=0||d.Grants.Count!=0))
            throw new ArgumentException("Resolution cannot also create a rule or grant.");
    }
    /// <summary>
    /// Checks one rule against the incident: same model, year and operation context; TaskDialog
    /// severity for a supported dialog and Warning otherwise; MaxCount from 1 to 5000; a definition
    /// that occurs in the incident; and enabled. Dialog rules must allow exactly one occurrence and
    /// list no existing elements.
    /// </summary>
    private static void ValidateWarning(FailureRule r, FailureIncident i, long revision)
    {
        FailureCapture.RequireKey(r.RuleId, "rule ID");
        var dialog = IsSupportedDialog(i);
        if (r.ModelScopeKey!=i.ModelScopeKey || r.Severity!=(dialog?"TaskDialog":"Warning") || r.RevitYear!=i.RevitYear
            || r.OperationContext!=i.OperationContext || r.MaxCount<1 || r.MaxCount>5000
            || !i.Messages.Any(m=>m.DefinitionId==r.DefinitionId) || !r.Enabled
            || (dialog && (r.MaxCount!=1 || r.ExistingElementIds.Count!=0)))
            throw new ArgumentException("Warning constraints do not match the observed model and context.");
        r.Revision = revision;
    }
    /// <summary>
    /// A supported dialog is a complete incident with exactly one complete TaskDialog message, no
    /// element IDs of any kind, and a registered adapter for its definition, Revit year and
    /// operation context.
    /// </summary>
    private static bool IsSupportedDialog(FailureIncident i) => i.Complete
        && i.Messages.Count == 1
        && i.Messages[0].Complete
        && i.Messages[0].Severity == "TaskDialog"
        && i.Messages[0].FailingElementIds.Count == 0
        && i.Messages[0].AdditionalElementIds.Count == 0
        && i.Messages[0].ExistingElementIds.Count == 0
        && FailureDialogAdapters.Get(
            i.Messages[0].DefinitionId, i.RevitYear, i.OperationContext) != null;
    /// <summary>
    /// Dialogs go to EvaluateDialog, and everything else goes to Evaluate with the rollback warning
    /// policy. A supplied current revision replaces the revision captured with the incident.
    /// </summary>
    private static FailurePolicyResult EvaluateAcceptance(
        FailureIncident i, IEnumerable<FailureRule> rules, IEnumerable<FailureGrant> grants,
        string? currentRevision = null)
    {
        return IsSupportedDialog(i)
            ? FailurePolicy.EvaluateDialog(
                i.Messages[0].DefinitionId, i.RevitYear, i.OperationContext, i.ModelScopeKey,
                i.RequestHash, currentRevision ?? i.DocumentRevision, rules, grants)
            : FailurePolicy.Evaluate(i.Messages, i.Complete, i.ModelScopeKey, i.RevitYear,
                i.OperationContext, i.RequestHash, currentRevision ?? i.DocumentRevision,
                rules, grants, default, "rollback");
    }
    /// <summary>
    /// Checks that a grant is bound to this exact attempt. Model, year, request hash and document
    /// revision must match, and the hash and revision must be non-empty. The grant must be
    /// unconsumed and enabled, and expire within the next five minutes plus one second. Native
    /// grants must also match the incident's native action and context hash, and non-native grants
    /// may carry no native action.
    /// </summary>
    private static void ValidateGrant(FailureGrant g, FailureIncident i, bool native,
        string currentRevision, bool verified)
    {
        FailureCapture.RequireKey(g.GrantId, "grant ID");
        // The caller's current revision is used only when a person verified the model; otherwise
        // the grant must match the revision captured with the incident.
        var revision = verified && !string.IsNullOrEmpty(currentRevision) ? currentRevision
            : i.DocumentRevision;
        if (g.ModelScopeKey!=i.ModelScopeKey || g.RevitYear!=i.RevitYear
            || g.RequestHash!=i.RequestHash || g.DocumentRevision!=revision
            || string.IsNullOrEmpty(g.RequestHash) || string.IsNullOrEmpty(g.DocumentRevision)
            || g.ConsumedOperationId!=null || g.ExpiresUtc<=DateTimeOffset.UtcNow
            || g.ExpiresUtc>DateTimeOffset.UtcNow.AddMinutes(5).AddSeconds(1) || !g.Enabled
            || (native && (string.IsNullOrEmpty(i.NativeAction) || g.NativeAction!=i.NativeAction
                || g.NativeContextHash!=i.NativeContextHash || string.IsNullOrEmpty(i.NativeContextHash)))
            || (!native && !string.IsNullOrEmpty(g.NativeAction)))
            throw new ArgumentException("Grant does not match this exact attempt.");
    }
    /// <summary>
    /// Disables every enabled grant for a model.
    /// </summary>
    public FailurePersistenceResult InvalidateGrants(string scope)
    {
        FailureCapture.RequireKey(scope, "model scope key");
        Writer();
        // Without a database file there are no grants, so nothing is written and the call returns
        // recorded.
        if (!File.Exists(DatabasePath)) return Recorded();
        return Persist("invalidate_grants", new { ModelScopeKey = scope }, new[] { scope }, (c, tx) => WriteInvalidateGrants(c, tx, scope));
    }
    /// <summary>
    /// RecoverPending also replays this. It disables each enabled grant in both the column and its
    /// payload, then increments the revision even when no grant was found.
    /// </summary>
    private static void WriteInvalidateGrants(SqliteConnection c, SqliteTransaction tx, string scope)
    {
        var grants = new List<FailureGrant>();
        using (var cmd = Command(c, tx, "SELECT payload FROM grants WHERE scope=$s AND enabled=1;", "$s", scope))
        using (var reader = cmd.ExecuteReader()) while (reader.Read()) grants.Add(FailureJson.Deserialize<FailureGrant>(reader.GetString(0)));
        foreach (var grant in grants)
        {
            grant.Enabled = false;
            Execute(c, tx, "UPDATE grants SET enabled=0,payload=$p WHERE id=$i;",
                "$p", FailureJson.Serialize(grant), "$i", grant.GrantId);
        }
        Execute(c, tx, "UPDATE models SET revision=revision+1 WHERE scope=$s;", "$s", scope);
    }
    /// <summary>Converts operation records owned by vanished Revit hosts into unknown outcome records.</summary>
    public int MarkInterruptedHosts(ISet<string> liveHostIds)
    {
        Writer(); if (liveHostIds == null) throw new ArgumentNullException(nameof(liveHostIds));
        if (!File.Exists(DatabasePath)) return 0;
        int changed=0; using var c=Open(true); using var tx=c.BeginTransaction();
        var operations=new List<FailureOperation>();
        // Only unfinished operations are selected, and this method leaves them
        // interrupted_unknown, so a second run does not pick them up again.
        using(var cmd=Command(c,tx,"SELECT payload FROM operations WHERE execution!='completed' AND execution!='interrupted_unknown';"))
        using(var r=cmd.ExecuteReader()) while(r.Read()) operations.Add(FailureJson.Deserialize<FailureOperation>(r.GetString(0)));
        // An operation without a host is looked up as the empty string, so it counts as
        // interrupted unless the set contains that string.
        foreach(var op in operations.Where(o=>!liveHostIds.Contains(o.HostInstanceId??""))){
            // UpdatedUtc is set to now so the newer-wins guard in WriteOperation accepts the
            // overwrite.
            op.Execution="interrupted_unknown"; op.Outcome="unknown"; op.MutationApplied=null; op.Complete=false; op.RequiresReview=true; op.UpdatedUtc=DateTimeOffset.UtcNow;
            WriteOperation(c,tx,op);
            foreach(var scope in op.ModelScopeKeys)
            WriteIncident(c,tx,new FailureIncident{IncidentId=FailureCapture.Fingerprint("interrupted:"+op.OperationId+":"+scope),OperationId=op.OperationId,ModelScopeKey=scope,Source="host_recovery",Action="outcome_unknown",Complete=false,RequestHash=op.RequestHash,RevitYear=op.RevitYear,OperationContext=op.OperationContext,DocumentRevision=op.DocumentRevision});
            changed++;
        }
        tx.Commit(); return changed;
    }
    /// <summary>
    /// Runs a write in one transaction under the shared activity handle. Any exception from write
    /// except OperationBusyException takes the fallback, whether it comes from SQLite or from a
    /// check inside write. The scopes are marked uncertain in memory, and the payload goes to
    /// pending/&lt;guid&gt;.json through a temp file that is flushed to disk and renamed, so
    /// readers of *.json never see a partial file. Results distinguish recorded, a durable
    /// fallback, and a failure that leaves only the in-memory mark.
    /// </summary>
    private FailurePersistenceResult Persist(string kind,object payload,IEnumerable<string> scopes,Action<SqliteConnection,SqliteTransaction> write)
    {
        using var activity = BeginActivity();
        Writer();
        var scopeList=scopes.Distinct().ToList();
        try {
            EnsureInitialized(); RefreshResetState();
            using var c=Open(true); using var tx=c.BeginTransaction(); write(c,tx); tx.Commit();
            return Recorded();
        } catch (OperationBusyException) {
            return new FailurePersistenceResult { Persistence = "failed", ErrorCode = "REVIT_BUSY" };
        }
        catch(Exception ex)
        {
            Diagnostic?.Invoke("Failure ledger " + kind + " write failed: " + ex.GetType().Name + ": " + ex.Message);
            lock(_sync) foreach(var s in scopeList) _uncertainScopes.Add(s);
            var id = Guid.NewGuid().ToString("N"); string? temp=null;
            try {
                Directory.CreateDirectory(PendingPath);
                var envelope=new JObject{["id"]=id,["kind"]=kind,["scopes"]=new JArray(scopeList),["payload"]=JObject.Parse(FailureJson.Serialize(payload))};
                var bytes=Encoding.UTF8.GetBytes(envelope.ToString(Formatting.None));
                // The same 32 MiB limit that ReadPending enforces, so every spooled file can be
                // read back.
                if(bytes.Length>33554432)throw new IOException("Capture exceeds pending limit.");
                temp=Path.Combine(PendingPath,id+".tmp");
                // CreateNew fails instead of overwriting if the temp name already exists.
                using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                { f.Write(bytes,0,bytes.Length); f.Flush(true); }
                File.Move(temp,Path.Combine(PendingPath,id+".json"));
                return new FailurePersistenceResult { Persistence="fallback", Durable=true, ErrorCode="FAILURE_STORAGE_FAILED" };
            } catch(Exception fallbackError) {
                Diagnostic?.Invoke("Failure ledger " + kind + " fallback failed: " + fallbackError.GetType().Name
                    + ": " + fallbackError.Message);
                return new FailurePersistenceResult { Persistence="failed", Durable=false, ErrorCode="FAILURE_STORAGE_FAILED" };
            } finally {
                // The temp file remains only if the rename did not happen; cleanup errors are
                // ignored so the result already chosen stands.
                if (temp!=null && File.Exists(temp)) try { File.Delete(temp); } catch (IOException) { }
            }
        }
    }
    /// <summary>
    /// True when any pending file lists the scope. A file that cannot be read or parsed counts as
    /// naming every scope, so one damaged file blocks all models until recovery or reset removes
    /// it.
    /// </summary>
    private bool PendingFor(string scope)
    {
        if(!Directory.Exists(PendingPath))return false;
        foreach(var f in Directory.EnumerateFiles(PendingPath,"*.json"))
            try{if(((JArray)ReadPending(f)["scopes"]!).Values<string>().Contains(scope))return true;}
            catch(Exception){return true;}
        return false;
    }
    /// <summary>
    /// Refuses files over 32 MiB before reading them into memory.
    /// </summary>
    private static JObject ReadPending(string file)
    {
        if (new FileInfo(file).Length > 32L * 1024 * 1024)
            throw new IOException("Pending capture is too large.");
        return FailureJson.Deserialize<JObject>(File.ReadAllText(file));
    }
    /// <summary>
    /// Replays pending files into the database, one transaction each, deleting each file after its
    /// commit. All envelopes are read first and then ordered: aliases and grant invalidations
    /// first, operations next, incidents last so their operation rows exist, and within each kind
    /// by payload updatedUtc. Any failure stops the loop and leaves the remaining files and the
    /// in-memory uncertainty in place.
    /// </summary>
    public int RecoverPending()
    {
        using var activity = BeginActivity();
        Writer();
        if(!Directory.Exists(PendingPath))return 0;
        EnsureInitialized();
        int n=0;
        foreach(var entry in Directory.EnumerateFiles(PendingPath,"*.json").Select(f=>new{File=f,Envelope=ReadPending(f)})
            .OrderBy(e=>((string?)e.Envelope["kind"])=="operation"?1:((string?)e.Envelope["kind"])=="incident"?2:0)
            .ThenBy(e=>e.Envelope["payload"]?["updatedUtc"]?.Value<DateTimeOffset?>() ?? DateTimeOffset.MinValue)
            .ToList())
        {
            using var c=Open(true); using var tx=c.BeginTransaction();
            var id=((string?)entry.Envelope["id"])!;
            FailureCapture.RequireKey(id, "pending ID");
            // The recovered table makes replay repeatable: if a crash came after a commit but
            // before the file was deleted, the next run skips the write and only deletes the file.
            if (Scalar(c,tx,"SELECT 1 FROM recovered WHERE id=$i;","$i",id) == null)
            {
                if (((string?)entry.Envelope["kind"]) == "physical_alias")
                    WritePhysicalAlias(c, tx, entry.Envelope["payload"]!.Value<string>("modelScopeKey")!, entry.Envelope["payload"]!.Value<string>("physicalKey")!);
                else if (((string?)entry.Envelope["kind"]) == "invalidate_grants")
                    WriteInvalidateGrants(c, tx, entry.Envelope["payload"]!.Value<string>("modelScopeKey")!);
                else if (((string?)entry.Envelope["kind"])=="operation"){
                    // A replayed operation is never taken as finished: it becomes
                    // interrupted_unknown with an unknown outcome and review required, and each of
                    // its scopes gets an open storage_uncertainty incident.
                    var op=entry.Envelope["payload"]!.ToObject<FailureOperation>()!;
                    op.Complete = false;
                    op.RequiresReview=true; op.Execution="interrupted_unknown"; op.Outcome="unknown"; op.MutationApplied=null;
                    WriteOperation(c,tx,op);
                    foreach(var scope in op.ModelScopeKeys)
                        WriteIncident(c,tx,new FailureIncident{IncidentId=FailureCapture.Fingerprint("recovered:"+id+":"+scope),OperationId=op.OperationId,ModelScopeKey=scope,Source="storage_recovery",Action="storage_uncertainty",Complete=false,State="open"});
                } else if(((string?)entry.Envelope["kind"])=="incident") {
                    // A replayed incident is reopened as an incomplete storage_uncertainty record,
                    // whatever state it was captured with, so a person must decide on it again.
                    var i=entry.Envelope["payload"]!.ToObject<FailureIncident>()!; i.State="open"; i.Complete=false; i.Persistence="recorded"; i.Action="storage_uncertainty"; WriteIncident(c,tx,i);
                } else throw new IOException("Unknown pending capture kind.");
                Execute(c,tx,"INSERT INTO recovered(id) VALUES($i);","$i",id);
            }
            tx.Commit(); File.Delete(entry.File); n++;
        }
        // Clears all uncertainty, including scopes that never had a pending file.
        lock(_sync) _uncertainScopes.Clear();
        return n;
    }
    /// <summary>
    /// Releases the per-operation lock before the shared activity handle; the finally releases the
    /// activity handle even if the first dispose throws.
    /// </summary>
    private sealed class OperationActivity : IDisposable
    {
        private readonly IDisposable _ledger;
        private readonly IDisposable _operation;
        internal OperationActivity(IDisposable ledger, IDisposable operation)
        {
            _ledger = ledger; _operation = operation;
        }
        public void Dispose()
        {
            try { _operation.Dispose(); }
            finally { _ledger.Dispose(); }
        }
    }
    /// <summary>
    /// Signals from inside a write that a live predecessor holds the model; Persist maps it to
    /// REVIT_BUSY.
    /// </summary>
    private sealed class OperationBusyException : Exception { }
    private static FailurePersistenceResult Recorded() => new() { Persistence="recorded", Durable=true };
    /// <summary>
    /// Round-trip format of the UTC value, so stored timestamps compare correctly as strings in the
    /// WriteOperation guard and in the From and Until filters of Query.
    /// </summary>
    private static string Stamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// table is always one of this class's fixed table names; a missing row gives default(T), which
    /// is null for reference types.
    /// </summary>
    private static T? ReadPayload<T>(SqliteConnection c,SqliteTransaction? tx,string table,string id) { var s=(string?)Scalar(c,tx,"SELECT payload FROM "+table+" WHERE id=$i;","$i",id); return s==null?default:FailureJson.Deserialize<T>(s); }
    /// <summary>
    /// Arguments come as name and value pairs; null values are bound as DBNull, and every command
    /// times out after one second.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c,SqliteTransaction? tx,string sql,params object?[] args){var cmd=c.CreateCommand();cmd.CommandText=sql;cmd.Transaction=tx;cmd.CommandTimeout=1;for(int i=0;i<args.Length;i+=2)cmd.Parameters.AddWithValue((string)args[i]!,args[i+1]??DBNull.Value);return cmd;}
    private static void Execute(SqliteConnection c,SqliteTransaction? tx,string sql,params object?[] args){using var cmd=Command(c,tx,sql,args);cmd.ExecuteNonQuery();}
    /// <summary>
    /// A NULL column and a missing row both come back as null.
    /// </summary>
    private static object? Scalar(SqliteConnection c,SqliteTransaction? tx,string sql,params object?[] args){using var cmd=Command(c,tx,sql,args);var v=cmd.ExecuteScalar();return v==DBNull.Value?null:v;}
}
