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
}
