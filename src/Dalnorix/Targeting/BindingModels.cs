/*
 * A snapshot bundles the state, an optional binding record and the last switch; all are immutable
 * records compared by value.
 */
namespace Dalnorix.Targeting;

internal sealed record BindingRecord(
    long Generation,
    BindingKind Kind,
    TargetSelector Selector,
    string TargetId,
    int Pid,
    DateTime? ObservedStartUtc,
    int HostYear,
    bool IdentityVerified,
    DateTime BoundAtUtc)
{
    /// <summary>
    /// These init-only extras stay false or null unless an object initializer or with-expression
    /// sets them.
    /// </summary>
    internal bool SelectionConfirmed { get; init; }
    internal string? DocumentId { get; init; }
    internal string? ExpectedDocumentId { get; init; }
}

internal sealed record SwitchInfo(string From, string To, DateTime AtUtc);

internal sealed record BindingSnapshot(
    BindingState State,
    TargetSelector? Selector,
    long Generation,
    BindingRecord? Record,
    SwitchInfo? LastSwitch,
    bool ConfirmationRequired);
