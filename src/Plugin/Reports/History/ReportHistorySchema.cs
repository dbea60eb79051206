/*
 * The SQLite schema of the report history database that Revit's add-in writes when a report is
 * filed and revit_get_report_history reads: one row per report, its capture calls in the order
 * they were recorded, each with the state of its evidence, and per element of a recorded call
 * the record id, the reason and the element's state before and after as JSON.
 */
namespace RvtMcp.Plugin.Reports.History
{
    public static class ReportHistorySchema
    {
        /// <summary>
        /// Call states: recorded (elements hold its evidence), disabled (capture was off for the
        /// call), pending (its capture was not written yet when the report was filed), missing (no
        /// capture was found for the call id) and legacy (recorded by an add-in that kept no
        /// per-element history). before_json is null for an element the call created and after_json
        /// for one it deleted. Calls and elements are read in insertion (rowid) order.
        /// </summary>
        public const string Sql = @"
CREATE TABLE IF NOT EXISTS reports (
    report_id   TEXT PRIMARY KEY,
    task_id     TEXT NOT NULL,
    outcome     TEXT NOT NULL CHECK (outcome IN ('completed', 'failed', 'cancelled')),
    summary     TEXT NOT NULL,
    created_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS report_calls (
    report_id TEXT NOT NULL REFERENCES reports(report_id) ON DELETE CASCADE,
    call_id   TEXT NOT NULL,
    state     TEXT NOT NULL CHECK (state IN ('recorded', 'disabled', 'pending', 'missing', 'legacy')),
    PRIMARY KEY (report_id, call_id)
);
CREATE TABLE IF NOT EXISTS report_elements (
    report_id   TEXT NOT NULL,
    call_id     TEXT NOT NULL,
    record_id   TEXT NOT NULL,
    element_id  INTEGER NOT NULL,
    reason      TEXT NOT NULL,
    before_json TEXT,
    after_json  TEXT,
    PRIMARY KEY (report_id, call_id, record_id),
    FOREIGN KEY (report_id, call_id) REFERENCES report_calls(report_id, call_id) ON DELETE CASCADE
);
";
    }
}
