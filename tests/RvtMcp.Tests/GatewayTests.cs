/*
 * Tests of the gateway to Revit: each toolset's tools forward through the real ToolGateway and the
 * stand-in's transport, and the gateway's error paths (no target, bad arguments, read-only, wrong
 * token, a lost connection, a timeout, a binding that moves during a call, several instances).
 * The stand-in runs in this process; the data folder is a temporary one. These tests share the
 * gateway's static state, so their collection runs alone.
 */
using System.Reflection;
using Dalnorix.Targeting;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;
using RevitStandIn;
using RvtMcp.Plugin;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

/// <summary>
/// Other classes join this collection by the "Gateway" name. Any test that changes ServerState,
/// ToolGateway or RevitTargetBinding statics must use it.
/// </summary>
[CollectionDefinition("Gateway", DisableParallelization = true)]
public class GatewayCollection { }

/// <summary>A temporary data folder, the gateway reset onto it, and stand-ins started in it.</summary>
internal sealed class GatewayScope : IDisposable
{
    /// <summary>
    /// A Guid in the folder name gives each scope its own tree. Discovery files from one test can
    /// then never be seen by another.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rvtmcp-gw-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The override found at construction is kept so that Dispose can put it back. Scopes used one
    /// after another therefore leave the override as they found it.
    /// </summary>
    private readonly string? _previousOverride = DiagnosticLog.LocalAppDataOverride;
    private readonly List<StandInHost> _hosts = new();

    internal GatewayScope(RvtMcpConfig? config = null)
    {
        // The override is set first because the config, the binding and DataDir below all depend
        // on where the data folder now points.
        DiagnosticLog.LocalAppDataOverride = _root;
        ServerState.Config = config ?? new RvtMcpConfig();
        // Configuring from the fresh config's Target clears any selector that an earlier test left
        // on the static binding.
        RevitTargetBinding.Configure(ServerState.Config.Target);
    }

    /// <summary>
    /// The path is read on each access, so it follows the override set in the constructor.
    /// </summary>
    internal string DataDir => AuthToken.DiscoveryDir();

    internal StandInHost Start(int year = 2025, string transport = "tcp", string? token = null)
    {
        // Without an explicit token each host gets a random one, so no two hosts in a test share
        // credentials.
        var host = new StandInHost(new StandInOptions { Year = year, DataDir = DataDir, Transport = transport, Token = token ?? Guid.NewGuid().ToString("N") });
        host.Start();
        _hosts.Add(host);
        return host;
    }

    /// <summary>Stops a stand-in and waits until the gateway has seen its connection end.</summary>
    internal void Stop(StandInHost host)
    {
        _hosts.Remove(host);
        // This is recorded before disposing, because the second wait only applies when the gateway
        // was bound to this host.
        bool connected = ToolGateway.ConnectedTargetId == host.TargetId;
        host.Dispose();
        // The loop polls up to 100 times at 20 ms each, about 2 s, for the gateway to drop this
        // host as its connection.
        for (int i = 0; i < 100 && ToolGateway.ConnectedTargetId == host.TargetId; i++) Thread.Sleep(20);
        // The gateway logs the closed connection after it stops counting as connected, then marks the binding lost.
        for (int i = 0; i < 10 && connected && RevitTargetBinding.Snapshot() is { State: BindingState.Bound, Record: { } bound }
            && bound.TargetId == host.TargetId; i++) Thread.Sleep(20);
    }

