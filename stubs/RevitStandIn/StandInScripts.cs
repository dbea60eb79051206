/*
 * Stands in for the add-in's send_code_to_revit handler. A legacy call (no script_protocol) is
 * answered with the echo. A script request is read with the same ScriptWireRequest.Parse and
 * ValidateMetadata the add-in uses (linked from src/Scripting) and answered as Revit would after
 * running the body, from what it received: data hash, resolved modules and script telemetry. In
 * compile-only mode it answers the compile receipt, with the public signatures it reads from each
 * module's code. It runs no C#: an executed body's result is always null.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RvtMcp.Scripting;

namespace RevitStandIn;

public static class StandInScripts
{
    /// <summary>A public member or type declaration line, up to its parameter list or name.</summary>
    static readonly Regex Signature = new(@"\b(public\s+[^;{=]*?(?:\([^)]*\)|\b(?:class|struct|record|interface|enum)\s+\w+))",
        RegexOptions.CultureInvariant);

    public static StandInResult Answer(StandInCall call, StandInHost host)
    {
        if (call.Parameters["script_protocol"] == null) return new StandInResult(StandInModel.Echo(call));
        var metadata = call.Request["script_metadata"] as JObject;
        ScriptWireRequest request;
        try
        {
            request = ScriptWireRequest.Parse(call.Parameters.ToString(Newtonsoft.Json.Formatting.None));
            request.ValidateMetadata(metadata);
        }
        catch (ScriptContractException error) { return StandInResult.Failed(error.ErrorCode + ": " + error.Message); }

        var input = request.Input;
        var script = new JObject();
        foreach (var field in new[] { "logical_call_id", "parent_logical_call_id", "entry_tool", "execution_kind", "usage_context",
                     "script_code_sha256", "module_manifest_hash", "data_hash" })
            script[field] = metadata![field]?.DeepClone();
        script["mode"] = input.CompileOnly ? "compile_only" : "execute";
        script["result_contract"] = input.ResultContract;
        script["script_stage"] = input.CompileOnly ? "compiled" : "invoked";
        script["compile_attempted"] = true;
        script["invoke_started"] = !input.CompileOnly;
        var frame = new JObject
        {
            ["_script"] = script,
            ["_task"] = new JObject { ["contract"] = input.ResultContract, ["status"] = "not_reported" }
        };
        var data = StandInModel.Echo(call);
        data["compiled"] = true;
        data["compile_only"] = input.CompileOnly;
        data["executed"] = !input.CompileOnly;
        data["data_hash"] = input.Data.Hash;
        data["modules"] = new JArray(request.Modules.Select(m => new JObject { ["name"] = m.Name, ["hash"] = m.Hash }));
        if (input.CompileOnly)
        {
            data["compile_host"] = new JObject
            {
                ["identity_basis"] = "loaded_runtime",
                ["runtime_identity"] = ".NET " + Environment.Version,
                ["host_year"] = host.Year,
                ["process_id"] = Environment.ProcessId
            };
            data["module_signatures"] = new JObject(request.Modules.Select(m => new JProperty(m.Name,
                new JArray(Signature.Matches(m.Code).Select(s => Regex.Replace(s.Groups[1].Value.Trim(), @"\s+", " "))))));
        }
        else data["result"] = JValue.CreateNull();
        return new StandInResult(data, Frame: frame);
    }
}
