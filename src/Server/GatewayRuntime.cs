/*
 * The identity of this server process as revit_health reports it: the assembly's informational
 * version and module version id, and the process id and start time.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

internal static class GatewayRuntime
{
    private static readonly DateTime StartedUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();

    /// <summary>A new object on each read, so callers may change it freely.</summary>
    internal static JObject Identity
    {
        get
        {
            var assembly = typeof(GatewayRuntime).Assembly;
            return new JObject
            {
                ["assembly_informational_version"] = Program.ServerVersion,
                ["module_version_id"] = assembly.ManifestModule.ModuleVersionId.ToString("D"),
                ["process_id"] = Environment.ProcessId,
                ["process_started_utc"] = StartedUtc.ToString("o")
            };
        }
    }
}