    public void Dispose()
    {
        // ToList takes a copy because Stop removes each host from _hosts while the loop runs.
        foreach (var host in _hosts.ToList()) Stop(host);
        ServerState.Config = null;
        // Flush runs while the override still points at this scope's folder, before the previous
        // override is restored.
        DiagnosticLog.Flush();
        DiagnosticLog.LocalAppDataOverride = _previousOverride;
        // Only IOException is swallowed, so a folder still in use does not fail the test. Other
        // exceptions still propagate.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

[Collection("Gateway")]
public class GatewayTests
{
    /// <summary>Calls a tool method (sync or async) the way the server registers it, binding arguments by parameter name.</summary>
    internal static async Task<JObject> Tool(string name, string arguments = "{}")
    {
        // Single throws if no method or two methods carry the name, so a missing or duplicated
        // tool name fails the test.
        var method = ToolsetFilter.ToolTypes
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            .Single(m => m.GetCustomAttribute<McpServerToolAttribute>()?.Name == name);
        var args = JObject.Parse(arguments);
        // Each parameter is filled by name from the JSON and converted to its declared type.
        // Missing ones take their declared default, else null. With "{}" every parameter falls
        // back this way.
        var values = method.GetParameters().Select(p => args[p.Name!] is { } value ? value.ToObject(p.ParameterType)
            : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
        // Instance tools get a new object through the parameterless constructor. Static ones are
        // invoked with null.
        var instance = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType!);
        var result = method.Invoke(instance, values);
        // Sync tools return a string and async ones a Task<string>. Any other return type throws
        // at the cast.
        return JObject.Parse(result as string ?? await (Task<string>)result!);
    }

    [Fact]
    public async Task CreateAndDeleteToolsChangeTheModelAndQueriesReadIt()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();

        var level = await Tool("revit_create_level", """{"elevation":3000,"name":"L2"}""");
        var grid = await Tool("revit_create_grid", """{"startX":0,"startY":0,"endX":5000,"endY":0}""");
        // The level and the grid must get different ids, so the host hands out a new id per
        // created element.
        long levelId = level["data"]!.Value<long>("elementId"), gridId = grid["data"]!.Value<long>("elementId");
        Assert.NotEqual(levelId, gridId);
        // The _operation and _target blocks are added by the gateway to each forwarded reply.
        Assert.Equal("committed", level["_operation"]!.Value<string>("outcome"));
        Assert.Equal(revit.TargetId, level["_target"]!.Value<string>("target_id"));

        var details = await Tool("revit_get_element_details", $$"""{"elementIds":[{{levelId}},{{gridId}}]}""");
        Assert.Equal(new[] { levelId, gridId }, details["data"]!["elements"]!.Select(e => e.Value<long>("id")));
        Assert.Equal("L2", details["data"]!["elements"]![0]!.Value<string>("name"));

        // elementIds is passed as a string holding a JSON array. The unknown id 999999 comes back
        // under not_found rather than failing the call.
        var deleted = await Tool("revit_delete_element", $$"""{"elementIds":"[{{levelId}}, 999999]"}""");
        Assert.Equal(new[] { levelId }, deleted["data"]!["deleted"]!.Values<long>());
        Assert.Equal(new[] { 999999L }, deleted["data"]!["not_found"]!.Values<long>());
        var operationIds = revit.Received.Select(r => r.Value<string>("id")).ToList();
        // Every request the host received carried its own id.
        Assert.Equal(operationIds.Count, operationIds.Distinct().Count());
    }

    /// <summary>
    /// Each row gives a tool, its JSON arguments, the expected command, and a parameter key with
    /// its expected string form. Some rows check a renamed key, such as outputFolder becoming
    /// output_folder. Others check a default the tool adds, such as strategy "bbox", mode "assign"
    /// or max_patterns 50.
    /// </summary>
    [Theory]
    [InlineData("revit_save_checkpoint", """{"label":"before"}""", "save_checkpoint", "label", "before")]
    [InlineData("revit_export_pdf", """{"outputFolder":"/tmp/out"}""", "export_pdf", "output_folder", "/tmp/out")]
    [InlineData("revit_measure_distance_between_elements", """{"elementId1":1,"elementId2":2}""", "measure_distance_between_elements", "strategy", "bbox")]
    [InlineData("revit_import_cad_to_view", """{"path":"/tmp/a.dwg"}""", "import_cad_to_view", "path", "/tmp/a.dwg")]
    [InlineData("revit_get_material_properties", """{"materialName":"Concrete"}""", "get_material_properties", "material_name", "Concrete")]
    [InlineData("revit_move_elements", """{"elementIds":[1],"dx_mm":100,"dy_mm":0,"dz_mm":0}""", "move_elements", "dx_mm", "100")]
    [InlineData("revit_apply_view_template", """{"templateId":7}""", "apply_view_template", "mode", "assign")]
    [InlineData("revit_bind_shared_parameter", """{"guid":"g","categories":["Walls"]}""", "bind_shared_parameter", "bindingKind", "instance")]
    [InlineData("revit_survey_change_impact", """{"elementIds":[1],"scopeThreshold":10}""", "survey_change_impact", "viewScope", "sheets")]
    [InlineData("revit_get_room_boundaries", """{"roomId":3}""", "get_room_boundaries", "room_id", "3")]
    [InlineData("revit_get_schedule_data", """{"scheduleName":"Doors"}""", "get_schedule_data", "scheduleName", "Doors")]
    [InlineData("revit_capture_view_image", """{"include_image":false}""", "capture_view_image", "include_image", "False")]
    [InlineData("revit_analyze_view_naming_patterns", "{}", "analyze_view_naming_patterns", "max_patterns", "50")]
    [InlineData("revit_workflow_model_audit", "{}", "workflow_model_audit", "limit_per_section", "100")]
    [InlineData("revit_describe_api", """{"type":"Wall"}""", "describe_api", "type", "Wall")]
    public async Task EachToolsetForwardsItsCommandAndParameters(string tool, string arguments, string command, string key, string value)
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();

        var reply = await Tool(tool, arguments);

        var received = Assert.Single(revit.Received);
        Assert.Equal(command, received.Value<string>("command"));
        // ToString on a JSON boolean yields "False", which is why the include_image row expects
        // that spelling.
        Assert.Equal(value, received["parameters"]![key]!.ToString());
        // The command's data reaches the caller, nested for CallAsync and at the top for SendToRevit.
        var data = reply["data"] ?? reply;
        Assert.Equal(command, data.Value<string>("command"));
        Assert.True(JToken.DeepEquals(received["parameters"], data["parameters"]));
    }

