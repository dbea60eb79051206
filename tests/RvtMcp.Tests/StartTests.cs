/*
 * Tests of the program's start: a config file that cannot be parsed, the flags that win over the
 * file, and the tool selection that the server, the admin console and the batch checks share.
 */
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

public class StartTests
{
    [Fact]
    public void ToolSelectionFollowsTheConfiguredToolsets()
    {
        var query = new RvtMcpConfig { Toolsets = new List<string> { "query" } };
        var names = Program.CreateRegisteredTools(ToolsetFilter.Resolve(query), query).Select(t => t.ProtocolTool.Name).ToList();
        Assert.Contains("revit_get_current_view_info", names);
        Assert.DoesNotContain("revit_create_level", names);
    }

    [Fact]
    public void ConfigFileThatCannotBeParsedLeavesTheDefaultsAndFlagsStillApply()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{");
        try
        {
            var config = RvtMcpConfig.Load(path);
            Assert.True(config.IsConfigCorrupt);
            Assert.NotNull(config.ConfigLoadError);
            config.ApplyArguments(new[] { "--read-only", "--target", "2024" });
            Assert.True(config.ReadOnlyOrDefault);
            Assert.Equal("2024", config.Target);
        }
        finally { File.Delete(path); }
    }
}
