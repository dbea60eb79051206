/*
 * Part of the Revit stand-in: the add-in's records that the server reads, written through the
 * project's own classes. At start the message catalogue of this instance's year, build and language
 * (RevitMessageLookup) goes into catalog/ in the data folder: the TaskDialog that show_message
 * raises, two of Revit's file dialogs and the failure the model raises for a name already in use.
 * Every answered command is saved as an operation in failures/ledger.db (FailureLedgerStore) under
 * the request's id, with the outcome FailureCompletion gives it; a command the model refuses
 * records its incident there and answers with FailureCapture's _failure receipt. show_issue opens
 * an incident of this model and refuses any other.
 */
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;

namespace RevitStandIn;

public sealed class StandInLedger
{
    /// <summary>The catalogue id of the TaskDialog that show_message raises.</summary>
    public const string MessageDialogId = "TaskDialog_Mcp_Message";

    /// <summary>The failure the model raises when an element of a category is given a name another one holds.</summary>
    public static readonly FailureEntry NameInUse = new()
    {
        Guid = "6f1c2a1e-9d1b-4c59-8a57-3e2f0c7b9a41", Name = "ElementNameInUse", Severity = "Error",
        Description = "The name is already in use by another element of this category.",
    };

    private readonly StandInHost _host;
    private readonly Lazy<string> _scope;

    public StandInLedger(StandInHost host)
    {
        _host = host;
        Store = new FailureLedgerStore(Path.Combine(host.Options.DataDir, "failures", "ledger.db"));
        _scope = new(() => Store.ResolveModel(new FailureModelIdentity
        {
            ModelKey = host.Model.DocumentId, Title = host.Model.DocumentTitle, LiveDocumentId = host.Model.DocumentId,
            HostInstanceId = host.TargetId, IsTransient = true,
        }).ModelScopeKey);
        Catalogue = new RevitMessageCatalogData
        {
            RevitYear = host.Year, Build = host.Build, Language = host.Language, FailureDescriptionsLoaded = true,
            TaskDialogs =
            {
                new TaskDialogEntry { Id = MessageDialogId, Title = "Revit", Content = "<message>", CommonButtons = "Close" },
                new TaskDialogEntry { Id = "TaskDialog_Save_File", Title = "Save File", MainInstruction = "Do you want to save changes to <file>?", CommonButtons = "Yes, No" },
                new TaskDialogEntry { Id = "TaskDialog_Unresolved_References", Title = "Unresolved References", CommonButtons = "Close",
                    Buttons = { new CatalogButton { Id = "1001", Text = "Ignore and continue opening the project" } } },
            },
            Failures = { NameInUse },
        };
    }

    public FailureLedgerStore Store { get; }
    public RevitMessageCatalogData Catalogue { get; }
    /// <summary>The ledger's scope of the stand-in's one document.</summary>
    public string Scope => _scope.Value;

    /// <summary>Writes the catalogue where the server looks for this instance's: catalog/ in the data folder.</summary>
    public void WriteCatalogue() => RevitMessageLookup.Write(Path.Combine(_host.Options.DataDir, "catalog",
        Path.GetFileName(RevitMessageLookup.CachePath(_host.Year, _host.Build, _host.Language))), Catalogue);

    /// <summary>
    /// The failure Revit raises for the call: the policy rolls the change back, the refusal carries
    /// the _failure receipt and the incident, which Save records.
    /// </summary>
    public StandInResult Refuse(StandInCall call, FailureEntry definition, string description, params long[] failingIds)
    {
        var incident = new FailureIncident
        {
            OperationId = call.Request.Value<string>("id"), ModelScopeKey = Scope, RevitYear = _host.Year, OperationContext = "edit",
            ModelTitle = _host.Model.DocumentTitle, TransactionName = call.Command, Severity = definition.Severity, MessageCount = 1,
            Messages = { new FailureMessage { DefinitionId = definition.Guid, Description = description, Severity = definition.Severity, FailingElementIds = failingIds.ToList() } },
        };
        var verdict = FailurePolicy.Evaluate(incident.Messages, true, Scope, _host.Year, "edit", null, null);
        return new StandInResult(null, false, verdict.Reason + ": " + description,
            new JObject { ["_failure"] = FailureCapture.Summary(incident, false, "open") }) { Incident = incident };
    }

    /// <summary>The completed operation for a handler's result; a refused argument never started, a raised failure rolled back.</summary>
    public FailureOperation Complete(string operationId, string command, StandInResult result)
    {
        var operation = new FailureOperation
        {
            OperationId = operationId, HostInstanceId = _host.TargetId, Tool = command, RevitYear = _host.Year,
            Execution = "completed", ModelScopeKeys = { Scope },
        };
        if (result.Incident != null) operation.IncidentIds.Add(result.Incident.IncidentId);
        FailureCompletion.Apply(operation, new FailureCompletionFacts
        {
            ExecutionStarted = result.Error == null || result.Incident != null, HandlerSucceeded = result.Error == null,
            IsReadOnly = result.Error == null && !result.Mutated, AnyCommittedChanges = result.Mutated,
            HasIncidents = result.Incident != null, PolicyStopped = result.Incident != null,
        });
        return operation;
    }

    /// <summary>Saves the operation with the frame it answered, then its incident.</summary>
    public void Save(FailureOperation operation, JObject frame, FailureIncident? incident)
    {
        void Report(FailurePersistenceResult written)
        {
            if (written.Persistence != "recorded")
                Console.Error.WriteLine($"[stand-in] failure ledger: {written.Persistence} {written.ErrorCode} for {operation.OperationId}");
        }
        operation.FinalResult = frame;
        Report(Store.SaveOperation(operation));
        if (incident != null) Report(Store.RecordIncident(incident));
    }

    /// <summary>show_issue: opens History > Issues on an incident of this model, or refuses one it does not hold.</summary>
    public StandInResult ShowIssue(StandInCall call)
    {
        var incidentId = call.Parameters.Value<string>("incidentId");
        var held = FailureCapture.IsKey(incidentId)
            ? Store.Query(new FailureRecordQuery { IncidentId = incidentId, ModelScopeKey = Scope, Limit = 1 }).Records.FirstOrDefault()
            : null;
        if (held == null) return StandInResult.Failed($"INCIDENT_NOT_FOUND: this Revit holds no incident {incidentId}. Take the id from a receipt or revit_get_failure_records.");
        var data = StandInModel.Echo(call);
        data["shown"] = true;
        data["state"] = held.State;
        data["modelScopeKey"] = held.ModelScopeKey;
        return new StandInResult(data);
    }
}