    [Fact]
    public async Task WithoutALiveTargetCallsAnswerNoTargetAndSendToRevitThrows()
    {
        using var scope = new GatewayScope();
        // A discovery file whose process is gone does not count as a target.
        Directory.CreateDirectory(scope.DataDir);
        File.WriteAllText(Path.Combine(scope.DataDir, "revit-2025-999999.json"), """{"pid":999999,"host_year":2025,"transport":"tcp","port":1}""");

        // The stale file above is the only discovery file, so the call finds no target.
        var reply = await Tool("revit_create_level", """{"elevation":0}""");
        Assert.False(reply.Value<bool>("success"));
        Assert.Equal("NO_TARGET", reply["target"]!.Value<string>("code"));
        Assert.Equal("revit_list_available_targets", reply["target"]!.Value<string>("recommended_next_tool"));
        // SendToRevit throws TargetException where the tool wrappers return a reply, so callers of
        // it must catch.
        var thrown = await Assert.ThrowsAsync<RvtMcp.Server.TargetException>(() => ToolGateway.SendToRevit("health"));
        Assert.Equal(TargetCode.NoTarget, thrown.Payload.Code);
    }

    [Fact]
    public async Task ArgumentsAndPolicyAreRefusedBeforeAnythingIsSent()
    {
        using var scope = new GatewayScope(new RvtMcpConfig { ReadOnly = true });
        var revit = scope.Start();

        // Each of these three calls has a malformed argument: points that are not JSON, an id list
        // containing a string, and a timeout of 0.
        var badPoints = await Tool("revit_create_surface_based_element", """{"elementType":"floor","points":"not json"}""");
        Assert.Equal("INVALID_ARGUMENT", badPoints.Value<string>("error"));
        var badIds = await Tool("revit_delete_element", """{"elementIds":"[1, \"x\"]"}""");
        Assert.Equal("INVALID_ARGUMENT", badIds.Value<string>("error"));
        var badTimeout = await Tool("revit_export_ifc", """{"outputFolder":"/tmp/out","fileName":"a","timeout_seconds":0}""");
        Assert.Equal("INVALID_ARGUMENT", badTimeout.Value<string>("error"));
        var write = await Tool("revit_create_level", """{"elevation":3000,"name":"L2"}""");
        // A write tool is refused under read-only with a "READ_ONLY:" prefix. No request was sent
        // for any call above.
        Assert.StartsWith("READ_ONLY:", write.Value<string>("error"));
        Assert.Empty(revit.Received);

        // Read tools still pass under read-only.
        var read = await Tool("revit_list_rooms");
        Assert.True(read.Value<bool>("success"));
        Assert.Equal("list_rooms", Assert.Single(revit.Received).Value<string>("command"));
    }

