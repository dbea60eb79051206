// MCP adapter for recorded Revit failures. This class never calls Revit directly;
// the add-in remains the sole writer for capture and native-failure handling.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Dalnorix.Targeting;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;
using RvtMcp.Plugin;

namespace RvtMcp.Server;

[McpServerToolType]
[Toolset("meta")]
public class FailureTools
{
    internal const int MaxWaitSeconds = 90;

    /// <summary>
    /// Each query and status read calls this factory for a new store rather than keeping one. The
    /// field is mutable within the assembly, so whatever is assigned here serves every later call.
    /// </summary>
    internal static Func<FailureLedgerStore> StoreFactory = () => new(null, true);

    /// <summary>
    /// ShowIssue checks actions against this list with Array.IndexOf, which uses default string
    /// equality. The match is therefore exact and case-sensitive, so "Rework" is rejected. The
    /// error message also lists these values in this order.
    /// </summary>
    private static readonly string[] IssueActions = ["rework", "abandon", "accept_once", "create_rule", "native_grant"];

    [McpServerTool(Name = "revit_set_dialog_answers", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false), Description(
        "Declare answers before a Revit write operation: answers is a JSON array " +
        "[{code, button}]. Use a command-link ID string (such as 1002) or a common " +
        "button name (such as Close) from revit_lookup_message. Only catalogue-valid, " +
        "permitted pairs are accepted; one invalid pair rejects the entire batch. " +
        "User rules/grants take priority. scope=next (default) applies to the next " +
        "write actually sent to the add-in, including open_model/export/send_code; reads " +
        "and server-side rejections do not consume it. An uncertain/partial wire write " +
        "consumes next: inspect operation status before retrying. scope=session answers " +
        "every subsequent write until clear=true, a change of target or active document, " +
        "or server restart; a declaration dropped by such a change is reported once as " +
        "_dialogAnswers. A new declaration replaces the previous one. clear=true with no " +
        "answers removes it. Does not close an already visible dialog or grant acceptance " +
        "of native failures. Example: " +
        "{answers: \"[{\\\"code\\\":\\\"<dialog code from lookup>\\\",\\\"button\\\":\\\"Close\\\"}]\", scope: \"next\"}.")]
    public static string SetDialogAnswers(string? answers = null, string scope = "next", bool clear = false)
    {
        try
        {
            // A null Config compares as not true, so declarations are allowed when no
            // configuration is loaded. The read-only check runs before argument validation, so in
            // read-only mode even malformed arguments get READ_ONLY.
            if (ServerState.Config?.ReadOnlyOrDefault == true)
                return Error("READ_ONLY", "Dialog declarations are disabled in read-only mode.");
            if (scope is not "next" and not "session")
                throw new ArgumentException("scope must be next or session.");
            // clear and answers are mutually exclusive. clear=true with blank answers passes this
            // check and the next one, and null is handed to the gateway.
            if (clear && !string.IsNullOrWhiteSpace(answers))
                throw new ArgumentException("clear cannot be combined with answers.");
            // The length bound is checked before parsing, so the JSON parser never sees more than
            // 32768 characters.
            if (!clear && (string.IsNullOrWhiteSpace(answers) || answers.Length > 32768))
                throw new ArgumentException("answers is required and must fit in 32768 characters.");
            // JArray.Parse throws a JsonException subtype on malformed text or a non-array, and
            // that becomes INVALID_ARGUMENT. Any other exception from the gateway that is not a
            // target or argument error falls to the final catch and is reported as
            // CATALOG_UNAVAILABLE.
            return ToolGateway.ConfigureDialogAnswers(clear ? null : JArray.Parse(answers!), scope, clear).ToString(Formatting.None);
        }
        catch (TargetException targetError)
        {
            // Target errors carry their own payload and operation, which MetaTools turns into the
            // standard target envelope instead of a plain error.
            return MetaTools.TargetEnvelope(targetError.Payload, targetError.Operation).ToString(Formatting.None);
        }
        catch (JsonException) { return Error("INVALID_ARGUMENT", "answers must be a JSON array of {code, button} objects."); }
        catch (ArgumentException error) { return Error("INVALID_ARGUMENT", error.Message); }
        catch { return Error("CATALOG_UNAVAILABLE", "The target message catalogue could not be read; no declaration was changed."); }
    }

