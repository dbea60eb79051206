/*
 * Provides the Agent Report tools: reading a saved report's capture history, filing a finished
 * task's report and opening a saved report in Revit. History is read in this process through
 * ReportHistoryLookup, with no gateway call, and its errors are sanitized before return. The other
 * two tools pass a factory to ToolGateway.CallWithParamsAsync, so their validation and argument
 * shaping run inside that call. Report IDs are 32-digit hexadecimal strings throughout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Plugin.Reports.History;
using RvtMcp.Plugin.Reports.Model;

namespace RvtMcp.Server
{
    /// <summary>Agent Report tools: report history, task results and opening saved reports in Revit.</summary>
    [McpServerToolType, Toolset("meta")]
    public class ReportTools
    {
        [McpServerTool(Name = "revit_get_report_history", ReadOnly = true,
            Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read exact SQLite History for a saved Agent Report: capture call IDs, record IDs, reasons and before/after. Disabled, pending, missing and legacy evidence are explicit. Read-only local data; no Revit connection required. Paginate calls and elements separately; element_offset applies to each call on the page. report_id is a 32-character hexadecimal report ID; offsets must be nonnegative, call_limit is 1-10 (default 5), element_limit is 1-25 (default 10). Example: report_id=\"0123456789abcdef0123456789abcdef\", call_offset=0, element_offset=0, call_limit=5, element_limit=10.")]
        public static string GetReportHistory(string report_id,
            int call_offset = 0,
            int element_offset = 0,
            int call_limit = 5,
            int element_limit = 10)
        {
            try
            {
                // A new lookup is built for each call with a null constructor argument; nothing is
                // cached between calls.
                var lookup = new ReportHistoryLookup(null);
                // The raw arguments go straight to Read; this method performs no range or format
                // checks of its own.
                var result = lookup.Read(report_id, call_offset, element_offset, call_limit, element_limit);
                // Read's result is a JSON token written compactly, with no indentation.
                return result.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, and it passes through ErrorSanitizer
                // before it reaches the client.
                return "Error: " + ErrorSanitizer.Sanitize(ex.Message);
            }
        }

        [McpServerTool(Name = "revit_report_task_result", ReadOnly = true,
            Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Report the finished task to the Revit user in the Reports window. Call it once when a job that worked in Revit is verified, has failed or was cancelled: it changed elements, or it found elements the user should check. Not for a quick answer in chat or a job that stopped before changing anything; never after each tool. task_id is unique per job (1-80; resending in the same client session and Revit process replaces that report); outcome completed|failed|cancelled; summary one line (1-120); body optional Markdown subset (headings, lists, **bold**, *italic*, `code`, fenced code blocks, pipe tables, --- rules; underscores are literal), max 32 KiB UTF-8. Link elements as [label](revit:<id>[,<id>...][?view=<viewId>][&doc=<document_id>]); use ?doc= when there is no view parameter. Without doc a link targets the active document; use doc=<_target.document_id> for another open document. The response lists unresolved links: fix them and resend. Optional call_ids is a JSON array of _report_capture.call_id values for this task (max 256); use it on the first report to isolate interleaved jobs. Omit it for a client interval, not task attribution. Resends keep their original scope. Agent-reported; recorded changes do not verify completion. Does not change the model.")]
        public static async Task<string> ReportTaskResult(
            string task_id, string outcome, string summary,
            string? body = null, string? call_ids = null)
        {
            // The arguments are produced by a lambda, so the checks below run within
            // CallWithParamsAsync rather than before it is entered.
            return await ToolGateway.CallWithParamsAsync("report_task_result", () =>
            {
                // Validate returns null when task_id, outcome, summary and body all pass, and
                // otherwise a message that becomes the ArgumentException text.
                string? violation = ReportLimits.Validate(task_id, outcome, summary, body);
                if (violation != null)
                    throw new ArgumentException(violation);
                // A null result leaves call_ids null in the request, which the description treats
                // as "no task attribution".
                IReadOnlyList<string>? selected = ReportCallContext.ParseCallIds(call_ids);
                // The parsed list is serialized back into a JSON string, so the request carries
                // text rather than an array; for example, ["a","b"] is sent as the string
                // "[\"a\",\"b\"]".
                string? selectedJson = selected == null
                    ? null : JsonConvert.SerializeObject(selected);
                return new
                {
                    task_id,
                    outcome,
                    summary,
                    body,
                    call_ids = selectedJson
                };
            });
        }

        [McpServerTool(Name = "revit_show_report", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Open the Reports window in Revit on one saved agent report, as a click on its toast does. Use it when the user asks to see a report, instead of telling them where to click; do not call it after every revit_report_task_result, because the toast already offers the report. Does not change the model. report_id is the 32-character hexadecimal report_id returned by revit_report_task_result. REPORT_NOT_FOUND means the user or retention deleted it. Example: report_id=\"0123456789abcdef0123456789abcdef\".")]
        public static async Task<string> ShowReport(string report_id)
        {
            return await ToolGateway.CallWithParamsAsync("show_report", () =>
            {
                // The null-conditional length test rejects a null id before parsing; format "N"
                // accepts only 32 hex digits without hyphens, so the 36-character hyphenated form
                // fails here.
                if (report_id?.Length != 32 || !Guid.TryParseExact(report_id, "N", out _))
                    throw new ArgumentException("report_id must be the 32-character hexadecimal report_id returned by revit_report_task_result.");
                // The id is lowercased because TryParseExact accepts either case; "…ABCDEF" and
                // "…abcdef" reach Revit as the same id.
                return new { report_id = report_id.ToLowerInvariant() };
            });
        }
    }
}
