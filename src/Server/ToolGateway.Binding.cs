/*
 * The gateway's part in choosing and confirming a target, and its record of the session's tool
 * calls. SwitchBinding moves the binding (RevitTargetBinding.Switch) and closes a connection to any
 * other instance; ConfirmDocument and RestoreAfterFailedVerification finish a switch's
 * verification. Session is the one SessionContext of this server (RevitResources serves the same
 * object); RecordCallAsync runs a tool call and records it there, with the journal line it adds.
 */
using System.Diagnostics;
using Dalnorix.Targeting;
using ModelContextProtocol.Protocol;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Server.Memory;

namespace RvtMcp.Server;

internal static partial class ToolGateway
{
    internal static SessionContext Session { get; } = new(new SessionJournal());

    /// <summary>
    /// Binds to the one live instance the selector names. previousSnapshot is the binding before the
    /// switch, for RestoreAfterFailedVerification. An open connection to another instance is closed,
    /// so a command still waiting on it ends as interrupted.
    /// </summary>
    internal static SwitchResult SwitchBinding(TargetSelector selector, IReadOnlyList<TargetCandidate> live,
        out BindingSnapshot previousSnapshot, bool forceRebind = false, string? expectedDocumentId = null)
    {
        var result = RevitTargetBinding.Switch(selector, live, forceRebind, expectedDocumentId, out previousSnapshot);
        if (result.Ok && _connection is { IsOpen: true } open
            && (open.Target.Pid != result.Current!.Pid || !string.Equals(open.TargetId, result.Current.TargetId, StringComparison.OrdinalIgnoreCase)))
        {
            open.Close(new IOException($"The target was switched from {open.TargetId} to {result.Current.TargetId}; the result of this command is unknown."));
            DiagnosticLog.Write("Gateway", $"switched from {open.TargetId} to {result.Current.TargetId}", open.Target.Year);
        }
        return result;
    }

    /// <summary>Accepts the document a verification reply's _target names for the binding of that generation.</summary>
    internal static bool ConfirmDocument(long generation, JObject? target) => RevitTargetBinding.Confirm(generation, target);

    /// <summary>
    /// After a switch's verification failed: back to the binding before it, when nothing moved the
    /// binding since the switch (generation) and that instance still runs. False leaves the switch's
    /// binding, unconfirmed.
    /// </summary>
    internal static bool RestoreAfterFailedVerification(BindingSnapshot snapshot, long generation) =>
        RevitTargetBinding.Restore(snapshot, generation, RevitTargetBinding.Scan().Live);

    /// <summary>
    /// A purge or viewport alignment preview (dry_run) changes nothing, so a read-only session may
    /// send it, as revit_purge_unused and revit_align_viewports allow.
    /// </summary>
    private static bool IsPreview(string command, JObject parameters) =>
        command is "purge_unused" or "align_viewports" && parameters["dry_run"] is JValue { Type: JTokenType.Boolean } dryRun && (bool)dryRun!;

    /// <summary>
    /// Runs one tool call and records it in Session: failed when it throws or when
    /// RuntimeToolFilter.Failed reads its result as failed.
    /// </summary>
    internal static async ValueTask<CallToolResult> RecordCallAsync(string? tool, Func<ValueTask<CallToolResult>> call)
    {
        var started = Stopwatch.GetTimestamp();
        bool success = false;
        try
        {
            var result = await call();
            success = !RuntimeToolFilter.Failed(result);
            return result;
        }
        finally
        {
            Session.Record(tool ?? "(unnamed)", success, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }
}
