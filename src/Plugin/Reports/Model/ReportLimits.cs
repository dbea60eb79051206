/*
 * Holds the limits of a filed Agent Report as revit_report_task_result states them: task_id
 * 1-80 characters, outcome completed|failed|cancelled, summary one line of 1-120 characters and
 * an optional body of at most 32 KiB in UTF-8. Validate names the first limit broken.
 */
using System.Text;

namespace RvtMcp.Plugin.Reports.Model
{
    public static class ReportLimits
    {
        public const int MaxTaskIdLength = 80;
        public const int MaxSummaryLength = 120;
        public const int MaxBodyBytes = 32 * 1024;
        static readonly string[] Outcomes = { "completed", "failed", "cancelled" };

        /// <summary>Null when every argument is within its limit, otherwise the message for the first one broken.</summary>
        public static string? Validate(string? taskId, string? outcome, string? summary, string? body)
        {
            if (string.IsNullOrEmpty(taskId) || taskId.Length > MaxTaskIdLength)
                return "task_id must be 1-" + MaxTaskIdLength + " characters.";
            if (outcome == null || Array.IndexOf(Outcomes, outcome) < 0)
                return "outcome must be completed, failed or cancelled.";
            if (string.IsNullOrEmpty(summary) || summary.Length > MaxSummaryLength || summary.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                return "summary must be one line of 1-" + MaxSummaryLength + " characters.";
            if (body != null && Encoding.UTF8.GetByteCount(body) > MaxBodyBytes)
                return "body must be at most 32 KiB (" + MaxBodyBytes + " bytes) in UTF-8.";
            return null;
        }
    }
}
