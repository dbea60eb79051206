/*
 * Defines the JSON shapes that are stored and exchanged for edit operations, the incidents they
 * raise, rules, one-time grants, decisions and query pages. All of them are written and read
 * through one shared set of serializer settings. Most types hold plain properties whose
 * initializers fill ids, timestamps and string states with defaults, and incoming JSON overwrites
 * those defaults when it carries the field. FailureElementIndex holds the set of element ids known
 * in a model. EnsureIndexed must build that set before ApplyDocumentChanges will touch it, and
 * either method drops the set and marks it incomplete once it grows past the limit, so a new
 * baseline is then needed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace RvtMcp.Failures;

public static class FailureJson
{
    public static string Serialize(object value) =>
        JsonConvert.SerializeObject(value, Settings);

    public static T Deserialize<T>(string value) =>
        JsonConvert.DeserializeObject<T>(value, Settings);

    /// <summary>
    /// Camel-case names apply to every property except those given an explicit JsonProperty name.
    /// Null values are omitted on write, so unset nullable fields such as MutationApplied or
    /// FinalResult vanish from the JSON rather than appearing as null. Date-like strings inside
    /// JObject values are read as DateTimeOffset, which keeps their offset.
    /// </summary>
    public static readonly JsonSerializerSettings Settings =
        new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.DateTimeOffset
        };
}

public static class WarningPolicyModes
{
    public const string Rollback = "rollback";
    public const string AcceptAndLog = "accept-and-log";

    /// <summary>
    /// Only the accept-and-log mode survives, matched after trimming and without regard to case, so
    /// " Accept-And-Log " becomes "accept-and-log". Null, empty or any other text falls back to
    /// rollback.
    /// </summary>
    public static string Normalize(string value) =>
        string.Equals(value?.Trim(), AcceptAndLog, StringComparison.OrdinalIgnoreCase)
            ? AcceptAndLog
            : Rollback;
}

public sealed class FailureModelIdentity
{
    public string ModelKey { get; set; }
    public string PhysicalKey { get; set; }
    public string Title { get; set; }
    public string LiveDocumentId { get; set; }
    public string HostInstanceId { get; set; }
    public string KnownScopeKey { get; set; }
    public bool IsTransient { get; set; }
    public bool? IsFamilyDocument { get; set; }
}

public sealed class FailureModel
{
    public string ModelScopeKey { get; set; }
    public string ModelKey { get; set; }
    public string Title { get; set; }
    public bool IsTransient { get; set; }
    public long Revision { get; set; }
}

public sealed class FailureIssueModel
{
    public string ModelScopeKey { get; set; }
    public string Title { get; set; }
    public int RevitYear { get; set; }
    public bool? IsFamilyDocument { get; set; }
    public long IssueCount { get; set; }
}

public sealed class FailureLedgerSummary
{
    public long IssueCount { get; set; }
    public long OpenIssueCount { get; set; }
    public int ModelCount { get; set; }
    public int BlockedModelCount { get; set; }
}

public sealed class FailureOperation
{
    /// <summary>
    /// Each new instance gets a 32-hex-digit id with no hyphens. Deserialized JSON that carries
    /// operationId replaces it.
    /// </summary>
    public string OperationId { get; set; } = Guid.NewGuid().ToString("N");
    public string SessionId { get; set; }
    public string HostInstanceId { get; set; }
    public string Tool { get; set; }
    public string RequestHash { get; set; }
    public int RevitYear { get; set; }
    public string DocumentRevision { get; set; }
    public string OperationContext { get; set; } = "edit";
    public string Execution { get; set; } = "running";
    public string Outcome { get; set; } = "unknown";
    public bool? MutationApplied { get; set; }
    /// <summary>
    /// Serialized under "complete" in place of the ignored Complete property. On write it reports
    /// true only when Execution is "completed" and Complete is set, so a running operation always
    /// reads as incomplete. On read, the value goes straight into Complete.
    /// </summary>
    [JsonProperty("complete")]
    private bool ReceiptComplete
    {
        get => Execution == "completed" && Complete;
        set => Complete = value;
    }
    public bool RequiresReview { get; set; }
    public string ObservationCoverage { get; set; } = "supported_handlers_only";
    public string WarningPolicy { get; set; } = WarningPolicyModes.Rollback;
    /// <summary>
    /// Kept out of the JSON so that "complete" is written only once, through ReceiptComplete.
    /// </summary>
    [JsonIgnore]
    public bool Complete { get; set; } = true;
    public List<string> IncidentIds { get; set; } = new();
    public string ActiveModelBefore { get; set; }
    public string ActiveModelAfter { get; set; }
    public bool? ActiveDocumentChanged { get; set; }
    public List<string> ModelScopeKeys { get; set; } = new();
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public JObject? FinalResult { get; set; }
    public JObject? WindowDialog { get; set; }
}

public sealed class FailureElementSnapshot
{
    public long ElementId { get; set; }
    public string Category { get; set; }
    public string Type { get; set; }
    public string Level { get; set; }
    public double[]? Position { get; set; }
    public bool? ExistsAfterRollback { get; set; }
}

public sealed class FailureMessage
{
    public string DefinitionId { get; set; }
    public string Description { get; set; }
    public string Severity { get; set; } = "Unknown";
    public List<long> FailingElementIds { get; set; } = new();
    public List<long> AdditionalElementIds { get; set; } = new();
    public List<long> ExistingElementIds { get; set; } = new();
    public List<FailureElementSnapshot> Snapshots { get; set; } = new();
    public string Source { get; set; }
    public string TransactionKey { get; set; }
    public string? Cycle { get; set; }
    public int? Sequence { get; set; }
    public bool Complete { get; set; } = true;
    public bool TextTruncated { get; set; }
    public bool ResolutionsApplied { get; set; }
    public bool? PreExisting { get; set; }
}

public sealed class FailureIncident
{
    /// <summary>
    /// Defaults to a fresh id, with the incident starting as open and rolled back under the
    /// rollback policy until these fields are set otherwise.
    /// </summary>
    public string IncidentId { get; set; } = Guid.NewGuid().ToString("N");
    public string OperationId { get; set; }
    public string ModelScopeKey { get; set; }
    public List<string> RelatedModelScopeKeys { get; set; } = new();
    public string Source { get; set; }
    public string TransactionName { get; set; }
    public string RequestHash { get; set; }
    public string DocumentRevision { get; set; }
    public int RevitYear { get; set; }
    public string OperationContext { get; set; }
    public string? NativeAction { get; set; }
    public string? NativeContextHash { get; set; }
    public string? NativeContextDescription { get; set; }
    public string ModelTitle { get; set; }
    public int? BatchIndex { get; set; }
    public string Action { get; set; } = "rolled_back";
    public string WarningPolicy { get; set; } = WarningPolicyModes.Rollback;
    public string State { get; set; } = "open";
    public bool Complete { get; set; } = true;
    public string CountKind { get; set; } = "exact";
    public int MessageCount { get; set; }
    public int OmittedMessageCount { get; set; }
    public int OmittedElementCount { get; set; }
    public string Severity { get; set; }
    public List<FailureMessage> Messages { get; set; } = new();
    public List<string> RuleIds { get; set; } = new();
    public Dictionary<string, long> RuleRevisions { get; set; } = new();
    public List<string> GrantIds { get; set; } = new();
    public string Persistence { get; set; } = "recorded";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public class FailureRule
{
    public string RuleId { get; set; } = Guid.NewGuid().ToString("N");
    public string ModelScopeKey { get; set; }
    public string DefinitionId { get; set; }
    public int RevitYear { get; set; }
    public string Severity { get; set; } = "Warning";
    public string OperationContext { get; set; } = "edit";
    public List<long> ExistingElementIds { get; set; } = new();
    public int MaxCount { get; set; }
    public bool Enabled { get; set; } = true;
    public long Revision { get; set; }
}

/// <summary>
/// Inherits every rule field, so a grant carries both its own GrantId and the RuleId it gets from
/// FailureRule.
/// </summary>
public sealed class FailureGrant : FailureRule
{
    public string GrantId { get; set; } = Guid.NewGuid().ToString("N");
    public string RequestHash { get; set; }
    public string DocumentRevision { get; set; }
    /// <summary>
    /// Measured from construction time. When JSON supplies expiresUtc, that value replaces the
    /// default.
    /// </summary>
    public DateTimeOffset ExpiresUtc { get; set; } = DateTimeOffset.UtcNow.AddMinutes(5);
    public string? ConsumedOperationId { get; set; }
    public string? NativeAction { get; set; }
    public string? NativeContextHash { get; set; }
}

public sealed class FailureDecision
{
    public string DecisionId { get; set; } = Guid.NewGuid().ToString("N");
    public string IncidentId { get; set; }
    public string ModelScopeKey { get; set; }
    public string Action { get; set; }
    public string Reason { get; set; }
    public string Channel { get; set; } = "revit_ui";
    public string WindowsUser { get; set; }
    public string RevitUser { get; set; }
    public string HostInstanceId { get; set; }
    public bool VerifiedModel { get; set; }
    public string Verification { get; set; }
    public string DocumentRevision { get; set; }
    public List<FailureRule> Rules { get; set; } = new();
    public List<FailureGrant> Grants { get; set; } = new();
    public FailureRule? Rule { get; set; }
    public FailureGrant? Grant { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    internal const string UnspecifiedReason = "No reason provided";

    /// <summary>
    /// Null, empty or whitespace-only reasons become the fixed placeholder. Other reasons are
    /// trimmed, so "  ok " becomes "ok".
    /// </summary>
    internal static string NormalizeReason(string? reason) =>
        string.IsNullOrWhiteSpace(reason)
            ? UnspecifiedReason
            : reason!.Trim();
}

public sealed class FailurePersistenceResult
{
    public string Persistence { get; set; }
    public bool Durable { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// Compares ordinally and with case, so "Recorded" yields false. This flag is independent of
    /// Durable.
    /// </summary>
    public bool Recorded => Persistence == "recorded";
}

public sealed class FailureGate
{
    public bool Blocked { get; set; }
    public string Reason { get; set; }
    public List<string> IncidentIds { get; set; } = new();
    public List<string> OperationIds { get; set; } = new();
    public long Revision { get; set; }
}

public sealed class FailurePolicyResult
{
    public string Action { get; set; }
    public string Reason { get; set; }
    public List<string> RuleIds { get; set; } = new();
    public List<string> GrantIds { get; set; } = new();
}

public sealed class FailureRecordQuery
{
    public string? ModelScopeKey { get; set; }
    public int? RevitYear { get; set; }
    public string? IncidentId { get; set; }
    public string? OperationId { get; set; }
    public string? State { get; set; }
    public long? ElementId { get; set; }
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? Until { get; set; }
    /// <summary>
    /// Defaults to fifty records per page when the caller gives no limit.
    /// </summary>
    public int Limit { get; set; } = 50;
    public string? Cursor { get; set; }
    public bool IncludeDetails { get; set; }
    public bool NewestFirst { get; set; }
}

public sealed class FailureRecordPage
{
    public bool Available { get; set; }
    public bool Complete { get; set; } = true;
    public List<FailureIncident> Records { get; set; } = new();
    public string? NextCursor { get; set; }
}

public sealed class FailureElementIndexStatus
{
    public int Limit { get; set; } = FailureElementIndex.DefaultLimit;
    public bool Complete { get; set; }
    public int? ElementCount { get; set; }
    /// <summary>
    /// False whenever the count is unknown. With Limit 200000 and ElementCount 200001 it is true.
    /// </summary>
    public bool LimitExceeded => ElementCount.HasValue && ElementCount.Value > Limit;
    public bool NeedsFreshBaseline => !Complete;

    /// <summary>
    /// Builds the receipt by hand with camel-case keys, writing derived flags such as limitExceeded
    /// alongside the raw ones.
    /// </summary>
    public JObject ToReceipt()
    {
        var receipt = new JObject
        {
            ["complete"] = Complete,
            ["limit"] = Limit,
            ["limitExceeded"] = LimitExceeded,
            ["needsFreshBaseline"] = NeedsFreshBaseline
        };
        // elementCount is left out entirely, rather than written as null, when no count was
        // measured.
        if (ElementCount.HasValue)
            receipt["elementCount"] = ElementCount.Value;
        return receipt;
    }
}

public sealed class FailureElementIndex
{
    /// <summary>
    /// Limits outside MinLimit to MaxLimit are replaced by this default, which matches the status
    /// class's default Limit.
    /// </summary>
    public const int DefaultLimit = 200_000;
    public const int MinLimit = 1;
    public const int MaxLimit = 5_000_000;

    /// <summary>
    /// Replaced wholesale on a rebuild and cleared on overflow. It only counts as authoritative
    /// while IsComplete is true.
    /// </summary>
    private HashSet<long> _elements = new();

    public int Limit { get; private set; } = DefaultLimit;
    public bool IsComplete { get; private set; }
    public int? LastMeasuredCount { get; private set; }
    public int Count => _elements.Count;
    public bool NeedsFreshBaseline => !IsComplete;

    /// <summary>
    /// An out-of-range limit becomes the default instead of being clamped. For example, 0 and
    /// 6000000 both become 200000, while 1000 stays 1000.
    /// </summary>
    public static int NormalizeLimit(int limit)
    {
        return limit < MinLimit || limit > MaxLimit
            ? DefaultLimit
            : limit;
    }

    /// <summary>
    /// Returns true only when a complete id set within the normalized limit is in hand afterwards.
    /// The count provider acts as a cheap pre-check, and the id source is read only when the count
    /// fits.
    /// </summary>
    public bool EnsureIndexed(
        int configuredLimit,
        Func<int> countProvider,
        Func<IEnumerable<long>> idsProvider)
    {
        if (countProvider == null)
            throw new ArgumentNullException(nameof(countProvider));
        if (idsProvider == null)
            throw new ArgumentNullException(nameof(idsProvider));

        var limit = NormalizeLimit(configuredLimit);
        Limit = limit;
        // An already built set is not reread. It is only checked against the possibly lowered
        // limit, and it is dropped if the new limit is too small.
        if (IsComplete)
        {
            if (_elements.Count <= limit)
            {
                LastMeasuredCount = _elements.Count;
                return true;
            }
            LastMeasuredCount = _elements.Count;
            _elements.Clear();
            IsComplete = false;
            return false;
        }

        // LastMeasuredCount records the reported count even when the ids are never loaded, so
        // status can still show how far over the limit the model is.
        var count = countProvider();
        LastMeasuredCount = count;
        if (count <= limit)
        {
            // Duplicate ids from the source collapse here. The set size, not the reported count,
            // is checked again, because the source may yield a different number. For example, with
            // a limit of 100, a count of 80 and 120 distinct ids, the set is cleared and
            // LastMeasuredCount ends at 120.
            _elements = new HashSet<long>(idsProvider());
            LastMeasuredCount = _elements.Count;
            if (_elements.Count <= limit)
            {
                IsComplete = true;
                return true;
            }
            _elements.Clear();
        }
        IsComplete = false;
        return false;
    }

    /// <summary>
    /// Does nothing and returns false until a complete baseline exists. Otherwise it applies the
    /// changes and reports whether the set is still complete.
    /// </summary>
    public bool ApplyDocumentChanges(
        IEnumerable<long>? added,
        IEnumerable<long>? deleted,
        BeforeEditElementIndex? activeBefore = null)
    {
        if (!IsComplete)
            return false;
        // Deletions run before additions, so an id that appears in both lists ends up present.
        // Each id is passed on together with whether it actually changed the set.
        if (deleted != null)
        {
            foreach (var id in deleted)
            {
                var removed = _elements.Remove(id);
                activeBefore?.RecordDeleted(id, removed);
            }
        }
        if (added != null)
        {
            foreach (var id in added)
            {
                var inserted = _elements.Add(id);
                activeBefore?.RecordAdded(id, inserted);
            }
        }
        var count = _elements.Count;
        LastMeasuredCount = count;
        // Overflow is checked only after the whole batch. For example, with a limit of 100, 99
        // ids, one real deletion and three new additions, the count reaches 101, the set is
        // cleared, and false is returned.
        if (count > Limit)
        {
            _elements.Clear();
            IsComplete = false;
            activeBefore?.MarkOverflowed(count, Limit);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The view is handed this index together with its own normalized limit, which can differ from
    /// the index's current Limit.
    /// </summary>
    public BeforeEditElementIndex CreateBeforeView(int configuredLimit)
    {
        var limit = NormalizeLimit(configuredLimit);
        return new BeforeEditElementIndex(this, limit);
    }

    public FailureElementIndexStatus CaptureStatus(int configuredLimit)
    {
        var limit = NormalizeLimit(configuredLimit);
        // A set built under a larger limit is reported as incomplete against a smaller requested
        // limit, even though IsComplete stays true.
        var complete = IsComplete && _elements.Count <= limit;
        return new FailureElementIndexStatus
        {
            Complete = complete,
            ElementCount = IsComplete ? _elements.Count : LastMeasuredCount,
            Limit = limit
        };
    }

    /// <summary>
    /// Answers from the current set whatever its state, so a false result only means "not seen"
    /// while IsComplete holds.
    /// </summary>
    internal bool ContainsLive(long id) => _elements.Contains(id);
}
