/*
 * Tests of the program's start: a config file that cannot be parsed, the flags that win over the
 * file, the tool selection that the server, the admin console and the batch checks share, and a
 * refused call to the program started over stdio, as the call log and the journal record it.
 */
using ModelContextProtocol.Client;
using Newtonsoft.Json.Linq;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

public class StartTests
{
    [Fact]
    public void ToolSelectionFollowsTheConfiguredToolsets()
    {
        var query = new RvtMcpConfig { Toolsets = new List<string> { "query" } };
        // ToolsetFilter.Resolve turns the configured toolset names into the filter that
        // CreateRegisteredTools applies, so with only "query" enabled the view-info tool is
        // registered and the level-creation tool is not.
        var names = Program.CreateRegisteredTools(ToolsetFilter.Resolve(query), query).Select(t => t.ProtocolTool.Name).ToList();
        Assert.Contains("revit_get_current_view_info", names);
        Assert.DoesNotContain("revit_create_level", names);
    }

    [Fact]
    public void ConfigFileThatCannotBeParsedLeavesTheDefaultsAndFlagsStillApply()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        // A lone "{" is truncated JSON, so parsing the file has to fail.
        File.WriteAllText(path, "{");
        try
        {
            // Load does not throw on a corrupt file: it returns defaults and reports the failure
            // through IsConfigCorrupt and ConfigLoadError.
            var config = RvtMcpConfig.Load(path);
            Assert.True(config.IsConfigCorrupt);
            Assert.NotNull(config.ConfigLoadError);
            // Flags are applied after the failed load and must still take effect on top of the
            // defaults.
            config.ApplyArguments(new[] { "--read-only", "--target", "2024" });
            Assert.True(config.ReadOnlyOrDefault);
            Assert.Equal("2024", config.Target);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task ARefusedCallOverStdioIsAnErrorInTheCallLogAndTheJournal()
    {
        // The temporary home is passed to the child process as XDG_DATA_HOME, so the call log and
        // the journal land under home/Dalnorix/rvt-mcp, where the test reads them back.
        var home = Directory.CreateTempSubdirectory("rvtmcp-start-");
        try
        {
            // The built RvtMcp.dll runs as a separate dotnet process with --read-only, and the
            // client talks to it over its standard input and output.
            var transport = new StdioClientTransport(new StdioClientTransportOptions
            {
                Command = "dotnet",
                Arguments = [Path.Combine(AppContext.BaseDirectory, "RvtMcp.dll"), "--read-only"],
                EnvironmentVariables = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = home.FullName },
            });
            // The log files are read only after the await using block has disposed the client.
            await using (var client = await McpClient.CreateAsync(transport))
            {
                // In read-only mode the write tool is refused with a result whose first text block
                // contains READ_ONLY, not with an exception.
                var result = await client.CallToolAsync("revit_create_level", new Dictionary<string, object?> { ["elevation"] = 3000 });
                Assert.Contains("READ_ONLY", ((ModelContextProtocol.Protocol.TextContentBlock)result.Content[0]).Text);
            }
            var data = Path.Combine(home.FullName, "Dalnorix", "rvt-mcp");
            // Single() requires exactly one logged line, so the refused call is recorded once,
            // with outcome "error".
            var call = JObject.Parse(File.ReadLines(Path.Combine(data, "mcp-calls.jsonl")).Single());
            Assert.Equal("revit_create_level", (string?)call["tool"]);
            Assert.Equal("error", (string?)call["outcome"]);
            // Exactly one journal file with exactly one entry must exist, and that entry records
            // success false.
            var journal = JObject.Parse(File.ReadLines(Directory.GetFiles(Path.Combine(data, "journal")).Single()).Single());
            Assert.False((bool)journal["success"]!);
        }
        finally { home.Delete(recursive: true); }
    }
}
