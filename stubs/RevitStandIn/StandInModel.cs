/*
 * Stands in for the Revit document and the add-in's command handlers: a small in-memory model of
 * elements and one dispatch from command name to handler. create_* adds an element and returns its
 * new id (a name that an element of the same category holds raises Revit's failure instead: the
 * change rolls back and the incident goes to the failure ledger, see StandInLedger), delete_element
 * removes the ids it holds and reports the others, get_* and list_* return the held elements (only
 * the given ids when the parameters name some), health answers ok with its own assembly as
 * setup_plugin (or, started with --without-health, as an unknown command), report_task_result and
 * show_report are StandInReports' (which also records, per call, each created or deleted element's
 * state before and after), send_code_to_revit answers script requests as StandInScripts describes,
 * show_issue opens an incident of this model (StandInLedger), get_current_view_info names the
 * document, batch_execute runs its commands in order and rolls the model back on a failure,
 * show_message stands for Revit's TaskDialog (a dialog_wait event with the catalogue's dialog, then
 * after --dialog-seconds a window_closed event and the answer), export_* and clash_detection take
 * --export-seconds before they answer, and every other command returns its name and the parameters
 * it received. Every answer's data echoes the command and parameters. New commands are entries in
 * Handlers.
 */
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;

namespace RevitStandIn;

/// <summary>One command as received; Emit sends an interim frame (event or progress) for it.</summary>
public sealed record StandInCall(string Command, JObject Parameters, JObject Request, Func<JObject, Task> Emit);

/// <summary>A handler's answer: data on success, or an error text; Mutated when the model changed;
/// Frame holds fields for the response frame's top level (a script's _script and _task, a failure's
/// _failure); Incident is the failure the command raised, for the ledger.</summary>
public sealed record StandInResult(JObject? Data, bool Mutated = false, string? Error = null, JObject? Frame = null)
{
    public FailureIncident? Incident { get; init; }

    public static StandInResult Failed(string error) => new(null, false, error);
}

public sealed class StandInModel
{
    private static readonly string[] IdKeys = { "elementIds", "element_ids", "elementId", "element_id" };
    private readonly object _gate = new();
    private readonly SortedDictionary<long, JObject> _elements = new();
    private long _lastId = 100000;

    public StandInModel(StandInHost host)
    {
        Host = host;
        Handlers = new Dictionary<string, Func<StandInCall, Task<StandInResult>>>(StringComparer.Ordinal)
        {
            ["delete_element"] = call => Task.FromResult(Delete(call)),
            ["send_code_to_revit"] = call => Task.FromResult(StandInScripts.Answer(call, Host)),
            ["show_issue"] = call => Task.FromResult(Host.Ledger.ShowIssue(call)),
            // setup_plugin is this program's own assembly and process, as the add-in reports its own.
            ["health"] = call => Task.FromResult(!Host.KnowsHealth ? StandInResult.Failed("Unknown command: health") : new StandInResult(new JObject
            {
                ["ok"] = true, ["target_id"] = Host.TargetId, ["host_year"] = Host.Year, ["setup_plugin"] = SetupPlugin(),
            })),
            ["get_current_view_info"] = call =>
            {
                var data = Echo(call);
                data["document_id"] = DocumentId;
                data["document_title"] = DocumentTitle;
                return Task.FromResult(new StandInResult(data));
            },
            ["batch_execute"] = BatchAsync,
            ["show_message"] = ShowMessageAsync,
        };
    }

    public StandInHost Host { get; }
    public string DocumentId { get; } = Guid.NewGuid().ToString();
    public string DocumentTitle => "Stand-in model";

    /// <summary>Commands by exact name; names not here fall to the create_/get_/list_ rules, then to the echo.</summary>
    public Dictionary<string, Func<StandInCall, Task<StandInResult>>> Handlers { get; }

    public Task<StandInResult> HandleAsync(StandInCall call)
    {
        if (Handlers.TryGetValue(call.Command, out var handler)) return handler(call);
        if (call.Command.StartsWith("create_", StringComparison.Ordinal)) return Task.FromResult(Create(call));
        if (call.Command.StartsWith("get_", StringComparison.Ordinal) || call.Command.StartsWith("list_", StringComparison.Ordinal))
            return Task.FromResult(Read(call));
        if (call.Command.StartsWith("export_", StringComparison.Ordinal) || call.Command == "clash_detection")
            return RunLongAsync(call);
        return Task.FromResult(new StandInResult(Echo(call)));
    }

    /// <summary>An export or clash run: it takes --export-seconds, then answers with the echo.</summary>
    private async Task<StandInResult> RunLongAsync(StandInCall call)
    {
        await Task.Delay(TimeSpan.FromSeconds(Host.Options.ExportSeconds));
        return new StandInResult(Echo(call));
    }

    /// <summary>
    /// The TaskDialog: announces the catalogue's dialog with the message and a fresh appearance id
    /// and waits for the user, who here closes it after --dialog-seconds; the close is announced
    /// before the answer.
    /// </summary>
    private async Task<StandInResult> ShowMessageAsync(StandInCall call)
    {
        var appearanceId = Guid.NewGuid().ToString("N");
        var dialog = RevitMessageLookup.DialogInfo(StandInLedger.MessageDialogId, "TaskDialog", call.Parameters.Value<string>("message") ?? "",
            RevitMessageLookup.FindDialog(Host.Ledger.Catalogue, StandInLedger.MessageDialogId));
        dialog["appearanceId"] = appearanceId;
        dialog["title"] = call.Parameters.Value<string>("title") ?? "Revit";
        await call.Emit(new JObject { ["frame"] = "event", ["event"] = "dialog_wait", ["payload"] = new JObject { ["dialog"] = dialog } });
        await Task.Delay(TimeSpan.FromSeconds(Host.Options.DialogSeconds));
        await call.Emit(new JObject { ["frame"] = "event", ["event"] = "window_closed", ["appearanceId"] = appearanceId });
        var data = Echo(call);
        data["closed"] = true;
        return new StandInResult(data);
    }

