/*
 * The way every tool reaches Revit. A command is first checked against the session's read policy,
 * then planned against the live targets (RevitTargetBinding), sent over the connection to the
 * bound instance (opened and authenticated on first use, replaced when the binding moves) with a
 * fresh operation id and its report context (a new call id, the session's id and the client's name),
 * and awaited through its GatewayPendingRequest for at most the call's timeout.
 * CallAsync gives the reply as JSON text and turns every target failure into a JSON envelope;
 * SendToRevit gives the reply object with the command's data fields at its top level and throws.
 * Replies carry the summaries of earlier operations that finished since (_previousOperation) and,
 * once, the notice that declared dialog answers were dropped (_dialogAnswers). While a request
 * waits for the user in a Revit dialog, other calls are refused (REVIT_BUSY, naming it in
 * blockedBy) and nothing is sent. A call inside an MCP task sends its first command under the task's
 * id, marks the task dispatched first (a task cancelled before that sends nothing), and waits for
 * the final frame until the task's deadline.
 */
using Dalnorix.Targeting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;
using RvtMcp.Plugin;
using RvtMcp.Scripting;
using RvtMcp.Server.Memory;

namespace RvtMcp.Server;

internal static partial class ToolGateway
{
    /// <summary>The wait the tool descriptions promise when they give none: "Do not retry on 60s timeout".</summary>
    internal const int DefaultTimeoutSeconds = 60;
    internal const int MaxTimeoutSeconds = 900;

    /// <summary>Fields that a reply carries to its caller once; CarryOnce moves them to the result built from it.</summary>
    private static readonly string[] CarriedOnce = { "_previousOperation", "_dialogAnswers" };

    private static readonly SemaphoreSlim ConnectGate = new(1, 1);
    private static readonly DialogAnswerSession DialogAnswers = new();
    private static GatewayConnection? _connection;
    private static string? _lastYear;

    internal static PreviousOperationTracker PreviousOperations { get; } = new();

    /// <summary>The MCP client's name as its latest tool call gave it.</summary>
    internal static string? ClientName { get; set; }

    internal static string? ConnectedTargetId => _connection is { IsOpen: true } c ? c.TargetId : null;
    internal static int? ConnectedPid => _connection is { IsOpen: true } c ? c.Target.Pid : null;
    /// <summary>The host year of the latest connection; it stays after that connection ends.</summary>
    internal static string? CurrentRevitVersion => _lastYear;

    /// <summary>Null for 1-900 seconds, else the INVALID_ARGUMENT reply a tool returns unchanged.</summary>
    internal static string? ValidateTimeoutSeconds(int seconds) => seconds is >= 1 and <= MaxTimeoutSeconds
        ? null
        : InvalidArgument($"timeout_seconds must be 1-{MaxTimeoutSeconds}; {seconds} was given. No command was sent.");

    internal static async Task<string> CallAsync(string command, object? parameters = null, int? timeoutSeconds = null)
    {
        JObject values;
        try { values = ToParameters(parameters); }
        catch (ArgumentException error) { return InvalidArgument(error.Message); }
        return await CallCoreAsync(command, values, timeoutSeconds);
    }

    /// <summary>
    /// Runs the builder inside the call: an ArgumentException or a JSON error from it becomes an
    /// INVALID_ARGUMENT reply and nothing is sent.
    /// </summary>
    internal static async Task<string> CallWithParamsAsync(string command, Func<object> build, int? timeoutSeconds = null)
    {
        JObject values;
        try { values = ToParameters(build()); }
        catch (Exception error) when (error is ArgumentException or JsonException) { return InvalidArgument(error.Message); }
        return await CallCoreAsync(command, values, timeoutSeconds);
    }

