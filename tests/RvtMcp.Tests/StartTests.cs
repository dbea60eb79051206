/*
 * Test of the program's start: the tool selection that the server, the admin console and the
 * batch checks share.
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
}