    private static JObject SetupPlugin()
    {
        var assembly = typeof(StandInModel).Assembly;
        return new JObject
        {
            ["assembly_name"] = assembly.GetName().Name,
            ["assembly_version"] = assembly.GetName().Version?.ToString(),
            ["assembly_informational_version"] = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            ["module_version_id"] = assembly.ManifestModule.ModuleVersionId.ToString("D"),
            ["process_id"] = Environment.ProcessId,
            ["process_started_utc"] = Process.GetCurrentProcess().StartTime.ToUniversalTime().ToString("o"),
        };
    }

    /// <summary>The command name and the parameters as received, to which handlers add their results.</summary>
    public static JObject Echo(StandInCall call) => new() { ["command"] = call.Command, ["parameters"] = call.Parameters.DeepClone() };

    private StandInResult Create(StandInCall call)
    {
        string category = call.Command.Substring("create_".Length), name = call.Parameters.Value<string>("name") ?? "";
        var element = new JObject { ["category"] = category, ["name"] = name, ["parameters"] = call.Parameters.DeepClone() };
        long id;
        lock (_gate)
        {
            if (name.Length > 0 && _elements.Values.FirstOrDefault(e => e.Value<string>("category") == category && e.Value<string>("name") == name) is { } holder)
                return Host.Ledger.Refuse(call, StandInLedger.NameInUse,
                    $"The {category} name \"{name}\" is already in use by element {holder["id"]}; the change was rolled back.", holder.Value<long>("id"));
            id = ++_lastId;
            element.AddFirst(new JProperty("id", id));
            _elements[id] = element;
        }
        Host.Reports.Changed(id, null, element);
        var data = Echo(call);
        data["elementId"] = id;
        data["element"] = element.DeepClone();
        return new StandInResult(data, Mutated: true);
    }

    /// <summary>
    /// Runs each {command, params} in order through HandleAsync. A failure puts the model back as it
    /// was before the batch and stops, unless continueOnError is set.
    /// </summary>
    private async Task<StandInResult> BatchAsync(StandInCall call)
    {
        if (call.Parameters["commands"] is not JArray commands) return StandInResult.Failed("commands is required: an array of {command, params}.");
        bool continueOnError = call.Parameters.Value<bool?>("continueOnError") ?? false;
        SortedDictionary<long, JObject> before;
        long lastId;
        lock (_gate) { before = new SortedDictionary<long, JObject>(_elements); lastId = _lastId; }
        var results = new JArray();
        bool mutated = false, rolledBack = false;
        for (int i = 0; i < commands.Count; i++)
        {
            var command = commands[i].Value<string>("command") ?? "";
            var result = await HandleAsync(new StandInCall(command, commands[i]["params"] as JObject ?? new JObject(), call.Request, call.Emit));
            mutated |= result.Mutated;
            results.Add(result.Error == null
                ? new JObject { ["index"] = i, ["ok"] = true, ["data"] = result.Data }
                : new JObject { ["index"] = i, ["ok"] = false, ["error"] = result.Error });
            if (result.Error != null && !continueOnError)
            {
                lock (_gate)
                {
                    _elements.Clear();
                    foreach (var element in before) _elements[element.Key] = element.Value;
                    _lastId = lastId;
                }
                rolledBack = true;
                break;
            }
        }
        var data = Echo(call);
        data["results"] = results;
        data["rolledBack"] = rolledBack;
        return new StandInResult(data, Mutated: mutated && !rolledBack);
    }

    private StandInResult Delete(StandInCall call)
    {
        if (Ids(call.Parameters) is not { } ids) return StandInResult.Failed("elementIds is required: an array of element ids.");
        var deleted = new JArray();
        var notFound = new JArray();
        lock (_gate)
            foreach (var id in ids)
                if (_elements.Remove(id, out var element)) { deleted.Add(id); Host.Reports.Changed(id, element, null); }
                else notFound.Add(id);
        var data = Echo(call);
        data["deleted"] = deleted;
        data["not_found"] = notFound;
        return new StandInResult(data, Mutated: deleted.Count > 0);
    }

    private StandInResult Read(StandInCall call)
    {
        var ids = Ids(call.Parameters);
        var elements = new JArray();
        var notFound = new JArray();
        lock (_gate)
        {
            if (ids == null) foreach (var element in _elements.Values) elements.Add(element.DeepClone());
            else foreach (var id in ids)
                if (_elements.TryGetValue(id, out var element)) elements.Add(element.DeepClone());
                else notFound.Add(id);
        }
        var data = Echo(call);
        data["elements"] = elements;
        data["count"] = elements.Count;
        if (ids != null) data["not_found"] = notFound;
        return new StandInResult(data);
    }

    /// <summary>The element ids the parameters name under one of the usual keys, or null.</summary>
    private static List<long>? Ids(JObject parameters)
    {
        foreach (var key in IdKeys)
            switch (parameters[key])
            {
                case JArray array: return array.Where(t => t.Type == JTokenType.Integer).Select(t => t.Value<long>()).ToList();
                case JValue { Type: JTokenType.Integer } single: return new List<long> { single.Value<long>() };
            }
        return null;
    }
}
