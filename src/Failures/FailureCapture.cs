/*
 * Bounds, redacts and summarises the failure and warning records the host reports for one
 * operation, and picks the guidance text the agent receives. Bound is the central step: it copies
 * an incident, masks secrets and local paths through SafeText, drops duplicate observations, and
 * enforces shared caps on messages, distinct element ids, snapshots and serialized size, marking
 * the incident incomplete whenever anything is cut. Summary runs Bound on its input, groups the
 * surviving messages and attaches NextStep text, while DescribeAnswers annotates one dialog group
 * with who answered it. Fingerprint, IsKey and ReceiptModelScopeKey are standalone helpers for
 * keys and model scope selection.
 */
using System.Text.RegularExpressions;

namespace RvtMcp.Failures;

public static class FailureCapture
{
    /// <summary>
    /// Caps applied per incident by Bound: messages kept, distinct element ids across all messages,
    /// and elements that may carry a snapshot.
    /// </summary>
    public const int MaxMessages = 5_000;
    public const int MaxElementRefs = 50_000;
    public const int MaxSnapshots = 200;
    /// <summary>
    /// Default SafeText length; descriptions longer than this are cut and the message is flagged as
    /// truncated and incomplete.
    /// </summary>
    public const int MaxText = 4_096;
    /// <summary>
    /// 32 MiB budget for the summed UTF-8 size of serialized messages; Bound stops 64 KiB short of
    /// it.
    /// </summary>
    public const int MaxOperationBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Fixed guidance strings for operation states; NotStartedNextStep is also what NextStep
    /// returns for REVIT_BUSY.
    /// </summary>
    public const string WaitingNextStep = "Revit is showing a dialog and waits for the user. Other model calls are refused until it closes. Call revit_get_operation_status with waitSeconds (up to 90) to wait for the result; if it is still waiting, tell the user the operation is waiting for them in Revit. revit_lookup_message explains a dialog or failure code. Do not retry unchanged.";
    public const string TimedOutNextStep = "Revit has not finished this request within the timeout and reported no dialog; it may still be running. Call revit_get_operation_status with this operationId and waitSeconds (up to 90) to wait for the result. Do not retry unchanged.";
    public const string WindowWaitingNextStep = "Revit is showing a window without a dialog code (_operation.dialog.kind=window) and waits for the user. It cannot be answered by revit_set_dialog_answers or looked up. Tell the user what the window says and that it needs them in Revit. Call revit_get_operation_status with waitSeconds (up to 90) to wait for the result. Do not retry unchanged.";
    public const string WindowBlockedNextStep = "Not started: a window is open in Revit and waits for the user (_operation.window.title), so nothing ran and nothing changed. Ask the user to close it in Revit, then send the request again.";
    public const string NotStartedNextStep = "Not started: Revit was busy (another request was running, or Revit was not idle), so this request never ran and nothing changed. Send it again once Revit is free.";
    /// <summary>
    /// Matches a drive-letter prefix with either slash, or a double-backslash share prefix, and
    /// then every character up to whitespace, a double quote, angle bracket or pipe, so the whole
    /// path token is replaced.
    /// </summary>
    static readonly Regex Paths = new(@"(?i)(?:[a-z]:[\\/]|\\\\)[^\s\r\n\""<>|]*", RegexOptions.Compiled);

    public static string SafeText(string? value, int max = MaxText)
    {
        // Secrets are masked before paths are replaced, and the length limit is checked on the
        // result of both steps, so masking can change whether truncation happens.
        var text = RvtMcp.Plugin.SecretMasker.Mask(value ?? "");
        text = Paths.Replace(text, "[local path]");
        // The kept prefix is max minus 12, the length of " [truncated]", so the result is exactly
        // max long; with max 256 a 300-character text becomes 244 characters plus the marker.
        return text.Length <= max ? text : text[..Math.Max(0, max - 12)] + " [truncated]";
    }

