/*
 * Tests of the program's start: the config file and flags, and the tool selection that the
 * server, the admin console and the batch checks share.
 */
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

public class StartTests
{
    [Fact]
    public void ConfigFileThatCannotBeParsedStillStartsWithDefaultsAndFlagsWin()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{");
        try
        {
            var config = RvtMcpConfig.Load(path);
            Assert.True(config.IsConfigCorrupt);
            Assert.NotNull(config.ConfigLoadError);
            var rest = config.ApplyArguments(new[] { "--read-only", "--target", "2024", "other" });
            Assert.True(config.ReadOnlyOrDefault);
            Assert.Equal("2024", config.Target);
            Assert.Equal(new[] { "other" }, rest);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ToolSelectionFollowsTheConfiguredToolsetsAndHidesSendCodeWhenReadOnly()
    {
        var query = new RvtMcpConfig { Toolsets = new List<string> { "query" } };
        var names = Program.CreateRegisteredTools(ToolsetFilter.Resolve(query), query).Select(t => t.ProtocolTool.Name).ToList();
        Assert.Contains("revit_get_current_view_info", names);
        Assert.DoesNotContain("revit_create_level", names);

        var all = new RvtMcpConfig();
        Assert.Contains(Program.ResolveRegisteredToolMethods(ToolsetFilter.Resolve(all), all), m => m.Name == "SendCodeToRevit");
        var readOnly = new RvtMcpConfig { ReadOnly = true };
        Assert.DoesNotContain(Program.ResolveRegisteredToolMethods(ToolsetFilter.Resolve(readOnly), readOnly), m => m.Name == "SendCodeToRevit");
    }
}
