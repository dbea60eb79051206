/*
 * The call log that the admin console shows: one JSON line per tool call in mcp-calls.jsonl in the
 * data folder, appended through BoundedLogFile in the "mcp-calls" group that DiagnosticLog
 * maintains. A line holds the tool, its outcome and duration, the argument guard's log item (the
 * redacted arguments or rejection it logs), and the operation and script fields of a result that
 * carries them.
 */
using ModelContextProtocol.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Scripting;

namespace RvtMcp.Server;

internal static class McpCallLog
{
    internal static string PathIn(string dataDir) => Path.Combine(dataDir, "mcp-calls.jsonl");

    internal static JObject Record(string tool, string outcome, TimeSpan duration, string? guardLog, CallToolResult? result)
    {
        var line = new JObject
        {
            ["utc"] = DateTime.UtcNow.ToString("o"),
            ["tool"] = tool,
            ["outcome"] = outcome,
            ["duration_ms"] = (long)duration.TotalMilliseconds,
            ["guard"] = guardLog is null ? null : JToken.Parse(guardLog)
        };
        var envelope = Envelope(result);
        if (envelope?["_operation"] is JObject operation) line["operation"] = ScriptTelemetry.LogOperation(operation);
        if (envelope?["_script"] is JObject) line["script"] = ScriptTelemetry.LogFields(envelope);
        return line;
    }

    /// <summary>A line that cannot be built or appended is reported to the diagnostic log and never
    /// fails the call.</summary>
    internal static void Append(string dataDir, string tool, string outcome, TimeSpan duration, string? guardLog,
        CallToolResult? result)
    {
        try
        {
            var line = Record(tool, outcome, duration, guardLog, result);
            BoundedLogFile.Append(PathIn(dataDir), line.ToString(Formatting.None), "mcp-calls");
        }
        catch (Exception ex) { DiagnosticLog.Write("mcp-calls", "append failed: " + ex.GetType().Name); }
    }

    private static JObject? Envelope(CallToolResult? result) =>
        result?.Content?.OfType<TextContentBlock>().FirstOrDefault()?.Text is { } text
            && RuntimeToolFilter.TryParseObject(text, out var envelope) ? envelope : null;
}
