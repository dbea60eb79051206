/*
 * Tests of a long Revit request's life: how GatewayPendingRequest routes dialog events, progress
 * and final frames; how a request waiting for the user blocks other calls through the gateway and
 * the stand-in; and what the run-time tool filter adds to a call's result and how it fits it.
 */
using ModelContextProtocol.Protocol;
using Newtonsoft.Json.Linq;
using RevitStandIn;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

/// <summary>
/// These tests drive GatewayPendingRequest directly with hand-built frames and touch no gateway
/// statics, so they need no collection.
/// </summary>
public class FrameRoutingTests
{
    /// <summary>
    /// The frame has the shape a host emits when a dialog window opens, and appearanceId tells one
    /// window from another.
    /// </summary>
    private static JObject DialogWait(string appearanceId) => new()
    {
        ["frame"] = "event", ["event"] = "dialog_wait",
        ["payload"] = new JObject { ["dialog"] = new JObject { ["kind"] = "window", ["appearanceId"] = appearanceId, ["title"] = "Note" } },
    };

    private static JObject WindowClosed(string appearanceId) => new() { ["frame"] = "event", ["event"] = "window_closed", ["appearanceId"] = appearanceId };

    /// <summary>
    /// The frame carries success false and only the execution state under _operation, which the
    /// pending request reads.
    /// </summary>
    private static JObject Progress(string execution) => new() { ["success"] = false, ["_operation"] = new JObject { ["execution"] = execution } };

    [Fact]
    public async Task ADialogHoldsTheRequestUntilItsOwnWindowClosesAndOnlyTheFinalFrameEndsIt()
    {
        var pending = new GatewayPendingRequest("op1", 1);

        // Route returns false for each frame that does not end the request. The dialog event still
        // answers the caller with an interim reply.
        Assert.False(pending.Route(DialogWait("a1")));
        var interim = JObject.Parse(await pending.Caller.Task);
        Assert.Equal("REVIT_OPERATION_REQUIRES_USER", interim.Value<string>("error"));
        Assert.Equal("op1", interim["_operation"]!.Value<string>("operationId"));
        Assert.Equal("a1", interim["_operation"]!["dialog"]!.Value<string>("appearanceId"));
        Assert.True(pending.WaitingForUser);

        // Progress after the dialog event and the close of another window leave the wait as it is.
        Assert.False(pending.Route(Progress("running")));
        // The close of window a2 does not match a1, so the wait stays as it is.
        Assert.False(pending.Route(WindowClosed("a2")));
        Assert.True(pending.WaitingForUser);
        Assert.Equal("a1", pending.BlockedBy()["dialog"]!.Value<string>("appearanceId"));

        // Closing a1 lifts the wait, but Execution stays open until a final frame arrives.
        Assert.False(pending.Route(WindowClosed("a1")));
        Assert.False(pending.WaitingForUser);
        Assert.False(pending.Execution.Task.IsCompleted);

        var final = new JObject { ["success"] = true, ["data"] = new JObject { ["closed"] = true } };
        // Only the final frame makes Route return true and completes Execution with that frame
        // unchanged.
        Assert.True(pending.Route(final));
        Assert.True(JToken.DeepEquals(final, JObject.Parse(await pending.Execution.Task)));
        // The caller keeps the interim reply it first got, so a later frame never changes it.
        Assert.Equal(interim.ToString(), JObject.Parse(await pending.Caller.Task).ToString());
        // Once the request has ended, Route returns true for any frame, and a new dialog event no
        // longer sets the wait.
        Assert.True(pending.Route(DialogWait("a3")));
        Assert.False(pending.WaitingForUser);
    }

    [Fact]
    public async Task AProgressFrameAnswersTheCallerItselfAndALaterOneLiftsAWaitItReported()
    {
        var pending = new GatewayPendingRequest("op2", 1);

        // A progress frame with waiting_for_user sets the wait itself and answers the caller with
        // that frame.
        Assert.False(pending.Route(Progress("waiting_for_user")));
        Assert.True(pending.WaitingForUser);
        Assert.Equal("waiting_for_user", JObject.Parse(await pending.Caller.Task)["_operation"]!.Value<string>("execution"));
        // Timeout returns false here, after the caller has already been answered.
        Assert.False(pending.Timeout());

        // A later running frame lifts the wait, and AddLiveStatus then copies the current
        // execution state into the given object.
        Assert.False(pending.Route(Progress("running")));
        Assert.False(pending.WaitingForUser);
        var status = new JObject();
        pending.AddLiveStatus(status);
        Assert.Equal("running", status.Value<string>("execution"));
        Assert.False(pending.Execution.Task.IsCompleted);
    }
}

