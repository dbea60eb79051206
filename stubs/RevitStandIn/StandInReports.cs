/*
 * Part of the Revit stand-in (stubs/RevitStandIn): the add-in's Agent Report bookkeeping. Each
 * request's report_context (a ReportCallContext) is entered with ReportExecutionContext.Enter while
 * its handler starts, and the model's create and delete paths record under that context's call id
 * each element's state before (none when created) and after (none when deleted). A command that
 * changed the model is answered with _changes (per document the added, modified and deleted counts)
 * and _report_capture (the call id and session); a command that did not, or a batch that rolled
 * back, keeps no capture. report_task_result writes the report into reports/history.db in the data
 * folder through ReportHistorySchema, where revit_get_report_history reads it: the calls its call_ids
 * name, or without them the session's calls since its last report, each recorded with its elements,
 * or missing when no capture holds that call id. show_report answers REPORT_NOT_FOUND for a report
 * id the database does not hold. Captures live in memory for the stand-in's run.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Plugin.Reports.History;

namespace RevitStandIn;

public sealed class StandInReports
{
    /// <summary>One element's change under a call, with the record id it is filed under.</summary>
    private sealed record Change(string RecordId, long ElementId, JObject? Before, JObject? After)
    {
        public string Reason => Before == null ? "created" : After == null ? "deleted" : "modified";
    }

    private readonly object _gate = new();
    private readonly StandInHost _host;
    /// <summary>Changes of the calls whose command is still running, by call id.</summary>
    private readonly Dictionary<string, List<Change>> _running = new();
    /// <summary>The captures of the calls that changed the model, by call id.</summary>
    private readonly Dictionary<string, List<Change>> _captures = new();
    /// <summary>Per client session, the captured call ids since its last report.</summary>
    private readonly Dictionary<string, List<string>> _unreported = new();

    public StandInReports(StandInHost host)
    {
        _host = host;
        host.Model.Handlers["report_task_result"] = call => Task.FromResult(Report(call));
        host.Model.Handlers["show_report"] = call => Task.FromResult(Show(call));
    }

    /// <summary>The report history database in the data folder, where ReportHistoryLookup reads it by default.</summary>
    public string DbPath => Path.Combine(_host.Options.DataDir, "reports", "history.db");

    /// <summary>
    /// Runs a command under its request's report context. The context is current on the thread that
    /// starts the handler, up to its first await, as the add-in's context is for the command it runs.
    /// </summary>
    public async Task<StandInResult> RunAsync(StandInCall call)
    {
        var context = call.Request["report_context"]?.ToObject<ReportCallContext>();
        Task<StandInResult> handling;
        using (ReportExecutionContext.Enter(context!)) handling = _host.Model.HandleAsync(call);
        var result = await handling;
        if (context is not { IsValid: true }) return result;
        List<Change>? changes;
        lock (_gate)
        {
            if (!_running.Remove(context.CallId, out changes) || !result.Mutated) return result;
            _captures[context.CallId] = changes;
            if (!_unreported.TryGetValue(context.Session, out var calls)) _unreported[context.Session] = calls = new List<string>();
            calls.Add(context.CallId);
        }
        JObject Count(string reason) => new() { ["count"] = changes.Count(c => c.Reason == reason) };
        var frame = result.Frame ?? new JObject();
        frame["_changes"] = new JObject
        {
            ["complete"] = true,
            ["documents"] = new JArray(new JObject
            {
                ["document_id"] = _host.Model.DocumentId, ["document_title"] = _host.Model.DocumentTitle,
                ["added"] = Count("created"), ["modified"] = Count("modified"), ["deleted"] = Count("deleted"),
            }),
        };
        frame["_report_capture"] = new JObject { ["call_id"] = context.CallId, ["client_session"] = context.Session, ["status"] = "recorded" };
        return result with { Frame = frame };
    }

    /// <summary>Records an element's state before and after under the current report context's call.</summary>
    public void Changed(long elementId, JObject? before, JObject? after)
    {
        if (ReportExecutionContext.Current is not { IsValid: true } context) return;
        lock (_gate)
        {
            if (!_running.TryGetValue(context.CallId, out var changes)) _running[context.CallId] = changes = new List<Change>();
            changes.Add(new Change(Guid.NewGuid().ToString("N"), elementId, (JObject?)before?.DeepClone(), (JObject?)after?.DeepClone()));
        }
    }

    /// <summary>Files a report under a new report id, with the named calls or the session's calls since its last report.</summary>
    private StandInResult Report(StandInCall call)
    {
        var named = ReportCallContext.ParseCallIds(call.Parameters.Value<string>("call_ids")!);
        var session = ReportExecutionContext.Current?.Session ?? "";
        var reportId = Guid.NewGuid().ToString("N");
        List<(string Id, List<Change>? Changes)> calls;
        lock (_gate)
        {
            var since = _unreported.Remove(session, out var ids) ? ids : new List<string>();
            calls = (named ?? since).Select(id => (id, _captures.GetValueOrDefault(id))).ToList();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, Pooling = false }.ToString()))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            Execute(connection, ReportHistorySchema.Sql);
            Execute(connection, "INSERT INTO reports VALUES ($report, $task, $outcome, $summary, $created);", ("$report", reportId),
                ("$task", call.Parameters.Value<string>("task_id")), ("$outcome", call.Parameters.Value<string>("outcome")),
                ("$summary", call.Parameters.Value<string>("summary")), ("$created", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")));
            foreach (var (id, changes) in calls)
            {
                Execute(connection, "INSERT INTO report_calls VALUES ($report, $call, $state);", ("$report", reportId), ("$call", id),
                    ("$state", changes == null ? "missing" : "recorded"));
                foreach (var change in changes ?? new List<Change>())
                    Execute(connection, "INSERT INTO report_elements VALUES ($report, $call, $record, $element, $reason, $before, $after);",
                        ("$report", reportId), ("$call", id), ("$record", change.RecordId), ("$element", change.ElementId),
                        ("$reason", change.Reason), ("$before", change.Before?.ToString(Formatting.None)), ("$after", change.After?.ToString(Formatting.None)));
            }
            transaction.Commit();
        }
        var data = StandInModel.Echo(call);
        data["report_id"] = reportId;
        return new StandInResult(data);
    }

    /// <summary>Opens a filed report; one the database does not hold answers REPORT_NOT_FOUND.</summary>
    private StandInResult Show(StandInCall call)
    {
        var reportId = call.Parameters.Value<string>("report_id") ?? "";
        if (new ReportHistoryLookup(DbPath).Read(reportId, 0, 0, 1, 1).Value<string>("state") != "found")
            return StandInResult.Failed($"REPORT_NOT_FOUND: no saved report has the id {reportId}.");
        return new StandInResult(StandInModel.Echo(call));
    }

    private static void Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] values)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
