/*
 * Tests of the target and meta tools through the gateway and in-process stand-ins: switching by
 * year and what a switch refuses, a failed verification putting the earlier binding back, writes
 * waiting for a confirmed document after a switch, batch_execute and the checks made before it is
 * sent, a purge preview in a read-only session, and the session's record of tool calls with its
 * journal.
 */
using ModelContextProtocol.Protocol;
using Newtonsoft.Json.Linq;
using RevitStandIn;
using RvtMcp.Server;
using Xunit;
using static RvtMcp.Tests.GatewayTests;

namespace RvtMcp.Tests;

/// <summary>
/// Every test below goes through ToolGateway.Session and RevitTargetBinding.Snapshot(), which are
/// static, so sharing the xUnit "Gateway" collection keeps these tests from running in parallel
/// with the others in that collection.
/// </summary>
[Collection("Gateway")]
public class TargetsTests
{
    /// <summary>
    /// The commands array is passed as a JSON string, not as a nested array, for example Batch(new
    /// { command = "x" }) gives a "commands" value holding the serialized text of
    /// [{"command":"x"}].
    /// </summary>
    private static string Batch(params object[] commands) =>
        new JObject { ["commands"] = new JArray(commands.Select(JToken.FromObject)).ToString() }.ToString();

    [Fact]
    public async Task SwitchingToAYearBindsThatInstanceAndTheNextWriteReachesItOnly()
    {
        using var scope = new GatewayScope();
        var r2024 = scope.Start(2024);
        var r2025 = scope.Start(2025, "pipe");

        var listed = await Tool("revit_list_available_targets");
        // Order() sorts the listed ids before they are compared with the two started targets, so
        // the order of the listing itself does not matter.
        Assert.Equal(new[] { r2024.TargetId, r2025.TargetId }, listed["targets"]!.Select(t => t.Value<string>("target_id")).Order());

        var switched = await Tool("revit_switch_target", """{"version":"2024"}""");
        Assert.True(switched.Value<bool>("verified"));
        Assert.Equal(r2024.Model.DocumentId, switched["binding"]!.Value<string>("confirmed_document_id"));
        Assert.Equal(r2024.TargetId, (await Tool("revit_get_current_target")).Value<string>("bound_target_id"));

        await Tool("revit_create_level", """{"elevation":3000}""");
        // The switch's verification sends get_current_view_info to the 2024 instance and the write
        // follows it there, while the 2025 instance receives nothing.
        Assert.Equal(new[] { "get_current_view_info", "create_level" }, r2024.Received.Select(r => r.Value<string>("command")));
        Assert.Empty(r2025.Received);
    }

    [Fact]
    public async Task ASwitchThatCannotBeMadeLeavesTheBindingAsItWas()
    {
        using var scope = new GatewayScope();
        var r2024 = scope.Start(2024);
        scope.Start(2025, "pipe");
        // Binding 2024 first gives the refused switches below a confirmed binding to leave
        // untouched.
        await Tool("revit_switch_target", """{"version":"2024"}""");

        // "R2025" is a selector in a form the switch does not accept, so it is refused with
        // INVALID_TARGET_SELECTOR and a list of allowed versions that includes 2025.
        var rCode = await Tool("revit_switch_target", """{"version":"R2025"}""");
        Assert.Equal("INVALID_TARGET_SELECTOR", rCode["target"]!.Value<string>("code"));
        Assert.Contains("2025", rCode["allowed_versions"]!.Values<string>());
        // No instance for 2026 was started, so the switch reports TARGET_UNAVAILABLE.
        var absent = await Tool("revit_switch_target", """{"version":"2026"}""");
        Assert.Equal("TARGET_UNAVAILABLE", absent["target"]!.Value<string>("code"));
        // Leaving a running instance whose document was confirmed takes rebind=true.
        var away = await Tool("revit_switch_target", """{"version":"2025"}""");
        Assert.Equal("TARGET_REBIND_REQUIRED", away["target"]!.Value<string>("code"));

        // After three refused switches, the binding snapshot still names the 2024 target.
        Assert.Equal(r2024.TargetId, RevitTargetBinding.Snapshot().Record!.TargetId);
    }