[Collection("Gateway")]
public class DialogBlockingTests
{
    [Fact]
    public async Task WhileARequestWaitsForTheUserOtherCallsAreRefusedNamingItUntilTheWindowCloses()
    {
        using var scope = new GatewayScope();
        var revit = scope.Start();
        var close = new TaskCompletionSource();
        var finish = new TaskCompletionSource();
        // The handler emits the dialog event, waits for close, emits the window's close, then
        // waits for finish. The two completion sources let the test check each stage.
        revit.Model.Handlers["show_message"] = async call =>
        {
            await call.Emit(new JObject
            {
                ["frame"] = "event", ["event"] = "dialog_wait",
                ["payload"] = new JObject { ["dialog"] = new JObject { ["kind"] = "window", ["appearanceId"] = "box1", ["title"] = "Hello" } },
            });
            await close.Task;
            await call.Emit(new JObject { ["frame"] = "event", ["event"] = "window_closed", ["appearanceId"] = "box1" });
            await finish.Task;
            return new StandInResult(StandInModel.Echo(call));
        };

        // SendToRevit returns as soon as the dialog event arrives, while the command is still
        // running.
        var shown = await ToolGateway.SendToRevit("show_message", new { message = "Hi" });
        Assert.Equal("REVIT_OPERATION_REQUIRES_USER", shown.Value<string>("error"));
        var operationId = shown["_operation"]!.Value<string>("operationId")!;

        // A second call while the dialog is open is refused with REVIT_BUSY. It names the blocking
        // operation and window, keeps outcome not_started, and is never sent.
        var refused = JObject.Parse(await ToolGateway.CallAsync("create_level", new { elevation = 0 }));
        Assert.StartsWith("REVIT_BUSY:", refused.Value<string>("error"));
        Assert.Equal(operationId, refused["_operation"]!["blockedBy"]!.Value<string>("operationId"));
        Assert.Equal("Hello", refused["_operation"]!["window"]!.Value<string>("title"));
        Assert.Equal("not_started", refused["_operation"]!.Value<string>("outcome"));
        Assert.DoesNotContain(revit.Received, r => r.Value<string>("command") == "create_level");

        // The close lifts the block before the final frame.
        close.SetResult();
        // The loop polls up to 100 times at 20 ms each, about 2 s, for the recorded execution to
        // become running after the close.
        for (int i = 0; i < 100 && ToolGateway.PreviousOperations.Status(operationId)!.Value<string>("execution") != "running"; i++)
            await Task.Delay(20);
        // The new call succeeds while show_message is still open, since only the wait for the user
        // blocked it.
        Assert.True(JObject.Parse(await ToolGateway.CallAsync("create_level", new { elevation = 0 })).Value<bool>("success"));

        finish.SetResult();
        // After the final frame the result is attached once, to the next call's
        // _previousOperation.
        await ToolGateway.PreviousOperations.ExecutionOf(operationId)!.WaitAsync(TimeSpan.FromSeconds(5));
        var next = JObject.Parse(await ToolGateway.CallAsync("list_levels"));
        Assert.Equal(operationId, Assert.Single(next["_previousOperation"]!).Value<string>("operationId"));
        Assert.Null(JObject.Parse(await ToolGateway.CallAsync("list_levels"))["_previousOperation"]);
    }
}

[Collection("Gateway")]
public class RuntimeToolFilterTests
{
    private static CallToolResult Text(JObject reply) => new() { Content = [new TextContentBlock { Text = reply.ToString() }] };

    private static JObject Reply(CallToolResult result) => JObject.Parse(((TextContentBlock)result.Content[0]).Text);

    /// <summary>
    /// This is a change inventory reporting one added element, which counts as a change for the
    /// reminder.
    /// </summary>
    private static readonly JObject Changed = JObject.Parse("""{"complete":true,"documents":[{"added":{"count":1}}]}""");

    [Fact]
    public void ACallGetsTheChangesItsRequestsReportedAndOneReminderUntilTheReportIsFiled()
    {
        var reminder = new AgentReportReminder(() => true);
        // Each call opens its own capture and records the given changes in it before Complete
        // reads them.
        CallToolResult Call(string tool, JObject? changes, JObject reply)
        {
            using var capture = new ChangeCaptureContext();
            if (changes != null) ChangeCaptureContext.Record(changes);
            return RuntimeToolFilter.Complete(tool, Text(reply), capture, reminder);
        }

        var first = Reply(Call("revit_create_level", Changed, new JObject { ["success"] = true }));
        Assert.True(JToken.DeepEquals(Changed, first["_changes"]));
        // The first changing call gets the full Text, and the next changing call gets ShortText.
        Assert.Equal(AgentReportReminder.Text, first.Value<string>("_reportReminder"));
        Assert.Equal(AgentReportReminder.ShortText, Reply(Call("revit_create_grid", Changed, new JObject { ["success"] = true })).Value<string>("_reportReminder"));

        // Calling the report tool adds no reminder and resets it, so the next change gets the full
        // Text again.
        Assert.Null(Reply(Call(RuntimeToolFilter.ReportTool, null, new JObject { ["success"] = true }))["_reportReminder"]);
        Assert.Equal(AgentReportReminder.Text, Reply(Call("revit_create_grid", Changed, new JObject { ["success"] = true })).Value<string>("_reportReminder"));
        var plain = Text(new JObject { ["success"] = true });
        using (var capture = new ChangeCaptureContext())
            Assert.Same(plain, RuntimeToolFilter.Complete("revit_list_levels", plain, capture, reminder));
    }

    [Fact]
    public void AResultOverTheLimitLosesItsChangeInventoryAndOneThatCannotFitIsRefused()
    {
        using var scope = new GatewayScope();
        var reminder = new AgentReportReminder(() => false);
        // The log string alone has MaxResultBytes characters, so the reply can only fit once
        // _changes is dropped.
        var big = new JObject { ["complete"] = true, ["documents"] = new JArray(), ["log"] = new string('x', RuntimeToolFilter.MaxResultBytes) };
        using var capture = new ChangeCaptureContext();
        var fitted = Reply(RuntimeToolFilter.Complete("revit_create_level", Text(new JObject { ["success"] = true, ["_changes"] = big }), capture, reminder));
        Assert.Null(fitted["_changes"]);
        Assert.True(fitted.Value<bool>("success"));

        // The data itself reaches the limit and cannot be trimmed away. The result becomes an
        // error that still keeps the operation id.
        var data = new JObject { ["success"] = true, ["data"] = new string('y', RuntimeToolFilter.MaxResultBytes), ["_operation"] = new JObject { ["operationId"] = "op9" } };
        var refused = RuntimeToolFilter.Complete("revit_list_levels", Text(data), capture, reminder);
        Assert.True(refused.IsError);
        Assert.Equal("op9", Reply(refused)["_operation"]!.Value<string>("operationId"));
    }
}
