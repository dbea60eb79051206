/*
 * Tests of the failure tools (FailureTools.cs): failure records read from a ledger made with
 * FailureLedgerStore, their argument checks, message lookup in the catalogue the bound target
 * wrote, the dialog-answer tool's own refusals, and a failure Revit raises followed from its
 * receipt to the ledger's records, the durable status and revit_show_issue. Each test uses its own
 * temporary data folder.
 */
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

/// <summary>
/// xUnit builds a new instance of this class for each test and calls Dispose after it, so every
/// test gets its own LedgerScope and starts with no ledger database. This class has no Collection
/// attribute because it does not touch the gateway's statics.
/// </summary>
public sealed class FailureRecordTests : IDisposable
{
    private readonly LedgerScope _scope = new();
    /// <summary>
    /// GetFailureRecords is expected to return the records saved through this store, so the scope
    /// must make both use one database.
    /// </summary>
    private FailureLedgerStore _ledger => _scope.Ledger;

    public void Dispose() => _scope.Dispose();

    [Fact]
    public void RecordsByOperationIdComeFromTheLedger()
    {
        // The resolved model's ModelScopeKey ties the operation and the incident together. The
        // incident also carries operation.OperationId, which is the key that GetFailureRecords
        // filters on.
        var model = _ledger.ResolveModel(new FailureModelIdentity { ModelKey = "m", PhysicalKey = "p", Title = "Model", HostInstanceId = "h" });
        var operation = new FailureOperation { Tool = "revit_create_wall", Execution = "completed", Outcome = "rolled_back", ModelScopeKeys = { model.ModelScopeKey } };
        var incident = new FailureIncident { OperationId = operation.OperationId, ModelScopeKey = model.ModelScopeKey, MessageCount = 1,
            Messages = { new FailureMessage { Description = "Walls overlap", FailingElementIds = { 42 } } } };
        // Both writes must report "recorded" before the query runs. Otherwise a missing record
        // could come from a failed save rather than from the lookup.
        Assert.Equal("recorded", _ledger.SaveOperation(operation).Persistence);
        Assert.Equal("recorded", _ledger.RecordIncident(incident).Persistence);

        // includeDetails is needed for the record to carry its "messages" array, which is read two
        // lines down.
        var page = JObject.Parse(FailureTools.GetFailureRecords(operationId: operation.OperationId, includeDetails: true));

        var record = Assert.Single(page["records"]!);
        Assert.Equal(incident.IncidentId, record.Value<string>("incidentId"));
        Assert.Equal("Walls overlap", record["messages"]![0]!.Value<string>("description"));
        // A random Guid in "N" form is a well-formed id, so an empty list here tests the filter,
        // not the argument checks.
        Assert.Empty(JObject.Parse(FailureTools.GetFailureRecords(operationId: Guid.NewGuid().ToString("N")))["records"]!);
    }

    /// <summary>
    /// Each row breaks one rule: no operation id; a limit of 0; a from whose +02:00 offset puts it
    /// one hour after until once both are in UTC; a from that is not a timestamp; an id shaped like
    /// a relative path.
    /// </summary>
    [Theory]
    [InlineData(null, 50, null, null)]
    [InlineData("op1", 0, null, null)]
    [InlineData("op1", 50, "2026-02-01T00:00:00+02:00", "2026-01-31T21:00:00Z")]
    [InlineData("op1", 50, "yesterday", null)]
    [InlineData("../ledger.db", 50, null, null)]
    public void BadArgumentsAreRefusedWithoutReadingTheLedger(string? operationId, int limit, string? from, string? until)
    {
        var reply = JObject.Parse(FailureTools.GetFailureRecords(operationId: operationId, limit: limit, from: from, until: until));

        Assert.Equal("INVALID_ARGUMENT", reply.Value<string>("error"));
        // No database file on disk shows that the refusal came before any store was opened. This
        // relies on the fresh per-test scope.
        Assert.False(File.Exists(_ledger.DatabasePath));
    }
}

/// <summary>
/// The "Gateway" collection keeps these tests from running alongside others, because they change
/// ToolGateway, RevitMessageLookup and FailureTools statics.
/// </summary>
[Collection("Gateway")]
public class FailureToolsGatewayTests
{
    [Fact]
    public async Task LookupUsesTheBoundTargetsCatalogue()
    {
        using var scope = new GatewayScope();
        scope.Start(2026);
        // RootOverride points the message lookup at the scope's data folder, where the started
        // host writes its catalogue. Both this and YearProvider are static, so the finally block
        // restores them.
        RevitMessageLookup.RootOverride = scope.DataDir;
        var previousYear = FailureTools.YearProvider;
        try
        {
            // A first call through the gateway binds a target, and LookupMessage reads that bound
            // target's catalogue.
            await ToolGateway.CallAsync("health");

            // The code is padded with spaces, so a hit shows that the lookup trims its input
            // before matching.
            var found = JObject.Parse(FailureTools.LookupMessage(" Save_File "));
            Assert.Equal("TaskDialog", found.Value<string>("kind"));
            Assert.Equal("ENU", found.Value<string>("language"));
            var missing = JObject.Parse(FailureTools.LookupMessage("TaskDialog_Not_There"));
            // available true with found false means the catalogue was read but lacks this code.
            // This is a different reply from a missing catalogue.
            Assert.True(missing.Value<bool>("available"));
            Assert.False(missing.Value<bool>("found"));
            // A provider returning null means no year is bound. The lookup then refuses rather
            // than guessing a catalogue.
            FailureTools.YearProvider = () => null;
            Assert.Equal("TARGET_NOT_BOUND", JObject.Parse(FailureTools.LookupMessage("Save_File")).Value<string>("error"));
        }
        finally
        {
            FailureTools.YearProvider = previousYear;
            RevitMessageLookup.RootOverride = null;
        }
    }