    [McpServerTool(Name = "revit_get_failure_records", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
        "Read the local failure ledger without dispatching Revit; works while native UI is modal and with history or send-code disabled. " +
        "Supply an issued modelScopeKey, incidentId or operationId; no model is guessed. Filter by state, elementId, ISO UTC " +
        "from/until, limit 1-100 and returned cursor. includeDetails adds captured evidence. Missing records do not certify a model safe. " +
        "Decisions and rules can only be changed by the user in Revit. Example: {operationId: \"<issued-id>\", includeDetails: true}.")]
    public static string GetFailureRecords(string? modelScopeKey = null, string? incidentId = null, string? operationId = null,
        string? state = null, long? elementId = null, string? from = null, string? until = null,
        int limit = 50, string? cursor = null, bool includeDetails = false)
    {
        try
        {
            // At least one of the three identifiers is required, so a query can never scan every
            // model.
            if (modelScopeKey is null && incidentId is null && operationId is null)
                throw new ArgumentException("Supply modelScopeKey, incidentId or operationId from a previous receipt; this query never dispatches Revit.");
            // ValidateKey ignores nulls, so only the identifiers actually supplied are checked.
            ValidateKey(modelScopeKey); ValidateKey(incidentId); ValidateKey(operationId);
            if (limit is < 1 or > 100) throw new ArgumentException("limit must be between 1 and 100.");
            // ParseTime can throw ArgumentException from inside this initializer; it is caught
            // below as INVALID_ARGUMENT. State and cursor are passed through here without checks.
            var query = new FailureRecordQuery
            { ModelScopeKey = modelScopeKey, IncidentId = incidentId, OperationId = operationId, State = state,
              ElementId = elementId, From = ParseTime(from), Until = ParseTime(until), Limit = limit,
              Cursor = cursor, IncludeDetails = includeDetails };
            // Both bounds are already converted to UTC by ParseTime, so the comparison does not
            // depend on the offsets the caller wrote.
            if (query.From is not null && query.Until is not null && query.From > query.Until)
                throw new ArgumentException("from must not be after until.");
            // Any non-argument exception from creating the store, querying it or serializing the
            // result becomes FAILURE_STORAGE_FAILED.
            return FailureJson.Serialize(StoreFactory().Query(query));
        }
        catch (ArgumentException error) { return Error("INVALID_ARGUMENT", error.Message); }
        catch { return Error("FAILURE_STORAGE_FAILED", "Local failure records are unavailable. No Revit operation was dispatched; model safety is unknown."); }
    }

    [McpServerTool(Name = "revit_show_issue", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
        "Open History > Issues in Revit on one recorded incident so the user can decide it: shows all states, selects its model " +
        "and incident and highlights the suggested action. Use this instead of telling the user where to click. It records " +
        "nothing and never decides; the user reviews, ticks the review box and clicks the action. action (optional): rework, " +
        "abandon, accept_once, create_rule (Add rule) or native_grant. Read the outcome afterwards with " +
        "revit_get_failure_records. Example: {incidentId: \"<issued-id>\", action: \"create_rule\"}.")]
    public static async Task<string> ShowIssue(string incidentId, string? action = null)
    {
        try
        {
            // Only the validation below is inside the try. The gateway call's result is returned
            // unchanged and is never rewrapped by this method.
            if (string.IsNullOrWhiteSpace(incidentId))
                throw new ArgumentException("incidentId is required; take it from a receipt or revit_get_failure_records.");
            ValidateKey(incidentId);
            // A null action is allowed and is still sent to the gateway as a null member of the
            // payload.
            if (action is not null && Array.IndexOf(IssueActions, action) < 0)
                throw new ArgumentException("action must be one of " + string.Join(", ", IssueActions) + ".");
        }
        catch (ArgumentException error) { return Error("INVALID_ARGUMENT", error.Message); }
        return await ToolGateway.CallAsync("show_issue", new { incidentId, action });
    }

