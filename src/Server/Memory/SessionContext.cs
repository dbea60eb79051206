/*
 * What this server's session has done: every tool call the gateway records, counted by tool with
 * its failures, the latest calls, and flags for tools that fail often or repeat. GetSummary is the
 * session as the resource revit://session/context serves it; GetPatternReport is the same counts
 * for revit_analyze_usage_patterns. Each call is also appended to the journal, the per-day group
 * journal/yyyy-MM-dd.jsonl in the data folder that BoundedLogFile rotates and DiagnosticLog
 * maintains, which SessionJournal reads back by date.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;

namespace RvtMcp.Server.Memory;

/// <summary>One tool's calls; ErrorRate is the failed share, from 0 to 1.</summary>
internal sealed record ToolUsage(string Tool, int CallCount, int ErrorCount)
{
    internal double ErrorRate => CallCount == 0 ? 0 : (double)ErrorCount / CallCount;
}

/// <summary>The session's counts: the most called tools, the tools with failures, most failing first, and the flags.</summary>
internal sealed record PatternReport(int TotalCalls, int TotalErrors, IReadOnlyList<ToolUsage> TopTools,
    IReadOnlyList<ToolUsage> ErrorProne, IReadOnlyList<string> Flags);

/// <summary>One recorded tool call, as a journal line holds it.</summary>
internal sealed record JournalEntry(DateTime AtUtc, string Session, string Tool, bool Success, long DurationMs);

internal sealed class SessionContext
{
    private const int RecentCalls = 20, TopToolCount = 10, ErrorProneCount = 5;
    /// <summary>A tool is flagged as failing from this many calls on when at least half failed.</summary>
    private const int FailingMinCalls = 3;
    /// <summary>The same tool this many times in a row is flagged as a repeat.</summary>
    private const int RepeatRun = 5;

    private readonly object _gate = new();
    private readonly Dictionary<string, (int Calls, int Errors)> _byTool = new(StringComparer.Ordinal);
    private readonly Queue<JournalEntry> _recent = new();
    private int _total, _errors;
    private string? _lastTool;
    private int _run;

    internal SessionContext(SessionJournal journal)
    {
        Journal = journal;
    }

    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal DateTime StartedUtc { get; } = DateTime.UtcNow;
    internal SessionJournal Journal { get; }

    internal void Record(string tool, bool success, long durationMs)
    {
        var entry = new JournalEntry(DateTime.UtcNow, Id, tool, success, durationMs);
        lock (_gate)
        {
            _total++;
            if (!success) _errors++;
            _byTool.TryGetValue(tool, out var counts);
            _byTool[tool] = (counts.Calls + 1, counts.Errors + (success ? 0 : 1));
            _recent.Enqueue(entry);
            if (_recent.Count > RecentCalls) _recent.Dequeue();
            _run = tool == _lastTool ? _run + 1 : 1;
            _lastTool = tool;
        }
        Journal.Append(entry);
    }

    internal PatternReport GetPatternReport()
    {
        lock (_gate)
        {
            var tools = _byTool.Select(kv => new ToolUsage(kv.Key, kv.Value.Calls, kv.Value.Errors)).ToList();
            var flags = tools.Where(t => t.CallCount >= FailingMinCalls && t.ErrorRate >= 0.5)
                .OrderBy(t => t.Tool, StringComparer.Ordinal)
                .Select(t => $"{t.Tool} failed {t.ErrorCount} of {t.CallCount} calls.")
                .ToList();
            if (_run >= RepeatRun) flags.Add($"{_lastTool} was called {_run} times in a row.");
            return new PatternReport(_total, _errors,
                tools.OrderByDescending(t => t.CallCount).ThenBy(t => t.Tool, StringComparer.Ordinal).Take(TopToolCount).ToList(),
                tools.Where(t => t.ErrorCount > 0).OrderByDescending(t => t.ErrorRate).ThenByDescending(t => t.ErrorCount)
                    .ThenBy(t => t.Tool, StringComparer.Ordinal).Take(ErrorProneCount).ToList(),
                flags);
        }
    }

    /// <summary>The session as JSON: its counts as GetPatternReport gives them, and the latest calls.</summary>
    internal string GetSummary()
    {
        var report = GetPatternReport();
        JArray recent;
        lock (_gate) recent = new JArray(_recent.Select(e => new JObject
        {
            ["tool"] = e.Tool, ["success"] = e.Success, ["at_utc"] = e.AtUtc.ToString("o"), ["duration_ms"] = e.DurationMs,
        }));
        JArray Tools(IEnumerable<ToolUsage> tools) => new(tools.Select(t => new JObject
        {
            ["tool"] = t.Tool, ["calls"] = t.CallCount, ["errors"] = t.ErrorCount, ["error_rate"] = Math.Round(t.ErrorRate, 3),
        }));
        return new JObject
        {
            ["session_id"] = Id,
            ["started_utc"] = StartedUtc.ToString("o"),
            ["total_calls"] = report.TotalCalls,
            ["total_errors"] = report.TotalErrors,
            ["success_rate"] = report.TotalCalls == 0 ? null : Math.Round(1 - (double)report.TotalErrors / report.TotalCalls, 3),
            ["top_tools"] = Tools(report.TopTools),
            ["error_prone"] = Tools(report.ErrorProne),
            ["flags"] = new JArray(report.Flags),
            ["recent_calls"] = recent,
        }.ToString(Formatting.Indented);
    }
}

/// <summary>The journal group in the data folder (journal/yyyy-MM-dd.jsonl and its rotated parts).</summary>
internal sealed class SessionJournal
{
    private const string Group = "journal";

    /// <summary>Taken on each use, so it follows the data folder.</summary>
    private static string Folder => Path.Combine(AuthToken.DiscoveryDir(), Group);

    /// <summary>Adds one line to today's file; a journal that cannot be written is logged, not thrown.</summary>
    internal void Append(JournalEntry entry)
    {
        var line = new JObject
        {
            ["ts"] = entry.AtUtc.ToString("o"),
            ["session"] = entry.Session,
            ["tool"] = entry.Tool,
            ["success"] = entry.Success,
            ["duration_ms"] = entry.DurationMs,
        }.ToString(Formatting.None);
        try
        {
            BoundedLogFile.Append(Path.Combine(Folder, entry.AtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl"), line, Group,
                now: new DateTimeOffset(entry.AtUtc));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or TimeoutException or InvalidDataException)
        {
            DiagnosticLog.Write("SessionJournal", "could not append to the journal: " + error.Message);
        }
    }

    /// <summary>The days the journal holds, as yyyy-MM-dd, oldest first.</summary>
    internal IReadOnlyList<string> ListDates() => BoundedLogFile.Files(Folder, Group)
        .Select(DateOf)
        .Distinct(StringComparer.Ordinal)
        .OrderBy(d => d, StringComparer.Ordinal)
        .ToList();

    /// <summary>The calls recorded on one day (a date from ListDates), across its files; unreadable lines are skipped.</summary>
    internal IReadOnlyList<JournalEntry> ReadDayEntries(string date)
    {
        var entries = new List<JournalEntry>();
        foreach (var file in BoundedLogFile.Files(Folder, Group).Where(f => DateOf(f) == date))
            foreach (var line in BoundedLogFile.ReadLinesSafe(file))
            {
                try
                {
                    var o = JObject.Parse(line);
                    if (o.Value<string>("tool") is not { } tool) continue;
                    entries.Add(new JournalEntry(o.Value<DateTime?>("ts") ?? default, o.Value<string>("session") ?? "", tool,
                        o.Value<bool?>("success") ?? false, o.Value<long?>("duration_ms") ?? 0));
                }
                catch (Exception error) when (error is JsonException or FormatException or InvalidCastException) { }
            }
        return entries;
    }

    /// <summary>A journal file's day: the yyyy-MM-dd its name starts with (the group's file pattern guarantees it).</summary>
    private static string DateOf(string file) => Path.GetFileName(file).Substring(0, 10);
}
