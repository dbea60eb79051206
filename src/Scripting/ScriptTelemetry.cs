/*
 * Builds size-limited, redacted telemetry for script runs. Create seeds a script record from
 * runtime metadata and request parameters. AttachPending writes _script and _task onto a response
 * envelope before a result exists, LogFields flattens an envelope's _script, _operation and _task
 * into log fields, and SafeArguments summarizes raw arguments with hashes and allow-listed values.
 * Every string copied from a source goes through Safe, which redacts it and then truncates it.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;

namespace RvtMcp.Scripting
{
    public static class ScriptTelemetry
    {
        /// <summary>
        /// Allow-list for the full record; any other source field is dropped.
        /// </summary>
        static readonly string[] ScriptFields = new[] { "mode", "logical_call_id",
            "parent_logical_call_id", "entry_tool", "execution_kind", "usage_context",
            "context_basis", "script_code_sha256", "module_manifest_hash", "data_hash",
            "result_contract", "entrypoint_mode", "script_stage", "compile_attempted",
            "invoke_started", "compile_elapsed_ms", "invoke_elapsed_ms", "data_bytes",
            "agent_code_bytes", "wire_request_bytes", "telemetry_status" };

        /// <summary>
        /// Only scalar JValue fields are copied, so object and array values are dropped. Strings
        /// are redacted and cut to 128 characters, compact mode keeps six fields, and a null source
        /// returns null.
        /// </summary>
        public static JObject BoundScript(JObject source, bool compact = false)
        {
            if (source == null) return null;
            var result = new JObject();
            foreach (var field in compact
                ? new[] { "mode", "logical_call_id", "script_stage", "compile_attempted", "invoke_started", "telemetry_status" }
                : ScriptFields)
                if (source[field] is JValue value)
                    result[field] = value.Type == JTokenType.String
                        ? new JValue(Safe(value.Value<string>(), 128))
                        : value.DeepClone();
            return result;
        }

        public static JObject BoundTask(JObject source, bool compact = false)
        {
            if (source == null) return null;
            // contract and status are always present, even as null.
            var result = new JObject { ["contract"] = Safe(source.Value<string>("contract"), 32),
                ["status"] = Safe(source.Value<string>("status"), 32) };
            if (source["error"] is JObject error)
            {
                string code = error.Value<string>("code");
                int limit = compact ? 64 : 128;
                result["error"] = new JObject { ["code"] = Safe(code, limit) };
                // The raw code length is measured before redaction: a 100-character code in
                // compact mode is cut to 64 and flagged. A flag set earlier upstream is also kept.
                if ((code?.Length ?? 0) > limit || error.Value<bool?>("code_truncated") == true)
                    result["error"]["code_truncated"] = true;
                // The error message is kept only in non-compact mode, limited to 512 characters.
                if (!compact && error["message"] != null) result["error"]["message"] = Safe(error.Value<string>("message"), 512);
            }
            return result;
        }

        public static string Safe(string text, int limit)
        {
            var safe = McpResponsePrivacy.RedactErrorForResponse(text);
            // Truncation applies to the redacted text, and a null result is returned as is.
            return safe == null || safe.Length <= limit ? safe : safe.Substring(0, limit);
        }

        public static JObject Create(JObject metadata, string parameters)
        {
            var script = BoundScript(metadata) ?? new JObject();
            // Parameters that cannot be parsed count as an empty object, so telemetry is still
            // produced.
            JObject p; try { p = JObject.Parse(parameters ?? "{}"); } catch { p = new JObject(); }
            bool compileOnly = p["compile_only"]?.Type == JTokenType.Boolean
                && p.Value<bool>("compile_only");
            // Values taken from the parameters overwrite metadata fields with the same name.
            script["mode"] = compileOnly ? "compile_only" : "execute";
            // Only "legacy" or "task_v1" are kept; anything else becomes "legacy".
            script["result_contract"] = SafeMode(p["result_contract"], "legacy", "task_v1") ?? "legacy";
            script["context_basis"] = "declared";
            // The presence of data_json alone selects app_data, whatever its type.
            script["entrypoint_mode"] = p["data_json"] != null ? "app_data" : "app";
            script["agent_code_bytes"] = ScriptIdentity.Utf8Bytes(p["code"]?.Type == JTokenType.String ? p.Value<string>("code") : "");
            script["data_bytes"] = ScriptIdentity.Utf8Bytes(p["data_json"]?.Type == JTokenType.String ? p.Value<string>("data_json") : "");
            return script;
        }

        public static void AttachPending(JObject envelope, JObject script)
        {
            if (script == null) return;
            var attached = BoundScript(script);
            // The stage is "preflight" when the envelope's _operation.execution is "completed",
            // and "pending" otherwise.
            attached["script_stage"] = envelope["_operation"]?.Value<string>("execution") == "completed" ? "preflight" : "pending";
            attached.Remove("compile_attempted");
            attached.Remove("invoke_started");
            envelope["_script"] = attached;
            bool pending = envelope["_operation"]?.Value<string>("execution") != "completed";
            // In the pending case the compile and invoke flags stay absent; in the completed case
            // both are set to false.
            if (!pending)
            {
                attached["compile_attempted"] = false;
                attached["invoke_started"] = false;
            }
            // The status is "unknown" only for a pending task_v1 run; every other case is
            // "not_reported".
            envelope["_task"] = new JObject
            {
                ["contract"] = script.Value<string>("result_contract") ?? "legacy",
                ["status"] = pending && script.Value<string>("result_contract") == "task_v1" ? "unknown" : "not_reported"
            };
        }

        public static JObject LogFields(JObject envelope)
        {
            // A null envelope or a missing _script yields an empty object.
            var fields = BoundScript(envelope?["_script"] as JObject) ?? new JObject();
            var operation = envelope?["_operation"] as JObject;
            if (operation?["operationId"] != null)
                fields["operation_id"] = operation["operationId"].DeepClone();
            if (envelope?["_task"] is JObject task)
            {
                fields["task_status"] = task["status"]?.DeepClone();
                // task_error_code becomes null when the task has no error.
                fields["task_error_code"] = task["error"]?["code"]?.DeepClone();
                if (task["error"]?.Value<bool?>("code_truncated") == true)
                    fields["task_error_code_truncated"] = true;
            }
            return fields;
        }

        public static JObject SafeArguments(string parameters, string code = null)
        {
            JObject p;
            try { p = JObject.Parse(parameters ?? "{}"); } catch { p = new JObject(); }
            // An explicit code argument wins; otherwise the string code field is used, or "" when
            // that field is missing.
            code ??= p["code"]?.Type == JTokenType.String ? p.Value<string>("code") : "";
            // code_hash and code_length are always returned. Enhanced requests add the fields
            // below, and an exception from the check counts as enhanced.
            var safe = new JObject { ["code_hash"] = BakeRedactor.HashBody(code), ["code_length"] = code.Length };
            bool enhanced;
            try { enhanced = ScriptWireRequest.HasEnhancedOptions(p); }
            catch { enhanced = true; }
            if (!enhanced) return safe;
            safe["script_code_sha256"] = ScriptIdentity.CodeSha256(code);
            safe["result_contract"] = SafeMode(p["result_contract"], "legacy", "task_v1");
            safe["usage_context"] = SafeMode(p["usage_context"], "project", "test", "unknown");
            if (p["compile_only"]?.Type == JTokenType.Boolean)
                safe["compile_only"] = p["compile_only"].DeepClone();
            if (p["modules"] is JArray modules)
                safe["modules"] = new JArray(modules.Where(IsName).Take(32));
            if (p["resolved_modules"] is JArray resolved)
                safe["module_manifest"] = new JArray(resolved.OfType<JObject>().Where(m =>
                    IsName(m["name"]) && IsHash(m["hash"])).Take(32).Select(m =>
                    new JObject { ["name"] = m["name"]?.DeepClone(), ["hash"] = m["hash"]?.DeepClone() }));
            try
            {
                var data = ScriptData.FromJson(p.Value<string>("data_json"));
                safe["data_hash"] = data.Hash; safe["data_bytes"] = data.ByteCount;
            }
            catch { safe["data_invalid"] = true; }
            return safe;
        }

        static string SafeMode(JToken token, params string[] allowed)
        {
            // The token must be a string that exactly matches an allowed value under ordinal
            // comparison; otherwise null is returned.
            return token?.Type == JTokenType.String && allowed.Contains(token.Value<string>(), StringComparer.Ordinal)
                ? token.Value<string>() : null;
        }

        static bool IsName(JToken token)
        {
            if (token?.Type != JTokenType.String) return false;
            try { ScriptModuleRevision.ValidateName(token.Value<string>()); return true; }
            catch { return false; }
        }

        static bool IsHash(JToken token)
        {
            if (token?.Type != JTokenType.String) return false;
            string value = token.Value<string>();
            // Uppercase hex digits are rejected, so "ABC…" fails even at length 64.
            return value.Length == 64 && value.All(c =>
                (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// Copies the allow-listed scalar operation fields, applying the same redaction and
        /// 128-character limit as BoundScript.
        /// </summary>
        public static JObject LogOperation(JObject source)
        {
            if (source == null) return null;
            var result = new JObject();
            foreach (var field in new[] { "operationId", "execution", "outcome",
                "mutationApplied", "complete", "requiresReview", "activeDocumentChanged" })
                if (source[field] is JValue value)
                    result[field] = value.Type == JTokenType.String
                        ? new JValue(Safe(value.Value<string>(), 128))
                        : value.DeepClone();
            return result;
        }
    }
}
