/*
 * Decides whether the warnings or task dialogs raised by an edit let it continue or force a
 * rollback. Evaluate first drops warnings marked pre-existing and stops on any error or
 * unidentified message. Every remaining warning definition must then be covered by a stored rule,
 * or by an unconsumed, unexpired grant bound to the same request hash and document revision.
 * EvaluateDialog applies the same rule-then-grant order to one recognised dialog, and
 * MatchNativeGrant finds a grant for a native action by its exact context. Each result lists the
 * rules and grants it relied on, so the caller can record or consume them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RvtMcp.Failures;

public static class FailurePolicy
{
    public static FailurePolicyResult Evaluate(
        IEnumerable<FailureMessage> messages,
        bool complete,
        string modelScopeKey,
        int revitYear,
        string operationContext,
        string requestHash,
        string documentRevision,
        IEnumerable<FailureRule> rules = null,
        IEnumerable<FailureGrant> grants = null,
        DateTimeOffset? now = null,
        string warningPolicy = "rollback")
    {
        var list = (messages ?? Enumerable.Empty<FailureMessage>()).ToList();
        // Any missing or truncated capture stops the edit before pre-existing warnings are
        // filtered out, because an incomplete list cannot show that nothing new was raised.
        if (!complete || list.Any(m => m == null || !m.Complete || m.TextTruncated))
            return Stop("FAILURE_CAPTURE_INCOMPLETE");

        bool hasPreExisting = list.Any(IsPreExisting);
        list = list.Where(m => !IsPreExisting(m)).ToList();
        // When only pre-existing warnings were raised the edit continues, and the reason notes
        // that they were ignored; a list that was empty from the start gives a null reason.
        if (list.Count == 0)
            return new FailurePolicyResult { Action = "continue", Reason = hasPreExisting ? "pre_existing_warnings" : null };
        // Errors, and warnings without a definition id, can never be matched by a rule, so they
        // always cause a rollback.
        if (list.Any(m => m.Severity != "Warning" || string.IsNullOrEmpty(m.DefinitionId)))
            return Stop("REVIT_FAILURE_ROLLED_BACK");
        // This mode skips rule and grant matching entirely, so the result carries no rule or grant
        // ids.
        if (WarningPolicyModes.Normalize(warningPolicy) == "accept-and-log")
            return new FailurePolicyResult { Action = "continue", Reason = "accepted_by_policy" };

        var result = new FailurePolicyResult { Action = "continue", Reason = "accepted_warnings" };
        // Warnings are grouped by definition id, ignoring case. Every group must be covered, and
        // the first uncovered group stops the whole edit, discarding any grant ids collected for
        // earlier groups.
        foreach (var group in list.GroupBy(m => m.DefinitionId, StringComparer.OrdinalIgnoreCase))
        {
            // A rule covers a group when the group's existing element ids are a subset of the
            // rule's list and the group has no more messages than MaxCount. For example, three
            // warnings on elements {5,7} fit a rule with MaxCount 3 listing {5,7,9}, but not one
            // with MaxCount 2. A null rule list acts as empty, so it covers only element-less
            // groups.
            var elements = new HashSet<long>(group.SelectMany(m => m.ExistingElementIds));
            bool Matches(FailureRule r) =>
                r != null && r.Enabled && r.ModelScopeKey == modelScopeKey && r.Severity == "Warning"
                && string.Equals(r.DefinitionId, group.Key, StringComparison.OrdinalIgnoreCase)
                && r.RevitYear == revitYear && r.OperationContext == operationContext
                && r.MaxCount >= group.Count()
                && elements.IsSubsetOf(r.ExistingElementIds ?? new List<long>());

            var rule = (rules ?? Enumerable.Empty<FailureRule>()).FirstOrDefault(Matches);
            // A matching rule takes precedence, so a grant is looked up only for groups that no
            // rule covers.
            if (rule != null) { result.RuleIds.Add(rule.RuleId); continue; }

            // A grant must pass every rule test. It must also have no native action, match the
            // non-empty request hash and document revision, be unexpired and not yet be consumed.
            var grant = (grants ?? Enumerable.Empty<FailureGrant>()).FirstOrDefault(g =>
                Matches(g)
                && string.IsNullOrEmpty(g.NativeAction) && !string.IsNullOrEmpty(requestHash)
                && g.RequestHash == requestHash && !string.IsNullOrEmpty(documentRevision)
                && g.DocumentRevision == documentRevision
                && (g.ExpiresUtc > (now ?? DateTimeOffset.UtcNow)) && string.IsNullOrEmpty(g.ConsumedOperationId));
            if (grant == null) return Stop("REVIT_FAILURE_ROLLED_BACK");
            result.GrantIds.Add(grant.GrantId);
        }
        return result;
    }

    public static FailureGrant MatchNativeGrant(
        IEnumerable<FailureGrant> grants, string scope, int year,
        string action, string contextHash, string requestHash, string revision,
        DateTimeOffset? now = null)
    {
        // Any empty key returns null, so grants whose fields are also empty can never match by
        // accident.
        if (string.IsNullOrEmpty(scope) || string.IsNullOrEmpty(action)
            || string.IsNullOrEmpty(contextHash) || string.IsNullOrEmpty(requestHash)
            || string.IsNullOrEmpty(revision))
            return null;
        // Unlike Evaluate, this match has no severity, definition or operation-context test; it
        // rests on the native action and its context hash.
        return (grants ?? Enumerable.Empty<FailureGrant>()).FirstOrDefault(g =>
            g.Enabled && g.ModelScopeKey == scope && g.RevitYear == year
            && g.NativeAction == action && g.NativeContextHash == contextHash
            && g.RequestHash == requestHash && g.DocumentRevision == revision
            && (g.ExpiresUtc > (now ?? DateTimeOffset.UtcNow))
            && string.IsNullOrEmpty(g.ConsumedOperationId));
    }

    /// <summary>
    /// Dialog results are accepted only for an exact dialog, operation context
    /// and element-less scope.
    /// </summary>
    public static FailurePolicyResult EvaluateDialog(
        string dialogId, int revitYear, string operationContext, string modelScopeKey,
        string requestHash, string documentRevision, IEnumerable<FailureRule> rules = null,
        IEnumerable<FailureGrant> grants = null, DateTimeOffset? now = null)
    {
        if (FailureDialogAdapters.Get(dialogId, revitYear, operationContext) == null)
            return Stop("REVIT_OPERATION_REQUIRES_USER");
        // A dialog rule must allow exactly one occurrence and carry a non-null, empty element
        // list, so a rule that lists elements never matches a dialog.
        bool Matches(FailureRule r)
            => r != null && r.Enabled && r.ModelScopeKey == modelScopeKey
            && r.Severity == "TaskDialog" && r.DefinitionId == dialogId
            && r.RevitYear == revitYear && r.OperationContext == operationContext
            && r.MaxCount == 1 && r.ExistingElementIds != null && r.ExistingElementIds.Count == 0;
        var rule = (rules ?? Enumerable.Empty<FailureRule>()).FirstOrDefault(Matches);
        if (rule != null)
            return new FailurePolicyResult { Action = "continue", Reason = "accepted_dialog", RuleIds = new List<string> { rule.RuleId } };
        var grant = (grants ?? Enumerable.Empty<FailureGrant>()).FirstOrDefault(g =>
            Matches(g) && string.IsNullOrEmpty(g.NativeAction) && !string.IsNullOrEmpty(requestHash)
            && g.RequestHash == requestHash && !string.IsNullOrEmpty(documentRevision)
            && g.DocumentRevision == documentRevision && (g.ExpiresUtc > (now ?? DateTimeOffset.UtcNow))
            && string.IsNullOrEmpty(g.ConsumedOperationId));
        return grant != null
            ? new FailurePolicyResult { Action = "continue", Reason = "accepted_dialog", GrantIds = new List<string> { grant.GrantId } }
            : Stop("REVIT_OPERATION_REQUIRES_USER");
    }
    /// <summary>
    /// A null PreExisting flag counts as false, and only warnings can be pre-existing.
    /// </summary>
    public static bool IsPreExisting(FailureMessage message)
        => message != null && message.Severity == "Warning" && (message.PreExisting ?? false);
    private static FailurePolicyResult Stop(string reason) => new FailurePolicyResult { Action = "rollback", Reason = reason };
}
