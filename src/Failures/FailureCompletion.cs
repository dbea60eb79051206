/*
 * Turns the observed facts about one edit into the operation's final outcome label, review flag,
 * active-document-change flag and mutation flag. Apply first picks an outcome by a fixed
 * precedence: not started, then group rollback, then policy stop, then handler success, then
 * committed changes. Later checks then override it for an unknown native result, unverified
 * dynamic-code coverage, clean runs with nothing committed, and explicit read-only or dry-run
 * requests. Each later assignment replaces the earlier one, so the order of these steps decides
 * the result.
 */
using System;

namespace RvtMcp.Failures;

public sealed class FailureCompletionFacts
{
    public bool ExecutionStarted { get; set; }
    public bool HandlerSucceeded { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsDryRun { get; set; }
    public bool HasPersistedRecord { get; set; }
    public bool HasIncidents { get; set; }
    public bool PolicyStopped { get; set; }
    public bool NativeCancelled { get; set; }
    public bool GroupRolledBack { get; set; }
    public bool AnyCommittedChanges { get; set; }
    public bool NativeCommitted { get; set; }
    public bool StorageFailed { get; set; }
    public bool NativeOutcomeUnknown { get; set; }
    public bool ActiveDocumentObserved { get; set; }
}

public static class FailureCompletion
{
    public static void Apply(FailureOperation operation, FailureCompletionFacts facts)
    {
        if (operation == null) throw new ArgumentNullException(nameof(operation));
        if (facts == null) throw new ArgumentNullException(nameof(facts));

        // The flag stays null when the active document was not observed, so an unobserved switch
        // is never reported as unchanged.
        operation.ActiveDocumentChanged = facts.ActiveDocumentObserved
            ? !string.Equals(operation.ActiveModelBefore, operation.ActiveModelAfter, StringComparison.Ordinal)
            : null;

        // Either source of committed work counts here, and this value decides every "partial"
        // label below.
        var committedChanges = facts.AnyCommittedChanges || facts.NativeCommitted;
        operation.Outcome = !facts.ExecutionStarted ? "not_started"
            : facts.GroupRolledBack ? facts.NativeCommitted ? "partial" : "rolled_back"
            : facts.PolicyStopped ? committedChanges ? "partial" : facts.NativeCancelled ? "cancelled" : "rolled_back"
            : facts.HandlerSucceeded ? facts.IsReadOnly ? "not_started" : "committed"
            : committedChanges ? "partial" : "unknown";
        // An unknown native result overrides every label above; for example, a group rollback with
        // nothing committed becomes "unknown" instead of "rolled_back".
        if (facts.NativeOutcomeUnknown) operation.Outcome = committedChanges ? "partial" : "unknown";
        bool cleanObservation = facts.ExecutionStarted && !facts.PolicyStopped && !committedChanges && !facts.NativeOutcomeUnknown
            && !facts.StorageFailed && operation.Complete;
        bool providerGapForRollback = cleanObservation && operation.ObservationCoverage == "dynamic_code_unverified";
        // A run that started, was not stopped, committed nothing and whose handler did not succeed
        // is relabelled "rolled_back". Under dynamic_code_unverified coverage the same run becomes
        // "unknown" instead, and that case is exempt from review.
        bool uncommittedFailure = cleanObservation && !providerGapForRollback && !facts.HandlerSucceeded;
        if (providerGapForRollback)
            operation.Outcome = "unknown";
        if (uncommittedFailure)
            operation.Outcome = "rolled_back";
        operation.RequiresReview = !providerGapForRollback
            && (operation.Outcome == "unknown" || facts.StorageFailed || !operation.Complete);

        bool explicitReadOnly = facts.IsReadOnly && !facts.HasPersistedRecord && !facts.HasIncidents
            && !facts.PolicyStopped && !facts.NativeOutcomeUnknown && !facts.StorageFailed && !committedChanges;
        bool explicitDryRun = facts.IsDryRun && facts.HandlerSucceeded && !facts.HasPersistedRecord
            && !facts.HasIncidents && !facts.PolicyStopped && !facts.NativeOutcomeUnknown && !facts.StorageFailed
            && !committedChanges;
        if (explicitReadOnly || explicitDryRun)
        {
            operation.Outcome = "not_started";
            operation.RequiresReview = false;
        }

        // A native commit wins over a group rollback, so a committed native transaction always
        // reads as applied; null means the facts cannot tell.
        operation.MutationApplied = facts.NativeCommitted ? true
            : facts.GroupRolledBack ? false
            : facts.AnyCommittedChanges ? true
            : operation.Outcome is "not_started" or "rolled_back" or "cancelled"
                ? false : (bool?)null;
    }
}
