/*
 * Turns a send-code tool call into a script request for Revit, checking the arguments first.
 * SendCodeTools wraps its bound parameters in a ScriptInput and passes it to
 * SendCodeCore.SendAsync. SendAsync either forwards only the code, or resolves any named saved
 * modules from the store opened by StoreFactory and sends the full wire request with its metadata.
 * ReadArguments and ValidateOriginalRequest work on raw JSON instead: the first enforces argument
 * types, and the second rejects requests that nest too deep or repeat a key. Most failures come
 * back as Error text rather than as exceptions.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Immutable;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ModelContextProtocol.Server;
using RvtMcp.Plugin;
using RvtMcp.Scripting;

namespace RvtMcp.Server;

internal static class SendCodeCore
{
    /// <summary>
    /// The optional argument keys that ReadArguments reads besides code.
    /// </summary>
    internal static readonly string[] EnhancedArguments = [
        "data", "modules", "compile_only", "result_contract", "usage_context"];
    /// <summary>
    /// A null request passes without checks. Otherwise the node is serialized and reparsed, so
    /// JsonDocument.Parse throws a JsonException on nesting deeper than 68 levels before Validate
    /// looks for duplicate keys.
    /// </summary>
    internal static void ValidateOriginalRequest(JsonNode? parameters)
    {
        if (parameters is null) return;
        // The document is disposed when the method returns, so Validate must finish with
        // RootElement before that point.
        using var document = JsonDocument.Parse(
            parameters.ToJsonString(), new JsonDocumentOptions { MaxDepth = 68 });
        Validate(document.RootElement);
    }

    internal static ScriptInput ReadArguments(
        IDictionary<string, JsonElement> arguments)
    {
        // Any present data value, including a JSON null, goes to ScriptData.FromJson as raw text;
        // only a missing key gives ScriptData.Absent.
        var data = arguments.TryGetValue("data", out var dataValue)
            ? ScriptData.FromJson(dataValue.GetRawText())
            : ScriptData.Absent;
        var modules = Array.Empty<string>();
        // A missing or null modules value leaves the empty array. Anything else must be an array
        // of strings, so ["a", 1] or a single string is rejected.
        if (arguments.TryGetValue("modules", out var moduleValue) &&
            moduleValue.ValueKind != JsonValueKind.Null)
        {
            if (moduleValue.ValueKind != JsonValueKind.Array ||
                moduleValue.EnumerateArray()
                    .Any(m => m.ValueKind != JsonValueKind.String))
                throw new ScriptContractException(
                    "SCRIPT_INPUT_INVALID",
                    "Modules must be a string array.");
            modules = moduleValue.EnumerateArray()
                .Select(m => m.GetString()!).ToArray();
        }
        var compileOnly = false;
        if (arguments.TryGetValue("compile_only", out var compileValue))
        {
            // Unlike modules, a JSON null is rejected here; only true or false pass.
            if (compileValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new ScriptContractException(
                    "SCRIPT_INPUT_INVALID",
                    "compile_only must be a boolean.");
            compileOnly = compileValue.GetBoolean();
        }
        // code has no fallback, so a missing code key yields null. A missing result_contract
        // becomes legacy and a missing usage_context becomes unknown, while a present non-string
        // value for any of them throws through ReadString.
        return new ScriptInput(
            ReadString(arguments, "code"), data, modules, compileOnly,
            ReadString(arguments, "result_contract", "legacy") ?? "legacy",
            ReadString(arguments, "usage_context", "unknown") ?? "unknown");
    }

    /// <summary>
    /// A missing key returns the fallback, but a present value must be a JSON string, so an
    /// explicit null throws SCRIPT_INPUT_INVALID instead of falling back.
    /// </summary>
    static string? ReadString(IDictionary<string, JsonElement> arguments,
        string key, string? fallback = null)
    {
        if (!arguments.TryGetValue(key, out var value)) return fallback;
        if (value.ValueKind != JsonValueKind.String)
            throw new ScriptContractException(
                "SCRIPT_INPUT_INVALID",
                "Script argument requires a string: " + key);
        return value.GetString();
    }

    internal static async Task<string> SendAsync(ScriptInput input,
        IReadOnlyList<ScriptModuleRevision>? modules = null)
    {
        // When the input reports no capability requirement, only the code is sent. This call sits
        // outside the try, so its exceptions reach the caller.
        if (!input.RequiresCapability)
            return await ToolGateway.CallAsync("send_code_to_revit",
                new { code = input.Code });
        try
        {
            // Modules are looked up in the store only when the caller passed no resolved
            // revisions, and the store is opened and disposed just for that lookup.
            if (modules is null && input.Modules.Count > 0)
            {
                using var db = StoreFactory();
                modules = new RvtMcp.Server.Bake.CodeModuleStore(db)
                    .Resolve(input.Modules).Modules;
            }
            var response = await SendResolvedAsync(input, modules);
            return response.ToString(Formatting.Indented);
        }
        catch (ScriptContractException error)
        {
            // A contract error keeps its error code in the returned text; any other exception is
            // reduced to its message.
            return $"Error: {error.ErrorCode}: {error.Message}";
        }
        catch (Exception error) { return $"Error: {error.Message}"; }
    }

    /// <summary>
    /// Explicit metadata replaces the request's own metadata. Exceptions are not caught here, so
    /// callers other than SendAsync must handle them.
    /// </summary>
    internal static Task<JObject> SendResolvedAsync(ScriptInput input,
        IReadOnlyList<ScriptModuleRevision>? modules,
        ScriptRuntimeMetadata? metadata = null)
    {
        var request = new ScriptWireRequest(input, modules);
        return ToolGateway.SendToRevit("send_code_to_revit",
            request.Parameters(), metadata: metadata ?? request.Metadata());
    }

    /// <summary>Redacted identity-only log metadata (no code body).</summary>
    internal static string SafeLogArguments(ScriptInput input) => new JObject {
        ["code_hash"] = BakeRedactor.HashBody(input.Code),
        ["code_length"] = input.Code.Length,
        ["script_code_sha256"] = ScriptIdentity.CodeSha256(input.Code),
        ["data_hash"] = input.Data.Hash,
        ["data_bytes"] = input.Data.ByteCount,
        ["modules"] = new JArray(input.Modules),
        ["result_contract"] = input.ResultContract,
        ["usage_context"] = input.UsageContext
    }.ToString(Formatting.None);

    /// <summary>
    /// This is a settable static, so assigning it changes which BakeDb every later module lookup
    /// opens; each lookup gets a new instance, which SendAsync disposes.
    /// </summary>
    internal static Func<RvtMcp.Server.Bake.BakeDb> StoreFactory = () => new RvtMcp.Server.Bake.BakeDb(new RvtMcp.Server.Bake.BakePaths());
    /// <summary>
    /// Walks objects and arrays recursively and ignores scalars. Names are compared ordinally, so
    /// {"a":1,"a":2} throws even inside an array, while "a" and "A" count as different names. When
    /// called through ValidateOriginalRequest, the parse depth limit bounds the recursion.
    /// </summary>
    internal static void Validate(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new ScriptContractException(
                        "SCRIPT_INPUT_INVALID",
                        "Duplicate script request properties are not allowed.");
                Validate(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) Validate(item);
    }
}

[McpServerToolType, Toolset("meta")]
public class SendCodeTools
{
    /// <summary>
    /// Serves as the code parameter's description, so this is the text clients see about script
    /// shape, globals and imports.
    /// </summary>
    const string CodeDescription = "C# body with return (no closing }) and optional helper types, or full public static McpDynamicScript.Run(UIApplication[, JObject]). Body globals: UIApplication app, nullable UIDocument uidoc and Document doc (null at Revit Home), plus JObject data when supplied. Return JSON-safe DTOs, never raw Revit API objects. Body imports: System, System.Linq, System.Collections.Generic, Autodesk.Revit.DB (+ Architecture, Electrical, Mechanical, Plumbing, Structure), Autodesk.Revit.UI; plus Newtonsoft.Json.Linq with data and RvtMcp.Plugin with result_contract=task_v1. Full source should declare its own usings. Wrap writes in Transaction/StairsEditScope with RvtMcp.Plugin.SafeFailuresPreprocessor: unapproved failures roll back that transaction, not earlier commits or file writes. Use revit_describe_api to inspect Revit API types.";
    [McpServerTool(Name = "revit_send_code_to_revit")]
    [Description("Full-trust C# on Revit's UI thread; prefer typed tools and confirm edits. Hidden by --read-only or --disable-send-code. Call revit_survey_change_impact before editing existing elements and read back the result. Use SafeFailuresPreprocessor for writes; see code for context. Use data, modules and compile_only. Inspect _task/_operation/_failure before retrying. Output over ~700 KiB auto-spills to a local file (36 h default); never rerun writes to recover it.")]
    public static async Task<string> SendCodeToRevit(
        [Description(CodeDescription)] string code,
        [Description("Optional JSON object bound as JObject data for literals, coordinates, and lists so code stays reusable.")]
        Dictionary<string, JsonElement>? data = null,
        [Description("Optional saved code-module names (from revit_list_code_modules) compiled alongside the script for shared helpers.")] string[]? modules = null,
        [Description("Validate syntax and compilation without executing against Revit (default false).")] bool compile_only = false,
        [Description("legacy (default) or task_v1 (uses McpTaskResult.Pass/Fail structured contract).")] string result_contract = "legacy",
        [Description("Execution context label for diagnostics: project, test, or unknown (default unknown).")] string usage_context = "unknown")
    {
        try
        {
            // The bound data dictionary is serialized back to JSON text so ScriptData gets the
            // same raw form that ReadArguments passes, and a null dictionary passes null.
            // ScriptInput is built directly from the bound parameters, without ReadArguments or
            // ValidateOriginalRequest. Only contract errors are caught here, because SendAsync
            // turns failures inside its own try into text.
            return await SendCodeCore.SendAsync(new ScriptInput(
            code,ScriptData.FromJson(data is null ? null : System.Text.Json.JsonSerializer.Serialize(data)),
            modules, compile_only, result_contract, usage_context));
        }
        catch (ScriptContractException error)
        {
            return $"Error: {error.ErrorCode}: {error.Message}";
        }
    }
}
