/*
 * Keeps an in-memory list of at most twenty operations, each keyed by operation id and holding the
 * task that will produce its JSON reply. Remember registers a task. Attach later picks up to three
 * tasks that completed successfully and were not yet reported, marks them delivered and adds
 * summaries to an outgoing response; Return clears that mark if the response is not sent.
 * MarkRead, ExecutionOf, FinalData and Status look up a single entry. All list access goes through
 * one lock, while parsing results happens outside it on entries already fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server
{
    /// <summary>
    /// Bridge-independent continuity memory: the gateway remembers which operations ITS OWN session forwarded,
    /// so requests lost at a death point can be recovered even while the bridge is not running.
    /// Entries live in server memory and are bounded; they are not durable across server restarts.
    /// </summary>
    internal sealed class PreviousOperationTracker
    {
        /// <summary>
        /// Attach adds at most this many summaries to one response; further completed entries wait
        /// for later responses.
        /// </summary>
        internal const int MaxPerResponse = 3;
        internal const int MaxTracked = 20;
        /// <summary>
        /// Byte limit on compact UTF-8 JSON. Data payloads and user-dialog blocks above it are
        /// replaced with an omission marker.
        /// </summary>
        internal const int MaxDataBytes = 8192;

        private sealed class Entry
        {
            internal string OperationId;
            internal string Tool;
            /// <summary>
            /// Its result string is parsed as a JSON object with fields such as "success", "error",
            /// "data" and "_operation"; a result that cannot be parsed as an object is treated as
            /// an empty object or null, depending on the caller.
            /// </summary>
            internal Task<string> Execution;
            /// <summary>
            /// Status reports this label as "execution" while the task is still running.
            /// </summary>
            internal string PendingExecution;
            /// <summary>
            /// Only adds the re-run hint to the omission reason when data is too large.
            /// </summary>
            internal bool IsRead;
            internal GatewayPendingRequest Pending;
            /// <summary>
            /// Set once the result has been reported. Attach skips delivered entries, and eviction
            /// prefers them.
            /// </summary>
            internal bool Delivered;
        }

        private readonly object _gate = new object();
        private readonly List<Entry> _entries = new List<Entry>();

        internal void Remember(string operationId, string tool, Task<string> execution,
            string pendingExecution = "running", bool isRead = false, GatewayPendingRequest pending = null)
        {
            // A missing id or task is ignored silently, so later lookups for that id return null.
            if (string.IsNullOrEmpty(operationId) || execution == null)
                return;
            lock (_gate)
            {
                // A duplicate id keeps the first task and drops the new one.
                if (_entries.Any(e => e.OperationId == operationId))
                    return;
                if (_entries.Count >= MaxTracked)
                    _entries.Remove(_entries.FirstOrDefault(e => e.Delivered) ?? _entries[0]);
                _entries.Add(new Entry
                {
                    OperationId = operationId, Tool = tool, Execution = execution,
                    PendingExecution = pendingExecution, IsRead = isRead, Pending = pending
                });
            }
        }

        /// <summary>
        /// Only entries whose task has finished, with any outcome, are flagged. A still-running
        /// entry stays undelivered so Attach can report it later.
        /// </summary>
        internal void MarkRead(string operationId)
        {
            lock (_gate)
                foreach (Entry e in _entries.Where(e => e.OperationId == operationId && e.Execution.IsCompleted))
                    e.Delivered = true;
        }

        /// <summary>
        /// Returns null for an unknown or evicted id.
        /// </summary>
        internal Task<string> ExecutionOf(string operationId)
        {
            lock (_gate)
                return _entries.FirstOrDefault(e => e.OperationId == operationId)?.Execution;
        }

        internal JToken FinalData(string operationId)
        {
            Entry entry;
            lock (_gate)
                entry = _entries.FirstOrDefault(e => e.OperationId == operationId);
            // For an unknown id the null-conditional yields null, which is not RanToCompletion.
            // Unknown, running, faulted and canceled entries therefore all return null.
            if (entry?.Execution.Status != TaskStatus.RanToCompletion)
                return null;
            // A result that is not a JSON object makes Parse throw, and the catch returns null. A
            // missing "data" key also ends as null through BoundedData.
            try { return BoundedData(JObject.Parse(entry.Execution.Result)["data"], entry.IsRead); }
            catch { return null; }
        }

        internal JObject Status(string operationId)
        {
            Entry entry;
            lock (_gate)
                entry = _entries.FirstOrDefault(e => e.OperationId == operationId);
            if (entry == null)
                return null;

            var record = new JObject { ["available"] = true, ["source"] = "gateway_session", ["operationId"] = operationId, ["tool"] = entry.Tool };
            Task<string> task = entry.Execution;
            if (task.Status != TaskStatus.RanToCompletion)
            {
                // A faulted or canceled task has no result and reads as "interrupted_unknown". A
                // running one reports the label given to Remember.
                record["execution"] = task.IsCompleted ? "interrupted_unknown" : entry.PendingExecution;
                if (!task.IsCompleted)
                    entry.Pending?.AddLiveStatus(record);
                record["complete"] = false;
                record["note"] = "No durable record: this server session tracks the request until its result arrives. Do not retry unchanged.";
                return record;
            }

            JObject result;
            try { result = JObject.Parse(task.Result); }
            catch { result = new JObject(); }
            record["execution"] = "completed";
            var operation = result["_operation"] as JObject;
            if (operation != null)
            {
                foreach (string field in new[] { "outcome", "mutationApplied", "activeDocumentChanged",
                                                 "activeModelBefore", "activeModelAfter", "complete" })
                    if (operation[field] != null)
                        record[field] = operation[field].DeepClone();
            }
            record["complete"] ??= true;
            // "success" and "error" keys are always written, even when the result lacks them.
            var envelope = new JObject { ["success"] = result["success"]?.DeepClone(), ["error"] = result["error"]?.DeepClone() };
            JToken data = BoundedData(result["data"], entry.IsRead);
            if (data != null)
                envelope["data"] = data;
            RvtMcp.Plugin.SafetyResponseMetadata.Attach(envelope, result, false);
            record["finalResult"] = envelope;
            record["note"] = "From this server session's memory; read commands have no durable record.";
            return record;
        }

        internal void Clear()
        {
            lock (_gate)
                _entries.Clear();
        }

        internal IReadOnlyList<string> Attach(JObject response)
        {
            if (response == null)
                return Array.Empty<string>();
            List<Entry> delivered;
            lock (_gate)
            {
                // Faulted and canceled entries are dropped on every Attach, so Status returns null
                // for them afterwards.
                _entries.RemoveAll(e => e.Execution.IsCanceled || e.Execution.IsFaulted);
                // Entries are taken in insertion order. With five eligible entries, the oldest
                // three go now and the other two go on the next call.
                delivered = _entries.Where(e => !e.Delivered && e.Execution.Status == TaskStatus.RanToCompletion)
                    .Take(MaxPerResponse).ToList();
                // Marking inside the lock keeps a concurrent Attach from reporting the same entry
                // twice.
                foreach (Entry entry in delivered)
                    entry.Delivered = true;
            }
            if (delivered.Count > 0)
                response["_previousOperation"] = new JArray(delivered.Select(Summarize));
            // The ids are returned so the caller can hand them to Return if the response never
            // goes out.
            return delivered.Select(e => e.OperationId).ToList();
        }

        internal void Return(IEnumerable<string> operationIds)
        {
            // Ids no longer tracked are ignored. Re-opened entries become eligible for the next
            // Attach.
            lock (_gate)
                foreach (Entry entry in _entries.Where(e => operationIds.Contains(e.OperationId)))
                    entry.Delivered = false;
        }

        private static JObject Summarize(Entry entry)
        {
            JObject result;
            try { result = JObject.Parse(entry.Execution.Result); }
            catch { result = new JObject(); }
            var summary = new JObject
            {
                ["operationId"] = entry.OperationId,
                ["tool"] = entry.Tool,
                ["success"] = result["success"]?.DeepClone(),
            };
            var task = result["_task"] as JObject;
            if (task != null)
                summary["_task"] = Scripting.ScriptTelemetry.BoundTask(task, true);
            var scriptCost = result["_script"] as JObject;
            if (scriptCost != null)
                summary["_script"] = Scripting.ScriptTelemetry.BoundScript(scriptCost, true);
            // A non-string error, such as an object, is left out of the summary entirely.
            if (result["error"]?.Type == JTokenType.String)
                summary["error"] = Bounded(result.Value<string>("error"), 256);
            var operation = result["_operation"] as JObject;
            if (operation != null)
            {
                summary["outcome"] = operation["outcome"]?.DeepClone();
                summary["mutationApplied"] = operation["mutationApplied"]?.DeepClone();
                foreach (string field in new[] { "activeDocumentChanged", "activeModelBefore", "activeModelAfter" })
                    if (operation[field] != null)
                        summary[field] = operation[field].DeepClone();
            }
            JToken data = BoundedData(result["data"], entry.IsRead);
            if (data != null)
                summary["data"] = data;

            var failure = result["_failure"] as JObject;
            if (failure != null)
            {
                var failureSummary = new JObject
                {
                    ["action"] = failure["action"]?.DeepClone(),
                    ["gate"] = failure["gate"]?.DeepClone(),
                    ["messageCount"] = failure["messageCount"]?.DeepClone(),
                };
                // Only the first five incident ids and groups are kept; group descriptions are cut
                // to 200 characters.
                if (failure["incidentIds"] is JArray ids)
                    failureSummary["incidentIds"] = new JArray(ids.Take(5));
                if (failure["groups"] is JArray groups)
                    failureSummary["groups"] = new JArray(groups.OfType<JObject>().Take(5).Select(g =>
                    {
                        var group = new JObject();
                        foreach (string field in new[] { "failureDefinitionId", "severity", "count", "title",
                                                         "answeredBy", "answeredCount", "agentDeclarationNotUsed" })
                            if (g[field] != null)
                                group[field] = g[field].DeepClone();
                        if (g["description"]?.Type == JTokenType.String)
                            group["description"] = Bounded(g.Value<string>("description"), 200);
                        return group;
                    }));
                summary["_failure"] = failureSummary;
            }
            var dialogs = result["_userDialogs"] as JObject;
            if (dialogs != null)
                summary["_userDialogs"] = System.Text.Encoding.UTF8.GetByteCount(dialogs.ToString(Newtonsoft.Json.Formatting.None)) > MaxDataBytes
                    ? new JObject { ["model"] = dialogs["model"]?.DeepClone(), ["omitted"] = true,
                        ["reason"] = "Dialogs the user handled were too large to report." }
                    : dialogs.DeepClone();
            summary["note"] = "Finished after its pending receipt. revit_get_operation_status has the full record.";
            return summary;
        }

        private static JToken BoundedData(JToken data, bool isRead)
        {
            if (data == null || data.Type == JTokenType.Null)
                return null;
            // For example, data serializing to 9000 bytes exceeds 8192 and becomes {"omitted":
            // true, "bytes": 9000, ...}. At 8192 bytes or fewer it is deep-cloned unchanged.
            int size = System.Text.Encoding.UTF8.GetByteCount(data.ToString(Newtonsoft.Json.Formatting.None));
            if (size <= MaxDataBytes)
                return data.DeepClone();
            string reason = "The command result is larger than this summary allows." +
                (isRead ? " Re-run the read with a narrower request." : "");
            return new JObject { ["omitted"] = true, ["bytes"] = size, ["reason"] = reason };
        }

        private static string Bounded(string value, int max)
        {
            // The 12 subtracted matches the length of " [truncated]". A 300-character error with
            // max 256 keeps 244 characters plus the marker, 256 in total.
            return value.Length > max ? value.Substring(0, max - 12) + " [truncated]" : value;
        }
    }
}