    [Fact]
    public async Task AFailedVerificationPutsTheEarlierBindingBack()
    {
        using var scope = new GatewayScope();
        var r2024 = scope.Start(2024);
        var r2025 = scope.Start(2025, "pipe");
        // Replacing the handler makes only the 2025 instance fail the verification call, with the
        // NO_DOCUMENT message.
        r2025.Model.Handlers["get_current_view_info"] = _ => Task.FromResult(StandInResult.Failed("NO_DOCUMENT: no model is open."));
        await Tool("revit_switch_target", """{"version":"2024"}""");

        // Passing rebind true gets past the rebind check, so this switch reaches verification and
        // fails there.
        var failed = await Tool("revit_switch_target", """{"version":"2025","rebind":true}""");

        Assert.False(failed.Value<bool>("ok"));
        Assert.True(failed.Value<bool>("restored_previous"));
        Assert.Equal("NO_DOCUMENT: no model is open.", failed.Value<string>("verifyError"));
        Assert.Equal(r2024.TargetId, failed["binding"]!.Value<string>("bound_target_id"));
        // The restored binding is still confirmed, which is why the write below succeeds and
        // arrives at the 2024 instance.
        Assert.True(failed["binding"]!.Value<bool>("selection_confirmed"));
        Assert.True((await Tool("revit_create_level", """{"elevation":0}""")).Value<bool>("success"));
        Assert.Equal("create_level", r2024.Received.Last().Value<string>("command"));
    }

    [Fact]
    public async Task AfterASwitchWritesWaitForTheConfirmedDocument()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start(2025);

        // The expected document is not the open one: nothing to restore, so the switch stays unconfirmed.
        var mismatch = await Tool("revit_switch_target", """{"version":"2025","expectedDocumentId":"other"}""");
        Assert.False(mismatch.Value<bool>("restored_previous"));
        Assert.StartsWith("DOCUMENT_CHANGED:", mismatch.Value<string>("verifyError"));

        // While the binding is unconfirmed, writes are refused with TARGET_UNCONFIRMED, but
        // revit_open_model still runs and succeeds.
        var write = await Tool("revit_create_level", """{"elevation":0}""");
        Assert.Equal("TARGET_UNCONFIRMED", write["target"]!.Value<string>("code"));
        Assert.True((await Tool("revit_open_model", """{"path":"/models/a.rvt"}""")).Value<bool>("success"));
        // The refused write never reached the instance.
        Assert.DoesNotContain(revit.Received, r => r.Value<string>("command") == "create_level");