    /// <summary>
    /// The reply with the command's data object spread over its top level. Throws TargetException
    /// when there is no usable target, IOException when the connection ends before the reply, and
    /// InvalidOperationException("Unknown command: ...") when the add-in does not know the command.
    /// </summary>
    internal static async Task<JObject> SendToRevit(string command, object? parameters = null, int? timeoutSeconds = null,
        bool verification = false, ScriptRuntimeMetadata? metadata = null)
    {
        var reply = await SendCoreAsync(command, ToParameters(parameters), timeoutSeconds, verification, metadata, true);
        if (reply.Value<string>("error") is { } error && error.StartsWith("Unknown command:", StringComparison.Ordinal))
        {
            ReturnCarried(reply);
            throw new InvalidOperationException(error);
        }
        if (reply["data"] is JObject data)
        {
            reply.Remove("data");
            foreach (var property in data.Properties())
                if (reply[property.Name] == null) reply[property.Name] = property.Value;
        }
        return reply;
    }

    /// <summary>A reply that failed or whose operation has not finished.</summary>
    internal static bool IsFailureOrPending(JObject reply) =>
        reply.Value<bool?>("success") == false
        || reply["error"] is { Type: not JTokenType.Null }
        || reply["_operation"]?["execution"] is JValue { Type: JTokenType.String } execution && (string)execution! != "completed";

    /// <summary>Moves the once-only fields of a reply into the result built from it.</summary>
    internal static void CarryOnce(JObject? source, JObject target)
    {
        if (source == null) return;
        foreach (var field in CarriedOnce)
            if (source[field] != null && target[field] == null)
            {
                target[field] = source[field]!.DeepClone();
                source.Remove(field);
            }
    }

    /// <summary>Hands back the once-only fields of a reply that does not reach its caller, so a later reply carries them.</summary>
    internal static void ReturnCarried(JObject reply)
    {
        if (reply["_previousOperation"] is JArray previous)
            PreviousOperations.Return(previous.Select(p => p.Value<string>("operationId")).OfType<string>().ToList());
        if (reply["_dialogAnswers"] is JObject notice) DialogAnswers.ReturnNotice(notice);
    }

    /// <summary>
    /// The change-history receipt a final frame carries, stamped with the history request's id
    /// when there is one; null when the frame has none. removeFromFrame takes it off the frame.
    /// </summary>
    internal static JObject? CaptureHistory(JObject frame, ChangeHistoryRequest? history, bool removeFromFrame)
    {
        if (frame["_history"] is not JObject receipt) return null;
        var captured = (JObject)receipt.DeepClone();
        if (history != null) captured["request_id"] = history.Id;
        if (removeFromFrame) frame.Remove("_history");
        return captured;
    }

    /// <summary>
    /// Declares (or with clear removes) the dialog answers later writes carry. The answers are
    /// checked with DialogAnswerPolicy.Validate against the message catalogue of the instance the
    /// next call goes to (ArgumentException when one is invalid or denied, TargetException when
    /// there is none) and kept for its target id, generation and active document stamp. Without a
    /// readable stamp (none published, and always off Windows) a declaration would expire before
    /// any write, as DialogDocumentContext.RequireCurrent rules, so nothing is kept and the reply
    /// says DOCUMENT_CHANGED.
    /// </summary>
    internal static JObject ConfigureDialogAnswers(JArray? answers, string scope, bool clear)
    {
        if (clear)
        {
            DialogAnswers.Clear();
            return new JObject { ["success"] = true, ["status"] = "cleared" };
        }
        var planned = RevitTargetBinding.Plan(RevitTargetBinding.Scan().Live);
        if (planned is FailPlan fail) throw Failed(TargetCallContext.Current, fail.Payload);
        var plan = (ConnectPlan)planned;
        var descriptor = plan.FirstCandidate.Descriptor;
        var validated = DialogAnswerPolicy.Validate(answers!, FailureTools.Catalog(plan.Record.HostYear, descriptor.RevitBuild, descriptor.RevitLanguage)!);
        if (DialogDocumentContext.Read(plan.Record.TargetId) is not { } stamp)
            return new JObject
            {
                ["success"] = false, ["error"] = "DOCUMENT_CHANGED",
                ["message"] = $"No active document stamp of {plan.Record.TargetId} can be read (the add-in publishes one for its open document; it cannot be read off Windows), so the answers would expire before any write. No declaration was changed.",
            };
        DialogAnswers.Set(plan.Record.TargetId, plan.EffectiveGeneration, scope, validated, stamp);
        return new JObject { ["success"] = true, ["status"] = "declared", ["scope"] = scope, ["answers"] = validated };
    }

