/*
 * The gateway's view of the discovery files that each running Revit with the add-in writes into
 * the data folder: revit-<year>-<pid>.json per instance (and the older revit-<year>.json), each
 * naming the instance's pid, host year, target id, transport (tcp port or pipe name), build,
 * language, capabilities and the token the gateway authenticates with. The files are read as the
 * admin console reads them (AdminHost.Discovery), in the data folder DiagnosticLog writes into.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Dalnorix.Targeting;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Server.Admin;

namespace RvtMcp.Server;

internal static class AuthToken
{
    /// <summary>The host years a target may have, as selectors and discovery files write them.</summary>
    internal static readonly IReadOnlyList<string> AllVersions = Enumerable
        .Range(SelectorParser.FirstYear, SelectorParser.LastYear - SelectorParser.FirstYear + 1)
        .Select(y => y.ToString(CultureInfo.InvariantCulture)).ToArray();

    private static readonly Regex Legacy = new(@"^revit-(\d{4})\.json$", RegexOptions.IgnoreCase);

    /// <summary>The data folder, as DiagnosticLog finds it.</summary>
    internal static string DiscoveryDir() => DiagnosticLog.DataRoot;

    /// <summary>
    /// Every readable descriptor in the folder, as AdminHost.Discovery.ReadFiles reads the files
    /// (one per instance, ordered by pid); files without a host year, or whose fields cannot be
    /// read, are skipped.
    /// </summary>
    internal static List<TargetDescriptor> ReadAll(string? directory = null) =>
        AdminHost.Discovery.ReadFiles(directory ?? DiscoveryDir())
            .Select(file => Read(file.Pid, file.File, file.Json)).OfType<TargetDescriptor>().ToList();

    /// <summary>The descriptor the process with this pid and host year wrote, or null.</summary>
    internal static TargetDescriptor? ReadDescriptorFor(int pid, int hostYear, string? directory = null) =>
        ReadAll(directory).FirstOrDefault(d => d.Pid == pid && d.HostYear == hostYear);

    private static TargetDescriptor? Read(int pid, string name, JObject o)
    {
        try
        {
            int year = AdminHost.Discovery.Year(o) ?? 0;
            if (year <= 0) return null;
            return new TargetDescriptor(
                pid, year,
                o.Value<string>("target_id") ?? SelectorParser.TargetIdOf(HostProduct.Revit, year, pid),
                o.Value<string>("transport") ?? "tcp",
                o.Value<int?>("port") ?? 0,
                o.Value<string>("pipe_name"),
                o.Value<string>("auth_token"),
                o.Value<string>("revit_build"),
                o.Value<string>("revit_language"),
                (o["capabilities"] as JArray)?.Values<string>().OfType<string>().ToList() ?? new List<string>(),
                o["process_start_utc"]?.Type == JTokenType.Date ? o.Value<DateTime>("process_start_utc").ToUniversalTime() : null,
                name,
                Legacy.IsMatch(name) ? DescriptorSource.Legacy : DescriptorSource.PerInstance);
        }
        catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or FormatException or InvalidCastException)
        {
            return null;
        }
    }
}
