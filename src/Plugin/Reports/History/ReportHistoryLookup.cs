/*
 * Reads one saved Agent Report's capture history from the report history database
 * (ReportHistorySchema) for revit_get_report_history: the report, a page of its calls and, for
 * each call on the page, a page of its elements. A report id the database does not hold, or a
 * database that does not exist yet, answers with state "missing".
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Plugin.Reports.History
{
    /// <summary>
    /// Reads one report's history page from a SQLite database opened read-only and returns it as
    /// JSON. Read checks its arguments and then answers "missing" when the file or the report row
    /// is absent. Otherwise it runs one query for the report and its call count, one for a page of
    /// calls with each call's element count, and one per call on that page for a page of its
    /// elements. Query binds named parameters for all three queries.
    /// </summary>
    public sealed class ReportHistoryLookup
    {
        public const int MaxCallLimit = 10;
        public const int MaxElementLimit = 25;
        readonly string _dbPath;

        /// <summary>Null reads the report history database in the data folder.</summary>
        public ReportHistoryLookup(string? dbPath)
        {
            _dbPath = dbPath ?? Path.Combine(RvtMcp.Server.AuthToken.DiscoveryDir(), "reports", "history.db");
        }

        /// <summary>
        /// element_offset and element_limit apply to each call on the page. next_call_offset and
        /// next_element_offset are null when nothing is left.
        /// </summary>
        public JToken Read(string reportId, int callOffset, int elementOffset, int callLimit, int elementLimit)
        {
            if (!ReportCallContext.IsId(reportId))
                throw new ArgumentException("report_id must be a 32-character hexadecimal report ID.");
            if (callOffset < 0 || elementOffset < 0)
                throw new ArgumentException("call_offset and element_offset must be nonnegative.");
            if (callLimit < 1 || callLimit > MaxCallLimit)
                throw new ArgumentException("call_limit must be 1-" + MaxCallLimit + ".");
            if (elementLimit < 1 || elementLimit > MaxElementLimit)
                throw new ArgumentException("element_limit must be 1-" + MaxElementLimit + ".");
            // SQLite compares text case-sensitively by default, so lowercasing makes both cases of
            // the same hex id reach the same rows and appear the same in the reply.
            string id = reportId.ToLowerInvariant();
            var missing = new JObject { ["report_id"] = id, ["state"] = "missing" };
            if (!File.Exists(_dbPath)) return missing;

            // Read-only mode never creates the file, which is why the existence check above comes
            // first. With pooling off, disposing the connection closes the file instead of keeping
            // it in a pool.
            var builder = new SqliteConnectionStringBuilder { DataSource = _dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            JObject report;
            using (var reader = Query(connection, "SELECT task_id, outcome, summary, created_utc, (SELECT COUNT(*) FROM report_calls WHERE report_id = $report) FROM reports WHERE report_id = $report;", id))
            {
                // A database that has no row for this report gives the same reply as a database
                // file that does not exist.
                if (!reader.Read()) return missing;
                report = new JObject
                {
                    ["report_id"] = id, ["state"] = "found",
                    ["task_id"] = reader.GetString(0), ["outcome"] = reader.GetString(1),
                    ["summary"] = reader.GetString(2), ["created_utc"] = reader.GetString(3),
                    ["call_total"] = reader.GetInt64(4), ["call_offset"] = callOffset,
                };
            }

            var calls = new JArray();
            // Ordering by rowid keeps pages stable between calls. With callLimit 10 and callOffset
            // 10, this returns the eleventh to twentieth calls in the order they were inserted.
            using (var reader = Query(connection, "SELECT call_id, state, (SELECT COUNT(*) FROM report_elements e WHERE e.report_id = c.report_id AND e.call_id = c.call_id) FROM report_calls c WHERE report_id = $report ORDER BY rowid LIMIT $limit OFFSET $offset;", id, callLimit, callOffset))
                while (reader.Read())
                    calls.Add(new JObject
                    {
                        ["call_id"] = reader.GetString(0), ["state"] = reader.GetString(1),
                        ["element_total"] = reader.GetInt64(2), ["element_offset"] = elementOffset,
                    });
            // Every call on the page uses the same elementOffset, so a call with fewer elements
            // than the offset gets an empty list.
            foreach (JObject call in calls)
            {
                var elements = new JArray();
                using (var reader = Query(connection, "SELECT record_id, element_id, reason, before_json, after_json FROM report_elements WHERE report_id = $report AND call_id = $call ORDER BY rowid LIMIT $limit OFFSET $offset;", id, elementLimit, elementOffset, (string)call["call_id"]!))
                    while (reader.Read())
                        elements.Add(new JObject
                        {
                            ["record_id"] = reader.GetString(0), ["element_id"] = reader.GetInt64(1), ["reason"] = reader.GetString(2),
                            ["before"] = reader.IsDBNull(3) ? JValue.CreateNull() : JToken.Parse(reader.GetString(3)),
                            ["after"] = reader.IsDBNull(4) ? JValue.CreateNull() : JToken.Parse(reader.GetString(4)),
                        });
                call["elements"] = elements;
                // If elementOffset is 20 and 5 rows come back, next is 25. With an element_total
                // of 25 that is not below the total, so the field is null; with a total of 30 it
                // is 25.
                long next = elementOffset + elements.Count;
                call["next_element_offset"] = next < (long)call["element_total"]! ? next : JValue.CreateNull();
            }
            report["calls"] = calls;
            long nextCall = callOffset + calls.Count;
            // This follows the element rule. A page that comes back empty past the end still
            // leaves next_call_offset null, because the offset is already at or above call_total.
            report["next_call_offset"] = nextCall < (long)report["call_total"]! ? nextCall : JValue.CreateNull();
            return report;
        }

        /// <summary>
        /// $limit and $offset are bound only when the SQL names them, so the report query passes
        /// just the id. The call id is bound only for the element query, the one caller that passes
        /// it.
        /// </summary>
        static SqliteDataReader Query(SqliteConnection connection, string sql, string reportId, int limit = 0, int offset = 0, string? callId = null)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$report", reportId);
            if (sql.Contains("$limit")) command.Parameters.AddWithValue("$limit", limit);
            if (sql.Contains("$offset")) command.Parameters.AddWithValue("$offset", offset);
            if (callId != null) command.Parameters.AddWithValue("$call", callId);
            return command.ExecuteReader();
        }
    }
}
