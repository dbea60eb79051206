/*
 * A request to carry a command's change history back with its reply (its Id names it), and the
 * lease a pending request holds on it until its reply or interruption ends the request. Nothing
 * creates history requests yet, so both are the minimum GatewayPendingRequest needs.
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
