/*
 * Tests of the Agent Report limits, of reading a report's capture history page by page from a
 * history database the test makes through the shipped schema, and of the report path through the
 * real gateway and the stand-in (captures on model changes, a filed report's history). The last
 * uses the gateway's static state, so the class runs in the Gateway collection.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin.Reports.History;
using RvtMcp.Plugin.Reports.Model;
using Xunit;

namespace RvtMcp.Tests;

[Collection("Gateway")]
public class ReportTests
{
    /// <summary>
    /// 32 lowercase hex digits; the upper-case form is accepted below, while a hyphenated GUID is
    /// refused.
    /// </summary>
    const string ReportId = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void ReportWithinEveryLimitPasses()
    {
        // An 80-character task id, a 120-character summary and a body of 32 × 1024 ASCII bytes all
        // pass, and "cancelled" is an accepted outcome.
        Assert.Null(ReportLimits.Validate(new string('t', 80), "cancelled", new string('s', 120), new string('b', 32 * 1024)));
    }

    [Theory]
    [InlineData("", "completed", "ok", null, "task_id")]
    [InlineData("job", "done", "ok", null, "outcome")]
    [InlineData("job", "failed", "two\nlines", null, "summary")]
    public void EachBrokenLimitIsNamed(string taskId, string outcome, string summary, string? body, string named)
    {
        // Each broken value yields a message that starts with its field's name: an empty task id,
        // the unknown outcome "done", and a summary with a line break.
        Assert.StartsWith(named, ReportLimits.Validate(taskId, outcome, summary, body));
    }

    [Fact]
    public void BodyLimitCountsUtf8BytesNotCharacters()
    {
        // 11,000 euro signs are 33,000 bytes in UTF-8 although only 11,000 characters.
        Assert.StartsWith("body", ReportLimits.Validate("job", "completed", "ok", new string('€', 11000)));
    }

    [Fact]
    public void CallsAndElementsArePagedSeparately()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string db = Path.Combine(dir, "history.db");
        try
        {
            // With pooling off, the file is released when the connection is disposed, so the
            // finally block can delete the folder.
            using (var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString()))
            {
                c.Open();
                // Builds the tables from the shipped schema. Below, c1 gets three elements
                // (modified, created, deleted), while c2 and c3 have none.
                Execute(c, ReportHistorySchema.Sql);
                // Every row belongs to the one report, given as $r.
                Execute(c, "INSERT INTO reports VALUES ($r, 'job', 'completed', 'Walls moved', '2026-01-01T00:00:00Z');" +
                    "INSERT INTO report_calls VALUES ($r, 'c1', 'recorded'), ($r, 'c2', 'disabled'), ($r, 'c3', 'pending');" +
                    "INSERT INTO report_elements VALUES ($r, 'c1', 'r1', 11, 'modified', '{\"x\":1}', '{\"x\":2}')," +
                    "($r, 'c1', 'r2', 12, 'created', NULL, '{}'), ($r, 'c1', 'r3', 13, 'deleted', '{}', NULL);");
            }
            var lookup = new ReportHistoryLookup(db);

            // Arguments are id, call offset, element offset, call limit and element limit. The
            // upper-cased id still finds the lowercase rows.
            var first = lookup.Read(ReportId.ToUpperInvariant(), 0, 0, 2, 2);
            Assert.Equal("found", (string?)first["state"]);
            Assert.Equal(new[] { "c1", "c2" }, first["calls"]!.Select(call => (string?)call["call_id"]));
            // Offset 0 plus the two calls returned gives 2, and c3 is still to come.
            Assert.Equal(2, (int)first["next_call_offset"]!);
            var elements = first["calls"]![0]!["elements"]!;
            Assert.Equal(new[] { "r1", "r2" }, elements.Select(e => (string?)e["record_id"]));
            Assert.Equal(2, (int)elements[0]!["after"]!["x"]!);
            Assert.Equal(JTokenType.Null, elements[1]!["before"]!.Type);
            // Within c1, an element limit of 2 returns r1 and r2, so the next element offset is 2;
            // r2, a created element, has a null before.
            Assert.Equal(2, (int)first["calls"]![0]!["next_element_offset"]!);

            // Call offset 2 leaves only c3, and with no call after it, next_call_offset is null.
            var last = lookup.Read(ReportId, 2, 2, 2, 2);
            Assert.Equal("pending", (string?)last["calls"]!.Single()["state"]);
            Assert.Equal(JTokenType.Null, last["next_call_offset"]!.Type);
            // Call offset 0 with element offset 2 and call limit 1 reaches c1's third element, r3.
            Assert.Equal("r3", (string?)lookup.Read(ReportId, 0, 2, 1, 2)["calls"]![0]!["elements"]!.Single()["record_id"]);

            Assert.Equal("missing", (string?)lookup.Read("ffffffffffffffffffffffffffffffff", 0, 0, 5, 10)["state"]);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void HistoryWithoutDatabaseIsMissingAndOutOfRangeArgumentsAreRefused()
    {
        // The folder in this path is never created, so there is no database at all.
        var lookup = new ReportHistoryLookup(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "history.db"));
        Assert.Equal("missing", (string?)lookup.Read(ReportId, 0, 0, 5, 10)["state"]);
        // A call limit of 11, an element limit of 26, a negative offset and a hyphenated id are
        // each refused.
        Assert.Throws<ArgumentException>(() => lookup.Read(ReportId, 0, 0, 11, 10));
        Assert.Throws<ArgumentException>(() => lookup.Read(ReportId, 0, 0, 5, 26));
        Assert.Throws<ArgumentException>(() => lookup.Read(ReportId, -1, 0, 5, 10));
        Assert.Throws<ArgumentException>(() => lookup.Read("01234567-89ab-cdef-0123-456789abcdef", 0, 0, 5, 10));
    }

    [Fact]
    public async Task ModelChangesAreCapturedAndAFiledReportHoldsTheirHistory()
    {
        using var scope = new GatewayScope();
        scope.Start();
        var first = await GatewayTests.Tool("revit_create_level", """{"elevation":3000,"name":"L2"}""");
        var second = await GatewayTests.Tool("revit_create_level", """{"elevation":6000,"name":"L3"}""");
        // Two levels are made, then the first is deleted; elementIds is passed as a string that
        // holds a JSON array.
        var deleted = await GatewayTests.Tool("revit_delete_element", $$"""{"elementIds":"[{{first["data"]!.Value<long>("elementId")}}]"}""");
        var replies = new[] { first, second, deleted };
        Assert.All(replies, reply => Assert.True(RvtMcp.Server.AgentReportReminder.ChangedModel((JObject)reply["_changes"]!)));
        // ReportId was never used by any call, so its entry reads as missing in the history.
        var callIds = replies.Select(reply => reply["_report_capture"]!.Value<string>("call_id")!).Append(ReportId).ToArray();

        var filed = await GatewayTests.Tool("revit_report_task_result", new JObject
        {
            ["task_id"] = "levels", ["outcome"] = "completed", ["summary"] = "Two levels", ["call_ids"] = JsonConvert.SerializeObject(callIds),
        }.ToString());
        var reportId = filed["data"]!.Value<string>("report_id");
        var page = await GatewayTests.Tool("revit_get_report_history", $$"""{"report_id":"{{reportId}}","call_limit":2}""");
        // Four call ids with a limit of 2 make two pages; the second starts at the first page's
        // next_call_offset.
        var rest = await GatewayTests.Tool("revit_get_report_history", $$"""{"report_id":"{{reportId}}","call_limit":2,"call_offset":{{page["next_call_offset"]}}}""");

        Assert.Equal("found", page.Value<string>("state"));
        var calls = page["calls"]!.Concat(rest["calls"]!).ToList();
        Assert.Equal(callIds, calls.Select(call => call.Value<string>("call_id")));
        Assert.Equal(new[] { "recorded", "recorded", "recorded", "missing" }, calls.Select(call => call.Value<string>("state")));
        // Creating L3 has no before and an after named L3; deleting L2 has a before named L2 and
        // no after.
        Assert.Equal(JTokenType.Null, calls[1]["elements"]![0]!["before"]!.Type);
        Assert.Equal("L3", calls[1]["elements"]![0]!["after"]!.Value<string>("name"));
        Assert.Equal("L2", calls[2]["elements"]![0]!["before"]!.Value<string>("name"));
        Assert.Equal(JTokenType.Null, calls[2]["elements"]![0]!["after"]!.Type);
        var shown = await GatewayTests.Tool("revit_show_report", """{"report_id":"ffffffffffffffffffffffffffffffff"}""");
        Assert.StartsWith("REPORT_NOT_FOUND", shown.Value<string>("error"));
    }

    static void Execute(SqliteConnection c, string sql)
    {
        using var command = c.CreateCommand();
        command.CommandText = sql;
        // The parameter is bound only when the SQL uses $r, which the schema script does not.
        if (sql.Contains("$r")) command.Parameters.AddWithValue("$r", ReportId);
        command.ExecuteNonQuery();
    }
}
