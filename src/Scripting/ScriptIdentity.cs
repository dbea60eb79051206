/*
 * SHA-256 identities of script inputs (code, data, module manifests) and the runtime metadata a
 * script call carries to Revit, so that the plugin can check that what it runs is what was sent;
 * ScriptProtocol.Describe sums up the protocol version and limits for health reports.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using RvtMcp.Server.Prompts;

namespace RvtMcp.Scripting;

public static class ScriptIdentity
{
    /// <summary>UTF-8 byte count; null counts as empty.</summary>
    public static long Utf8Bytes(string? text) => text == null ? 0 : Encoding.UTF8.GetByteCount(text);

    /// <summary>Lowercase hex SHA-256 of the code's UTF-8 bytes; null hashes as empty.</summary>
    public static string CodeSha256(string? code) => UserSkillStore.ComputeSha256Hex(code ?? "");

    /// <summary>
    /// Hash over the entries in the given order, each as name, revision hash and requirements;
    /// an empty manifest has a hash too.
    /// </summary>
    public static string ManifestHash(IEnumerable<ScriptModuleManifestEntry> entries) =>
        UserSkillStore.ComputeSha256Hex(new JArray("manifest", ScriptLimits.IdentityVersion,
            new JArray((entries ?? Enumerable.Empty<ScriptModuleManifestEntry>()).Select(e =>
                new JArray(e.Name, e.Hash, new JArray(e.Requires))))).ToString(Newtonsoft.Json.Formatting.None));
}

/// <summary>
/// Identity of one script call as sent to Revit. CodeSha256 is fixed by the code; the other fields
/// are set by whoever builds the call (ScriptWireRequest.Metadata, the module save).
/// </summary>
public sealed class ScriptRuntimeMetadata
{
    public ScriptRuntimeMetadata(string code) => CodeSha256 = ScriptIdentity.CodeSha256(code);

    public string? LogicalCallId { get; set; }
    public string? ParentLogicalCallId { get; set; }
    public string? EntryTool { get; set; }
    public string? ExecutionKind { get; set; }
    public string? UsageContext { get; set; }
    public string? ModuleManifestHash { get; set; }
    public string? DataHash { get; set; }
    public string CodeSha256 { get; }

    /// <summary>The wire form, with the field names ScriptWireRequest.ValidateMetadata reads.</summary>
    public JObject ToJson() => new()
    {
        ["script_protocol"] = ScriptLimits.ProtocolVersion,
        ["logical_call_id"] = LogicalCallId,
        ["parent_logical_call_id"] = ParentLogicalCallId,
        ["entry_tool"] = EntryTool,
        ["execution_kind"] = ExecutionKind,
        ["usage_context"] = UsageContext,
        ["script_code_sha256"] = CodeSha256,
        ["module_manifest_hash"] = ModuleManifestHash,
        ["data_hash"] = DataHash
    };
}

public static class ScriptProtocol
{
    /// <summary>What this server speaks of the script protocol: versions, hash and limits.</summary>
    public static JObject Describe() => new()
    {
        ["protocol_version"] = ScriptLimits.ProtocolVersion,
        ["identity_version"] = ScriptLimits.IdentityVersion,
        ["hash"] = "sha256",
        ["limits"] = new JObject
        {
            ["data_bytes"] = ScriptLimits.DataBytes,
            ["raw_data_bytes"] = ScriptLimits.RawDataBytes,
            ["module_bytes"] = ScriptLimits.ModuleBytes,
            ["module_count"] = ScriptLimits.ModuleCount,
            ["resolved_module_bytes"] = ScriptLimits.ResolvedModuleBytes,
            ["dependency_depth"] = ScriptLimits.DependencyDepth,
            ["json_depth"] = ScriptLimits.JsonDepth,
            ["wire_bytes"] = ScriptLimits.WireBytes
        }
    };
}