    [Fact]
    public void DialogAnswerToolRefusesBeforeTheGatewayAndWrapsTargetFailures()
    {
        // The input is not JSON, yet the reply is READ_ONLY, so the read-only check runs before
        // the answers are parsed. The scope is disposed before the next one is created.
        using (new GatewayScope(new RvtMcpConfig { ReadOnly = true }))
            Assert.Equal("READ_ONLY", JObject.Parse(FailureTools.SetDialogAnswers("not json")).Value<string>("error"));
        using var scope = new GatewayScope();

        Assert.Equal("INVALID_ARGUMENT", JObject.Parse(FailureTools.SetDialogAnswers("not json")).Value<string>("error"));
        // Clearing while also passing answers is refused as a bad argument.
        Assert.Equal("INVALID_ARGUMENT", JObject.Parse(FailureTools.SetDialogAnswers("[]", clear: true)).Value<string>("error"));
        // The answers are valid but no host was started, so the gateway's NO_TARGET failure comes
        // back wrapped under "target" instead of being thrown.
        var noTarget = JObject.Parse(FailureTools.SetDialogAnswers("""[{"code":"Save_File","button":"No"}]"""));
        Assert.Equal("NO_TARGET", noTarget["target"]!.Value<string>("code"));
        // Clearing alone needs no target and succeeds.
        Assert.Equal("cleared", JObject.Parse(FailureTools.SetDialogAnswers(clear: true)).Value<string>("status"));
    }

    [Fact]
    public async Task AFailureRevitRaisesIsRecordedAndShownOnItsIncident()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        var previous = FailureTools.StoreFactory;
        // The factory is swapped so that FailureTools reads the started host's own ledger file. It
        // is static, so the finally block puts the previous one back.
        FailureTools.StoreFactory = () => new FailureLedgerStore(revit.Ledger.Store.DatabasePath, true);
        try
        {
            var level = await GatewayTests.Tool("revit_create_level", """{"elevation":0,"name":"L1"}""");
            // The second level reuses the name "L1", which the host refuses. The earlier level is
            // therefore the failing element checked below.
            var refused = await GatewayTests.Tool("revit_create_level", """{"elevation":3000,"name":"L1"}""");

            Assert.StartsWith("REVIT_FAILURE_ROLLED_BACK", refused.Value<string>("error"));
            Assert.Equal("rolled_back", refused["_operation"]!.Value<string>("outcome"));
            var incidentId = refused["_failure"]!["incidentIds"]![0]!.Value<string>()!;
            var operationId = refused["_operation"]!.Value<string>("operationId")!;
            var record = Assert.Single(JObject.Parse(FailureTools.GetFailureRecords(operationId: operationId, includeDetails: true))["records"]!);
            Assert.Equal(incidentId, record.Value<string>("incidentId"));
            // The failing element id in the ledger record equals the id of the first level created
            // above.
            Assert.Equal(level["data"]!.Value<long>("elementId"), record["messages"]![0]!["failingElementIds"]![0]!.Value<long>());
            Assert.Equal("rolled_back", JObject.Parse(await FailureTools.GetOperationStatus(operationId)).Value<string>("outcome"));
            // Only one element remains, so the refused level was rolled back and not kept.
            Assert.Single((await GatewayTests.Tool("revit_get_element_details"))["data"]!["elements"]!);

            // "Rework" is not an accepted action. The next assertion shows that it is refused
            // before any show_issue request is sent.
            Assert.Equal("INVALID_ARGUMENT", JObject.Parse(await FailureTools.ShowIssue(incidentId, "Rework")).Value<string>("error"));
            Assert.DoesNotContain(revit.Received, r => r.Value<string>("command") == "show_issue");
            var shown = JObject.Parse(await FailureTools.ShowIssue(incidentId, "create_rule"));
            Assert.True(shown.Value<bool>("success"));
            // The accepted action reaches the host unchanged in the last request's parameters.
            Assert.Equal("create_rule", revit.Received.Last()["parameters"]!.Value<string>("action"));
            Assert.StartsWith("INCIDENT_NOT_FOUND", JObject.Parse(await FailureTools.ShowIssue(Guid.NewGuid().ToString("N"))).Value<string>("error"));
        }
        finally { FailureTools.StoreFactory = previous; }
    }
}
