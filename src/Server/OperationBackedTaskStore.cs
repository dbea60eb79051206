/*
 * Keeps one in-memory record per task id. Each record holds an immutable McpTaskInfo snapshot,
 * which is swapped under the record's own lock, and a completion source that wakes waiting
 * readers. CreateTaskAsync starts a task as Working and TryMarkDispatched marks it as handed to
 * the host. SetCompletedAsync, SetFailedAsync or a pre-dispatch SetCancelledAsync then move it to
 * a terminal status exactly once. GetTaskAsync returns non-Working snapshots at once; otherwise it
 * waits briefly for the signal and refreshes the status message from the session lookup and the
 * failure ledger. Ids missing from memory are rebuilt from the ledger, and terminal records past
 * their time-to-live are swept or dropped on read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Extensions.Tasks;
using ModelContextProtocol.Protocol;
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;

namespace RvtMcp.Server
{
    /// <summary>
    /// MCP task store for one Revit operation per task id.
    ///
    /// Status snapshots and terminal payloads live in <see cref="ConcurrentDictionary{TKey,TValue}"/>.
    /// A get on a working task waits briefly on a private wake-only completion source that is
    /// signalled when Revit finishes, then re-reads the snapshot.
    /// </summary>
    internal sealed class OperationBackedTaskStore : IMcpTaskStore
    {
        /// <summary>
        /// Time-to-live applied to every task; once a task is terminal and this long has passed
        /// since its last update, it is treated as gone.
        /// </summary>
        internal static readonly TimeSpan RecommendedTimeToLive = TimeSpan.FromHours(1);
        /// <summary>
        /// Longest a get on a Working task blocks on the terminal signal before it falls back to
        /// refreshing the live status message.
        /// </summary>
        internal static readonly TimeSpan DefaultGetWaitTimeout = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Poll interval in milliseconds, advertised to clients in every task snapshot; the
        /// constructor rejects zero or negative values.
        /// </summary>
        internal const long RecommendedPollIntervalMs = 10000;

        /// <summary>
        /// Minimum gap between full sweeps; SweepExpired returns at once when it last ran less than
        /// 30 seconds ago.
        /// </summary>
        private static readonly long SweepIntervalTicks = TimeSpan.FromSeconds(30).Ticks;

        /// <summary>
        /// Live task records keyed by task id with ordinal comparison, so ids that differ only in
        /// case are distinct tasks.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskRecord> _tasks = new ConcurrentDictionary<string, TaskRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Ids cancelled while known only from the ledger, mapped to the time of the cancel
        /// request; RecoverFromLedger reads it to choose its wording, and SweepExpired prunes
        /// entries older than the time-to-live.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> _cancelledRecoveredTasks = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        /// <summary>
        /// Never null after construction, because a null argument falls back to
        /// RecommendedTimeToLive; a zero or negative value turns off expiry in IsExpired and in
        /// ledger recovery.
        /// </summary>
        private readonly TimeSpan? _defaultTimeToLive;
        private readonly long _defaultPollIntervalMs;
        private readonly TimeSpan _getWaitTimeout;
        /// <summary>
        /// Supplies the failure ledger on each lookup; it may return null, which the lookup helpers
        /// treat as no ledger record.
        /// </summary>
        private readonly Func<FailureLedgerStore> _ledgerFactory;
        private readonly Func<string, JObject> _sessionStatusLookup;
        /// <summary>
        /// Clock used for every timestamp and expiry check; it can be injected so tests can control
        /// time.
        /// </summary>
        private readonly Func<DateTimeOffset> _utcNow;
        /// <summary>
        /// UTC ticks of the last sweep, read and replaced with Interlocked so concurrent callers
        /// agree on which one sweeps.
        /// </summary>
        private long _lastSweepTicks;

        /// <summary>
        /// Raised once per request id that ResolveInputRequestsAsync matches, after the record lock
        /// has been released.
        /// </summary>
        public event Action<InputResponseReceivedEventArgs> InputResponseReceived;

        internal OperationBackedTaskStore(
            TimeSpan? timeToLive = null,
            long pollIntervalMs = RecommendedPollIntervalMs,
            Func<FailureLedgerStore> ledgerFactory = null,
            Func<string, JObject> sessionStatusLookup = null,
            Func<DateTimeOffset> utcNow = null,
            TimeSpan? getWaitTimeout = null)
        {
            // Validation runs before any field is assigned, so a bad argument throws without
            // leaving a half-built store.
            if (pollIntervalMs <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pollIntervalMs), "Poll interval must be positive.");
            }

            // A zero timeout is allowed and makes GetTaskAsync skip the wait entirely; only
            // negative values are rejected.
            var getWait = getWaitTimeout ?? DefaultGetWaitTimeout;
            if (getWait < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(getWaitTimeout), "Get wait timeout must be non-negative.");
            }

            _defaultTimeToLive = timeToLive ?? RecommendedTimeToLive;
            _defaultPollIntervalMs = pollIntervalMs;
            _getWaitTimeout = getWait;
            // When no delegates are passed, these defaults bind to the process-wide ledger factory
            // and the previous-operation status lookup.
            _ledgerFactory = ledgerFactory ?? (() => FailureTools.StoreFactory());
            _sessionStatusLookup = sessionStatusLookup ?? ((id) => ToolGateway.PreviousOperations.Status(id));
            _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
            // Starting the sweep clock at construction means the first sweep runs no earlier than
            // 30 seconds after the store is built.
            _lastSweepTicks = _utcNow().UtcTicks;
        }

        public Task<McpTaskInfo> CreateTaskAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var now = _utcNow();
            // Cleanup piggybacks on task creation; the sweep is throttled, so most calls return
            // from it immediately.
            SweepExpired(now);

            // The "N" format gives 32 hex digits without hyphens; the same id is quoted as the
            // operation id in every status message.
            var taskId = Guid.NewGuid().ToString("N");
            var info = new McpTaskInfo(
                taskId,
                McpTaskStatus.Working,
                now,
                now,
                _defaultTimeToLive,
                _defaultPollIntervalMs,
                "Starting in gateway (operationId=" + taskId + "), not yet dispatched to Revit.");

            // The record is stored before RevitTaskContext.Current is set, so dispatch and
            // completion calls that use that context find it.
            _tasks[taskId] = new TaskRecord { Info = info };

            // Deadline handed to the context is now plus the time-to-live, or now plus one hour
            // when the time-to-live is zero or negative; with the default, a task created at T
            // gets T + 1 h.
            var terminalAt = _defaultTimeToLive is { } ttl && ttl > TimeSpan.Zero
                ? now + ttl
                : now + RecommendedTimeToLive;
            RevitTaskContext.Current = new RevitTaskContext(taskId, this, terminalAt);
            McpFeatureLogging.LogTaskCreate(taskId);
            return Task.FromResult(info);
        }

        /// <summary>
        /// Marks a Working task as handed to the host and records whether its command is read-only.
        /// Returns false and changes nothing when the token is cancelled, the id is unknown, the
        /// task already ended, or a post-dispatch cancel is recorded.
        /// </summary>
        internal bool TryMarkDispatched(string taskId, string command, CancellationToken ct)
        {
            if (ct.IsCancellationRequested || !_tasks.TryGetValue(taskId, out var record))
            {
                return false;
            }

            // The read-only lookup runs before the lock is taken; StripRevitPrefix removes a
            // leading revit_ so the policy is queried with the bare command name.
            var readOnly = Plugin.ToolReadPolicy.IsReadOnly(StripRevitPrefix(command));
            bool marked;
            lock (record.Sync)
            {
                // Cancel may land after the dispatch window's ct.IsCancellationRequested check. Without
                // this guard, the dispatch path can clobber the post-dispatch cancel marker (and any
                // post-dispatch snapshot some MCP clients have already observed) and regress status.
                if (IsTerminal(record.Info.Status) || record.CancelRequestedAfterDispatch || ct.IsCancellationRequested)
                {
                    return false;
                }

                // From here on, SetCancelledAsync takes its post-dispatch branch and can no longer
                // end the task itself.
                record.DispatchedToHost = true;
                record.IsReadOnlyCommand = readOnly;
                record.Info = record.Info with
                {
                    LastUpdatedAt = _utcNow(),
                    StatusMessage = readOnly
                        ? $"Running in Revit (operationId={taskId}). Read-only commands have no durable ledger record unless an incident occurs."
                        : $"Running in Revit (operationId={taskId}). If disconnected, check revit_get_operation_status(operationId=\"{taskId}\")."
                };
                marked = true;
            }

            // Logging happens after the lock is released, so the log write does not lengthen the
            // time other callers wait on Sync.
            if (marked)
            {
                McpFeatureLogging.LogTaskDispatch(taskId, command, readOnly);
            }
            return marked;
        }

        /// <summary>
        /// Returns null for a blank, unknown, unrecoverable or expired id; otherwise returns a
        /// snapshot, taken from memory first and from the ledger only when the id is absent from
        /// memory.
        /// </summary>
        public async Task<McpTaskInfo> GetTaskAsync(
            string taskId,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(taskId))
            {
                return null;
            }

            var now = _utcNow();
            // An absent id reaches the ledger only if FailureCapture.IsKey accepts it; a recovered
            // snapshot is returned without being added to _tasks, so each later get rebuilds it.
            if (!_tasks.TryGetValue(taskId, out var record))
            {
                // Only allow ledger recovery for plausible operation IDs.
                if (FailureCapture.IsKey(taskId) && RecoverFromLedger(taskId, now) is { } recovered)
                {
                    McpFeatureLogging.LogTaskGet(taskId, FormatStatus(recovered.Status), "ledger");
                    return recovered;
                }

                McpFeatureLogging.LogTaskGet(taskId, "missing", "missing");
                return null;
            }

            McpTaskInfo snapshot = null;
            lock (record.Sync)
            {
                // Expired records are removed on read, so a terminal task past its time-to-live
                // disappears even if no sweep has run since.
                if (IsExpired(record.Info, now))
                {
                    _tasks.TryRemove(taskId, out _);
                    McpFeatureLogging.LogTaskGet(taskId, "expired", "memory");
                    return null;
                }

                // Any non-Working status, including InputRequired, is returned at once without
                // waiting.
                if (record.Info.Status != McpTaskStatus.Working)
                {
                    snapshot = record.Info;
                }
            }

            if (snapshot != null)
            {
                McpFeatureLogging.LogTaskGet(taskId, FormatStatus(snapshot.Status), "memory");
                return snapshot;
            }

            // Waits up to _getWaitTimeout (500 ms by default) for the terminal signal; a task that
            // finishes 200 ms into the wait is returned at about 200 ms instead of after the full
            // timeout.
            if (_getWaitTimeout > TimeSpan.Zero && !record.TerminalSignal.Task.IsCompleted)
            {
                // Wake-only wait: continuation runs on ThreadPool when Revit completes; late completions re-read the store snapshot.
                using (var delayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // The linked source ends the delay when the caller cancels, or through the
                    // Cancel below once the signal has won, so no timer is left pending.
                    var delayTask = Task.Delay(_getWaitTimeout, delayCts.Token);
                    var winner = await Task.WhenAny(record.TerminalSignal.Task, delayTask).ConfigureAwait(false);
                    delayCts.Cancel();
                    // A caller cancellation completes the delay task as cancelled, making it the
                    // winner; the explicit throw turns that into OperationCanceledException
                    // instead of an ordinary timeout.
                    if (ReferenceEquals(winner, delayTask) && cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }

                // The clock is read again because up to the full wait may have passed, and expiry
                // must be judged at the current time.
                now = _utcNow();
                lock (record.Sync)
                {
                    if (IsExpired(record.Info, now))
                    {
                        _tasks.TryRemove(taskId, out _);
                        McpFeatureLogging.LogTaskGet(taskId, "expired", "memory");
                        return null;
                    }

                    if (record.Info.Status != McpTaskStatus.Working)
                    {
                        snapshot = record.Info;
                    }
                }

                if (snapshot != null)
                {
                    McpFeatureLogging.LogTaskGet(taskId, FormatStatus(snapshot.Status), "memory");
                    return snapshot;
                }
            }

            // Refresh diagnostics from session/ledger without awaiting Revit.
            var (sessionOp, ledgerOp) = ReadLiveOperationState(taskId);
            // The session and ledger reads just above run before this lock is taken, because they
            // may do I/O and return null on failure; the expiry check is repeated because the
            // record may have changed in between.
            lock (record.Sync)
            {
                if (IsExpired(record.Info, now))
                {
                    _tasks.TryRemove(taskId, out _);
                    McpFeatureLogging.LogTaskGet(taskId, "expired", "memory");
                    return null;
                }

                if (record.Info.Status == McpTaskStatus.Working)
                {
                    // Only the message changes here and the status stays Working; LastUpdatedAt
                    // moves only when the text actually differs, so repeated polls with no news
                    // keep the same timestamp.
                    var statusMessage = BuildLiveStatusMessage(record, sessionOp, ledgerOp);
                    if (!string.Equals(statusMessage, record.Info.StatusMessage, StringComparison.Ordinal))
                    {
                        record.Info = record.Info with { StatusMessage = statusMessage, LastUpdatedAt = now };
                    }
                }

                snapshot = record.Info;
            }

            McpFeatureLogging.LogTaskGet(taskId, FormatStatus(snapshot.Status), "memory");
            return snapshot;
        }

        /// <summary>
        /// Records a tool result as Completed, whether it is a success or an error result. A task
        /// that is already terminal is left untouched, so the first terminal transition wins: a
        /// late completion after a pre-dispatch cancel is dropped. An unknown id throws.
        /// </summary>
        public Task SetCompletedAsync(
            string taskId,
            JsonElement result,
            CancellationToken cancellationToken = default)
        {
            if (!_tasks.TryGetValue(taskId, out var record))
            {
                throw new InvalidOperationException("Task '" + taskId + "' not found.");
            }

            // Evaluated before the lock is taken, since it reads only the passed result.
            var isError = IsToolErrorResult(result);
            lock (record.Sync)
            {
                if (IsTerminal(record.Info.Status))
                {
                    return Task.CompletedTask;
                }

                // A cancel that arrived after dispatch could not stop the command, so the message
                // states that the command ran anyway, which lets clients see that the cancel had
                // no effect.
                var wasPostDispatchCancel = record.CancelRequestedAfterDispatch;
                string statusMessage;
                if (wasPostDispatchCancel)
                {
                    statusMessage = isError
                        ? $"Completed with error after cancellation was requested (operationId={taskId}). " +
                            $"Revit could not stop the in-progress command; inspect this result and revit_get_operation_status(operationId=\"{taskId}\") before retrying."
                        : $"Completed after cancellation was requested (operationId={taskId}). " +
                            $"Revit could not stop the in-progress command; inspect this result and revit_get_operation_status(operationId=\"{taskId}\") before retrying.";
                }
                else
                {
                    statusMessage = isError
                        ? $"Completed with error (operationId={taskId}); inspect this result and revit_get_operation_status(operationId=\"{taskId}\") before retrying."
                        : "Completed (operationId=" + taskId + ").";
                }
                record.Info = record.Info with
                {
                    Status = McpTaskStatus.Completed,
                    Result = result,
                    StatusMessage = statusMessage,
                    LastUpdatedAt = _utcNow()
                };
                McpFeatureLogging.LogTaskComplete(taskId, isError, wasPostDispatchCancel);
            }

            // Signalled outside the lock; the source was created with
            // RunContinuationsAsynchronously, so waiting gets resume on the thread pool rather
            // than inline on this caller.
            record.TerminalSignal.TrySetResult(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Works like SetCompletedAsync but for failures: unknown ids throw, terminal tasks are
        /// left alone, and the error element is stored on the snapshot.
        /// </summary>
        public Task SetFailedAsync(
            string taskId,
            JsonElement error,
            CancellationToken cancellationToken = default)
        {
            if (!_tasks.TryGetValue(taskId, out var record))
            {
                throw new InvalidOperationException("Task '" + taskId + "' not found.");
            }

            lock (record.Sync)
            {
                if (IsTerminal(record.Info.Status))
                {
                    return Task.CompletedTask;
                }

                var wasPostDispatchCancel = record.CancelRequestedAfterDispatch;
                // Without a post-dispatch cancel, the existing status message is kept, so the last
                // running or waiting description stays visible next to the failure.
                var statusMessage = wasPostDispatchCancel
                    ? $"Failed after cancellation was requested (operationId={taskId}); inspect revit_get_operation_status(operationId=\"{taskId}\") before retrying."
                    : record.Info.StatusMessage;
                record.Info = record.Info with
                {
                    Status = McpTaskStatus.Failed,
                    Error = error,
                    StatusMessage = statusMessage,
                    LastUpdatedAt = _utcNow()
                };
                McpFeatureLogging.LogTaskFail(taskId, wasPostDispatchCancel);
            }

            record.TerminalSignal.TrySetResult(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true only when the cancel actually ended the task, which is possible only before
        /// dispatch. A dispatched task gets just a flag and a warning message, and it stays Working
        /// until a result or failure is reported.
        /// </summary>
        public Task<bool> SetCancelledAsync(
            string taskId,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(taskId))
            {
                return Task.FromResult(false);
            }

            if (!_tasks.TryGetValue(taskId, out var record))
            {
                var outcome = "missing";
                // For an id known only from the ledger with an active execution (a missing one
                // reads as running, as in recovery), the request time is remembered so later
                // recovered snapshots carry the cancel wording; the result is still false because
                // nothing was stopped.
                if (FailureCapture.IsKey(taskId)
                    && TryReadLedgerOperation(taskId) is { } ledgerOperation
                    && IsActiveExecution(ledgerOperation.Execution ?? "running"))
                {
                    _cancelledRecoveredTasks[taskId] = _utcNow();
                    outcome = "recovered";
                }

                McpFeatureLogging.LogTaskCancel(taskId, outcome);
                return Task.FromResult(false);
            }

            string cancelOutcome;
            bool wasPreDispatchCancel;
            lock (record.Sync)
            {
                if (IsTerminal(record.Info.Status))
                {
                    cancelOutcome = "terminal";
                    wasPreDispatchCancel = false;
                }
                else if (record.DispatchedToHost)
                {
                    // The flag makes later completion, failure and live-refresh messages use the
                    // cancel-aware wording.
                    record.CancelRequestedAfterDispatch = true;
                    record.Info = record.Info with
                    {
                        StatusMessage = HonestPostDispatchCancelMessage(taskId, execution: null),
                        LastUpdatedAt = _utcNow()
                    };
                    cancelOutcome = "post_dispatch";
                    wasPreDispatchCancel = false;
                }
                else
                {
                    // Nothing has reached the host yet, so the task ends here as Cancelled; a
                    // later TryMarkDispatched sees the terminal status and refuses.
                    record.Info = record.Info with
                    {
                        Status = McpTaskStatus.Cancelled,
                        StatusMessage = "Cancelled before dispatch to Revit (operationId=" + taskId + "); nothing started.",
                        LastUpdatedAt = _utcNow()
                    };
                    cancelOutcome = "pre_dispatch";
                    wasPreDispatchCancel = true;
                }
            }

            // Only the pre-dispatch branch ends the task, so only that branch wakes waiting gets.
            if (wasPreDispatchCancel)
            {
                record.TerminalSignal.TrySetResult(true);
            }

            McpFeatureLogging.LogTaskCancel(taskId, cancelOutcome);
            return Task.FromResult(wasPreDispatchCancel);
        }

        /// <summary>
        /// Maps statuses to the lowercase strings used in log entries; any value outside the known
        /// five is logged as unknown.
        /// </summary>
        private static string FormatStatus(McpTaskStatus status)
        {
            return status switch
            {
                McpTaskStatus.Working => "working",
                McpTaskStatus.Completed => "completed",
                McpTaskStatus.Failed => "failed",
                McpTaskStatus.Cancelled => "cancelled",
                McpTaskStatus.InputRequired => "input_required",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Matches responses to pending request ids and ignores keys without a pending request. For
        /// example, pending {a, b} with responses {a, c} resolves a, ignores c, leaves {b} and
        /// keeps InputRequired; answering b later empties the set and returns the task to Working.
        /// Terminal tasks and empty pending sets are left unchanged.
        /// </summary>
        public Task ResolveInputRequestsAsync(
            string taskId,
            IDictionary<string, InputResponse> inputResponses,
            CancellationToken cancellationToken = default)
        {
            if (!_tasks.TryGetValue(taskId, out var record))
            {
                throw new InvalidOperationException("Task '" + taskId + "' not found.");
            }

            var resolved = new List<InputResponseReceivedEventArgs>();
            lock (record.Sync)
            {
                if (!IsTerminal(record.Info.Status))
                {
                    var pending = record.Info.InputRequests;
                    if (pending != null && pending.Count > 0 && inputResponses != null)
                    {
                        // Copied into an immutable dictionary, so the stored snapshot is replaced
                        // rather than mutated while readers may still hold the old one.
                        var remaining = pending.ToImmutableDictionary();
                        foreach (var response in inputResponses)
                        {
                            if (remaining.ContainsKey(response.Key))
                            {
                                remaining = remaining.Remove(response.Key);
                                resolved.Add(new InputResponseReceivedEventArgs
                                {
                                    TaskId = taskId,
                                    RequestId = response.Key,
                                    Response = response.Value
                                });
                            }
                        }

                        record.Info = record.Info with
                        {
                            InputRequests = remaining,
                            Status = remaining.Count == 0 ? McpTaskStatus.Working : McpTaskStatus.InputRequired,
                            LastUpdatedAt = _utcNow()
                        };
                    }
                }
            }

            // Handlers run after the lock is released, so they never execute while Sync is held.
            foreach (var args in resolved)
            {
                InputResponseReceived?.Invoke(args);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds pending requests by id and moves the task to InputRequired; SetItem replaces an
        /// existing request with the same id. Terminal tasks are ignored and unknown ids throw.
        /// </summary>
        public Task SetInputRequestsAsync(
            string taskId,
            IDictionary<string, InputRequest> inputRequests,
            CancellationToken cancellationToken = default)
        {
            if (!_tasks.TryGetValue(taskId, out var record))
            {
                throw new InvalidOperationException("Task '" + taskId + "' not found.");
            }

            lock (record.Sync)
            {
                if (IsTerminal(record.Info.Status))
                {
                    return Task.CompletedTask;
                }

                var existing = record.Info.InputRequests?.ToImmutableDictionary()
                    ?? ImmutableDictionary<string, InputRequest>.Empty;
                if (inputRequests != null)
                {
                    foreach (var request in inputRequests)
                    {
                        existing = existing.SetItem(request.Key, request.Value);
                    }
                }

                record.Info = record.Info with
                {
                    InputRequests = existing,
                    Status = McpTaskStatus.InputRequired,
                    LastUpdatedAt = _utcNow()
                };
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the session status object and the ledger record for an id; each is null when
        /// missing or when its lookup threw, and failures are logged under the Tasks category
        /// instead of being propagated.
        /// </summary>
        private (JObject session, FailureOperation ledgerOp) ReadLiveOperationState(string taskId)
        {
            JObject sessionOp = null;
            try
            {
                sessionOp = _sessionStatusLookup(taskId);
            }
            catch (Exception ex)
            {
                Plugin.DiagnosticLog.Write("Tasks", $"Session operation lookup failed for {taskId}: {ex.GetType().Name}: {ex.Message}");
            }

            var ledgerOp = TryReadLedgerOperation(taskId);
            return (sessionOp, ledgerOp);
        }

        /// <summary>
        /// Shared by GetTaskAsync, SetCancelledAsync and RecoverFromLedger; a null factory result
        /// and a thrown exception both yield null.
        /// </summary>
        private FailureOperation TryReadLedgerOperation(string taskId)
        {
            try
            {
                return _ledgerFactory()?.GetOperation(taskId);
            }
            catch (Exception ex)
            {
                Plugin.DiagnosticLog.Write("Tasks", $"Ledger operation lookup failed for {taskId}: {ex.GetType().Name}: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Prefer ledger execution when terminal; while still active, prefer the session envelope
        /// so the gateway model sees watchdog state (waiting_for_user, timed_out_running) before
        /// the file-capture lease is released.
        /// </summary>
        internal static string ResolveLiveExecution(string ledgerExecution, string sessionExecution)
        {
            // Examples: ledger "completed" with session "timed_out_running" yields completed;
            // ledger "running" with session "waiting_for_user" yields waiting_for_user; ledger
            // "running" with session "queued" yields running; two nulls yield null.
            if (ledgerExecution == "completed"
                || ledgerExecution == "interrupted_unknown")
            {
                return ledgerExecution;
            }

            if (sessionExecution == "waiting_for_user" || ledgerExecution == "waiting_for_user")
            {
                return "waiting_for_user";
            }

            if (sessionExecution == "timed_out_running" || ledgerExecution == "timed_out_running")
            {
                return "timed_out_running";
            }

            return ledgerExecution ?? sessionExecution;
        }

        /// <summary>
        /// Builds the message for a Working task from the resolved execution. A post-dispatch
        /// cancel takes precedence over every execution state, and a missing or unrecognised
        /// execution keeps the current message.
        /// </summary>
        private static string BuildLiveStatusMessage(TaskRecord record, JObject session, FailureOperation ledgerOp)
        {
            var taskId = record.Info.TaskId;
            var ledgerExecution = ledgerOp?.Execution;
            var sessionExecution = session?.Value<string>("execution");
            var execution = ResolveLiveExecution(ledgerExecution, sessionExecution);

            if (record.CancelRequestedAfterDispatch)
            {
                return HonestPostDispatchCancelMessage(taskId, execution);
            }

            if (string.IsNullOrEmpty(execution))
            {
                return record.Info.StatusMessage;
            }

            if (execution == "waiting_for_user")
            {
                // Prefer ledger dialog snapshot (may be seconds behind watchdog file shortly after detection).
                var dialog = ledgerOp?.WindowDialog ?? session?["windowDialog"] as JObject;
                var title = dialog?.Value<string>("title");
                // A dialog title such as "Save" becomes " (Save)"; a missing or empty title adds
                // nothing.
                var titleSuffix = string.IsNullOrEmpty(title) ? string.Empty : " (" + title + ")";
                return $"Waiting for user in Revit dialog{titleSuffix} (operationId={taskId}). Use revit_get_operation_status(operationId=\"{taskId}\") for dialog details; do not retry.";
            }

            if (execution == "timed_out_running")
            {
                return $"Revit is still running after gateway wait timeout (operationId={taskId}). Check revit_get_operation_status(operationId=\"{taskId}\"); do not retry.";
            }

            // Queued and running share one message, which differs only by whether the command was
            // marked read-only at dispatch.
            if (execution == "running" || execution == "queued")
            {
                if (!record.IsReadOnlyCommand)
                {
                    return $"Running in Revit (operationId={taskId}, execution={execution}). Check revit_get_operation_status(operationId=\"{taskId}\") if interrupted.";
                }

                return $"Running in Revit (operationId={taskId}, execution={execution}). Read-only commands have no durable ledger record unless an incident occurs.";
            }

            return record.Info.StatusMessage;
        }

        /// <summary>
        /// Rebuilds a snapshot for an id absent from memory, treating a missing execution as
        /// running. Active executions give a Working snapshot with the ledger's start and update
        /// times. Completed or interrupted executions give a Completed snapshot that wraps a tool
        /// result. Anything else gives null, as do terminal records older than the time-to-live.
        /// </summary>
        private McpTaskInfo RecoverFromLedger(string taskId, DateTimeOffset now)
        {
            var op = TryReadLedgerOperation(taskId);
            if (op == null)
            {
                return null;
            }

            var execution = op.Execution ?? "running";
            var cancelRequested = _cancelledRecoveredTasks.ContainsKey(taskId);
            if (IsActiveExecution(execution))
            {
                var message = cancelRequested
                    ? HonestPostDispatchCancelMessage(taskId, execution)
                    : (execution == "waiting_for_user"
                        ? $"Waiting for user in Revit (operationId={taskId}, recovered from ledger). Check revit_get_operation_status(operationId=\"{taskId}\"); do not retry."
                        : $"Operation still {execution} in Revit (operationId={taskId}, recovered from ledger). Check revit_get_operation_status(operationId=\"{taskId}\"); do not retry.");

                return new McpTaskInfo(
                    taskId,
                    McpTaskStatus.Working,
                    op.StartedUtc,
                    op.UpdatedUtc,
                    _defaultTimeToLive,
                    _defaultPollIntervalMs,
                    message);
            }

            if (execution == "completed"
                || execution == "interrupted_unknown")
            {
                // Example: with the default one-hour time-to-live, a completed record last updated
                // 61 minutes ago counts as expired and null is returned, just as an in-memory task
                // would have expired.
                if (_defaultTimeToLive is { } ttl && ttl > TimeSpan.Zero && now - op.UpdatedUtc >= ttl)
                {
                    return null;
                }

                var interrupted = execution == "interrupted_unknown";
                // Body of the text returned to the client; the ledger's final result is
                // deep-cloned, so this object never shares tokens with the ledger record.
                var recovered = new JObject
                {
                    ["available"] = true,
                    ["recoveredFromLedger"] = true,
                    ["operationId"] = op.OperationId,
                    ["tool"] = op.Tool,
                    ["execution"] = execution,
                    ["outcome"] = op.Outcome,
                    ["mutationApplied"] = op.MutationApplied,
                    ["complete"] = op.Complete,
                    ["note"] = interrupted
                        ? "Revit connection was interrupted mid-operation; inspect revit_get_operation_status(operationId=\"" + taskId + "\") and any output files before retrying."
                        : "Recovered from local operation ledger after gateway restart; call revit_get_operation_status(operationId=\"" + taskId + "\") for full details."
                };
                if (op.FinalResult != null)
                {
                    recovered["finalResult"] = op.FinalResult.DeepClone();
                }

                // A read-only tool whose outcome is not_started still counts as successful when
                // its final result has success true and it does not require review.
                var readOnlySuccess = Plugin.ToolReadPolicy.IsReadOnly(StripRevitPrefix(op.Tool))
                    && string.Equals(op.Outcome, "not_started", StringComparison.Ordinal)
                    && op.FinalResult?["success"]?.Value<bool?>() == true
                    && !op.RequiresReview;
                // Committed requires no interruption, a success flag that is not explicitly false
                // (a missing one passes), and either a committed outcome or the read-only success
                // above. For example, a committed outcome with no final result is committed, while
                // an interrupted operation is always reported as an error.
                var committed = !interrupted
                    && op.FinalResult?["success"]?.Value<bool?>() != false
                    && (string.Equals(op.Outcome, "committed", StringComparison.Ordinal) || readOnlySuccess);
                // Serialized with the protocol library's own type info and options, so IsError and
                // the content blocks use the protocol's property names.
                var resultElement = JsonSerializer.SerializeToElement(new CallToolResult
                {
                    IsError = !committed,
                    Content = new List<ContentBlock>
                    {
                        new TextContentBlock { Text = recovered.ToString(Newtonsoft.Json.Formatting.Indented) }
                    }
                }, ModelContextProtocol.McpJsonUtilities.GetTypeInfo<CallToolResult>(ModelContextProtocol.McpJsonUtilities.DefaultOptions));

                var statusMessage = interrupted
                    ? $"Recovered interrupted operation from ledger (operationId={taskId}, execution=interrupted_unknown); inspect revit_get_operation_status before retrying."
                    : cancelRequested
                        ? $"Recovered completed operation from ledger after cancellation was requested (operationId={taskId}, outcome={op.Outcome ?? "unknown"}); inspect revit_get_operation_status before retrying."
                        : $"Recovered completed operation from ledger (operationId={taskId}, outcome={op.Outcome ?? "unknown"}).";

                return new McpTaskInfo(
                    taskId,
                    McpTaskStatus.Completed,
                    op.StartedUtc,
                    op.UpdatedUtc,
                    _defaultTimeToLive,
                    _defaultPollIntervalMs,
                    statusMessage,
                    resultElement);
            }

            return null;
        }

        /// <summary>
        /// Example: execution "running" appends " (execution=running)" after the operation id, and
        /// a null or empty execution appends nothing.
        /// </summary>
        private static string HonestPostDispatchCancelMessage(string taskId, string execution)
        {
            var executionSuffix = string.IsNullOrEmpty(execution)
                ? string.Empty
                : " (execution=" + execution + ")";
            return $"Cancellation requested, but Revit cannot stop an in-progress command (operationId={taskId}){executionSuffix}. " +
                $"The operation may still be running or may already have changed files or model state. " +
                $"Keep polling tasks/get or check revit_get_operation_status(operationId=\"{taskId}\") before retrying.";
        }

        /// <summary>
        /// Executions meaning the host may still be working; recovered ids in these states stay
        /// Working and can have a cancel recorded.
        /// </summary>
        private static bool IsActiveExecution(string execution)
        {
            return execution == "waiting_for_user"
                || execution == "timed_out_running"
                || execution == "running"
                || execution == "queued";
        }

        private static bool IsTerminal(McpTaskStatus status)
        {
            return status == McpTaskStatus.Completed
                || status == McpTaskStatus.Failed
                || status == McpTaskStatus.Cancelled;
        }

        /// <summary>
        /// Only terminal tasks with a positive time-to-live expire, measured from LastUpdatedAt;
        /// Working and InputRequired tasks never expire here. A task completed at T with a one-hour
        /// time-to-live is expired from exactly T + 1 h, since the comparison is &gt;=.
        /// </summary>
        private static bool IsExpired(McpTaskInfo info, DateTimeOffset now)
        {
            if (IsTerminal(info.Status) && info.TimeToLive is { } ttl && ttl > TimeSpan.Zero)
            {
                return now - info.LastUpdatedAt >= ttl;
            }

            return false;
        }

        /// <summary>
        /// True only for a JSON object whose isError property is the literal true; a string "true",
        /// a missing property or a non-object result all count as success.
        /// </summary>
        private static bool IsToolErrorResult(JsonElement result)
        {
            return result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("isError", out var isError)
                && isError.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Example: "revit_list_views" becomes "list_views" once the six-character prefix is
        /// removed; null or unprefixed input is returned unchanged.
        /// </summary>
        private static string StripRevitPrefix(string toolOrCommand)
        {
            if (toolOrCommand == null || !toolOrCommand.StartsWith("revit_", StringComparison.Ordinal))
            {
                return toolOrCommand;
            }

            return toolOrCommand.Substring(6);
        }

        /// <summary>
        /// Throttled and lock-free with a single sweeper. If only 20 seconds have passed since the
        /// last sweep, it returns. At 31 seconds, the first caller whose compare-exchange swaps in
        /// the new tick count sweeps, and any caller racing with the same old value returns.
        /// </summary>
        internal void SweepExpired(DateTimeOffset now)
        {
            var last = Interlocked.Read(ref _lastSweepTicks);
            if (now.UtcTicks - last < SweepIntervalTicks)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _lastSweepTicks, now.UtcTicks, last) != last)
            {
                return;
            }

            // Enumerating a ConcurrentDictionary while entries are removed does not throw; each
            // record is checked under its own lock before removal.
            foreach (var pair in _tasks)
            {
                bool expired;
                lock (pair.Value.Sync)
                {
                    expired = IsExpired(pair.Value.Info, now);
                }

                if (expired)
                {
                    _tasks.TryRemove(pair.Key, out _);
                }
            }

            // Recovered cancel markers are kept for one time-to-live after the cancel request and
            // then dropped; with expiry turned off they are never pruned.
            if (_defaultTimeToLive is { } expiryTtl && expiryTtl > TimeSpan.Zero)
            {
                foreach (var pair in _cancelledRecoveredTasks)
                {
                    if (now - pair.Value >= expiryTtl)
                    {
                        _cancelledRecoveredTasks.TryRemove(pair.Key, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Mutable per-task state; Info and the three flags are read and written under Sync, and
        /// Info is always replaced with a new copy made by with.
        /// </summary>
        private sealed class TaskRecord
        {
            public McpTaskInfo Info;
            public bool DispatchedToHost;
            public bool CancelRequestedAfterDispatch;
            public bool IsReadOnlyCommand;
            public readonly object Sync = new object();
            /// <summary>
            /// Completed by the first terminal transition, and later TrySetResult calls do nothing;
            /// asynchronous continuations keep waiting gets off the signalling thread.
            /// </summary>
            public readonly TaskCompletionSource<bool> TerminalSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
