/*
 * Tests of how a long operation's result is waited for: revit_get_operation_status with
 * waitSeconds over a request the gateway still holds, and the MCP task store (OperationBackedTaskStore)
 * with the gateway running a task's command under the task's id, its cancel before and after
 * dispatch, a get that waits for the end, expiry and recovery from the failure ledger.
 */
using System.Text.Json;
using ModelContextProtocol.Extensions.Tasks;
using Newtonsoft.Json.Linq;
using RevitStandIn;
using RvtMcp.Failures;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

/// <summary>An empty failure ledger in its own temporary folder, which the failure tools read while it lives.</summary>
internal sealed class LedgerScope : IDisposable
{
    /// <summary>
    /// The GUID in the folder name gives each scope its own ledger database, so tests never read
    /// rows left by another, and Dispose can delete the whole folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rvtmcp-ledger-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This field initializer runs before the constructor body replaces the factory, so it holds
    /// the factory the failure tools had before this scope, which Dispose puts back.
    /// </summary>
    private readonly Func<FailureLedgerStore> _previous = FailureTools.StoreFactory;

    internal LedgerScope()
    {
        Ledger = new FailureLedgerStore(Path.Combine(_root, "ledger.db"));
        // Each time the failure tools ask for a store, they get a new FailureLedgerStore on the
        // same database file as Ledger, so rows the test saves through Ledger are the rows the
        // tools read.
        FailureTools.StoreFactory = () => new FailureLedgerStore(Ledger.DatabasePath, true);
    }

    internal FailureLedgerStore Ledger { get; }

