/*
 * Holds the checked input of one script call: its code, its optional JSON data object, the saved
 * module names it asks for, and its compile-only flag, result contract and usage context.
 * ScriptData parses the data once, keeps it as compact JSON text and carries its SHA-256 hash and
 * UTF-8 size. RequiresCapability tells whether any field departs from a plain legacy code call.
 */
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Server.Prompts;

namespace RvtMcp.Scripting;

public sealed class ScriptInput
{
    static readonly string[] ResultContracts = { "legacy", "task_v1" };
    static readonly string[] UsageContexts = { "project", "test", "unknown" };

    public ScriptInput(string? code, ScriptData? data, IEnumerable<string?>? modules, bool compileOnly,
        string? resultContract, string? usageContext)
    {
        Code = code ?? throw new ScriptContractException(ScriptErrorCodes.InputInvalid, "Script code is required.");
        Data = data ?? ScriptData.Absent;
        Modules = Array.AsReadOnly((modules ?? Enumerable.Empty<string>()).ToArray())!;
        foreach (var name in Modules) ScriptModuleRevision.ValidateName(name);
        CompileOnly = compileOnly;
        if (!ResultContracts.Contains(resultContract, StringComparer.Ordinal))
            throw new ScriptContractException(ScriptErrorCodes.InputInvalid, "result_contract must be legacy or task_v1.");
        if (!UsageContexts.Contains(usageContext, StringComparer.Ordinal))
            throw new ScriptContractException(ScriptErrorCodes.InputInvalid, "usage_context must be project, test or unknown.");
        ResultContract = resultContract!;
        UsageContext = usageContext!;
    }

    public string Code { get; }
    public ScriptData Data { get; }
    public ReadOnlyCollection<string> Modules { get; }
    public bool CompileOnly { get; }
    public string ResultContract { get; }
    public string UsageContext { get; }

    /// <summary>True when the call needs the script protocol: data, modules, compile-only, a
    /// non-legacy contract or a declared usage context.</summary>
    public bool RequiresCapability => Data.IsProvided || Modules.Count > 0 || CompileOnly
        || ResultContract != "legacy" || UsageContext != "unknown";
}

public sealed class ScriptData
{
    public static readonly ScriptData Absent = new(null);

    ScriptData(string? json)
    {
        Json = json;
        ByteCount = ScriptIdentity.Utf8Bytes(json);
        Hash = json == null ? null : UserSkillStore.ComputeSha256Hex(json);
    }

    /// <summary>Compact JSON text of the data object, or null when no data was given.</summary>
    public string? Json { get; }
    public bool IsProvided => Json != null;
    /// <summary>SHA-256 (lowercase hex) of the UTF-8 bytes of Json; null when absent.</summary>
    public string? Hash { get; }
    public long ByteCount { get; }

    /// <summary>
    /// Null text or the JSON literal null give Absent. Anything else must be one JSON object with
    /// no duplicate keys, nested at most ScriptLimits.JsonDepth deep; raw text is capped at
    /// RawDataBytes and the compact form at DataBytes.
    /// </summary>
    public static ScriptData FromJson(string? json)
    {
        if (json == null) return Absent;
        if (ScriptIdentity.Utf8Bytes(json) > ScriptLimits.RawDataBytes)
            throw new ScriptContractException(ScriptErrorCodes.DataTooLarge, "Script data exceeds its size limit.");
        JToken token;
        try
        {
            using var reader = new JsonTextReader(new StringReader(json))
            {
                DateParseHandling = DateParseHandling.None,
                MaxDepth = ScriptLimits.JsonDepth
            };
            token = JToken.ReadFrom(reader, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                CommentHandling = CommentHandling.Ignore
            });
            if (reader.Read())
                throw new ScriptContractException(ScriptErrorCodes.InputInvalid, "Script data must be a single JSON value.");
        }
        catch (JsonException)
        {
            throw new ScriptContractException(ScriptErrorCodes.InputInvalid, "Script data must be valid JSON.");
        }
        if (token.Type == JTokenType.Null) return Absent;
        if (token is not JObject)
            throw new ScriptContractException(ScriptErrorCodes.InputInvalid, "Script data must be a JSON object.");
        var data = new ScriptData(token.ToString(Formatting.None));
        if (data.ByteCount > ScriptLimits.DataBytes)
            throw new ScriptContractException(ScriptErrorCodes.DataTooLarge, "Script data exceeds its size limit.");
        return data;
    }
}
