/*
 * Enumerations for a binding's state and kind, the source of a descriptor, and the codes reported
 * when targeting a host instance fails or its target changes.
 */
namespace Dalnorix.Targeting;

internal enum BindingState
{
    None,
    Bound,
    Lost,
}

internal enum BindingKind
{
    Implicit,
    Explicit,
}

internal enum DescriptorSource
{
    PerInstance,
    Legacy,
}

internal enum TargetCode
{
    NoTarget,
    TargetUnavailable,
    TargetBusy,
    TargetLost,
    AmbiguousTarget,
    TargetChanged,
    TargetInterrupted,
    TargetUnconfirmed,
    TargetRebindRequired,
    InvalidTargetSelector,
}