    public static string Fingerprint(string value)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters; null hashes the
        // same as an empty string.
        return Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? ""))).ToLowerInvariant();
    }

    /// <summary>
    /// A key is 1 to 128 characters of ASCII letters or digits, underscore or hyphen; the character
    /// test groups as (letter-or-digit and ASCII) or underscore or hyphen.
    /// </summary>
    public static bool IsKey(string? value) => !string.IsNullOrEmpty(value) && value.Length <= 128
                      && value.All(c => char.IsLetterOrDigit(c) && c <= 127 || c is '_' or '-');

    public static void RequireKey(string? value, string name)
    {
        // The parameter name is passed both into the message and as the exception's parameter
        // name.
        if (!IsKey(value)) throw new ArgumentException("Invalid " + name + ".", name);
    }

    public static string? ReceiptModelScopeKey(string? failureModelKey, string tool, string activeModelBefore,
        IEnumerable<string?>? modelScopeKeys, IEnumerable<string?>? incidentModelScopeKeys)
    {
        // Priority order: an explicit failure model key wins outright, then incident scopes, then
        // opened models for open_model, then the model active before the call.
        if (!string.IsNullOrWhiteSpace(failureModelKey)) return failureModelKey;
        var incidentModels = (incidentModelScopeKeys ?? Enumerable.Empty<string?>()).Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.Ordinal).Take(2).ToArray();
        if (incidentModels.Length == 1) return incidentModels[0];
        if (incidentModels.Length > 1) return null;
        if (tool == "open_model")
        {
            var opened = (modelScopeKeys ?? Enumerable.Empty<string?>()).Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.Ordinal).Take(2).ToArray();
            // For open_model the receipt belongs to the newly opened model, but only when exactly
            // one distinct non-blank key was opened.
            return opened.Length == 1 ? opened[0] : null;
        }
        // Reached when no incident scope exists; this value is returned as given, even if blank.
        return activeModelBefore;
    }

    /// <summary>Bounds and redacts native facts while preserving the total element identity set.</summary>
    public static FailureIncident Bound(FailureIncident input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // Every field is copied and the list and dictionary fields are new collections, so later
        // caps and redaction leave the input incident untouched.
        var incident = new FailureIncident
        {
            IncidentId = input.IncidentId, OperationId = input.OperationId, ModelScopeKey = input.ModelScopeKey,
            Source = input.Source, TransactionName = input.TransactionName, RequestHash = input.RequestHash,
            DocumentRevision = input.DocumentRevision, RevitYear = input.RevitYear,
            OperationContext = input.OperationContext, NativeAction = input.NativeAction,
            NativeContextHash = input.NativeContextHash, NativeContextDescription = input.NativeContextDescription,
            ModelTitle = input.ModelTitle, RelatedModelScopeKeys = input.RelatedModelScopeKeys.ToList(),
            BatchIndex = input.BatchIndex, Severity = input.Severity,
            Action = input.Action, State = input.State, WarningPolicy = WarningPolicyModes.Normalize(input.WarningPolicy), Complete = input.Complete,
            CountKind = input.CountKind, MessageCount = input.MessageCount, OmittedMessageCount = input.OmittedMessageCount,
            OmittedElementCount = input.OmittedElementCount, RuleIds = input.RuleIds.ToList(),
            GrantIds = input.GrantIds.ToList(), RuleRevisions = new Dictionary<string, long>(input.RuleRevisions),
            Persistence = input.Persistence, CreatedUtc = input.CreatedUtc
        };
        // Reason: document titles are user-supplied and can contain path-like text; redact at
        // this single chokepoint (persists once; a misleading redaction is a data defect).
        incident.TransactionName = SafeText(incident.TransactionName, 256);
        // Limit 256 keeps 244 characters plus the truncation marker.
        incident.ModelTitle = SafeText(incident.ModelTitle, 256);

        var messages = new List<FailureMessage>();
        // ids is shared by all messages, so MaxElementRefs caps distinct element ids across the
        // whole incident, not per message.
        var ids = new HashSet<long>();
        var snapshots = new HashSet<long>();
        // Maps each duplicate key to the first message that produced it.
        var messageByDuplicateKey = new Dictionary<string, FailureMessage>(StringComparer.Ordinal);
        long operationBytes = 0;
        int suppressedDuplicates = 0;
        foreach (var inputMessage in input.Messages)
        {
            // A null entry counts as omitted and marks the incident incomplete, so the total stays
            // honest.
            if (inputMessage == null) { incident.Complete = false; incident.OmittedMessageCount++; continue; }
            // Once MaxMessages rows are kept, each further message is only counted as omitted.
            if (messages.Count >= MaxMessages) { incident.OmittedMessageCount++; incident.Complete = false; continue; }
            var message = new FailureMessage
            {
                DefinitionId = inputMessage.DefinitionId, Description = SafeText(inputMessage.Description), Severity = inputMessage.Severity,
                Source = inputMessage.Source,
                TransactionKey = inputMessage.TransactionKey, Cycle = inputMessage.Cycle, Sequence = inputMessage.Sequence, Complete = inputMessage.Complete,
                TextTruncated = inputMessage.TextTruncated || SafeText(inputMessage.Description, int.MaxValue).Length > MaxText,
                ResolutionsApplied = inputMessage.ResolutionsApplied, PreExisting = inputMessage.PreExisting
            };
            // Reason: in-row refinement can expose one OriginalSeverity twice. Suppress only the
            // later observation from the same transaction cycle, while retaining its element ids.
            string? duplicateKey = null;
            // Duplicate detection needs both a transaction key and a cycle; without them every
            // message is kept.
            if (!string.IsNullOrEmpty(message.TransactionKey) && !string.IsNullOrEmpty(message.Cycle))
            {
                // A key is built only for complete, untruncated messages with a sequence and id
                // lists within the cap, because only then does the fingerprint cover the full
                // observation; it hashes definition id, severity, the raw description and both
                // sorted id lists, so id order does not matter, while ExistingElementIds is not
                // part of it.
                duplicateKey = message.Complete && !message.TextTruncated && inputMessage.Sequence.HasValue &&
                    inputMessage.FailingElementIds.Count <= MaxElementRefs && inputMessage.AdditionalElementIds.Count <= MaxElementRefs
                    ? message.TransactionKey + ":" + message.Cycle + ":" + inputMessage.Sequence + ":" +
                      Fingerprint(message.DefinitionId + "|" + message.Severity + "|" + inputMessage.Description + "|" +
                        string.Join(",", inputMessage.FailingElementIds.Take(MaxElementRefs).OrderBy(i => i)) + "|" +
                        string.Join(",", inputMessage.AdditionalElementIds.Take(MaxElementRefs).OrderBy(i => i)))
                    : null;
            }
            // A message is dropped only when an earlier message with the same key came from a
            // different, non-empty Source; same-source repeats are kept. The dropped message's
            // existing-element ids, which the key does not cover, join the earlier message's under
            // the shared cap.
            if (duplicateKey != null && messageByDuplicateKey.TryGetValue(duplicateKey, out var prior)
                && prior.Source != message.Source && !string.IsNullOrEmpty(prior.Source) && !string.IsNullOrEmpty(message.Source))
            {
                suppressedDuplicates++;
                foreach (var id in inputMessage.ExistingElementIds.Distinct().Except(prior.ExistingElementIds).ToList())
                    if (ids.Contains(id) || ids.Count < MaxElementRefs) { ids.Add(id); prior.ExistingElementIds.Add(id); }
                    else { incident.OmittedElementCount++; prior.Complete = false; incident.Complete = false; }
                continue;
            }
            if (duplicateKey != null) messageByDuplicateKey[duplicateKey] = message;
            // A truncated description makes both the message and the incident incomplete.
            if (message.TextTruncated) { message.Complete = false; incident.Complete = false; }
            // Reason: identifiers come from unvalidated document parameter values and fragment
            // grouping keys; they can carry the same user paths as descriptions.
            message.DefinitionId = SafeText(message.DefinitionId, 128);
            // The three input lists and the three new target lists line up by index, so g pairs
            // each source with its destination.
            var lists = new[] { inputMessage.FailingElementIds, inputMessage.AdditionalElementIds, inputMessage.ExistingElementIds };
            var targets = new[] { message.FailingElementIds, message.AdditionalElementIds, message.ExistingElementIds };
            for (int g = 0; g < 3; g++)
            {
                var target = targets[g];
                // An id already in the shared set is always added, even past the cap; only a new
                // id beyond the cap is counted as omitted and marks the message and incident
                // incomplete.
                foreach (var id in lists[g].Distinct())
                    if (ids.Contains(id) || ids.Count < MaxElementRefs) { ids.Add(id); target.Add(id); }
                    else { incident.OmittedElementCount++; message.Complete = false; incident.Complete = false; }
            }
            // A snapshot is kept only for a retained element id, and the Add call inside the
            // filter makes the first snapshot per element win across all messages, with at most
            // MaxSnapshots elements.
            message.Snapshots = inputMessage.Snapshots
                .Where(s => s != null && ids.Contains(s.ElementId) && (snapshots.Contains(s.ElementId) || snapshots.Count < MaxSnapshots) && snapshots.Add(s.ElementId))
                .Select(s => new FailureElementSnapshot
                {
                    ElementId = s.ElementId, Category = s.Category, Type = s.Type, Level = s.Level,
                    Position = s.Position?.Take(3).ToArray(), ExistsAfterRollback = s.ExistsAfterRollback
                })
                .ToList();
            foreach (var snapshot in message.Snapshots)
            {
                snapshot.Category = SafeText(snapshot.Category, 256);
                snapshot.Type = SafeText(snapshot.Type, 256);
                snapshot.Level = SafeText(snapshot.Level, 256);
                // Take(3) already trims longer positions; a position with fewer than three values
                // is dropped as null.
                if (snapshot.Position is { Length: not 3 }) snapshot.Position = null;
            }
            // Size is added before the budget check and never subtracted, so once the budget is
            // passed every later message is also dropped.
            operationBytes += System.Text.Encoding.UTF8.GetByteCount(FailureJson.Serialize(message));
            if (operationBytes > MaxOperationBytes - 65536) { incident.OmittedMessageCount++; incident.Complete = false; continue; }
            // The incident stays complete only while every kept message is complete.
            incident.Complete &= message.Complete;
            messages.Add(message);
        }
        incident.Messages = messages;
        // Reason: MessageCount is the native observation cardinality; duplicate suppression must
        // not erase its documented total while Messages retains only distinct rows.
        incident.MessageCount = Math.Max(incident.MessageCount - suppressedDuplicates, messages.Count + incident.OmittedMessageCount);
        // at_least tells readers that MessageCount is a lower bound whenever anything was cut or
        // flagged.
        if (!incident.Complete) incident.CountKind = "at_least";
        return incident;
    }

    /// <summary>
    /// Arms are tried in order, so error codes win over review, review over accepted warnings, and
    /// accepted warnings over accepted dialogs; with no error code, no review and acceptedWarnings
    /// under policy rollback the result is the committed-with-warnings text.
    /// </summary>
    public static string NextStep(string? errorCode, bool reviewRequired, bool acceptedWarnings, string warningPolicy = "rollback",
        bool acceptedDialogs = false, FailureElementIndexStatus? elementIndex = null) => errorCode switch
    {
        "REVIT_FAILURE_ROLLED_BACK" when reviewRequired => "Revit rejected this operation, but the full outcome is uncertain or earlier changes may remain. Read the incidents with revit_get_failure_records (includeDetails=true), inspect the model and revise the plan. Previous Issues do not block subsequent MCP commands or repeated requests. The user can review it in Revit (History > Issues); revit_show_issue opens it on an incident.",
        "REVIT_FAILURE_ROLLED_BACK" => "Revit rejected your change and rolled it back; this operation left the model unchanged. Read the incidents with revit_get_failure_records (includeDetails=true), survey the listed elements with read tools, and revise the plan. The model stays writable. Previous Issues do not block subsequent MCP commands or repeated requests. The user can review it in Revit (History > Issues); revit_show_issue opens it on an incident.",
        "REVIT_MODEL_BLOCKED" or "REVIT_REQUEST_REPEATED" => "An earlier build refused this request because of recorded issues. Read the incidents with revit_get_failure_records (includeDetails=true), inspect the actual outcome and revise the plan as needed. Previous Issues do not block subsequent MCP commands or repeated requests. The user can review it in Revit (History > Issues); revit_show_issue opens it on an incident.",
        "REVIT_BUSY" => NotStartedNextStep,
        "REVIT_OPERATION_REQUIRES_USER" => "This native action needs the user in Revit and was not completed by the agent. Check _operation for the actual outcome, tell the user what you intended, and let them perform or approve it in Revit. Do not retry unchanged.",
        "FAILURE_CAPTURE_INCOMPLETE" when elementIndex != null && !elementIndex.Complete
            => (!elementIndex.LimitExceeded || !elementIndex.ElementCount.HasValue
                ? "The existing-element index for this document is incomplete and needs a fresh baseline before warning evidence can be classified. "
                : "The host document has " + elementIndex.ElementCount.Value + " elements, exceeding the configured failureElementIndexLimit (" + elementIndex.Limit + "). Raise failureElementIndexLimit (or DALNORIX_FAILURE_ELEMENT_INDEX_LIMIT / --failure-element-index-limit) and rerun to build a fresh baseline without restarting Revit. ")
              + "Inspect the model with read tools and report the capture limit to the user. Previous Issues do not block subsequent MCP commands or repeated requests. The user can review it in Revit (History > Issues); revit_show_issue opens it on an incident.",
        "FAILURE_CAPTURE_INCOMPLETE" or "FAILURE_STORAGE_FAILED" => "The failure could not be fully recorded; treat the outcome as uncertain. Inspect the model with read tools and report the recording failure to the user. Previous Issues do not block subsequent MCP commands or repeated requests. The user can review it in Revit (History > Issues); revit_show_issue opens it on an incident.",
        _ when errorCode != null || reviewRequired => "The outcome needs review. Read the incidents with revit_get_failure_records (includeDetails=true), inspect the model with read tools, and tell the user. Previous Issues do not block subsequent MCP commands or repeated requests. The user can review it in Revit (History > Issues); revit_show_issue opens it on an incident.",
        _ when acceptedWarnings && warningPolicy == "accept-and-log" => "Warnings were accepted and recorded under the user's accept-and-log policy. Check the recorded outcome; acceptance does not certify model correctness or repair earlier operations.",
        _ when acceptedWarnings => "Committed with warnings the user accepted by rule or one-use grant (see the incident). The warnings remain in the model; this does not certify design quality.",
        _ when acceptedDialogs => "Committed after a user rule or one-use grant answered a Revit dialog (see _failure.groups[].answer and the incident). This does not certify the model is correct.",
        _ => "Revit reported conditions during this operation. Read the incidents with revit_get_failure_records (includeDetails=true) before relying on the result."
    };

    /// <summary>Annotates a dialog group with what answered it: the agent's per-dialog
    /// declaration, a user-local rule or one-use grant, or Revit's default (the user clicked).
    /// Rule/grant exist because per-prompt consent does not scale to unattended agents; they
    /// never commit a rejected plan and never predict dialog ids or button texts.</summary>
    public static void DescribeAnswers(Newtonsoft.Json.Linq.JObject group,
        System.Collections.Generic.IReadOnlyList<Newtonsoft.Json.Linq.JObject>? answers)
    {
        // Answers whose by field is agent count as agent answers; every other answer counts as
        // rule or grant.
        var fromAgent = answers != null ? answers.Count(a => (string?)a["by"] == "agent") : 0;
        var fromRule = (answers?.Count ?? 0) - fromAgent;
        // Copies of the dialog not answered by agent or rule are taken as answered by the user,
        // floored at zero; with count 5, 2 agent and 1 rule answers this gives 2 user answers.
        var fromUser = Math.Max(0, (group.Value<int?>("count") ?? 0) - fromRule - fromAgent);
        var kinds = (fromAgent > 0 ? 1 : 0) + (fromRule > 0 ? 1 : 0) + (fromUser > 0 ? 1 : 0);
        // More than one answering kind gives mixed, and answeredCount then breaks it down; with no
        // answers and a count of zero the result is user.
        group["answeredBy"] = kinds > 1 ? "mixed" : fromAgent > 0 ? "agent" : fromRule > 0 ? "rule" : "user";
        if (kinds > 1) group["answeredCount"] = new Newtonsoft.Json.Linq.JObject { ["rule"] = fromRule, ["agent"] = fromAgent, ["user"] = fromUser };
        // A single answer is reported only when no copy fell to the user and all answers share one
        // button value; the first answer, without its by field, stands for them.
        if (answers != null && answers.Count > 0 && fromUser == 0)
        {
            var identities = answers.Select(a => { var c = (Newtonsoft.Json.Linq.JObject)a.DeepClone(); c.Remove("by"); return c; }).ToList();
            if (identities.Select(a => (string?)a["button"]).Distinct(StringComparer.Ordinal).Count() == 1)
                group["answer"] = identities[0];
        }
        // Reason: when the rule/grant layer answers every copy, the agent's declaration was
        // held but could never be used (user-first). A declaration that did get used stays in
        // `answer`; this surfaces the unused one so the capture reads as user-first rather than
        // as an agent signal that was silently ignored.
        var unusedDeclaration = answers?.Select(a => a["agentDeclarationNotUsed"]).OfType<Newtonsoft.Json.Linq.JObject>().FirstOrDefault();
        // Only the first unused declaration found is surfaced, copied so the answer objects are
        // not changed.
        if (unusedDeclaration != null)
        {
            var surfaced = (Newtonsoft.Json.Linq.JObject)unusedDeclaration.DeepClone();
            surfaced["reason"] = "A user rule or one-use grant answered this dialog first; user choices take priority. A scope=next declaration was still spent by this write.";
            group["agentDeclarationNotUsed"] = surfaced;
            // The same object is removed from the shared answer so it is reported in one place
            // only.
            if (group["answer"] is Newtonsoft.Json.Linq.JObject a) a.Remove("agentDeclarationNotUsed");
        }
    }

    public static Newtonsoft.Json.Linq.JObject Summary(FailureIncident incident, bool? mutationApplied,
        string gate)
    {
        // Summary works on a freshly bounded copy, so redaction and caps apply even if the caller
        // passes a raw incident.
        var bounded = Bound(incident);
        var review = gate == "blocked" || !bounded.Complete;
        // True only when a mutation was applied and the incident's warnings were accepted by
        // policy, rule or one-use grant; NextStep then gets no error code and the acceptance flag,
        // otherwise it gets the rolled-back code.
        bool acceptedWarnings = mutationApplied.GetValueOrDefault() && bounded.Action == "accepted_warning" &&
            (bounded.State == "accepted_by_policy" || bounded.State == "accepted_by_rule" || bounded.State == "accepted_once");
        // Groups form per definition id and severity in order of first appearance, and only the
        // first 20 are kept, each with a 256-character description and up to 20 distinct failing
        // ids.
        var groups = new Newtonsoft.Json.Linq.JArray(bounded.Messages.GroupBy(m => new { m.DefinitionId, m.Severity }).Take(20)
            .Select(g => new Newtonsoft.Json.Linq.JObject
            {
                ["failureDefinitionId"] = g.Key.DefinitionId,
                ["severity"] = g.Key.Severity,
                ["count"] = g.Count(),
                ["description"] = SafeText(g.First().Description, 256),
                ["sampleElementIds"] = new Newtonsoft.Json.Linq.JArray(g.SelectMany(m => m.FailingElementIds).Distinct().Take(20)),
                ["resolutionsApplied"] = g.Any(m => m.ResolutionsApplied)
            }));
        var summary = new Newtonsoft.Json.Linq.JObject
        {
            ["schemaVersion"] = 1,
            ["operationId"] = bounded.OperationId,
            ["incidentIds"] = new Newtonsoft.Json.Linq.JArray(bounded.IncidentId),
            ["modelScopeKey"] = bounded.ModelScopeKey,
            ["action"] = bounded.Action,
            ["mutationApplied"] = mutationApplied.HasValue ? (Newtonsoft.Json.Linq.JToken)mutationApplied.Value : Newtonsoft.Json.Linq.JValue.CreateNull(),
            ["gate"] = gate,
            ["requiresReview"] = review,
            ["warningPolicy"] = bounded.WarningPolicy,
            ["persistence"] = bounded.Persistence,
            ["complete"] = bounded.Complete,
            ["messageCount"] = bounded.MessageCount,
            ["countKind"] = bounded.CountKind,
            ["groups"] = groups,
            ["nextStep"] = NextStep(acceptedWarnings ? null : "REVIT_FAILURE_ROLLED_BACK", review, acceptedWarnings,
                bounded.State == "accepted_by_policy" ? bounded.WarningPolicy : "rollback")
        };
        // The groups array sits inside summary, so dropping its last groups shrinks the compact
        // JSON until it fits 16,384 bytes or no groups remain; other fields are never trimmed.
        while (System.Text.Encoding.UTF8.GetByteCount(summary.ToString(Newtonsoft.Json.Formatting.None)) > 16_384 && groups.Count > 0)
            groups.RemoveAt(groups.Count - 1);
        return summary;
    }
}
