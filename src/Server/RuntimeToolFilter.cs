/*
 * The call-tool filter every tool call passes at run time (also when it runs as an MCP task). It
 * opens the call's ChangeCaptureContext, so the changes, history receipt and report captures of
 * the Revit requests under the call reach its result even where a tool left them out; adds the
 * report reminder that AgentReportReminder picks; and shrinks a result over MaxResultBytes with
 * McpSafetyResponseCompactor.Fit. Serialize gives a result's wire JSON, by which results are measured;
 * Failed is the one reading of a failed call, which the call log and the session's journal share.
 */
using System.Text;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;

namespace RvtMcp.Server;

internal static class RuntimeToolFilter
{
    /// <summary>The largest tool result, as serialized UTF-8 JSON, that goes back to the client.</summary>
    internal const int MaxResultBytes = 1024 * 1024;

    /// <summary>The tool whose successful call files the report that the reminders ask for.</summary>
    internal const string ReportTool = "revit_report_task_result";

    internal static string Serialize(CallToolResult result) =>
        System.Text.Json.JsonSerializer.Serialize(result, McpJsonUtilities.DefaultOptions.GetTypeInfo(typeof(CallToolResult)));

    internal static McpRequestHandler<CallToolRequestParams, CallToolResult> Create(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next, AgentReportReminder reminder) =>
        async (request, ct) =>
        {
            using var capture = new ChangeCaptureContext();
            var result = await next(request, ct);
            return Complete(request.Params?.Name, result, capture, reminder);
        };

    /// <summary>
    /// The result with what the call collected and its reminder added, and fitted to the size limit.
    /// A result that is not one JSON object, or that needs nothing, is returned as it is.
    /// </summary>
    internal static CallToolResult Complete(string? tool, CallToolResult result, ChangeCaptureContext capture, AgentReportReminder reminder)
    {
        if (result.Content is not [TextContentBlock block] || !TryParseObject(block.Text, out var data)) return result;
        bool changed = false;
        void Fill(string field, JToken? value)
        {
            if (value == null || data[field] != null) return;
            data[field] = value.DeepClone();
            changed = true;
        }
        Fill("_changes", capture.Changes);
        Fill("_history", capture.History);
        if (data["_report_capture"] == null && capture.ReportCaptures is { Count: > 0 } captures) Fill("_report_captures", captures);

        bool failed = Failed(result);
        var command = tool != null && tool.StartsWith("revit_", StringComparison.Ordinal) ? tool.Substring(6) : tool;
        if (tool == ReportTool && !failed) reminder.Reported();
        else if (reminder.For(command, capture.Changes, failed) is { } text)
        {
            data["_reportReminder"] = text;
            reminder.Reminded(text);
            changed = true;
        }

        if (!changed && Encoding.UTF8.GetByteCount(Serialize(result)) <= MaxResultBytes) return result;
        try { return McpSafetyResponseCompactor.Fit(data, result.IsError == true, MaxResultBytes); }
        catch (InvalidOperationException error)
        {
            ToolGateway.ReturnCarried(data);
            DiagnosticLog.Write("Tools", $"{tool}: the result could not be fitted to {MaxResultBytes} bytes");
            var refusal = new JObject { ["success"] = false, ["error"] = error.Message };
            if (data["_operation"]?["operationId"] is { } operationId) refusal["_operation"] = new JObject { ["operationId"] = operationId.DeepClone() };
            return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = refusal.ToString(Formatting.None) }] };
        }
    }

    /// <summary>
    /// Whether a tool call failed: an error result, or a reply that is an "Error: ..." line or a JSON
    /// object with success or ok false. The call log, the session's journal and the report reminder
    /// read a call this one way.
    /// </summary>
    internal static bool Failed(CallToolResult result)
    {
        if (result.IsError == true) return true;
        if (result.Content.OfType<TextContentBlock>().FirstOrDefault()?.Text is not { } text) return false;
        if (text.StartsWith("Error:", StringComparison.Ordinal)) return true;
        if (!TryParseObject(text, out var reply)) return false;
        bool False(string key) => reply[key] is JValue { Type: JTokenType.Boolean } value && !(bool)value!;
        return False("success") || False("ok");
    }

    /// <summary>A tool's reply text as one JSON object; false for any other text.</summary>
    internal static bool TryParseObject(string text, out JObject data)
    {
        data = null!;
        if (!text.StartsWith('{')) return false;
        try { data = JObject.Parse(text); return true; }
        catch (JsonReaderException) { return false; }
    }
}
