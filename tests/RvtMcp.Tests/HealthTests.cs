/*
 * Tests of revit_health: the health reply of a stand-in running in this process, aligned with the
 * server's own identity, and each failure kind as HealthTools maps it (no target, an add-in that
 * does not know health, an invalid reply).
 */
using Newtonsoft.Json.Linq;
using RevitStandIn;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

[Collection("Gateway")]
public class HealthTests
{
    /// <summary>
    /// HealthTools.Probe is called directly, and its IsError flag and parsed first text block are
    /// returned for each check.
    /// </summary>
    private static async Task<(bool? IsError, JObject Health)> Probe()
    {
        var result = await HealthTools.Probe(false, CancellationToken.None, new ReleaseUpdateCheck(), GatewayRuntime.Identity);
        return (result.IsError, JObject.Parse(((ModelContextProtocol.Protocol.TextContentBlock)result.Content[0]).Text));
    }

    [Fact]
    public async Task HealthReportsTheServerAndPluginIdentities()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();

        var (isError, health) = await Probe();

        Assert.False(isError);
        Assert.True(health.Value<bool>("host_connected"));
        Assert.Equal("RevitStandIn", health["setup_plugin"]!.Value<string>("assembly_name"));
        Assert.Equal(revit.TargetId, health.Value<string>("target_id"));
        // The gateway runs in the test process, so its process id is this process's.
        Assert.Equal(Environment.ProcessId, health["setup_gateway"]!.Value<int>("process_id"));
        Assert.Equal("match", health["mcp"]!.Value<string>("version_alignment"));
        // The expected server version in the reply is the one in Program.ServerVersion.
        Assert.Equal(RvtMcp.Server.Program.ServerVersion, health["client_verification"]!["expected_runtime"]!.Value<string>("server_informational_version"));
    }

    [Fact]
    public async Task EachFailureKindIsAnErrorWithItsCode()
    {
        using var scope = new GatewayScope();
        // No host has been started yet, so the probe is an error carrying NO_TARGET and no
        // connection.
        var (isError, health) = await Probe();
        Assert.True(isError);
        Assert.Equal("NO_TARGET", health["target"]!.Value<string>("code"));
        Assert.False(health.Value<bool>("host_connected"));

        var revit = scope.Start();
        // A command failure naming health as unknown maps to HEALTH_UNSUPPORTED. The host still
        // counts as connected, and the version alignment is unknown.
        revit.Model.Handlers["health"] = _ => Task.FromResult(StandInResult.Failed("Unknown command: health"));
        (isError, health) = await Probe();
        Assert.True(isError);
        Assert.Equal("HEALTH_UNSUPPORTED", health["error"]!.Value<string>("code"));
        Assert.True(health.Value<bool>("host_connected"));
        Assert.Equal("unknown", health["mcp"]!.Value<string>("version_alignment"));

        // A successful reply without the expected health fields, here only ok as a string, maps to
        // INVALID_HEALTH_RESPONSE with host_connected false.
        revit.Model.Handlers["health"] = _ => Task.FromResult(new StandInResult(new JObject { ["ok"] = "true" }));
        (isError, health) = await Probe();
        Assert.True(isError);
        Assert.Equal("INVALID_HEALTH_RESPONSE", health["error"]!.Value<string>("code"));
        Assert.False(health.Value<bool>("host_connected"));
    }
}