        // A plain switch without expectedDocumentId confirms the open document, after which the
        // same write succeeds.
        await Tool("revit_switch_target", """{"version":"2025"}""");
        Assert.True((await Tool("revit_create_level", """{"elevation":0}""")).Value<bool>("success"));
    }

    [Fact]
    public async Task ABatchRunsAsOneCommandAndReturnsEachResult()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();

        // The spaces around " create_level " are trimmed before the batch is sent, as the
        // forwarded command name checked below shows.
        var reply = await Tool("revit_batch_execute", Batch(
            new { command = " create_level ", @params = new { elevation = 3000 } },
            new { command = "create_grid", @params = new { startX = 0, startY = 0, endX = 5000, endY = 0 } }));

        // The whole batch reaches the instance as a single batch_execute command carrying its
        // subcommands, not as two separate commands.
        var sent = Assert.Single(revit.Received);
        Assert.Equal("batch_execute", sent.Value<string>("command"));
        Assert.Equal("create_level", sent["parameters"]!["commands"]![0]!.Value<string>("command"));
        Assert.Equal(new[] { true, true }, reply["results"]!.Select(r => r.Value<bool>("ok")));
        Assert.False(reply.Value<bool>("rolledBack"));
    }

    [Fact]
    public async Task BatchChecksRefuseBeforeAnythingIsSent()
    {
        // Only the meta and create toolsets are enabled, so delete_element is disabled and must be
        // refused as a subcommand.
        using var scope = new GatewayScope(new RvtMcpConfig { Toolsets = new() { "meta", "create" } });
        var revit = scope.Start();
        var create = new { command = "create_level" };

        string? Error(JObject reply) => reply.Value<string>("error");
        // Twenty-one copies of one command exceed the limit of 20.
        Assert.Contains("at most 20", Error(await Tool("revit_batch_execute", Batch(Enumerable.Repeat<object>(create, 21).ToArray()))));
        Assert.Contains("cannot run inside batch_execute", Error(await Tool("revit_batch_execute", Batch(create, new { command = "send_code_to_revit" }))));
        // Index 1 is the zero-based position of the disabled subcommand in the batch.
        Assert.StartsWith("TOOL_DISABLED: batch_execute subcommand 'delete_element' (index 1)",
            Error(await Tool("revit_batch_execute", Batch(create, new { command = "delete_element" }))));
        Assert.EndsWith("Omit the 'revit_' prefix inside batch_execute.",
            Error(await Tool("revit_batch_execute", Batch(new { command = "revit_create_level" }))));
        // An array given as params is refused, since each subcommand's params must be an object.
        Assert.Contains("invalid 'params'", Error(await Tool("revit_batch_execute", Batch(new { command = "create_level", @params = new[] { 1 } }))));
        // None of the five refused batches sent anything to the instance, so every check runs
        // before sending.
        Assert.Empty(revit.Received);
    }

    [Fact]
    public async Task AReadOnlySessionSendsAPurgePreviewButNotAPurge()
    {
        using var scope = new GatewayScope(new RvtMcpConfig { ReadOnly = true });
        var revit = scope.Start();

        // Without arguments the purge runs as a preview and is allowed in read-only mode, while
        // dry_run false is refused with READ_ONLY.
        Assert.True((await Tool("revit_purge_unused")).Value<bool>("success"));
        Assert.Equal("READ_ONLY", (await Tool("revit_purge_unused", """{"dry_run":false}""")).Value<string>("error"));
        // Only the preview reached the instance.
        Assert.Equal("purge_unused", Assert.Single(revit.Received).Value<string>("command"));
    }

    [Fact]
    public async Task ToolCallsAreCountedInTheSessionAndWrittenToTheJournal()
    {
        using var scope = new GatewayScope();
        scope.Start();
        // Only calls made through RecordCallAsync are counted, so the before and after usage
        // reports, made through Tool directly, leave the history at exactly three calls.
        async Task Call(string tool, string arguments = "{}") => await ToolGateway.RecordCallAsync(tool, async () =>
            new CallToolResult { Content = [new TextContentBlock { Text = (await Tool(tool, arguments)).ToString() }] });
        // Count returns 0 when a tool is absent from top_tools, so the before and after difference
        // also works when the tool had no earlier calls.
        int Count(JObject report, string tool) => report["session"]!["top_tools"]!.FirstOrDefault(t => t.Value<string>("Tool") == tool)?.Value<int>("CallCount") ?? 0;
        var before = await Tool("revit_analyze_usage_patterns");

        await Call("revit_list_rooms");
        await Call("revit_list_rooms");
        // The "R2025" selector is refused, as in the selector test, so this recorded call counts
        // as an error.
        await Call("revit_switch_target", """{"version":"R2025"}""");

        var after = await Tool("revit_analyze_usage_patterns");
        Assert.Equal(2, Count(after, "revit_list_rooms") - Count(before, "revit_list_rooms"));
        var switches = after["session"]!["error_prone"]!.Single(t => t.Value<string>("Tool") == "revit_switch_target");
        // Each switch call in the session failed, so its error count equals its call count.
        Assert.Equal(switches.Value<int>("CallCount"), switches.Value<int>("ErrorCount"));
        Assert.Equal(3, after["history"]!.Value<int>("total_calls"));
        // RevitResources.Session is a static that has to be assigned before GetSessionContext can
        // report this session.
        RevitResources.Session = ToolGateway.Session; // as Program does
        var summary = JObject.Parse(RevitResources.GetSessionContext());
        Assert.Equal(after["session"]!.Value<int>("total_calls"), summary.Value<int>("total_calls"));

        // Journal files are named by the UTC date in yyyy-MM-dd form, and only today's file exists
        // in the fresh data folder.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        Assert.Equal(today, Assert.Single(ToolGateway.Session.Journal.ListDates()));
        Assert.True(File.Exists(Path.Combine(scope.DataDir, "journal", today + ".jsonl")));
    }
}
