/*
 * Carries per-call report data on the running thread. ReportCallContext holds the call and session
 * IDs that are serialized to JSON, and checks them. ReportExecutionContext.Enter installs a
 * context for a using scope and restores the previous one on dispose. ParseCallIds turns a
 * caller's JSON list of call IDs into a lower-case array after validating it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Plugin
{
    public sealed class ReportCallContext
    {
        [JsonProperty("call_id")] public string CallId { get; set; }
        [JsonProperty("client_session")] public string Session { get; set; }
        [JsonProperty("history_requested")] public bool HistoryRequested { get; set; }
        [JsonProperty("client_name", NullValueHandling = NullValueHandling.Ignore)] public string ClientName { get; set; }
        [JsonIgnore] public bool IsValid
        {
            // Both IDs must pass IsId; ClientName and HistoryRequested play no part.
            get { return IsId(CallId) && IsId(Session); }
        }

        public static bool IsId(string value)
        {
            // The length check rejects null and every hyphenated or braced form, so only 32 hex
            // digits pass; either letter case is accepted.
            return value?.Length == 32 && Guid.TryParseExact(value, "N", out _);
        }

        public static IReadOnlyList<string> ParseCallIds(string json)
        {
            if (json == null) return null;
            JToken token;
            // Accepts a JSON array or a JSON string that itself contains the array
            // (double-encoded). Any parse failure becomes the same ArgumentException.
            try { token = JToken.Parse(json); if (token.Type == JTokenType.String) token = JToken.Parse(((string)token) ?? string.Empty); }
            catch { throw new ArgumentException("call_ids must be a JSON array of capture IDs."); }
            var array = token as JArray;
            if (array == null) throw new ArgumentException("call_ids must be a JSON array of capture IDs.");
            // Every element must be a string ID; for example, 257 valid IDs, or a single number,
            // are rejected.
            if (array.Count > 256 || array.Any(v => v.Type != JTokenType.String || !IsId((string)v))) throw new ArgumentException("call_ids must contain at most 256 server-issued capture IDs.");
            var ids = array.Values<string>().Select(s => s.ToLowerInvariant()).ToArray();
            // IDs are lower-cased first, so the same ID written in upper and lower case counts as
            // a duplicate.
            if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw new ArgumentException("call_ids must not contain duplicates.");
            return ids;
        }
    }

    public static class ReportExecutionContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own slot, so a context entered on one thread reads as
        /// null on any other.
        /// </summary>
        [ThreadStatic] static ReportCallContext _current;
        public static ReportCallContext Current { get { return _current; } }

        public static IDisposable Enter(ReportCallContext value) { return new Scope(value); }
        sealed class Scope : IDisposable
        {
            readonly ReportCallContext _previous;
            /// <summary>
            /// Scopes nest: each saves the value it replaced, so disposing inner before outer
            /// restores the original.
            /// </summary>
            public Scope(ReportCallContext value) { _previous = _current; _current = value; }
            public void Dispose() { _current = _previous; }
        }
    }
}