    private static async Task<string> CallCoreAsync(string command, JObject parameters, int? timeoutSeconds)
    {
        try
        {
            return (await SendCoreAsync(command, parameters, timeoutSeconds, false, null, false)).ToString(Formatting.None);
        }
        catch (TargetException error)
        {
            return MetaTools.TargetEnvelope(error.Payload, error.Operation).ToString(Formatting.None);
        }
    }

    private static async Task<JObject> SendCoreAsync(string command, JObject parameters, int? timeoutSeconds,
        bool verification, ScriptRuntimeMetadata? metadata, bool throwInterruption)
    {
        var config = ServerState.Config ?? new RvtMcpConfig();
        if (ToolReadPolicy.Rejection(command, config.ReadOnlyOrDefault && !IsPreview(command, parameters), config.EnableSendCodeOrDefault,
                config.EnableToolbakerOrDefault, config.EnableAdaptiveBakeOrDefault, config.IsConfigCorrupt) is { } refusal)
            return new JObject { ["success"] = false, ["error"] = refusal };

        var call = TargetCallContext.Current;
        var ct = call?.Cancellation ?? CancellationToken.None;
        var planned = RevitTargetBinding.Plan(RevitTargetBinding.Scan().Live);
        if (planned is FailPlan fail) throw Failed(call, fail.Payload);
        var plan = (ConnectPlan)planned;
        if (call != null)
        {
            if (call.PinnedGeneration is { } pinned && pinned != plan.EffectiveGeneration)
                throw Failed(call, new TargetPayload(TargetCode.TargetChanged,
                    $"{TargetPayload.CodeName(TargetCode.TargetChanged)}: the Revit binding changed during this call (generation {pinned} to {plan.EffectiveGeneration}). The command was not sent.",
                    "Call revit_get_current_target to see the binding now in force, then repeat the call if it should go there.",
                    "revit_get_current_target") { Current = plan.FirstCandidate.View() });
            call.PinnedGeneration = plan.EffectiveGeneration;
        }
        var connection = await ConnectAsync(plan, call, ct);
        if (connection.WaitingForUser is { } blocking) return Blocked(blocking);

        bool isWrite = !ToolReadPolicy.IsReadOnly(command);
        if (RevitTargetBinding.Unconfirmed(plan, command, isWrite) is { } unconfirmed) throw Failed(call, unconfirmed);
        // A task's first command runs under the task's id, so tasks/get and the operation status name one operation.
        var task = RevitTaskContext.Current;
        var operationId = task is { DispatchedToHost: false } ? task.TaskId : Guid.NewGuid().ToString("N");
        if (task != null && !task.TryMarkDispatched(command, ct)) return NotDispatched(operationId);
        var request = new JObject
        {
            ["frame"] = "request", ["id"] = operationId, ["command"] = command, ["parameters"] = parameters,
            ["timeout_seconds"] = timeoutSeconds ?? DefaultTimeoutSeconds,
            ["report_context"] = JObject.FromObject(new ReportCallContext { CallId = Guid.NewGuid().ToString("N"), Session = Session.Id, ClientName = ClientName }),
        };
        if (verification) request["verification"] = true;
        JObject? script = null;
        if (metadata != null)
        {
            request["script_metadata"] = metadata.ToJson();
            script = ScriptTelemetry.Create(metadata.ToJson(), parameters.ToString(Formatting.None));
        }
        var answers = DialogAnswers.ForWrite(plan.Record.TargetId, plan.EffectiveGeneration, isWrite);
        if (answers != null)
        {
            request["dialog_answers"] = answers;
            request["dialog_document_stamp"] = DialogAnswers.DocumentStamp;
            DialogAnswers.Sending();
        }

        var pending = new GatewayPendingRequest(operationId, connection.Id, null, script);
        PreviousOperations.Remember(operationId, "revit_" + command, pending.Execution.Task, isRead: !isWrite, pending: pending);
        string text;
        try
        {
            await connection.SendAsync(pending, request);
            try
            {
                text = task != null ? await TaskFinalAsync(pending, task)
                    : await pending.Caller.Task.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds ?? DefaultTimeoutSeconds), ct);
            }
            catch (TimeoutException)
            {
                // The request stays open: its result reaches PreviousOperations when it arrives.
                pending.Timeout();
                text = await pending.Caller.Task;
            }
        }
        catch (IOException error) when (!throwInterruption)
        {
            var operation = new JObject
            {
                ["operationId"] = operationId, ["execution"] = "interrupted_unknown", ["outcome"] = "unknown",
                ["complete"] = false, ["mutationApplied"] = JValue.CreateNull(),
                ["nextStep"] = "Call revit_get_operation_status with this operationId before anything else; whether the command ran is unknown. Do not retry unchanged.",
            };
            throw Failed(call, new TargetPayload(TargetCode.TargetInterrupted,
                $"{TargetPayload.CodeName(TargetCode.TargetInterrupted)}: {error.Message} Whether the command ran is unknown.",
                "Call revit_get_operation_status with the operationId, then revit_list_available_targets if Revit is gone.",
                "revit_get_operation_status") { Current = plan.FirstCandidate.View() }, operation);
        }

        var reply = JObject.Parse(text);
        if (pending.Execution.Task.IsCompletedSuccessfully && ReferenceEquals(text, pending.Execution.Task.Result))
            PreviousOperations.MarkRead(operationId);
        if (reply["_changes"] is JObject changes) ChangeCaptureContext.Record(changes);
        if (pending.HistoryReceipt != null) ChangeCaptureContext.RecordHistory(pending.HistoryReceipt);
        if (reply["_report_capture"] is JObject capture) ChangeCaptureContext.RecordReport(capture);
        PreviousOperations.Attach(reply);
        if (DialogAnswers.TakeNotice() is { } notice) reply["_dialogAnswers"] = notice;
        return reply;
    }

    /// <summary>
    /// The refusal for a call made while another request waits for the user in a Revit dialog:
    /// nothing is sent, and blockedBy names that operation and its dialog.
    /// </summary>
    private static JObject Blocked(GatewayPendingRequest blocking)
    {
        var operation = GatewayPendingRequest.NotStarted(Guid.NewGuid().ToString("N"));
        var blockedBy = operation["blockedBy"] = blocking.BlockedBy();
        if (blockedBy["dialog"] is JObject dialog && dialog.Value<string>("kind") == "window")
        {
            operation["window"] = new JObject { ["title"] = dialog["title"]?.DeepClone() };
            operation["nextStep"] = FailureCapture.WindowBlockedNextStep;
        }
        else operation["nextStep"] = FailureCapture.NotStartedNextStep;
        return new JObject
        {
            ["success"] = false, ["_operation"] = operation,
            ["error"] = $"REVIT_BUSY: operation {blocking.OperationId} waits for the user in a Revit dialog; this call was not sent.",
        };
    }

    /// <summary>The reply of a task cancelled before its command was sent.</summary>
    private static JObject NotDispatched(string operationId) => new()
    {
        ["success"] = false, ["error"] = "TASK_CANCELLED: the task was cancelled before its command reached Revit; nothing was sent.",
        ["_operation"] = GatewayPendingRequest.NotStarted(operationId),
    };

    /// <summary>
    /// A task's wait: through dialogs and progress until the final frame or the task's deadline, and
    /// not cut short by a cancel once dispatched, since Revit cannot stop the command. Gives the final
    /// reply, else what the caller was answered (the pending reply, or the interruption).
    /// </summary>
    private static async Task<string> TaskFinalAsync(GatewayPendingRequest pending, RevitTaskContext task)
    {
        var wait = task.DeadlineUtc - DateTimeOffset.UtcNow;
        try { await pending.Execution.Task.WaitAsync(wait > TimeSpan.Zero ? wait : TimeSpan.Zero); }
        catch (TimeoutException) { pending.Timeout(); }
        catch (OperationCanceledException) { }
        return pending.Execution.Task.IsCompletedSuccessfully ? pending.Execution.Task.Result : await pending.Caller.Task;
    }

    /// <summary>The connection to the planned instance: the open one when it is that instance, else a new one.</summary>
    private static async Task<GatewayConnection> ConnectAsync(ConnectPlan plan, TargetCallContext? call, CancellationToken ct)
    {
        await ConnectGate.WaitAsync(ct);
        try
        {
            var current = _connection;
            if (current is { IsOpen: true } && current.TargetId == plan.Record.TargetId && current.Target.Pid == plan.FirstCandidate.Pid)
                return current;
            current?.Close(new IOException($"The gateway moved from {current.TargetId} to {plan.Record.TargetId}; the result of this command is unknown."));
            var descriptor = plan.FirstCandidate.Descriptor;
            var target = new DiscoveredRevit
            {
                Year = descriptor.HostYear.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Transport = descriptor.Transport,
                Port = descriptor.Port,
                PipeName = descriptor.PipeName ?? "",
                AuthToken = descriptor.Token ?? "",
                Pid = descriptor.Pid,
                Capabilities = descriptor.Capabilities.ToList(),
                DiscoveryFilePath = Path.Combine(AuthToken.DiscoveryDir(), descriptor.FileName),
            };
            string reason;
            try
            {
                _connection = await GatewayConnection.OpenAsync(target, plan.Record.TargetId, plan.EffectiveGeneration, Closed, ct);
                _lastYear = target.Year;
                DiagnosticLog.Write("Gateway", $"connected to {plan.Record.TargetId} over {target.Transport}", target.Year);
                return _connection;
            }
            catch (UnauthorizedAccessException error) { reason = "it refused the gateway's token (" + error.Message + ")"; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { reason = "it did not answer within 5 seconds"; }
            catch (Exception error) when (error is IOException or System.Net.Sockets.SocketException or JsonException or TimeoutException)
            {
                reason = error.Message;
            }
            DiagnosticLog.Write("Gateway", $"could not connect to {plan.Record.TargetId}: {reason}", target.Year);
            throw Failed(call, new TargetPayload(TargetCode.TargetUnavailable,
                $"{TargetPayload.CodeName(TargetCode.TargetUnavailable)}: Revit {target.Year} (pid {target.Pid}) did not accept the connection: {reason}. The command was not sent.",
                "Check that this Revit is responsive and the rvt-mcp add-in is loaded, then call again. revit_list_available_targets lists the running instances.",
                "revit_list_available_targets") { Current = plan.FirstCandidate.View() });
        }
        finally { ConnectGate.Release(); }
    }

    private static void Closed(GatewayConnection connection)
    {
        RevitTargetBinding.MarkLost(connection.Generation);
        Interlocked.CompareExchange(ref _connection, null, connection);
    }

    /// <summary>Records the failure on the call's context and gives the exception to throw.</summary>
    private static TargetException Failed(TargetCallContext? call, TargetPayload payload, JObject? operation = null)
    {
        if (call != null)
        {
            call.Payload = payload;
            call.Operation = operation;
        }
        return new TargetException(payload, operation);
    }

    /// <summary>Tool arguments as the object sent to Revit: none gives {}, anything else must be an object.</summary>
    private static JObject ToParameters(object? parameters) => McpJsonInput.OptionalObject(parameters, "parameters") ?? new JObject();

    private static string InvalidArgument(string message) =>
        new JObject { ["success"] = false, ["error"] = "INVALID_ARGUMENT", ["message"] = message }.ToString(Formatting.None);
}
