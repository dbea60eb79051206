/*
 * The state of one MCP tool call on its async flow: the binding generation its Revit commands are
 * pinned to, the target failure and operation its last command ended with, the call's cancellation
 * and the client's name. Begin makes a context current until it is disposed.
 */
using Dalnorix.Targeting;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

internal sealed class TargetCallContext : IDisposable
{
    private static readonly AsyncLocal<TargetCallContext?> Slot = new();
    private readonly TargetCallContext? _previous;

    private TargetCallContext(string? clientName, CancellationToken cancellation)
    {
        ClientName = clientName;
        Cancellation = cancellation;
        _previous = Slot.Value;
        Slot.Value = this;
    }

    internal static TargetCallContext? Current => Slot.Value;

    internal static TargetCallContext Begin(string? clientName, CancellationToken cancellation) => new(clientName, cancellation);

    /// <summary>
    /// The binding generation the first command of this call ran under; later commands of the same
    /// call must find the binding unchanged.
    /// </summary>
    internal long? PinnedGeneration { get; set; }
    internal TargetPayload? Payload { get; set; }
    internal JObject? Operation { get; set; }
    internal CancellationToken Cancellation { get; }
    internal string? ClientName { get; }
    internal bool ClientNameResolved => !string.IsNullOrWhiteSpace(ClientName);

    public void Dispose() => Slot.Value = _previous;
}
