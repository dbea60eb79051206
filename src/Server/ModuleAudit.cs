/*
 * Checks the JSON kinds of arguments given to the three module tools and builds log copies that
 * never hold script bodies. Arguments are rebuilt from a fixed set of fields: code is replaced by
 * two hashes and its length, name is kept only if it passes validation, and include_code is kept
 * as given. In results, each module's code is removed. Both redactors swallow parse errors and
 * return a fixed marker.
 */
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Scripting;

namespace RvtMcp.Server;

internal static class CodeModuleAudit
{
    /// <summary>
    /// The comparison is exact and case-sensitive.
    /// </summary>
    internal static bool IsTool(string tool) =>
        tool == "save_code_module" || tool == "list_code_modules"
        || tool == "delete_code_module";

    internal static void ValidateArguments(string tool, IDictionary<string, JsonElement> arguments)
    {
        // Null arguments act as an empty set, and names not listed below pass unchecked.
        foreach (var (name, value) in arguments ?? new Dictionary<string, JsonElement>()) {
            // Arm order matters: the guarded expected_hash arm comes first, so save_code_module
            // accepts null while other tools require a string.
            bool valid = name switch {
                "requires" => value.ValueKind is JsonValueKind.Null
                    || (value.ValueKind is JsonValueKind.Array
                        && value.EnumerateArray().All(v => v.ValueKind is JsonValueKind.String)),
                "include_code" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "start_index" or "limit" => value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out _),
                "expected_hash" when tool == "save_code_module" =>
                    value.ValueKind is JsonValueKind.Null or JsonValueKind.String,
                "name" or "code" or "description" or "expected_hash" or "name_filter" =>
                    value.ValueKind is JsonValueKind.String,
                _ => true,
            };
            // The first bad argument stops the loop and is named in the error.
            if (!valid) throw new ScriptContractException("SCRIPT_INPUT_INVALID", $"Invalid module argument type: {name}");
        }
    }

    internal static string SafeArguments(string json) {
        // The marker is set first, so unparseable input still yields
        // {"module_arguments_redacted":true}.
        var safe = new JObject { ["module_arguments_redacted"] = true };
        try {
            var source = JObject.Parse(json ?? "{}");
            // Code that is not a string, such as a number, is dropped with no hash.
            string? code = source["code"]?.Type == JTokenType.String ? source.Value<string>("code") : null;
            if (code is not null) {
                safe["code_hash"] = BakeRedactor.HashBody(code);
                safe["code_length"] = code.Length;
                safe["script_code_sha256"] = ScriptIdentity.CodeSha256(code);
            }
            if (source["name"]?.Type == JTokenType.String) {
                try {
                    // An invalid name is silently left out.
                    ScriptModuleRevision.ValidateName(source.Value<string>("name"));
                    safe["name"] = source["name"]!.DeepClone();
                } catch { }
            }
            if (source["include_code"]?.Type == JTokenType.Boolean)
                safe["include_code"] = source["include_code"]!.DeepClone();
        } catch { }
        return safe.ToString(Formatting.None);
    }

    internal static string? SafeResult(string? json) {
        if (json is null) return null;
        try {
            var result = JObject.Parse(json);
            // Only objects in a top-level modules array are scrubbed, and code_omitted is added
            // only where code was actually removed.
            if (result["modules"] is JArray modules) {
                foreach (var module in modules.OfType<JObject>())
                    if (module.Remove("code")) module["code_omitted"] = true;
            }
            return result.ToString(Formatting.None);
        } catch { return "{\"module_result_omitted\":true}"; }
    }
}

internal sealed class ModuleValidationException : Exception
{
    internal JObject Receipt { get; }
    internal ModuleValidationException(string error, JObject receipt) : base(error) => Receipt = receipt;
}