    public void Dispose()
    {
        FailureTools.StoreFactory = _previous;
        // Only an IOException is swallowed, so a file still held open does not fail the test
        // during cleanup; any other exception from the delete still propagates.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

internal static class HeldExport
{
    /// <summary>Makes the stand-in's export_ifc answer only once the returned source is set.</summary>
    internal static TaskCompletionSource On(StandInHost revit)
    {
        var release = new TaskCompletionSource();
        // The handler awaits the release before it answers, so an export_ifc request stays pending
        // until the test calls SetResult; it then replies with an echo of the call, which is why
        // tests find "export_ifc" as the finished command.
        revit.Model.Handlers["export_ifc"] = async call => { await release.Task; return new StandInResult(StandInModel.Echo(call)); };
        return release;
    }
}

[Collection("Gateway")]
public class OperationStatusWaitTests
{
    /// <summary>An export that the stand-in holds, called with a one-second timeout: its release and operation id.</summary>
    private static async Task<(TaskCompletionSource Release, string OperationId)> TimedOutExport(GatewayScope scope)
    {
        var release = HeldExport.On(scope.Start());
        // The export is held, so the gateway gives up after the one second and replies
        // REVIT_OPERATION_TIMED_OUT; the request is still outstanding, and the reply's operationId
        // is what the status tool looks up.
        var pending = JObject.Parse(await ToolGateway.CallAsync("export_ifc", new { output_folder = "/tmp/out" }, 1));
        Assert.Equal("REVIT_OPERATION_TIMED_OUT", pending.Value<string>("error"));
        return (release, pending["_operation"]!.Value<string>("operationId")!);
    }

    [Fact]
    public async Task AStatusWaitEndsWithTheFinalResultWhenTheOperationFinishes()
    {
        using var ledger = new LedgerScope();
        using var scope = new GatewayScope();
        var (release, operationId) = await TimedOutExport(scope);

        // Started but not awaited: with waitSeconds 10, the call must still be pending 300 ms
        // later, which shows it waits for the end instead of returning the running state at once.
        var wait = FailureTools.GetOperationStatus(operationId, 10);
        await Task.Delay(300);
        Assert.False(wait.IsCompleted);
        release.SetResult();
        var status = JObject.Parse(await wait);

        Assert.Equal("completed", status.Value<string>("execution"));
        Assert.Equal("export_ifc", status["finalResult"]!["data"]!.Value<string>("command"));
        // The reply arrives well under the 10-second wait, so the wait ended when the export was
        // released, not when its time ran out.
        Assert.True(status.Value<double>("waitedSeconds") < 5);
        Assert.Null(status["stillWaiting"]);
        // The status call has reported it, so later replies do not carry it again.
        Assert.Null(JObject.Parse(await ToolGateway.CallAsync("list_levels"))["_previousOperation"]);
    }

    [Fact]
    public async Task AWaitThatRunsOutSaysSoAndUnknownOrBadRequestsDoNotWait()
    {
        using var ledger = new LedgerScope();
        using var scope = new GatewayScope();
        var (release, operationId) = await TimedOutExport(scope);

        // With a one-second wait and the export still held, the wait runs out: the reply says
        // running, sets stillWaiting, and reports at least the one second it waited.
        var status = JObject.Parse(await FailureTools.GetOperationStatus(operationId, 1));
        Assert.Equal("running", status.Value<string>("execution"));
        Assert.True(status.Value<bool>("stillWaiting"));
        Assert.True(status.Value<double>("waitedSeconds") >= 1);
        // Releases the held export so the request does not stay pending after this test.
        release.SetResult();

        var started = DateTime.UtcNow;
        // An id the gateway does not hold comes back as unavailable at once, even with a 30-second
        // wait, as the elapsed time under 5 seconds shows.
        var unknown = JObject.Parse(await FailureTools.GetOperationStatus(Guid.NewGuid().ToString("N"), 30));
        Assert.False(unknown.Value<bool>("available"));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
        // Waits of 1, 10 and 30 seconds are accepted above, while 91 seconds is refused as out of
        // range before anything is waited on.
        Assert.Equal("INVALID_ARGUMENT", JObject.Parse(await FailureTools.GetOperationStatus(operationId, 91)).Value<string>("error"));
    }

    [Fact]
    public async Task AFinishedReplyWithNullDataAndNoTargetGivesItsStatus()
    {
        using var ledger = new LedgerScope();
        var operationId = Guid.NewGuid().ToString("N");
        ToolGateway.PreviousOperations.Remember(operationId, "revit_get_current_view_info",
            Task.FromResult("{\"success\":true,\"data\":null,\"_operation\":{\"outcome\":\"no_change\"}}"), isRead: true);

        var status = JObject.Parse(await FailureTools.GetOperationStatus(operationId));
        Assert.Equal("completed", status.Value<string>("execution"));
        Assert.True(status["finalResult"]!.Value<bool>("success"));
    }
}

[Collection("Gateway")]
public class RevitTaskTests
{
    /// <summary>
    /// Wraps a text in the MCP tool-result shape, with content as an array holding one text item,
    /// which the store keeps as the task's result.
    /// </summary>
    private static JsonElement Result(string text) => JsonSerializer.SerializeToElement(new { content = new[] { new { type = "text", text } } });

    /// <summary>
    /// By default the ledger factory returns null, so these stores have nothing to recover from.
    /// The status lookup reads the gateway's remembered operations, and a zero wait makes
    /// GetTaskAsync return at once unless a test asks for a wait.
    /// </summary>
    private static OperationBackedTaskStore Store(Func<DateTimeOffset>? clock = null, Func<FailureLedgerStore>? ledger = null, TimeSpan? wait = null) =>
        new(ledgerFactory: ledger ?? (() => null!), sessionStatusLookup: ToolGateway.PreviousOperations.Status, utcNow: clock, getWaitTimeout: wait ?? TimeSpan.Zero);

    [Fact]
    public async Task ATaskRunsItsCommandUnderItsIdAndCompletesWithTheResult()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        var release = HeldExport.On(revit);
        var store = Store();

        var created = await store.CreateTaskAsync();
        // Creating the task sets RevitTaskContext.Current to it, which is how the next gateway
        // call learns the task id; each test clears Current so later tests in the collection do
        // not inherit it.
        Assert.Equal(created.TaskId, RevitTaskContext.Current!.TaskId);
        // The task waits past the call's own timeout for the final frame.
        var call = ToolGateway.CallAsync("export_ifc", new { output_folder = "/tmp/out" }, 1);
        // 1.5 seconds is past the call's one-second timeout, yet the call is still running: under
        // a task the gateway keeps waiting for the final frame.
        await Task.Delay(1500);
        Assert.Equal(created.TaskId, Assert.Single(revit.Received).Value<string>("id"));
        var working = (await store.GetTaskAsync(created.TaskId))!;
        Assert.Equal(McpTaskStatus.Working, working.Status);
        Assert.Contains("execution=running", working.StatusMessage);
        Assert.False(call.IsCompleted);

        release.SetResult();
        var reply = JObject.Parse(await call);
        Assert.True(reply.Value<bool>("success"));
        // The test records the reply as the task's result itself, and the task then reads as
        // Completed.
        await store.SetCompletedAsync(created.TaskId, Result(reply.ToString()));
        var done = (await store.GetTaskAsync(created.TaskId))!;
        Assert.Equal(McpTaskStatus.Completed, done.Status);
        Assert.Contains("export_ifc", done.Result!.Value.GetRawText());
        RevitTaskContext.Current = null;
    }

    [Fact]
    public async Task ACancelBeforeDispatchEndsTheTaskAndNothingIsSent()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        var store = Store();
        var created = await store.CreateTaskAsync();

        // No command has been dispatched yet, so the cancel succeeds.
        Assert.True(await store.SetCancelledAsync(created.TaskId));
        var reply = JObject.Parse(await ToolGateway.CallAsync("export_ifc", new { output_folder = "/tmp/out" }));

        Assert.StartsWith("TASK_CANCELLED", reply.Value<string>("error"));
        Assert.Equal("not_started", reply["_operation"]!.Value<string>("outcome"));
        Assert.Empty(revit.Received);
        // Storing a result after the cancel leaves the task Cancelled.
        await store.SetCompletedAsync(created.TaskId, Result(reply.ToString()));
        Assert.Equal(McpTaskStatus.Cancelled, (await store.GetTaskAsync(created.TaskId))!.Status);
        RevitTaskContext.Current = null;
    }

