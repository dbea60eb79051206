/*
 * Decides which report reminder, if any, goes back with a tool result, and remembers what has
 * already been said so later calls get a shorter text or none. For picks the text from the call's
 * change inventory and command name. The caller passes the text it delivered to Reminded, and
 * Reported resets both flags once a report is filed. The flags are ints read and written through
 * Volatile, so calls on different threads see each other's updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

// Keeps us from asking for one report several times over. Telling an agent
// what to do after a job helps, but it can turn one reminder into a nag that
// runs through the whole answer -- so we say it once, the first time it has
// something to report.
internal sealed class AgentReportReminder
{
    // Shown after a job that changed the model.
    internal const string Text = "This job changed the model. Before your final answer, call revit_report_task_result once: outcome completed, failed or cancelled, and [name](revit:<element id>) links to the elements. Not after each tool.";
    // Shown when a later change comes at a model that was already asked once,
    // so the first message can still be in its context.
    internal const string ShortText = "Report still due: call revit_report_task_result once before your final answer.";
    // Shown after one of Checks found something, so that report leads with it.
    internal const string CheckText = "If this check found elements the user should look at, call revit_report_task_result once before your final answer, with [name](revit:<element id>) links to them. Skip it when nothing was found.";

    // The checks whose findings are worth surfacing.
    private static readonly HashSet<string> Checks = new HashSet<string>(StringComparer.Ordinal)
    {
        "find_untagged_elements",
        "find_undimensioned_elements",
        "find_overlapping_elements",
        "find_mep_disconnects",
        "clash_detection",
        "get_model_warnings_summary",
        "audit_families",
        // the recipes that fold those checks together
        "workflow_model_audit",
        "workflow_clash_review",
    };

    /// <summary>
    /// Asked each time a reminder would be given; when it returns false, no text is returned
    /// whatever the flags say.
    /// </summary>
    private readonly Func<bool> _supported;
    /// <summary>
    /// 0 until a change reminder has been delivered, then 1 until Reported; it chooses between Text
    /// and ShortText.
    /// </summary>
    private int _changeReminded;
    private int _checkReminded;

    internal AgentReportReminder(Func<bool> supported)
    {
        _supported = supported;
    }

    // What, if anything, rides back with this call.
    internal string For(string command, JObject changes, bool failed)
    {
        // A change always wins over a check: a check call that also changed the model gets a
        // change text or nothing, never CheckText.
        if (ChangedModel(changes))
        {
            if (!_supported()) return null;
            // Example: the first changing call gets Text; after Reminded(Text) sets the flag,
            // every later changing call gets ShortText until Reported.
            return Volatile.Read(ref _changeReminded) == 0 ? Text : ShortText;
        }

        // A null command is looked up as an empty string, which is not in Checks, so it yields
        // nothing.
        if (failed || !Checks.Contains(command ?? "")) return null;
        // Once either text has been said there is nothing left to add.
        if (Volatile.Read(ref _changeReminded) != 0 || Volatile.Read(ref _checkReminded) != 0) return null;
        if (!_supported()) return null;
        return CheckText;
    }

    internal void Reminded(string text)
    {
        // Any text other than CheckText, including ShortText, marks the change reminder as given.
        if (text == CheckText) Volatile.Write(ref _checkReminded, 1);
        else Volatile.Write(ref _changeReminded, 1);
    }

    // A report covers the whole job, so it clears both, and a later check can
    // then mention the report again.
    internal void Reported()
    {
        Volatile.Write(ref _changeReminded, 0);
        Volatile.Write(ref _checkReminded, 0);
    }

    // An incomplete inventory counts as a change, so a job that quietly created
    // something still counts.
    internal static bool ChangedModel(JObject changes)
    {
        if (changes == null) return false;
        // Only an explicit false for complete counts as a change here; a missing or null value
        // falls through to the counts.
        if (changes.Value<bool?>("complete") == false) return true;
        // Example: documents [{added:{count:0}},{deleted:{count:2}}] returns true, while a missing
        // documents array, non-object entries or counts that are all zero or absent return false.
        return ((changes["documents"] as JArray) ?? new JArray())
            .OfType<JObject>()
            .Any(doc => new[] { "added", "modified", "deleted" }.Any(kind =>
                (doc[kind] as JObject)?.Value<int?>("count") is > 0));
    }
}
