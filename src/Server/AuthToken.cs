/*
 * Reads the discovery files that each running Revit with the add-in writes into the data folder:
 * revit-<year>-<pid>.json per instance (and the older revit-<year>.json), each naming the
 * instance's pid, host year, target id, transport (tcp port or pipe name), build, language,
 * capabilities and the token the gateway authenticates with.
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

    private static readonly Regex PerInstance = new(@"^revit-(\d{4})-(\d+)\.json$", RegexOptions.IgnoreCase);
    private static readonly Regex Legacy = new(@"^revit-(\d{4})\.json$", RegexOptions.IgnoreCase);

    /// <summary>The data folder, under DiagnosticLog's local application data override when one is set.</summary>
    internal static string DiscoveryDir() => DiagnosticLog.LocalAppDataOverride is { } root
        ? Path.Combine(root, "Dalnorix", "rvt-mcp")
        : AdminHost.Discovery.DataDir();

    /// <summary>
    /// Every readable descriptor in the folder, ordered by pid; a legacy file counts only when no
    /// per-instance file names its pid. Files that cannot be read or lack a pid are skipped.
    /// </summary>
    internal static List<TargetDescriptor> ReadAll(string? directory = null)
    {
        var dir = directory ?? DiscoveryDir();
        if (!Directory.Exists(dir)) return new List<TargetDescriptor>();
        var all = Directory.GetFiles(dir, "revit-*.json").Select(Read).OfType<TargetDescriptor>().ToList();
        return all.Where(d => d.Source == DescriptorSource.PerInstance
                || !all.Any(o => o.Source == DescriptorSource.PerInstance && o.Pid == d.Pid))
            .OrderBy(d => d.Pid).ThenBy(d => d.HostYear).ToList();
    }

    /// <summary>The descriptor the process with this pid and host year wrote, or null.</summary>
    internal static TargetDescriptor? ReadDescriptorFor(int pid, int hostYear, string? directory = null) =>
        ReadAll(directory).FirstOrDefault(d => d.Pid == pid && d.HostYear == hostYear);

    private static TargetDescriptor? Read(string path)
    {
        var name = Path.GetFileName(path);
        var source = PerInstance.IsMatch(name) ? DescriptorSource.PerInstance
            : Legacy.IsMatch(name) ? DescriptorSource.Legacy : (DescriptorSource?)null;
        if (source == null) return null;
        try
        {
            var o = JObject.Parse(File.ReadAllText(path));
            int pid = o.Value<int?>("pid") ?? 0;
            int year = o.Value<int?>("host_year") ?? o.Value<int?>("revit_year") ?? 0;
            if (pid <= 0 || year <= 0) return null;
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
                source.Value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException or FormatException or InvalidCastException)
        {
            return null;
        }
    }
}
