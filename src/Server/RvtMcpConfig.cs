/*
 * Holds the server settings read from rvtmcp.config.json in the data folder, overridden by the
 * command-line flags, and the process-wide state built from them. A file that cannot be read or
 * parsed leaves the defaults in place, marks the config corrupt and records the error, and the
 * server still starts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

internal sealed class RvtMcpConfig
{
    internal static string DefaultConfigFilePath => Path.Combine(AuthToken.DiscoveryDir(), "rvtmcp.config.json");

    [JsonProperty("target")] public string? Target { get; set; }
    [JsonProperty("toolsets")] public List<string>? Toolsets { get; set; }
    [JsonProperty("readOnly")] public bool? ReadOnly { get; set; }
    [JsonProperty("enableSendCode")] public bool? EnableSendCode { get; set; }
    [JsonProperty("enableToolbaker")] public bool? EnableToolbaker { get; set; }
    [JsonProperty("enableAdaptiveBake")] public bool? EnableAdaptiveBake { get; set; }
    [JsonProperty("enableUserSkills")] public bool? EnableUserSkills { get; set; }

    [JsonIgnore] public bool ReadOnlyOrDefault => ReadOnly ?? false;
    [JsonIgnore] public bool EnableSendCodeOrDefault => EnableSendCode ?? true;
    [JsonIgnore] public bool EnableToolbakerOrDefault => EnableToolbaker ?? true;
    [JsonIgnore] public bool EnableAdaptiveBakeOrDefault => EnableAdaptiveBake ?? false;
    [JsonIgnore] public bool EnableUserSkillsOrDefault => EnableUserSkills ?? true;
    [JsonIgnore] public bool IsConfigCorrupt { get; private set; }
    [JsonIgnore] public string? ConfigLoadError { get; private set; }

    /// <summary>
    /// A missing file gives the defaults; an unreadable or invalid one gives the defaults marked
    /// corrupt.
    /// </summary>
    internal static RvtMcpConfig Load(string path)
    {
        if (!File.Exists(path)) return new RvtMcpConfig();
        try
        {
            return JsonConvert.DeserializeObject<RvtMcpConfig>(File.ReadAllText(path)) ?? new RvtMcpConfig();
        }
        catch (Exception ex)
        {
            return new RvtMcpConfig { IsConfigCorrupt = true, ConfigLoadError = ex.Message };
        }
    }

    /// <summary>
    /// Applies the server flags and DALNORIX_ENABLE_USER_SKILLS=0, which win over the file.
    /// </summary>
    internal void ApplyArguments(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--read-only": ReadOnly = true; break;
                case "--disable-send-code": EnableSendCode = false; break;
                case "--disable-user-skills": EnableUserSkills = false; break;
                case "--target" when i + 1 < args.Length: Target = args[++i]; break;
            }
        }
        if (Environment.GetEnvironmentVariable("DALNORIX_ENABLE_USER_SKILLS") == "0") EnableUserSkills = false;
    }
}

internal static class ServerState
{
    internal static RvtMcpConfig? Config { get; set; }

    internal static bool IsReadOnly => Config?.ReadOnlyOrDefault == true;

    /// <summary>
    /// The refusal a guarded command returns on a read-only server, or null when it may run.
    /// </summary>
    internal static string? BlockIfReadOnly(string command) => IsReadOnly
        ? new JObject { ["success"] = false, ["error"] = "READ_ONLY", ["message"] = $"'{command}' is disabled because the server runs with --read-only." }.ToString(Formatting.None)
        : null;
}
