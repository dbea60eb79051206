/*
 * Copies chosen diagnostic fields from a source response into a target response, cloning and
 * capping each one so the attached metadata stays small. Attach drives the flow, reading report
 * captures, target identity, failure and operation receipts, script and task telemetry, a contract
 * hint and dialogs from either the top level or the nested "data" object. Receipts pass through
 * Bound, which trims groups and sample ids, then tries shrinking dialogs, and finally falls back
 * to a whitelisted summary. Compact mode tightens every limit and drops the optional parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Scripting;

namespace RvtMcp.Plugin
{
    public sealed class ResponseSpillDecision
    {
        public bool ShouldSpill { get; set; }
        public bool Automatic { get; set; }
        public ResponseSpillFormat Format { get; set; }
    }

    public sealed class ResponseSpillOutcome
    {
        public bool Spilled { get; set; }
        public bool Automatic { get; set; }
        public object Data { get; set; }
    }

    public static class SafetyResponseMetadata
    {
        /// <summary>
        /// Only target is written. Every source lookup is null-conditional, so a null source
        /// changes nothing, except that compact mode still removes target's task_contract_hint.
        /// </summary>
        public static void Attach(JObject target, JObject source, bool compact = false)
        {
            var capture = source?["_report_capture"] as JObject;
            if (capture != null) target["_report_capture"] = Capture(capture);
            var captures = source?["_report_captures"] as JArray;
            if (captures != null)
            {
                // For example, three captures in compact mode keep one entry and set the truncated
                // flag.
                int maximum = compact ? 1 : 32;
                target["_report_captures"] = new JArray(captures.OfType<JObject>().Take(maximum).Select(Capture));
                if (captures.Count > maximum) target["_report_captures_truncated"] = true;
            }
            // Carries forward a truncation flag that is already set on the source.
            if (source?.Value<bool?>("_report_captures_truncated") == true) target["_report_captures_truncated"] = true;
            if (compact) target.Remove("task_contract_hint");
            // A top-level value wins over one under "data". The same rule applies to failure,
            // operation, script, task and dialogs.
            JObject identity = source?["_target"] as JObject ?? (source?["data"] as JObject)?["_target"] as JObject;
            if (identity != null)
            {
                var copy = new JObject();
                foreach (string name in compact
                    ? new[] { "target_id", "pid", "host_year", "document_id" }
                    : new[] { "target_id", "pid", "host_year", "process_start_utc", "window_title",
                        "document_id", "document_title", "is_family_document" })
                    if (identity[name] != null)
                    {
                        var token = identity[name].DeepClone();
                        // A 600-character window title is cut to 512 characters. Fields other than
                        // the two titles are capped at 128.
                        int limit = name == "window_title" ? 512 : name == "document_title" ? 256 : 128;
                        if (token.Type == JTokenType.String && (token.Value<string>()?.Length ?? 0) > limit)
                            token = new JValue(token.Value<string>().Substring(0, limit));
                        copy[name] = token;
                    }
                target["_target"] = copy;
            }
            foreach (string name in new[] { "_failure", "_operation" })
            {
                JObject value = source?[name] as JObject ?? (source?["data"] as JObject)?[name] as JObject;
                // Failure receipts get a 16 KiB budget and operation receipts get 4 KiB.
                if (value != null) target[name] = Bound(value, name == "_failure" ? 16 * 1024 : 4 * 1024, compact);
            }
            JObject script = source?["_script"] as JObject ?? (source?["data"] as JObject)?["_script"] as JObject;
            JObject task = source?["_task"] as JObject ?? (source?["data"] as JObject)?["_task"] as JObject;
            if (script != null) target["_script"] = ScriptTelemetry.BoundScript(script, compact);
            if (task != null) target["_task"] = ScriptTelemetry.BoundTask(task, compact);
            if (!compact && source?["task_contract_hint"]?.Type == JTokenType.String)
                target["task_contract_hint"] = ScriptTelemetry.Safe(source.Value<string>("task_contract_hint"), 256);
            JObject dialogs = source?["_userDialogs"] as JObject ?? (source?["data"] as JObject)?["_userDialogs"] as JObject;
            // Dialogs are copied whole or not at all. They are dropped in compact mode or when
            // they exceed 8 KiB.
            if (dialogs != null && !compact && Bytes(dialogs) <= 8 * 1024) target["_userDialogs"] = dialogs.DeepClone();
        }

        private static JObject Capture(JObject receipt)
        {
            var copy = new JObject();
            foreach (string name in new[] { "call_id", "client_session", "status" })
                if (receipt[name]?.Type == JTokenType.String)
                    copy[name] = receipt.Value<string>(name).Substring(0, Math.Min(64, receipt.Value<string>(name).Length));
            return copy;
        }

        /// <summary>
        /// Works on a deep clone, so the caller's receipt is left unmodified.
        /// </summary>
        public static JObject Bound(JObject receipt, int budget, bool compact = false)
        {
            var value = (JObject)receipt.DeepClone();
            var groups = value["groups"] as JArray;
            if (groups != null && groups.Count > 20)
            {
                value["groups"] = new JArray(groups.Take(20));
                value["summaryTruncated"] = true;
            }
            if (groups != null)
                foreach (var group in ((JArray)value["groups"]).OfType<JObject>())
                {
                    var ids = group["sampleElementIds"] as JArray;
                    if (ids != null && ids.Count > 20)
                    {
                        group["sampleElementIds"] = new JArray(ids.Take(20));
                        value["summaryTruncated"] = true;
                    }
                }
            // Compact mode always skips straight to the summary fallback.
            if (!compact && Bytes(value) <= budget) return value;
            if (!compact && ShrinkDialogs(value) && Bytes(value) <= budget) return value;

            var outcome = new JObject();
            foreach (string name in new[] { "schemaVersion", "operationId", "hostInstanceId", "incidentIds",
                "modelScopeKey", "action", "execution", "outcome", "mutationApplied", "activeDocumentChanged",
                "gate", "persistence", "complete", "requiresReview", "messageCount", "observationCoverage", "elementIndex" })
                if (value[name] != null) outcome[name] = value[name].DeepClone();
            outcome["summaryTruncated"] = true;
            // The properties are copied to a list first because values are reassigned inside the
            // loop.
            foreach (var property in outcome.Properties().ToList())
            {
                if (property.Value.Type == JTokenType.String && (property.Value.Value<string>()?.Length ?? 0) > 256)
                    property.Value = property.Value.Value<string>().Substring(0, 256);
                if (property.Value is JArray array && array.Count > 20)
                {
                    property.Value = new JArray(array.Take(20));
                    if (property.Name == "incidentIds") outcome["incidentIdsOmitted"] = true;
                }
            }
            // Emptying incidentIds is the last resort. Other fields are not trimmed further, so
            // the result can still exceed the budget.
            if (Bytes(outcome) > budget && outcome["incidentIds"] is JArray)
            {
                outcome["incidentIds"] = new JArray();
                outcome["incidentIdsOmitted"] = true;
            }
            return outcome;
        }

        private static bool ShrinkDialogs(JObject receipt)
        {
            bool changed = false;
            // Covers a top-level dialog and one under blockedBy. It reports a change whenever
            // either exists, even if only the buttons were removed.
            foreach (var dialog in new[] { receipt["dialog"], receipt["blockedBy"]?["dialog"] }.OfType<JObject>())
            {
                dialog.Remove("buttons");
                if (dialog["text"]?.Type == JTokenType.String && (dialog.Value<string>("text")?.Length ?? 0) > 240)
                    dialog["text"] = dialog.Value<string>("text").Substring(0, 228) + " [truncated]";
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Size is measured as compact UTF-8 JSON, so non-ASCII text counts for more bytes than
        /// characters.
        /// </summary>
        private static int Bytes(JToken value) =>
            Encoding.UTF8.GetByteCount(value.ToString(Formatting.None));
    }
}