    [Fact]
    public async Task TheFamilyAuditReachesRevitAndAsksForAReportOfWhatItFound()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        using var capture = new ChangeCaptureContext();
        // The tool is called directly and its text is wrapped in a CallToolResult, so that
        // Complete sees what the server would pass it.
        var reply = new CallToolResult { Content = [new TextContentBlock { Text = await FamiliesTools.AuditFamilies() }] };

        // With the reminder's condition returning true, the audit's reply gets CheckText added as
        // _reportReminder.
        var result = RuntimeToolFilter.Complete("revit_audit_families", reply, capture, new AgentReportReminder(() => true));

        Assert.Equal("audit_families", Assert.Single(revit.Received).Value<string>("command"));
        Assert.Equal(AgentReportReminder.CheckText, JObject.Parse(((TextContentBlock)result.Content[0]).Text).Value<string>("_reportReminder"));
    }

    [Fact]
    public async Task ReadOnlyAlignsViewportsAsADryRunOnlyAndAnEmptyListIsNotSent()
    {
        using var scope = new GatewayScope(new RvtMcpConfig { ReadOnly = true });
        var revit = scope.Start();
        const string two = """"[{"viewportId":1,"xMm":100,"yMm":200},{"viewportId":2,"xMm":300,"yMm":200}]"""";

        // An empty viewport list is refused as a bad argument before anything is sent.
        var empty = await Tool("revit_align_viewports", """{"sheetNumber":"A101","viewports":[]}""");
        Assert.Equal("INVALID_ARGUMENT", empty.Value<string>("error"));
        // An explicit dry_run false is a real move, so read-only refuses it.
        var move = await Tool("revit_align_viewports", $$"""{"sheetNumber":"A101","viewports":{{two}},"dry_run":false}""");
        Assert.Equal("READ_ONLY", move.Value<string>("error"));
        Assert.Empty(revit.Received);

        // Without dry_run the call is sent and succeeds, and the request carries dry_run true with
        // both viewports.
        var plan = await Tool("revit_align_viewports", $$"""{"sheetNumber":"A101","viewports":{{two}}}""");
        Assert.True(plan.Value<bool>("success"), plan.ToString());
        var sent = Assert.Single(revit.Received)["parameters"]!;
        Assert.True(sent.Value<bool>("dry_run"));
        Assert.Equal(2, sent["viewports"]!.Count());
    }

    [Fact]
    public async Task AnInstanceThatRefusesTheTokenIsUnavailable()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        var file = JObject.Parse(File.ReadAllText(revit.DiscoveryFile));
        // The gateway reads the token from the discovery file, so changing it makes the gateway
        // present a token the host rejects.
        file["auth_token"] = "wrong";
        File.WriteAllText(revit.DiscoveryFile, file.ToString());

        var reply = await Tool("revit_list_rooms");

        Assert.Equal("TARGET_UNAVAILABLE", reply["target"]!.Value<string>("code"));
        Assert.Contains("token", reply.Value<string>("error"));
        Assert.Empty(revit.Received);
    }

    [Fact]
    public async Task ALostConnectionInterruptsItsRequestAndTheNextCallReconnects()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        var started = new TaskCompletionSource();
        // The handler signals that the request has started and then never returns. The request
        // stays open until the host is stopped.
        revit.Model.Handlers["export_ifc"] = async call => { started.SetResult(); await Task.Delay(Timeout.Infinite); return null!; };

        var call = Tool("revit_export_ifc", """{"outputFolder":"/tmp/out"}""");
        await started.Task;
        // Stop blocks until the gateway has seen the connection end, so the awaited call below has
        // already been interrupted.
        scope.Stop(revit);
        var reply = await call;

        Assert.Equal("TARGET_INTERRUPTED", reply["target"]!.Value<string>("code"));
        var operationId = reply["_operation"]!.Value<string>("operationId")!;
        // The interrupted operation is recorded as interrupted_unknown.
        Assert.Equal("interrupted_unknown", ToolGateway.PreviousOperations.Status(operationId)!.Value<string>("execution"));

        // A new host in the same folder is picked up by the next call with no further setup.
        var again = scope.Start();
        Assert.True((await Tool("revit_list_rooms")).Value<bool>("success"));
        Assert.Single(again.Received);
    }

    [Fact]
    public async Task ATimedOutCommandStaysOpenAndItsResultComesWithALaterReply()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        var release = new TaskCompletionSource();
        // The handler holds its reply until release is set. This lets the 1 s timeout below expire
        // while the command is still running.
        revit.Model.Handlers["export_fbx"] = async call => { await release.Task; return new StandInResult(StandInModel.Echo(call), true); };

        var pending = await Tool("revit_export_fbx", """{"outputFolder":"/tmp/out","timeout_seconds":1}""");
        Assert.Equal("REVIT_OPERATION_TIMED_OUT", pending.Value<string>("error"));
        var operationId = pending["_operation"]!.Value<string>("operationId")!;
        release.SetResult();
        // The operation's execution task is awaited for up to 5 s, so its result is known before
        // the next call.
        await ToolGateway.PreviousOperations.ExecutionOf(operationId)!.WaitAsync(TimeSpan.FromSeconds(5));

        var later = await Tool("revit_list_rooms");
        // The late result is attached once, to the next call. The following call carries no
        // _previousOperation.
        var previous = Assert.Single(later["_previousOperation"]!);
        Assert.Equal(operationId, previous.Value<string>("operationId"));
        Assert.Equal("committed", previous.Value<string>("outcome"));
        Assert.Null((await Tool("revit_list_rooms"))["_previousOperation"]);
    }

    [Fact]
    public async Task SeveralInstancesNeedASelectorAndABindingMovedDuringACallStopsIt()
    {
        using var scope = new GatewayScope();
        var tcp = scope.Start(2025);
        // Two hosts with different years and transports are both found, so a call without a
        // selector is ambiguous.
        var pipe = scope.Start(2024, "pipe");

        var ambiguous = await Tool("revit_list_rooms");
        Assert.Equal("AMBIGUOUS_TARGET", ambiguous["target"]!.Value<string>("code"));
        Assert.Equal(2, ambiguous["target"]!["candidates"]!.Count());

        // The call context spans the tool calls below. The binding is changed between calls inside
        // it.
        using var call = TargetCallContext.Begin("test", CancellationToken.None);
        // "2024" selects by host year, and "id:" plus a target id selects one instance.
        RevitTargetBinding.Configure("2024");
        Assert.Equal(2024, (await Tool("revit_list_rooms"))["_target"]!.Value<int>("host_year"));
        Assert.Single(pipe.Received);
        RevitTargetBinding.Configure("id:" + tcp.TargetId);
        var moved = await Tool("revit_list_rooms");
        // The binding moved inside the same call context, so the gateway stops with TARGET_CHANGED
        // and sends nothing to the new host.
        Assert.Equal("TARGET_CHANGED", moved["target"]!.Value<string>("code"));
        Assert.Empty(tcp.Received);
    }
}
