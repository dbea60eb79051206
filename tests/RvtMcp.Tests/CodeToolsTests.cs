/*
 * Tests of the send-code and code-module tools as a user reaches them: through the real gateway to
 * the Revit stand-in, with the module store in a temporary data folder, and the tool selection
 * that hides the write tools on a read-only server or with sending code disabled.
 */
using System.Text.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Scripting;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

/// <summary>
/// Tests in the Gateway collection never run in parallel with one another.
/// </summary>
[Collection("Gateway")]
public class CodeToolsTests
{
    [Fact]
    public async Task ModulesSaveCompiledOnRevitAndTravelWithTheScriptThatNamesThem()
    {
        using var scope = new GatewayScope();
        var host = scope.Start();
        var legacy = JObject.Parse(await SendCodeTools.SendCodeToRevit("return 1;"));
        Assert.Equal(new JObject { ["code"] = "return 1;" }.ToString(), legacy["data"]!["parameters"]!.ToString());

        var data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("{\"a\":1}");
        var withData = JObject.Parse(await SendCodeTools.SendCodeToRevit("return data;", data));
        // The receipt's data hash must equal the one ScriptData computes for the same JSON.
        Assert.Equal(ScriptData.FromJson("{\"a\":1}").Hash, withData.Value<string>("data_hash"));

        var walls = JObject.Parse(await CodeModuleWriteTools.SaveCodeModule("walls", "public static class Walls { public static int N() => 1; }"));
        Assert.True(walls.Value<bool>("saved"), walls.ToString());
        Assert.Equal("public static int N()", walls["module"]!["signatures"]![1]!.Value<string>());
        var report = JObject.Parse(await CodeModuleWriteTools.SaveCodeModule("report", "public static class Report { }", requires: new[] { "walls" }));
        Assert.True(report.Value<bool>("saved"), report.ToString());

        var list = JObject.Parse(CodeModuleReadTools.ListCodeModules());
        // The test expects the list in name order: report before walls.
        Assert.Equal(new[] { "report", "walls" }, list["modules"]!.Select(m => m.Value<string>("name")));
        var sent = JObject.Parse(await SendCodeTools.SendCodeToRevit("return Report.X;", modules: new[] { "report" }));
        // Naming only report sends walls too, ahead of report, as its requirement.
        Assert.Equal(new[] { "walls", "report" }, sent["modules"]!.Select(m => m.Value<string>("name")));

        var refused = JObject.Parse(CodeModuleWriteTools.DeleteCodeModule("walls", walls["module"]!.Value<string>("hash")!));
        Assert.StartsWith("MODULE_IN_USE", refused.Value<string>("error"));
        // A receipt that does not prove the compile keeps the module out of the store.
        host.Model.Handlers["send_code_to_revit"] = call => Task.FromResult(new RevitStandIn.StandInResult(new JObject { ["compiled"] = true }));
        var unproven = JObject.Parse(await CodeModuleWriteTools.SaveCodeModule("other", "public static class Other { }"));
        Assert.StartsWith("SCRIPT_COMPILE_FAILED", unproven.Value<string>("error"));
        // The failed save leaves the two earlier modules as the only ones stored.
        Assert.Equal(2, JObject.Parse(CodeModuleReadTools.ListCodeModules()).Value<int>("total"));
    }

    /// <summary>
    /// One case is read-only with sending code on, the other writable with sending code off; both
    /// must hide the write tools.
    /// </summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task ReadOnlyOrNoSendCodeHidesAndRefusesTheWriteTools(bool readOnly, bool sendCode)
    {
        var config = new RvtMcpConfig { ReadOnly = readOnly, EnableSendCode = sendCode };
        // Tool names are taken from each registered method's McpServerTool attribute, the names
        // clients see.
        var names = Program.ResolveRegisteredToolMethods(ToolsetFilter.Resolve(config), config)
            .Select(m => m.GetCustomAttributes(typeof(ModelContextProtocol.Server.McpServerToolAttribute), false)
                .Cast<ModelContextProtocol.Server.McpServerToolAttribute>().Single().Name).ToList();
        Assert.Contains("revit_list_code_modules", names);
        Assert.DoesNotContain("revit_save_code_module", names);
        Assert.DoesNotContain("revit_delete_code_module", names);
        Assert.DoesNotContain("revit_send_code_to_revit", names);
        using var scope = new GatewayScope(config);
        var refused = JObject.Parse(await CodeModuleWriteTools.SaveCodeModule("walls", "class W { }"));
        // Called directly, the save is still refused, with READ_ONLY in the read-only case and
        // SEND_CODE_DISABLED otherwise.
        Assert.StartsWith(readOnly ? "READ_ONLY" : "SEND_CODE_DISABLED", refused.Value<string>("error"));
    }
}
