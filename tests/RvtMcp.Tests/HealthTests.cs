/*
 * Tests of the call log line written per tool call: arguments redacted, the result's operation kept.
 */
using Newtonsoft.Json.Linq;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

public class HealthTests
{
    [Fact]
    public void CallLogLineHoldsScriptCodeOnlyAsItsHashAndTheResultsOperation()
    {
        var arguments = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(
            """{"code":"return \"secret-body\";"}""");
        var result = new ModelContextProtocol.Protocol.CallToolResult
        {
            Content = [new ModelContextProtocol.Protocol.TextContentBlock { Text = """{"success":true,"_operation":{"operationId":"op1","outcome":"committed","extra":"x"}}""" }]
        };

        var line = McpCallLog.Record("revit_send_code_to_revit", "ok", TimeSpan.FromMilliseconds(12), null, arguments, result);

        Assert.DoesNotContain("secret-body", line.ToString());
        Assert.Equal(64, line["arguments"]!.Value<string>("code_hash")!.Length);
        Assert.True(JToken.DeepEquals(new JObject { ["operationId"] = "op1", ["outcome"] = "committed" }, line["operation"]));
        Assert.Equal(12, line.Value<long>("duration_ms"));
    }
}