    [McpServerTool(Name = "revit_get_operation_status", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
        "Read an issued operationId's local execution/outcome receipts while Revit is modal; finalResult.data is available while retained, " +
        "and waitSeconds (0-90, default 0) waits without holding Revit. Never dispatches or retries; missing records do not prove failure " +
        "or authorize retry, and unfinished waits return stillWaiting=true. Example: {operationId: \"<issued-id>\", waitSeconds: 60}.")]
    public static async Task<string> GetOperationStatus(string operationId, int waitSeconds = 0)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(operationId)) throw new ArgumentException("operationId is required.");
            ValidateKey(operationId);
            // The range check runs before the clock starts, so an invalid wait never reads status
            // at all.
            if (waitSeconds is < 0 or > MaxWaitSeconds)
                throw new ArgumentException($"waitSeconds must be between 0 and {MaxWaitSeconds} (got {waitSeconds}). The unit is seconds.");
            // The loop reads status, then either returns or waits for what remains of the budget.
            // With waitSeconds=0 the limit is zero, so the first pass always returns after one
            // read.
            var clock = Stopwatch.StartNew();
            var limit = TimeSpan.FromSeconds(waitSeconds);
            while (true)
            {
                var status = ReadStatus(operationId);
                var unfinished = Unfinished(status);
                var remaining = limit - clock.Elapsed;
                // The loop stops once the receipt is finished or the budget is spent. Even when
                // the budget runs out, the latest read is still returned.
                if (!unfinished || remaining <= TimeSpan.Zero)
                {
                    // The wait fields are added only when the caller asked to wait, so a zero-wait
                    // result matches a plain read. For example, 12.34 elapsed seconds is reported
                    // as 12.3.
                    if (waitSeconds > 0)
                    {
                        status["waitedSeconds"] = Math.Round(clock.Elapsed.TotalSeconds, 1);
                        if (unfinished) status["stillWaiting"] = true;
                    }
                    return status.ToString(Formatting.None);
                }
                // If ToolGateway still holds a running execution task for this id, the loop waits
                // for that task or the remaining time, whichever comes first. That lets it wake as
                // soon as the task ends. Otherwise it sleeps one poll interval, capped at the
                // remaining time: with 0.3 s left and a 500 ms interval it sleeps 0.3 s, then
                // makes the final read.
                var execution = ToolGateway.PreviousOperations.ExecutionOf(operationId);
                if (execution is not null && !execution.IsCompleted) await Task.WhenAny(execution, Task.Delay(remaining));
                else await Task.Delay(remaining < WaitPollInterval ? remaining : WaitPollInterval);
            }
        }
        catch (ArgumentException error) { return Error("INVALID_ARGUMENT", error.Message); }
        catch { return Error("FAILURE_STORAGE_FAILED", "Local operation status is unavailable. Do not retry the model operation."); }
    }

    /// <summary>
    /// This is the sleep between reads when no execution task is available to await. It is mutable
    /// within the assembly.
    /// </summary>
    internal static TimeSpan WaitPollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// A receipt counts as unfinished only when it is available and in one of these four execution
    /// states. An unknown operationId gives available=false and so counts as finished: a 60-second
    /// wait on it returns after the first read.
    /// </summary>
    private static bool Unfinished(JObject status) => status.Value<bool?>("available") == true
        && status.Value<string>("execution") is "waiting_for_user" or "timed_out_running" or "running" or "queued";

    /// <summary>
    /// A CurrentRevitVersion that is not a plain integer yields null, which later becomes
    /// TARGET_NOT_BOUND in LookupMessage.
    /// </summary>
    private static readonly Func<int?> DefaultYearProvider = () => int.TryParse(ToolGateway.CurrentRevitVersion, out var year) ? year : null;

    /// <summary>
    /// ResolveCatalogTarget compares this field by reference with DefaultYearProvider. Any other
    /// delegate assigned here bypasses the target binding entirely.
    /// </summary>
    internal static Func<int?> YearProvider = DefaultYearProvider;

    private static JObject ReadStatus(string operationId)
    {
        // The durable ledger is read first. The gateway's PreviousOperations status is consulted
        // only when the ledger has no entry.
        var ledger = StoreFactory().GetOperation(operationId);
        if (ledger is null)
        {
            var previous = ToolGateway.PreviousOperations.Status(operationId);
            // Neither source knows the id, so an explicit "not available" receipt is returned
            // rather than an error.
            if (previous is null) return new JObject
            {
                ["available"] = false, ["operationId"] = operationId, ["complete"] = false,
                ["note"] = "No durable operation record is available. Do not infer that execution failed or retry unchanged.",
            };
            return MarkReadIfCompleted(operationId, previous);
        }
        // The ledger entry is serialized and re-parsed so its JSON can be edited below.
        var status = JObject.Parse(FailureJson.Serialize(ledger));
        if (status["finalResult"] is JObject result)
        {
            // finalResult is rebuilt from an allow-list of fields, so other members of the raw
            // result are dropped here. The underscored keys win when present; otherwise "changes"
            // and "history_transfer" are used, and changes always pass through
            // ChangeSummary.ForAgent.
            var sanitized = new JObject { ["success"] = result["success"], ["error"] = result["error"],
                ["_changes"] = ChangeSummary.ForAgent(result["_changes"] ?? result["changes"]),
                ["_history"] = result["_history"] ?? result["history_transfer"] };
            // Result data is attached only for a completed execution, and only while
            // PreviousOperations still returns it.
            if (ledger.Execution == "completed"
                && ToolGateway.PreviousOperations.FinalData(operationId) is { } data)
                sanitized["data"] = data;
            SafetyResponseMetadata.Attach(sanitized, result, false);
            // For a completed execution, the gateway's own finalResult for this id is handed to
            // CarryOnce together with the rebuilt result.
            if (ledger.Execution == "completed")
                ToolGateway.CarryOnce(ToolGateway.PreviousOperations.Status(operationId)?["finalResult"] as JObject, sanitized);
            status["finalResult"] = sanitized;
        }
        // This flag is set after the rebuild, so both a ledger receipt and a fallback receipt go
        // through MarkReadIfCompleted.
        status["available"] = true;
        return MarkReadIfCompleted(operationId, status);
    }

    // A completed receipt has now been read by the caller.
    private static JObject MarkReadIfCompleted(string operationId, JObject status)
    {
        // Only completed receipts are marked. During a wait loop, the unfinished reads leave the
        // receipt unmarked, and only the read that sees completion marks it.
        if (status.Value<string>("execution") == "completed")
            ToolGateway.PreviousOperations.MarkRead(operationId);
        return status;
    }

    [McpServerTool(Name = "revit_lookup_message", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description(
        "Explain a Revit dialog or failure code from the catalogue of the bound Revit instance. Reads a local file and never dispatches " +
        "Revit, so it works while Revit shows a dialog. Pass a dialog code (_operation.dialog.code, blockedBy.dialog.code) or a failure GUID " +
        "(failureDefinitionId). Returns the dialog's title, template text and buttons, or the failure's name, severity and resolutions " +
        "(live warning/failure receipts carry the actual failure text). The add-in builds the catalogue from the Revit installed on this " +
        "machine; add-in dialogs, Windows dialogs and dialogs without a code are not in it. Example: {code: \"<code from a receipt>\"}.")]
    public static string LookupMessage(string code)
    {
        try
        {
            // The length is checked before trimming, so a code padded beyond 256 characters is
            // rejected even if its trimmed form would fit.
            if (string.IsNullOrWhiteSpace(code) || code.Length > 256)
                throw new ArgumentException("code is required: a dialog code or failure GUID taken from a receipt.");
            var target = ResolveCatalogTarget();
            if (target is null)
                return Error("TARGET_NOT_BOUND",
                    "No Revit target is bound yet. Call revit_get_current_target or another Revit tool first; this lookup never dispatches Revit.");
            // Build and language come from the resolved target, so a live, matching descriptor
            // selects the identified catalogue. Otherwise the year-only catalogue is used.
            var catalog = Catalog(target.Value.Year, target.Value.Build, target.Value.Language);
            return RevitMessageLookup.Lookup(catalog, code.Trim(), target.Value.Year).ToString(Formatting.None);
        }
        catch (ArgumentException error) { return Error("INVALID_ARGUMENT", error.Message); }
        catch { return Error("CATALOG_UNAVAILABLE", "The local message catalogue could not be read. No Revit operation was dispatched."); }
    }

    internal readonly struct CatalogTarget(int year, string? build = null, string? language = null)
    {
        public int Year { get; } = year;
        /// <summary>
        /// Blank build or language values are normalized to null, so Catalog treats them as absent
        /// and uses the year-only cache path.
        /// </summary>
        public string? Build { get; } = string.IsNullOrWhiteSpace(build) ? null : build;
        public string? Language { get; } = string.IsNullOrWhiteSpace(language) ? null : language;
    }

    // Identity-bound when the stable binding is active (the descriptor is
    // revalidated by target-id); otherwise the process Revit version - a
    // wrong-year catalogue is worse than an honest "target not bound".
    private static CatalogTarget? ResolveCatalogTarget()
    {
        // A replaced YearProvider wins outright and always yields a year-only target. A null from
        // it yields no target.
        if (!ReferenceEquals(YearProvider, DefaultYearProvider))
        {
            var injected = YearProvider();
            return injected is null ? null : new CatalogTarget(injected.Value);
        }
        // When the binding is Bound with a record, the year always comes from the record's
        // HostYear, even if the descriptor check fails.
        var snapshot = RevitTargetBinding.Snapshot();
        if (snapshot.State == BindingState.Bound && snapshot.Record is { } record)
        {
            // Build and language are taken from the descriptor only when its TargetId matches the
            // bound record. A missing or mismatched descriptor leaves a year-only target.
            var descriptor = AuthToken.ReadDescriptorFor(record.Pid, record.HostYear, null);
            return descriptor is { } live && live.TargetId == record.TargetId
                ? new CatalogTarget(record.HostYear, live.RevitBuild, live.RevitLanguage)
                : new CatalogTarget(record.HostYear);
        }
        // An unbound target falls back to the process version. A null here makes LookupMessage
        // return TARGET_NOT_BOUND.
        var year = DefaultYearProvider();
        return year is null ? null : new CatalogTarget(year.Value);
    }

    /// <summary>
    /// This lock guards CatalogCache. File metadata is read before the lock is taken.
    /// </summary>
    private static readonly object CatalogGate = new();
    /// <summary>
    /// Entries are keyed by path, ignoring case. Each one keeps the file's write time and size so a
    /// changed file is re-read, and a missing file is cached as null data.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Modified, long Size, RevitMessageCatalogData? Data)> CatalogCache
        = new(StringComparer.OrdinalIgnoreCase);

    internal static void ClearCatalogCache() { lock (CatalogGate) CatalogCache.Clear(); }

    // An identified catalogue is keyed by (year, build, language); without one
    // the legacy year-only cache is used. The version check below makes a
    // wrong-version file unusable either way.
    internal static RevitMessageCatalogData? Catalog(int year, string? build = null, string? language = null)
    {
        // The identified path is used when either build or language is present. A build of only
        // spaces with no language therefore uses the year-only path.
        var catalog = ReadCachedCatalog(!string.IsNullOrWhiteSpace(build) || !string.IsNullOrWhiteSpace(language)
            ? RevitMessageLookup.CachePath(year, build, language)
            : RevitMessageLookup.CachePath(year));
        // A null catalogue gives a null year, which never equals year, so a missing file and a
        // wrong-year file both return null.
        if (catalog?.RevitYear != year) return null;
        // When a build or language is requested, the file's value must match it exactly by ordinal
        // comparison, or the catalogue is not used.
        if (!string.IsNullOrWhiteSpace(build) && !string.Equals(catalog.Build, build, StringComparison.Ordinal))
            return null;
        if (!string.IsNullOrWhiteSpace(language) && !string.Equals(catalog.Language, language, StringComparison.Ordinal))
            return null;
        return catalog;
    }

    private static RevitMessageCatalogData? ReadCachedCatalog(string path)
    {
        var file = new FileInfo(path);
        var exists = file.Exists;
        // A missing file is recorded with MinValue and a size of -1, so a file that appears later
        // never matches that entry and is read.
        var modified = exists ? file.LastWriteTimeUtc : DateTime.MinValue;
        var size = exists ? file.Length : -1L;
        lock (CatalogGate)
        {
            // A cached entry is reused only when both the write time and the size are unchanged.
            if (CatalogCache.TryGetValue(path, out var cached) && cached.Modified == modified && cached.Size == size)
                return cached.Data;
            // The cache is capped at 32 paths by clearing it completely rather than evicting
            // single entries.
            if (CatalogCache.Count >= 32) CatalogCache.Clear();
            // The read happens under the lock. If Read throws, nothing is stored for the path, so
            // the next call tries again.
            var data = exists ? RevitMessageLookup.Read(path) : null;
            CatalogCache[path] = (modified, size, data);
            return data;
        }
    }

    /// <summary>
    /// Every failure in this class uses this three-field shape with success=false.
    /// </summary>
    private static string Error(string code, string message) =>
        new JObject { ["success"] = false, ["error"] = code, ["message"] = message }.ToString(Formatting.None);

    /// <summary>
    /// Null is accepted, which means an identifier was not supplied. Any other value must pass
    /// FailureCapture.IsKey.
    /// </summary>
    private static void ValidateKey(string? key)
    {
        if (key is null) return;
        if (!FailureCapture.IsKey(key)) throw new ArgumentException("Invalid identifier; use a bounded issued key, not a file path.");
    }

    /// <summary>
    /// AssumeUniversal makes a value without an offset count as UTC. A value with an offset is
    /// converted, so 10:00 at +02:00 becomes 08:00 UTC. Only null means no bound, and any string
    /// that fails to parse is rejected.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value)
    {
        if (value is null) return null;
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed))
            throw new ArgumentException("Dates must use ISO date/time format.");
        return parsed.ToUniversalTime();
    }
}
