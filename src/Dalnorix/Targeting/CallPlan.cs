/*
 * Callers pattern-match the plan: connect using a candidate and record, or fail with a payload.
 */
namespace Dalnorix.Targeting;

internal abstract record CallPlan;

internal sealed record ConnectPlan(
    TargetCandidate FirstCandidate,
    BindingRecord Record,
    long EffectiveGeneration) : CallPlan;

internal sealed record FailPlan(TargetPayload Payload) : CallPlan;
