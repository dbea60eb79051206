/*
 * Carries the state of one running task: its id, its store, its absolute deadline and whether a
 * command reached the host. Current sits in an AsyncLocal, so the value follows the async call
 * chain that set it.
 */
using Microsoft.Data.Sqlite;
using RvtMcp.Scripting;
using System.Data.Common;
using System.Security.Cryptography;

namespace RvtMcp.Server;

internal sealed class RevitTaskContext
{
    internal static RevitTaskContext? Current { get => Slot.Value; set => Slot.Value = value; }
    internal string TaskId { get; }
    internal OperationBackedTaskStore Store { get; }
    // Absolute local-task deadline.
    internal DateTimeOffset DeadlineUtc { get; }
    // Set only after a command has actually been dispatched to Revit.
    internal volatile bool DispatchedToHost;
    internal RevitTaskContext(string taskId, OperationBackedTaskStore store, DateTimeOffset deadlineUtc) { TaskId = taskId; Store = store; DeadlineUtc = deadlineUtc; }
    /// <summary>
    /// Sets DispatchedToHost only after the store accepts the mark, so a refused mark leaves the
    /// flag false.
    /// </summary>
    internal bool TryMarkDispatched(string command, CancellationToken ct)
    {
        if (!Store.TryMarkDispatched(TaskId, command, ct)) return false;
        DispatchedToHost = true; return true;
    }
    private static readonly System.Threading.AsyncLocal<RevitTaskContext?> Slot = new();
}