    [Fact]
    public async Task ACancelAfterDispatchLeavesTheTaskWorkingAndItsResultSaysTheCancelCameTooLate()
    {
        using var scope = new GatewayScope();
        var store = Store(wait: TimeSpan.FromSeconds(2));
        var created = await store.CreateTaskAsync();
        // Current is cleared and the dispatch is marked by hand, so no gateway call is involved.
        RevitTaskContext.Current = null;
        Assert.True(store.TryMarkDispatched(created.TaskId, "revit_export_ifc", CancellationToken.None));

        // After dispatch the cancel returns false; the task stays Working, and its message says
        // Revit cannot stop the command.
        Assert.False(await store.SetCancelledAsync(created.TaskId));
        var working = (await store.GetTaskAsync(created.TaskId))!;
        Assert.Equal(McpTaskStatus.Working, working.Status);
        Assert.StartsWith("Cancellation requested, but Revit cannot stop", working.StatusMessage);
        // A second mark is refused, so a task is marked dispatched at most once.
        Assert.False(store.TryMarkDispatched(created.TaskId, "revit_export_ifc", CancellationToken.None));

        // A get on a working task wakes when the result arrives instead of waiting out its time.
        var started = DateTime.UtcNow;
        // Started before the result is set, with the store's two-second wait; finishing under 1.5
        // seconds shows the get woke when the result was stored.
        var get = store.GetTaskAsync(created.TaskId);
        await store.SetCompletedAsync(created.TaskId, Result("{}"));
        var done = (await get)!;
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(1.5));
        Assert.Equal(McpTaskStatus.Completed, done.Status);
        // The final message still records that cancellation had been asked for.
        Assert.StartsWith("Completed after cancellation was requested", done.StatusMessage);
    }

    [Fact]
    public async Task AnEndedTaskExpiresAfterItsTimeToLiveAndAnUnknownIdIsRecoveredFromTheLedger()
    {
        using var scope = new GatewayScope();
        using var ledger = new LedgerScope();
        var now = DateTimeOffset.UtcNow;
        // The clock closes over the local now, so reassigning now moves the store's time without
        // any delay.
        var store = Store(() => now, () => new FailureLedgerStore(ledger.Ledger.DatabasePath, true));
        var created = await store.CreateTaskAsync();
        RevitTaskContext.Current = null;
        await store.SetCompletedAsync(created.TaskId, Result("{}"));
        // Moving the clock on by exactly RecommendedTimeToLive is enough for the completed task to
        // expire, so the get returns null.
        now += OperationBackedTaskStore.RecommendedTimeToLive;
        Assert.Null(await store.GetTaskAsync(created.TaskId));

        now = DateTimeOffset.UtcNow;
        var operation = new FailureOperation
        {
            Tool = "revit_export_ifc", Execution = "completed", Outcome = "committed", MutationApplied = true,
            StartedUtc = now, UpdatedUtc = now, FinalResult = new JObject { ["success"] = true },
        };
        // Persistence other than "failed" confirms the operation row was written before the store
        // goes looking for it.
        Assert.NotEqual("failed", ledger.Ledger.SaveOperation(operation).Persistence);
        // The store holds no task with this id, so it falls back to the ledger, where the id is
        // the saved operation's id. It reports the committed operation as Completed, with a result
        // marked recoveredFromLedger.
        var recovered = (await store.GetTaskAsync(operation.OperationId))!;
        Assert.Equal(McpTaskStatus.Completed, recovered.Status);
        Assert.Contains("recoveredFromLedger", recovered.Result!.Value.GetRawText());
        // An id that is neither a task nor a ledger operation gives null.
        Assert.Null(await store.GetTaskAsync(Guid.NewGuid().ToString("N")));
    }
}
