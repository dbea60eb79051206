/*
 * Tracks one Revit request from dispatch to its end and hands its result to the waiting caller.
 * Route receives each frame under one lock: dialog and progress frames complete only Caller with
 * an interim answer and leave the request open, while any other frame is final, completes both
 * Caller and Execution, merges script telemetry and captures the history receipt. Interrupt ends
 * the request with an error instead, and because both paths check and set _finished first, the
 * history lease is released at most once. Caller can finish early through an interim frame or
 * Timeout, while Execution waits for the final frame.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;
using RvtMcp.Plugin;
using RvtMcp.Scripting;
using RvtMcp.Server.Memory;

namespace RvtMcp.Server;

// Bridges one in-flight Revit request back to exactly one MCP caller.
internal sealed class GatewayPendingRequest
{
    private readonly object _gate = new();
    /// <summary>
    /// Volatile so that WaitingForUser can be read without taking the lock.
    /// </summary>
    private volatile bool _waitingForUser;
    private JObject _dialog;
    /// <summary>
    /// Once a dialog_wait event is seen, later progress frames leave the waiting state, execution
    /// and dialog alone; only a matching window_closed or the final frame changes them.
    /// </summary>
    private bool _hasDialogEvent;
    private string _pendingExecution;
    private readonly IDisposable _historyLease;
    private bool _finished;
    private readonly JObject _script;
    private readonly Action<JObject> _finalizeScript;

    internal string OperationId { get; }
    internal long ConnectionId { get; }
    internal bool WaitingForUser => _waitingForUser;
    internal void AddLiveStatus(JObject status)
    {
        lock (_gate)
        {
            if (_pendingExecution != null) status["execution"] = _pendingExecution;
            // The dialog is copied into the live status only while the request is waiting and the
            // dialog is of the window kind.
            if (_waitingForUser && _dialog?.Value<string>("kind") == "window") status["windowDialog"] = _dialog.DeepClone();
        }
    }
    internal JObject Dialog { get { lock (_gate) return (JObject)_dialog?.DeepClone(); } }
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes it, which here is holding _gate.
    /// </summary>
    internal readonly TaskCompletionSource<string> Caller = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Only the first result set on Caller counts, so after an interim frame the final payload
    /// reaches the caller only through Execution.
    /// </summary>
    internal readonly TaskCompletionSource<string> Execution = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal ChangeHistoryRequest History { get; }
    internal JObject HistoryReceipt { get; private set; }

    internal GatewayPendingRequest(
        string operationId, long connectionId, ChangeHistoryRequest history = null,
        JObject script=null, Action<JObject> finalizeScript=null)
    {
        OperationId = operationId;
        ConnectionId = connectionId;
        History = history;
        _historyLease = history == null ? null : new HistoryCallLease(history.Id);
        // Copied so its properties can later be merged into the final frame without touching the
        // caller's object.
        _script = script == null ? null : (JObject)script.DeepClone();
        _finalizeScript = finalizeScript;
    }

    /// <summary>
    /// Returns true when the frame ended the request or it had already ended, and false for frames
    /// that leave it open.
    /// </summary>
    internal bool Route(JObject frame)
    {
        lock (_gate)
        {
            // Frames arriving after the end are reported as handled and otherwise ignored.
            if (_finished) return true;
            // With no operation id, event and progress handling are skipped, so every frame is
            // treated as final.
            if (OperationId != null)
            {
                if (frame.Value<string>("frame") == "event")
                {
                    if (frame.Value<string>("event") == "dialog_wait")
                    {
                        _waitingForUser = true;
                        _hasDialogEvent = true;
                        _pendingExecution = "waiting_for_user";
                        // Rebuild from the call's known operation id. A dialog event may
                        // predate its own response frame, so never copy envelope fields
                        // from it wholesale and lose the async tool's wire field name.
                        var pending = Pending("waiting_for_user");
                        if (frame["_operation"] != null) pending["_operation"] = frame["_operation"].DeepClone();
                        // The dialog is taken from the event's _operation first, and from its
                        // payload otherwise.
                        var eventDialog = (frame["_operation"]?["dialog"] as JObject)
                            ?? (frame["payload"]?["dialog"] as JObject);
                        _dialog = (JObject)eventDialog?.DeepClone();
                        if (eventDialog != null && pending["_operation"] is JObject attached)
                            attached["dialog"] = eventDialog.DeepClone();
                        Caller.TrySetResult(pending.ToString(Formatting.None));
                    }
                    else if (frame.Value<string>("event") == "window_closed")
                    {
                        var appearanceId = frame.Value<string>("appearanceId");
                        // Only a close for the dialog currently recorded resumes the request;
                        // closes of other windows change nothing.
                        if (appearanceId != null && _dialog?.Value<string>("appearanceId") == appearanceId)
                        {
                            _dialog = null;
                            _waitingForUser = false;
                            _pendingExecution = "running";
                        }
                    }
                    return false;
                }

                var execution = frame["_operation"]?.Value<string>("execution");
                // These states mean the request is still open: the frame becomes Caller's interim
                // answer while Execution stays pending.
                if (execution is "waiting_for_user" or "timed_out_running" or "running" or "queued")
                {
                    if (_script != null && frame["_script"] == null) ScriptTelemetry.AttachPending(frame, _script);
                    if (!_hasDialogEvent)
                    {
                        _waitingForUser = execution == "waiting_for_user";
                        _pendingExecution = execution;
                        // A progress frame after a dialog response is newer than
                        // any earlier dialog event and clears that event's live
                        // section.
                        if (!_waitingForUser)
                            _dialog = null;
                    }
                    Caller.TrySetResult(frame.ToString(Formatting.None));
                    return false;
                }
            }

            _waitingForUser = false;
            _finished = true;
            // A dialog event arriving after this would be from a dialog Revit was
            // already finished with, so the waiting view reports the call done
            // instead of waiting on a pause that no longer exists.
            if (_script!=null) {
                if (frame["_script"]==null) ScriptTelemetry.AttachPending(frame,_script);
                // Fields of the starting script record that the final frame's _script lacks are
                // copied in, except the three stage fields, which are never copied from it.
                foreach (var p in _script.Properties())
                    if (p.Name != "script_stage" && p.Name != "compile_attempted"
                            && p.Name != "invoke_started" && frame["_script"]?[p.Name] == null)
                        // DeepClone: one node cannot sit under two parents.
                        frame["_script"]![p.Name] = p.Value.DeepClone();
                // Always overwritten from the starting record, even when the frame already has a
                // value, and set to null when the record has none.
                frame["_script"]!["wire_request_bytes"]=_script["wire_request_bytes"]?.DeepClone();
                // A failing finalize callback does not stop completion; it only marks the
                // telemetry status.
                try { _finalizeScript?.Invoke(frame); }
                catch { frame["_script"]!["telemetry_status"]="write_failed"; }
            }
            // A capture that throws leaves no receipt but still ends the request below, and the
            // lease is released either way.
            try { HistoryReceipt = ToolGateway.CaptureHistory(frame, History, false); }
            catch (Exception error) { DiagnosticLog.Write("Gateway", $"history receipt for {OperationId} could not be captured: {error.Message}"); }
            finally
            {
                _historyLease?.Dispose();
            }

            var payload = frame.ToString(Formatting.None);
            // Execution is set before Caller, and Caller keeps whatever it already received if an
            // interim frame or Timeout completed it first.
            Execution.TrySetResult(payload);
            Caller.TrySetResult(payload);
            return true;
        }
    }

    internal void Interrupt(Exception error)
    {
        lock (_gate)
        {
            if (_finished) return;
            _finished = true;
            Caller.TrySetException(error);
            // Execution is cancelled rather than faulted, so its waiters see cancellation while
            // the caller sees the error.
            Execution.TrySetCanceled();
            _historyLease?.Dispose();
        }
    }

    /// <summary>
    /// Returns false when Caller was already completed; the request itself stays open and Execution
    /// is untouched.
    /// </summary>
    internal bool Timeout() => Caller.TrySetResult(Pending("timed_out_running").ToString(Formatting.None));

    /// <summary>
    /// Describes an operation that never ran, so it reports no mutation and counts as complete.
    /// </summary>
    internal static JObject NotStarted(string operationId) => new()
    {
        ["operationId"] = operationId, ["execution"] = "completed", ["outcome"] = "not_started", ["mutationApplied"] = false, ["complete"] = true
    };

    // Execution outlived this call's bounded wait; the operation is not finished.
    internal JObject Pending(string execution = "timed_out_running")
    {
        // Example: "waiting_for_user" gives REVIT_OPERATION_REQUIRES_USER with the dialog
        // guidance; "timed_out_running" gives REVIT_OPERATION_TIMED_OUT with the wait hint; any
        // other value also gives REVIT_OPERATION_TIMED_OUT with the generic step. mutationApplied
        // is null because the outcome is still unknown.
        var value = new JObject
        {
            ["success"] = false,
            ["error"] = execution == "waiting_for_user" ? "REVIT_OPERATION_REQUIRES_USER" : "REVIT_OPERATION_TIMED_OUT",
            ["_operation"] = new JObject
            {
                ["operationId"] = OperationId, ["execution"] = execution, ["outcome"] = "unknown",
                ["complete"] = false, ["mutationApplied"] = JValue.CreateNull(),
                ["nextStep"] = execution == "waiting_for_user"
                    ? "Revit is showing a dialog and waits for the user. Other model calls are refused until it closes. Call revit_get_operation_status with waitSeconds (up to 90) to wait for the result; if it is still waiting, tell the user the operation is waiting for them in Revit. revit_lookup_message explains a dialog or failure code. Do not retry unchanged."
                    : execution == "timed_out_running"
                    ? "Revit has not finished this request within the timeout and reported no dialog; it may still be running. Call revit_get_operation_status with this operationId and waitSeconds (up to 90) to wait for the result. Do not retry unchanged."
                    : "Query revit_get_operation_status. Execution has not been confirmed finished; do not retry."
            }
        };
        ScriptTelemetry.AttachPending(value, _script);
        return value;
    }

    /// <summary>
    /// Reports the operation that is blocking other calls, with a copy of its current dialog when
    /// one is recorded.
    /// </summary>
    internal JObject BlockedBy()
    {
        var value = new JObject { ["operationId"] = OperationId };
        var dialog = Dialog;
        if (dialog != null) value["dialog"] = dialog;
        return value;
    }
}
