/*
 * Shrinks a tool reply's JSON object in place until the serialized CallToolResult is at most limit
 * UTF-8 bytes, removing optional content in a fixed order and re-measuring after each step. The
 * caller's object is changed, not copied. It first bounds task and script telemetry and trims
 * incident ids and report captures. It then drops the change and history collections, strips
 * optional safety fields and shortens error text. Script-only extras go last. If nothing removable
 * is left and the reply still does not fit, it throws rather than return an oversized reply.
 */
using Newtonsoft.Json.Linq;
using RvtMcp.Scripting;
using System.Text;
using Mcp = ModelContextProtocol;

namespace RvtMcp.Server;

internal static class McpSafetyResponseCompactor
{
    internal static Mcp.Protocol.CallToolResult Fit(JObject data, bool failed, int limit)
    {
        // Rebuilds the result from data on every call, so each check sees all removals made so
        // far.
        Mcp.Protocol.CallToolResult Result()
        {
            return new Mcp.Protocol.CallToolResult
            {
                Content = new[] { new Mcp.Protocol.TextContentBlock { Text = data.ToString(Newtonsoft.Json.Formatting.None) } },
                IsError = failed
            };
        }
        bool Fits() { return Encoding.UTF8.GetByteCount(RuntimeToolFilter.Serialize(Result())) <= limit; }
        if (Fits()) return Result();
        // Bound dynamic collections before field classes so nested code/error strings
        // cannot keep monopolising the wrapper.
        var task = data["_task"] as JObject;
        if (task != null) data["_task"] = ScriptTelemetry.BoundTask(task, true);
        var script = data["_script"] as JObject;
        if (script != null) data["_script"] = ScriptTelemetry.BoundScript(script, true);
        data.Remove("task_contract_hint");
        var failure = data["_failure"] as JObject;
        var operation = data["_operation"] as JObject;
        var incidents = failure?["incidentIds"] as JArray;
        if (incidents != null)
        {
            // Ids are removed from the end, so the earliest survive; the omitted flag itself adds
            // a few bytes that later removals must cover.
            while (incidents.Count > 0 && !Fits()) { failure!["incidentIdsOmitted"] = true; incidents.RemoveAt(incidents.Count - 1); }
            // An emptied array is dropped rather than left as an empty list.
            if (incidents.Count == 0) failure!.Remove("incidentIds");
        }
        if (!Fits())
        {
            var captures = data["_report_captures"] as JArray;
            if (captures != null)
            {
                // Set as soon as captures must be trimmed, even if only one entry is removed.
                data["_report_captures_truncated"] = true;
                while (captures.Count > 0 && !Fits()) captures.RemoveAt(captures.Count - 1);
                if (captures.Count == 0) data.Remove("_report_captures");
            }
        }
        foreach (var collection in new[] { "_changes", "_history" })
        {
            // The size is checked before each removal, so _history is dropped only if removing
            // _changes was not enough.
            if (Fits()) return Result();
            data.Remove(collection);
        }
        if (!Fits() && data["_report_capture"] != null)
        {
            data.Remove("_report_capture");
            data["_report_captures_truncated"] = true;
        }
        // Each later action removes one optional safety field.
        foreach (var field in new[] { "hostInstanceId", "schemaVersion", "messageCount", "observationCoverage", "modelScopeKey", "requiresReview", "warningPolicy", "elementIndex", "summaryTruncated" })
        {
            // Each field is removed from both the failure and the operation object in one step, so
            // they shrink together.
            if (Fits()) return Result(); failure?.Remove(field); operation?.Remove(field);
        }
        // The failure copy of operationId is dropped only when it duplicates the operation's, so
        // the id stays in the reply.
        if (!Fits() && operation?["operationId"] != null && JToken.DeepEquals(failure?["operationId"], operation["operationId"])) failure!.Remove("operationId");
        if (!Fits()) failure?.Remove("mutationApplied");
        if (!Fits() && data["error"]?.Type == JTokenType.String)
        {
            var text = data.Value<string>("error")!;
            var cut = text.IndexOfAny(new[] { ':', '\r', '\n' });
            // The text is cut at the first colon or line break and capped at 128 characters, so
            // "Timeout: waited 30s" becomes "Timeout".
            data["error"] = text.Substring(0, Math.Min(cut < 0 ? text.Length : cut, 128));
        }
        if (!Fits()) data.Remove("error");
        if (!Fits()) data.Remove("response_compacted");
        if (!Fits()) { var target = data["target"] as JObject; target?.Remove("summaryTruncated"); }
        if (!Fits())
        {
            var taskError = data["_task"]?["error"] as JObject;
            if (taskError?["code"]?.Type == JTokenType.String)
            {
                var code = taskError.Value<string>("code") ?? "";
                // Halves the code on each pass until it fits or is one character long: a
                // 10-character code becomes 5, then 2, then 1.
                while (!Fits() && code.Length > 1) { code = code.Substring(0, code.Length / 2); taskError["code"] = code; taskError["code_truncated"] = true; }
            }
        }
        var compactScript = data["_script"] as JObject;
        // These steps run only when a _script object exists; otherwise control goes straight to
        // the final check.
        if (compactScript != null)
        {
            foreach (var optionalField in new[] { "script_stage", "compile_attempted", "invoke_started" })
            {
                if (Fits()) return Result();
                compactScript.Remove(optionalField);
            }
            if (!Fits()) { var target = data["_target"] as JObject; target?.Remove("target_id"); }
            if (!Fits() && JToken.DeepEquals(failure?["action"], operation?["outcome"])) failure?.Remove("action");
            if (!Fits()) { var compactTask = data["_task"] as JObject; compactTask?.Remove("contract"); }
            // The error is first replaced with a small omitted marker, and the whole error is
            // removed only if the reply still does not fit.
            if (!Fits() && data["_task"]?["error"] != null) data["_task"]!["error"] = new JObject { ["omitted"] = true };
            if (!Fits()) { var target = data["_target"] as JObject; target?.Remove("host_year"); }
            if (!Fits()) { var compactTask = data["_task"] as JObject; compactTask?.Remove("error"); }
        }
        if (!Fits()) throw new InvalidOperationException("The response cap cannot fit the operation safety receipt. Inspect the model; do not retry the operation.");
        return Result();
    }
}
