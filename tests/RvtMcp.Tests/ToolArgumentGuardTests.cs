/*
 * Tests of ToolArgumentGuard's branches on the code-module and send-code tools as the server
 * registers them: unknown and missing arguments refused with hints, harmless extra keys on a
 * read-only tool ignored and noted, and bad script argument types refused before any tool runs.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

public sealed class ToolArgumentGuardTests
{
    /// <summary>
    /// The server runs over two empty memory streams and only supplies the server that
    /// RequestContext requires; it is never started.
    /// </summary>
    static readonly McpServer Server = McpServer.Create(
        new StreamServerTransport(new MemoryStream(), new MemoryStream()), new McpServerOptions());

    /// <summary>
    /// Call turns a public static tool method into an McpServerTool by reflection and builds a
    /// tools/call request for it. It then runs ToolArgumentGuard with a handler that only records
    /// that it ran and returns a success body, so the returned flag shows whether the guard refused
    /// the call or passed it on.
    /// </summary>
    static async Task<(CallToolResult Result, string? Log, bool Ran)> Call(Type type, string method, string argumentsJson)
    {
        var tool = McpServerTool.Create(type.GetMethod(method, BindingFlags.Public | BindingFlags.Static)!);
        var arguments = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(argumentsJson)!;
        var request = new RequestContext<CallToolRequestParams>(Server, new JsonRpcRequest
        {
            Method = RequestMethods.ToolsCall,
            Params = JsonNode.Parse($"{{\"name\":\"{tool.ProtocolTool.Name}\",\"arguments\":{argumentsJson}}}")
        })
        {
            // The parsed arguments and the matched tool are set on the context alongside the raw
            // JSON-RPC request.
            Params = new CallToolRequestParams { Name = tool.ProtocolTool.Name, Arguments = arguments },
            MatchedPrimitive = tool
        };
        bool ran = false;
        var (result, log) = await ToolArgumentGuard.InvokeAsync(request, (_, _) =>
        {
            ran = true;
            return ValueTask.FromResult(new CallToolResult { Content = [new TextContentBlock { Text = "{\"success\":true}" }] });
        }, CancellationToken.None);
        return (result!, log, ran);
    }

    static JObject Body(CallToolResult result) => JObject.Parse(((TextContentBlock)result.Content[0]).Text);

    [Fact]
    public async Task UnknownArgumentOnAWriteToolIsRefusedWithAHint()
    {
        // dryRun is not an argument of SaveCodeModule, so this write tool refuses the call,
        // suggests removing the key and logs the reason unknown_arguments.
        var (result, log, ran) = await Call(typeof(CodeModuleWriteTools), nameof(CodeModuleWriteTools.SaveCodeModule),
            "{\"name\":\"walls\",\"code\":\"class W { }\",\"dryRun\":true}");
        Assert.False(ran);
        Assert.True(result.IsError);
        var body = Body(result);
        Assert.Contains("'dryRun'", body.Value<string>("error"));
        Assert.Contains("Remove 'dryRun'", body.Value<string>("suggestion"));
        Assert.Equal("unknown_arguments", JObject.Parse(log!).Value<string>("reason"));
    }

    [Fact]
    public async Task MissingRequiredArgumentIsRefusedWithARenameHint()
    {
        // expectedHash is camelCase, so the required expected_hash counts as missing, and the hint
        // proposes the rename.
        var (result, _, ran) = await Call(typeof(CodeModuleWriteTools), nameof(CodeModuleWriteTools.DeleteCodeModule),
            "{\"name\":\"walls\",\"expectedHash\":\"x\"}");
        Assert.False(ran);
        var body = Body(result);
        Assert.Contains("'expected_hash'", body.Value<string>("error"));
        Assert.Contains("Rename 'expectedHash' to 'expected_hash'.", body.Value<string>("suggestion"));
    }

    [Fact]
    public async Task ReadOnlyToolIgnoresHarmlessKeysButRefusesMisspelledScopeKeys()
    {
        // On the read-only tool, nameFilter is only close to name_filter, so the call runs and the
        // body notes the ignored key with a did_you_mean hint.
        var (ran1Result, _, ran1) = await Call(typeof(CodeModuleReadTools), nameof(CodeModuleReadTools.ListCodeModules),
            "{\"nameFilter\":\"wa\"}");
        Assert.True(ran1);
        Assert.Equal("name_filter", Body(ran1Result)["_ignored_arguments"]!["unknown"]![0]!.Value<string>("did_you_mean"));
        // Limit differs from limit only in letter case, and this key is refused with a rename hint
        // rather than ignored.
        var (refused, _, ran2) = await Call(typeof(CodeModuleReadTools), nameof(CodeModuleReadTools.ListCodeModules),
            "{\"Limit\":5}");
        Assert.False(ran2);
        Assert.Contains("Rename 'Limit' to 'limit'.", Body(refused).Value<string>("suggestion"));
    }

    [Fact]
    public async Task BadScriptArgumentTypesAreRefusedBeforeAnyToolRuns()
    {
        // include_code is given the string "yes", which the guard refuses as SCRIPT_INPUT_INVALID,
        // and the log must not echo the value.
        var (module, moduleLog, ran1) = await Call(typeof(CodeModuleReadTools), nameof(CodeModuleReadTools.ListCodeModules),
            "{\"include_code\":\"yes\"}");
        Assert.False(ran1);
        Assert.StartsWith("Error: SCRIPT_INPUT_INVALID", ((TextContentBlock)module.Content[0]).Text);
        Assert.DoesNotContain("yes", moduleLog);
        // modules is given as a plain string, which is refused before SendCodeToRevit runs, and
        // the result is marked as an error.
        var (script, _, ran2) = await Call(typeof(SendCodeTools), nameof(SendCodeTools.SendCodeToRevit),
            "{\"code\":\"return 1;\",\"modules\":\"walls\"}");
        Assert.False(ran2);
        Assert.True(script.IsError);
        Assert.StartsWith("Error: SCRIPT_INPUT_INVALID", ((TextContentBlock)script.Content[0]).Text);
    }
}
