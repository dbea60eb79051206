/*
 * A request to carry a command's change history back with its reply: its Id stamps the history
 * receipt that ToolGateway.CaptureHistory takes from the final frame. HistoryCallLease is the lease
 * a pending request holds on it until its reply or interruption ends the request; it holds no
 * state and its Dispose does nothing.
 */
namespace RvtMcp.Server.Memory;

internal sealed class ChangeHistoryRequest
{
    internal ChangeHistoryRequest(string id) { Id = id; }

    internal string Id { get; }
}

internal sealed class HistoryCallLease : IDisposable
{
    internal HistoryCallLease(string id) { }

    public void Dispose() { }
}
