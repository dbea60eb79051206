/*
 * Implements the gateway-side meta tools an assistant calls over MCP. Each static method is one
 * tool: it either answers locally from the target binding, the discovery scan, the session journal
 * and the server config, or it forwards a named command to the connected host process through
 * ToolGateway and serializes the reply. Tools that can write check ServerState.BlockIfReadOnly
 * before sending anything, and failures come back as JSON or as an "Error: ..." string rather than
 * as thrown exceptions. The target tools share RevitTargetBinding state: a Scan of live candidates
 * plus a Snapshot of the binding feed BindingJson, and failed target operations pass through
 * TargetEnvelope, which rewrites guidance for read-only sessions and for a detected client
 * sandbox. SwitchTarget changes the binding, can verify the active document, and restores the
 * earlier binding when verification fails.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Server;
using RvtMcp.Server.Memory;
using Dalnorix.Targeting;

namespace RvtMcp.Server;

/// <summary>
/// Meta tools that drive the gateway itself: target discovery and switching,
/// document and project state, recent models and opening models, the TaskDialog
/// relay, batch execution, the conservative purge and usage analysis.
/// </summary>
[McpServerToolType]
[Toolset("meta")]
public class MetaTools
{
    /// <summary>
    /// Guidance used wherever a read-only session would otherwise be steered to
    /// revit_switch_target, which BlockIfReadOnly refuses there. TargetEnvelope writes it into
    /// next_step, and ListAvailableTargets uses it as the note when targets exist.
    /// </summary>
    private const string ReadOnlyTargetGuidance =
        "List candidates with revit_list_available_targets, then restart the gateway with --read-only --target pid:<n> for the intended process. Read-only sessions cannot change the target binding through a tool.";

    /// <summary>
    /// Explanation used once client sandbox detection reports a sandbox. TargetEnvelope uses it as
    /// next_step and as the error text, and ListAvailableTargets uses it as the note when discovery
    /// finds no targets.
    /// </summary>
    private const string SandboxStepsProse =
        "rvt-mcp is running inside your MCP client's sandbox (a Windows AppContainer), so it cannot see or reach Revit on this computer. The command was not sent. The sandbox is how your client protects your computer by limiting what agent tools can access; Revit and rvt-mcp are working normally. To use rvt-mcp, a person must choose to let this one MCP server run outside the sandbox in the client's settings: prefer a per-server sandbox exception; otherwise use a client permission mode that runs local MCP servers unsandboxed. Do not loosen file or folder permissions to work around it. Agents: report this to the user and do not try to bypass the sandbox.";

    /// <summary>
    /// Forwards scope without checking it to the get_document_state command; any value other than
    /// active or all is left to the receiving side.
    /// </summary>
    [McpServerTool(
        Name = "revit_get_document_state",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Inspect the active or all open documents, including project display units (Metric/Imperial and per-spec FormatOptions), file version, backup and checkpoint state and the save policy. Use before saving or checking for unsaved changes. Works at Revit Home with no document. Example: revit_get_document_state(scope=\"active\").")]
    public static async Task<string> GetDocumentState(
        [Description("active (default) or all; all excludes documents loaded only as Revit links.")]
        string scope = "active")
        => await ToolGateway.CallAsync("get_document_state", new { scope });

    /// <summary>
    /// Takes no arguments and relays list_recent_models as it is; no read-only or binding check
    /// happens here.
    /// </summary>
    [McpServerTool(
        Name = "revit_list_recent_models",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List up to 50 recent model paths from this Revit's Revit.ini, most recent first, even without an open document. Confirm the intended absolute path before calling revit_open_model.")]
    public static async Task<string> ListRecentModels()
        => await ToolGateway.CallAsync("list_recent_models");

    /// <summary>
    /// Opening a model changes host state, so the read-only gate runs first and the timeout check
    /// second. open_model is sent only when both return null, with timeout_seconds passed as
    /// CallAsync's timeout argument rather than inside the payload.
    /// </summary>
    [McpServerTool(
        Name = "revit_open_model",
        ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Open a confirmed absolute path on the Revit machine, including when no document is open; older files may upgrade in memory, reaching disk only if saved. Workshared models create a new local from central under Revit.ini ProjectPath, may rename an existing safe local aside, and refuse unknown/unsafe headers; activate=false opens in background, timeout_seconds is 1-900 (default 600), and a timeout must not be retried blindly.")]
    public static async Task<string> OpenModel(string path, bool activate = true, bool audit = false, string? worksets = null, int timeout_seconds = 600)
    {
        if (ServerState.BlockIfReadOnly("open_model") is { } readOnlyError)
            return readOnlyError;
        // A non-null result is an error text that is returned unchanged; null means the value
        // passed the range check.
        if (ToolGateway.ValidateTimeoutSeconds(timeout_seconds) is { } timeoutError)
            return timeoutError;
        // worksets is forwarded even when it is null, together with the activate and audit flags.
        return await ToolGateway.CallAsync("open_model",
            new { path, activate, audit, worksets },
            timeout_seconds);
    }

    /// <summary>
    /// Marked read-only because showing a dialog changes no model data, so no BlockIfReadOnly gate
    /// runs for this tool.
    /// </summary>
    [McpServerTool(
        Name = "revit_show_message",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Show a Revit TaskDialog. Message echo is off by default; opt in with echoMessage and cap it with maxEchoChars.")]
    public static async Task<string> ShowMessage(
        string? message = null,
        string? title = null,
        bool echoMessage = false,
        int maxEchoChars = 1024)
    {
        // Unlike the CallAsync tools, this calls SendToRevit directly and serializes whatever
        // comes back. Any exception becomes an "Error: " string instead of propagating.
        try
        {
            // The snake_case keys are the names the show_message command receives; maxEchoChars is
            // passed through here with no range check.
            var result = await ToolGateway.SendToRevit("show_message", new
            {
                message,
                title,
                echo_message = echoMessage,
                max_echo_chars = maxEchoChars
            });
            return Newtonsoft.Json.JsonConvert.SerializeObject(result);
        }
        catch (Exception ex)
        { return $"Error: {ex.Message}"; }
    }

    /// <summary>The binding block as JSON, built fresh on every call.</summary>
    internal static JObject BindingJson(BindingSnapshot snap,
        IReadOnlyList<TargetCandidate> live)
    {
        // record is null when nothing is bound. Every bound_* field below then becomes JSON null,
        // and the two booleans fall back to false.
        var record = snap.Record;
        // Reports the window title of the bound process by matching record.Pid against the live
        // candidates. The title is null when there is no record, or when that pid is no longer in
        // the live scan.
        string? titleOf(int? pid) => record != null && live.FirstOrDefault(c => c.Pid == record.Pid) is { } match
            ? match.WindowTitle
            : null;
        // Selector is dereferenced with !, so a snapshot must always carry one. binding is "none"
        // whenever the state is None or there is no record; otherwise the record's Kind picks
        // explicit or implicit, whether binding_state says bound or lost. at_utc uses the
        // round-trip "o" format.
        return new JObject
        {
            ["selector"] = snap.Selector!.Canonical,
            ["binding"] = snap.State == BindingState.None || record == null ? "none"
                : record.Kind == BindingKind.Explicit ? "explicit" : "implicit",
            ["binding_state"] = snap.State switch
            {
                BindingState.Bound => "bound",
                BindingState.Lost => "lost",
                _ => "none",
            },
            ["generation"] = snap.Generation,
            ["bound_target_id"] = record?.TargetId,
            ["bound_pid"] = record?.Pid,
            ["bound_host_year"] = record?.HostYear,
            ["identity_verified"] = record?.IdentityVerified ?? false,
            ["window_title"] = titleOf(record?.Pid),
            ["next_target_id"] = RevitTargetBinding.NextTargetId(live),
            ["confirmation_required"] = snap.ConfirmationRequired,
            ["selection_confirmed"] = record?.SelectionConfirmed ?? false,
            ["confirmed_document_id"] = record?.DocumentId,
            ["expected_document_id"] = record?.ExpectedDocumentId,
            ["last_switch"] = snap.LastSwitch == null ? null : new JObject
            {
                ["from"] = snap.LastSwitch.From,
                ["to"] = snap.LastSwitch.To,
                ["at_utc"] = snap.LastSwitch.AtUtc.ToString("o"),
            },
        };
    }

    /// <summary>Wraps a target payload in a failed-result envelope. A given
    /// operation is deep-copied into <c>_operation</c>.</summary>
    internal static JObject TargetEnvelope(TargetPayload payload,
        JObject? operation = null, bool? discoveryEmpty = null)
    {
        // targetJson is edited in place below. message starts as the payload's own text and may be
        // replaced twice, first by the read-only rewrite and then by the sandbox rewrite.
        var targetJson = payload.ToJson();
        var message = payload.Message;
        // In a read-only session, any pointer to revit_switch_target is redirected to listing
        // targets and restarting with --target, because that tool would be refused. The pointer
        // may sit in the recommended tool, the next step or the message.
        if (ServerState.IsReadOnly
            && (payload.RecommendedNextTool == "revit_switch_target"
                || payload.NextStep.Contains("revit_switch_target")
                || message.Contains("revit_switch_target")))
        {
            targetJson["recommended_next_tool"] = "revit_list_available_targets";
            targetJson["next_step"] = ReadOnlyTargetGuidance;
            // The error text is rebuilt only when the message itself named the switch tool. It
            // keeps the payload's code name as a prefix, giving "CODE: " followed by the read-only
            // guidance.
            if (message.Contains("revit_switch_target"))
            {
                message = TargetPayload.CodeName(payload.Code) + ": "
                    + ReadOnlyTargetGuidance;
            }
        }
        // Fill known window titles into the nested targets.
        FillWindowTitles(targetJson);
        // This runs after the read-only rewrite, so when sandbox guidance applies, its code, next
        // step and message override everything set above. discoveryEmpty lets callers say whether
        // the scan found no instances.
        if (ClientSandboxGuidance.Replaces(payload, discoveryEmpty))
        {
            targetJson["code"] = "CLIENT_SANDBOXED";
            // The recommended tool is cleared because the guidance asks a person to change client
            // settings rather than call another tool.
            targetJson["recommended_next_tool"] = null;
            targetJson["next_step"] = SandboxStepsProse;
            targetJson["sandbox"] = ClientSandboxGuidance.SandboxJson(ClientSandbox.Current);
            message = "CLIENT_SANDBOXED: " + SandboxStepsProse;
        }
        // The envelope always reports success=false. error carries the possibly rewritten message,
        // and target carries the edited payload JSON.
        var output = new JObject
        {
            ["success"] = false,
            ["error"] = message,
            ["target"] = targetJson
        };
        // The operation is cloned so the caller's operation object is not shared with this
        // envelope.
        if (operation != null) output["_operation"] = operation.DeepClone();
        return output;
    }

    /// <summary>Copies the <c>window_title</c> known at discovery onto every
    /// candidate-shaped view in an envelope's target JSON. A present field,
    /// even null, is never overwritten; views without a pid stay untouched.</summary>
    internal static void FillWindowTitles(JObject targetJson)
    {
        // Fill skips null views, views that already have any window_title entry, and views whose
        // pid is not a plain JSON value.
        void Fill(JObject? o)
        {
            if (o == null || o["window_title"] != null || (o["pid"] as JValue) is not { } pid)
                return;
            // The title comes from RevitTargetBinding.WindowTitle for that pid. When that returns
            // null, the field stays absent rather than being set to null.
            if (RevitTargetBinding.WindowTitle(pid.Value<int>()) is { } title)
                o["window_title"] = title;
        }
        // Only the previous, current and candidates views are visited; any other nested object
        // keeps whatever titles it had.
        Fill(targetJson["previous"] as JObject);
        Fill(targetJson["current"] as JObject);
        // OfType skips entries in candidates that are not objects.
        if (targetJson["candidates"] is JArray candidates)
            foreach (var candidate in candidates.OfType<JObject>())
                Fill(candidate);
    }

    /// <summary>
    /// Synchronous and purely local: it reads discovery descriptors and the binding snapshot, and
    /// never sends a command to a host.
    /// </summary>
    [McpServerTool(
        Name = "revit_list_available_targets",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List discovered live Revit instances with pid, window_title, target identity and connection state. Identify the intended PID; multiple instances may share a year. Use revit_switch_target in writable sessions; in --read-only, set --target pid:<n> at gateway startup and restart it to change the target.")]
    public static string ListAvailableTargets()
    {
        try
        {
            // dir serves two purposes: it is reported as discovery_dir, and it turns each
            // descriptor's file name into a full discovery_file path.
            var dir = AuthToken.DiscoveryDir();
            var scan = RevitTargetBinding.Scan();
            var snap = RevitTargetBinding.Snapshot();
            // connectedId is the gateway's live connection, while is_current below compares
            // against the binding record. The two can differ, for example after a switch whose
            // next call has not yet connected.
            var connectedId = ToolGateway.ConnectedTargetId;
            // Transport decides which address field is filled. A tcp descriptor reports port with
            // pipe_name null, a pipe descriptor does the reverse, and any other transport leaves
            // both null. Target ids are compared case-insensitively.
            var list = scan.Live.Select(c => new
            {
                year = c.HostYear.ToString(CultureInfo.InvariantCulture),
                transport = c.Descriptor.Transport,
                port = c.Descriptor.Transport == "tcp" ? c.Descriptor.Port : (int?)null,
                pipe_name = c.Descriptor.Transport == "pipe" ? c.Descriptor.PipeName : null,
                pid = c.Pid,
                discovery_file = Path.Combine(dir, c.Descriptor.FileName),
                is_currently_connected = string.Equals(c.TargetId, connectedId, StringComparison.OrdinalIgnoreCase),
                target_id = c.TargetId,
                host_year = c.HostYear,
                process_start_utc = c.ObservedStartUtc?.ToString("o"),
                identity_verified = c.IdentityVerified,
                source = c.Descriptor.Source == DescriptorSource.PerInstance
                    ? "per_instance"
                    : "legacy",
                is_current = snap.Record != null
                    && string.Equals(snap.Record.TargetId, c.TargetId, StringComparison.OrdinalIgnoreCase),
                window_title = c.WindowTitle,
            }).ToArray();
            // Sandbox detection is consulted only when discovery found nothing. With at least one
            // target, clientState is NotDetected, so neither the sandbox block nor the sandbox
            // note can appear.
            var clientState = list.Length == 0 ? ClientSandbox.Current : ClientSandboxResult.NotDetected;
            var withStatus = (object)new
            {
                // note picks one of four texts: sandbox prose when nothing was found and a sandbox
                // is detected, setup advice when nothing was found otherwise, read-only restart
                // guidance when targets exist in a read-only session, and pinning advice in every
                // other case.
                discovery_dir = dir,
                count = list.Length,
                targets = list,
                note = list.Length == 0
                    ? (clientState.Detected
                        ? "CLIENT_SANDBOXED: " + SandboxStepsProse
                        : "No revit-*.json descriptors found. Start Revit and ensure the rvt-mcp plugin is loaded (Add-Ins ribbon).")
                    : ServerState.IsReadOnly
                        ? ReadOnlyTargetGuidance
                        : "Pin an instance with revit_switch_target — 'version' accepts a 4-digit year, 'pid:<n>' or 'id:<target_id>'. When several instances share a year, always pin with pid:<n>.",
                update_available = UpdateStatus.ForStatusResult(),
            };
            // Without a detected sandbox, the anonymous object is serialized directly.
            if (!clientState.Detected)
                return Newtonsoft.Json.JsonConvert.SerializeObject(withStatus, Newtonsoft.Json.Formatting.Indented);
            // An anonymous type cannot gain a property, so the result is round-tripped through
            // JObject to add the sandbox field before indenting.
            var withSandbox = JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(withStatus));
            withSandbox["sandbox"] = ClientSandboxGuidance.SandboxJson(clientState);
            return withSandbox.ToString(Newtonsoft.Json.Formatting.Indented);
        }
        catch (Exception ex) { return $"Error: {ex.Message}"; }
    }

    /// <summary>
    /// Starts from the same BindingJson block that switch results use, then adds connection details
    /// that reflect the gateway's live connection rather than the binding.
    /// </summary>
    [McpServerTool(
        Name = "revit_get_current_target",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Read the next command's Revit binding, connected pid, generation and confirmation state. Before writes, select and verify the intended instance/document with revit_switch_target. In --read-only, choose --target pid:<n> at gateway startup; restart it to change the binding.")]
    public static string GetCurrentTarget()
    {
        try
        {
            var snapshot = RevitTargetBinding.Snapshot();
            var live = RevitTargetBinding.Scan().Live;

            var output = BindingJson(snapshot, live);
            // pinned_target repeats the selector under a second key.
            output["pinned_target"] = snapshot.Selector!.Canonical;
            // The connected year is reported only while a target id is connected; otherwise it is
            // null, even if CurrentRevitVersion holds a value.
            output["currently_connected_year"] =
                ToolGateway.ConnectedTargetId != null ? ToolGateway.CurrentRevitVersion : null;
            output["currently_connected_pid"] = ToolGateway.ConnectedPid;
            output["discovery_dir"] = AuthToken.DiscoveryDir();
            // A JObject property needs a token, so the update status is converted with
            // JToken.FromObject; a null status stays null.
            output["update_available"] = UpdateStatus.ForStatusResult() is { } up ? JToken.FromObject(up) : null;
            return Newtonsoft.Json.JsonConvert.SerializeObject(output, Newtonsoft.Json.Formatting.Indented);
        }
        catch (Exception ex) { return $"Error: {ex.Message}"; }
    }

    /// <summary>
    /// Steps: read-only gate, selector parse, binding switch, then either an unverified success or
    /// one verification round trip whose failure can roll the binding back. Every outcome is
    /// returned as indented JSON rather than thrown.
    /// </summary>
    [McpServerTool(
        Name = "revit_switch_target",
        ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Pin an instance listed by revit_list_available_targets using pid:<n>, id:revit-<year>-<pid>, auto or a calendar year (never R-codes); verify=true confirms the document for writes. Switching closes the old connection and may interrupt in-flight calls; rebind=true leaves a live confirmed target, expectedDocumentId checks identity, and verify=false permits open_model but requires re-verification before model writes. Subagents must never switch or rebind the parent's target. Example: {version: \"pid:1234\"}.")]
    public static async Task<string> SwitchTarget(
        string version,
        bool verify = true,
        bool rebind = false,
        string? expectedDocumentId = null)
    {
        if (ServerState.BlockIfReadOnly("switch_target") is { } readOnlyError)
            return readOnlyError;
        try
        {
            // TryParse reports why a string failed. R-code style input gets a dedicated message;
            // any other failure lists the accepted forms and appends rawValue in parentheses when
            // the parser supplied one.
            if (!SelectorParser.TryParse(HostProduct.Revit, version,
                    out var selector, out var selectorError, out var rawValue))
            {
                var invalid = TargetEnvelope(TargetPayload.InvalidSelector(
                    HostProduct.Revit, version,
                    selectorError == SelectorError.RCode
                        ? $"Invalid version format '{version}'. v0.5+ uses 4-digit calendar years, NOT R-codes. Translate: R22=2022, R23=2023, R24=2024, R25=2025, R26=2026, R27=2027. BEFORE calling this tool again, call revit_list_available_targets to see exactly which instances are running on this machine (pid, window_title). Do not guess."
                        : $"Invalid version '{version}'. Allowed: auto | 2022..2027 | pid:<n> | id:revit-<year>-<pid>. " +
                          (rawValue != null ? $"({rawValue}) " : "") +
                          "Call revit_list_available_targets first to see which instances are actually running on this machine."));
                // These top-level fields sit beside the envelope's success=false and error.
                // Callers therefore see ok=false and a fixed next tool, whatever the payload
                // itself recommended.
                invalid["ok"] = false;
                invalid["allowed_versions"] = new JArray(AuthToken.AllVersions);
                invalid["recommended_next_tool"] = "revit_list_available_targets";
                return Newtonsoft.Json.JsonConvert.SerializeObject(invalid, Newtonsoft.Json.Formatting.Indented);
            }

            // One fresh scan supplies the live candidates both to the switch and to every binding
            // block reported below.
            var live = RevitTargetBinding.Scan().Live;
            // rebind maps to forceRebind. snapshot is the out value that is later reported as
            // previousTarget and passed to RestoreAfterFailedVerification if verification fails.
            var switched = ToolGateway.SwitchBinding(selector!, live, out var snapshot,
                forceRebind: rebind, expectedDocumentId: expectedDocumentId);
            if (!switched.Ok)
            {
                // discoveryEmpty is true only when the scan found no live instance, which is what
                // allows the envelope to substitute sandbox guidance.
                var envelope = TargetEnvelope(switched.Failure!,
                    discoveryEmpty: live.Count == 0);
                envelope["ok"] = false;
                envelope["allowed_versions"] = new JArray(AuthToken.AllVersions);
                // Mirror the target's recommended_next_tool, or null when it has none.
                envelope["recommended_next_tool"] =
                    envelope["target"]?["recommended_next_tool"]?.DeepClone()
                    ?? JValue.CreateNull();
                return Newtonsoft.Json.JsonConvert.SerializeObject(envelope, Newtonsoft.Json.Formatting.Indented);
            }
            // After a successful switch, the current call context, when there is one, records the
            // new binding generation.
            var callContext = TargetCallContext.Current;
            if (callContext != null)
                callContext.PinnedGeneration = RevitTargetBinding.Snapshot().Generation;

            // previous is null when the switch result has no earlier binding.
            var previousJson = switched.Previous == null ? null : new JObject
            {
                ["target_id"] = switched.Previous.TargetId,
                ["pid"] = switched.Previous.Pid,
            };
            // Both year fields fall back to auto when their record is missing. For example, a
            // snapshot with no record and a current record of host year 2025 give previousTarget
            // auto and newTarget 2025.
            var connectedVersion = snapshot.Record?.HostYear.ToString(CultureInfo.InvariantCulture) ?? "auto";
            var boundTo = switched.Current?.HostYear.ToString(CultureInfo.InvariantCulture) ?? "auto";
            // With verify=false the switch stays in effect and no host round trip happens.
            // verified=false tells the caller that writes still need a confirmed document.
            if (!verify)
            {
                // Without verification the binding is committed and reported as unverified.
                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    ok = true,
                    previous = previousJson,
                    binding = BindingJson(RevitTargetBinding.Snapshot(), live),
                    verified = false,
                    previousTarget = connectedVersion,
                    newTarget = boundTo,
                    note = "Target updated. Next tool call will connect to new target.",
                }, Newtonsoft.Json.Formatting.Indented);
            }

            // Verify once against the active view; a failure never counts as verified.
            try
            {
                // A single get_current_view_info request shows that the new connection answers,
                // and it returns _target, the document identity used for confirmation.
                var verification = await ToolGateway.SendToRevit(
                    "get_current_view_info", null, null, true);
                var target = verification["_target"] as JObject;
                // Failed or pending replies never verify, even when _target is present.
                var failed = ToolGateway.IsFailureOrPending(verification);
                var expectedId = switched.Current?.ExpectedDocumentId;
                bool verified;
                // When the new binding carries an ExpectedDocumentId, the active document_id must
                // equal it exactly. Without one, any successful reply may go on to confirmation.
                if (!failed
                    && (expectedId == null
                        || target?.Value<string>("document_id") == expectedId))
                {
                    // ConfirmDocument, tied to the new binding's generation, has the final say; a
                    // false return leaves the switch unverified.
                    verified = ToolGateway.ConfirmDocument(
                        switched.Current!.Generation, target);
                }
                else
                {
                    verified = false;
                }
                // Restore is attempted only for unverified outcomes, because the && short-circuits
                // on success. It receives the snapshot from the switch and the generation this
                // switch created.
                var restored = !verified && ToolGateway.RestoreAfterFailedVerification(
                    snapshot, switched.Current!.Generation);
                // document and activeView stay null unless verification succeeded.
                var result = JObject.FromObject(new
                {
                    ok = verified,
                    previous = previousJson,
                    binding = BindingJson(RevitTargetBinding.Snapshot(), live),
                    verified,
                    restored_previous = restored,
                    document = verified ? target : null,
                    activeView = verified ? verification.Value<string>("viewName") : null,
                    previousTarget = connectedVersion,
                    newTarget = boundTo,
                });
                if (!verified)
                {
                    // The reply's own error wins. Otherwise DOCUMENT_CHANGED is chosen only when
                    // an expected id exists and a non-empty active id differs from it (expected A,
                    // active B). DOCUMENT_UNCONFIRMED covers everything else, including an empty
                    // id or a ConfirmDocument refusal.
                    var active = target?.Value<string>("document_id");
                    result["verifyError"] = verification["error"]
                        ?? (expectedId != null && !string.IsNullOrEmpty(active) && active != expectedId
                            ? $"DOCUMENT_CHANGED: the active document {target!.Value<string>("document_title")} ({active}) does not match the confirmed or expected document {expectedId}. Review it and provide expectedDocumentId or rebind=true to confirm a different document. No model write was sent."
                            : "DOCUMENT_UNCONFIRMED: the selected instance's active document could not be verified. Open the intended model and call revit_switch_target(verify=true) again.");
                    // Safety metadata from the verification reply is attached only to unverified
                    // results, with false passed as the third argument.
                    SafetyResponseMetadata.Attach(result, verification, false);
                }
                // CarryOnce runs on both verified and unverified results, just before
                // serialization.
                ToolGateway.CarryOnce(verification, result);
                return Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                // When verification throws, the call context's payload and operation are cleared
                // before the failure result is built.
                if (callContext != null)
                {
                    callContext.Payload = null;
                    callContext.Operation = null;
                }
                // Restore is always attempted on this path, because no verification succeeded.
                var restored = ToolGateway.RestoreAfterFailedVerification(
                    snapshot, switched.Current!.Generation);
                // verify_target carries only the target section of an envelope built from a
                // TargetException payload, so the read-only and sandbox rewrites also apply there;
                // other exceptions give null. The note depends on whether the earlier binding came
                // back.
                var failure = JObject.FromObject(new
                {
                    ok = false,
                    previous = previousJson,
                    binding = BindingJson(RevitTargetBinding.Snapshot(), live),
                    verified = false,
                    restored_previous = restored,
                    verifyError = ex.Message,
                    verify_target = ex is TargetException { Payload: { } targetPayload }
                        ? TargetEnvelope(targetPayload)["target"]
                        : null,
                    previousTarget = connectedVersion,
                    newTarget = boundTo,
                    note = restored
                        ? "Verification failed; the previous live binding was restored."
                        : "Verification failed; the current binding is reported above. Writes require a confirmed document.",
                });
                // An operation carried by the TargetException is copied under _operation, the same
                // key TargetEnvelope uses.
                if (ex is TargetException withOperation && withOperation.Operation != null)
                    failure["_operation"] = withOperation.Operation.DeepClone();
                return Newtonsoft.Json.JsonConvert.SerializeObject(failure, Newtonsoft.Json.Formatting.Indented);
            }
        }
        catch (Exception ex) { return $"Error: {ex.Message}"; }
    }

    /// <summary>
    /// Checks run in this order before any host round trip: corrupt config, read-only gate, JSON
    /// shape, command count, then per-command validation.
    /// </summary>
    [McpServerTool(
        Name = "revit_batch_execute",
        ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Run up to 20 MCP commands atomically inside one Revit TransactionGroup (single undo on success); subcommands may also overwrite files or shared parameter data that Revit Undo cannot restore, so back up affected files first. send_code_to_revit and run_baked_tool must be called directly, outside a batch. At most 20 commands; split larger jobs. Input: commands — JSON array of {command, params}, e.g. '[{\"command\":\"create_level\",\"params\":{\"elevation\":3000}}, {\"command\":\"create_grid\",\"params\":{\"startX\":0,\"startY\":0,\"endX\":5000,\"endY\":0}}]'. On any failure the whole group rolls back unless continueOnError=true. Returns: {results: [{index, ok, data|error}], rolledBack}. output=file writes NDJSON to a local same-machine absolute path with bounded preview; remote clients receive preview only. Check revit_get_operation_status before retrying after a timeout. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> BatchExecute(string commands,
        bool continueOnError = false, string output = "inline")
    {
        // A corrupt config refuses the whole batch even before the read-only check; the refusal
        // text comes from ToolReadPolicy.Rejection.
        if (ServerState.Config?.IsConfigCorrupt ?? false)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                success = false,
                error = ToolReadPolicy.Rejection("batch_execute",
                    true, false, false, false, true)
            }, Newtonsoft.Json.Formatting.Indented);
        }

        if (ServerState.BlockIfReadOnly("batch_execute") is { } readOnlyError)
            return readOnlyError;
        try
        {
            // Duplicate property names raise an error instead of the last value winning, so an
            // object with two command keys throws. That, like any non-array input, surfaces as an
            // "Error: " string from the catch below.
            var parsed = Newtonsoft.Json.Linq.JArray.Parse(commands,
                new Newtonsoft.Json.Linq.JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error,
                });
            // The accepted count is 1 to 20; an empty array gets its own message.
            if (parsed.Count == 0)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(
                    new { success = false, error = "'commands' must be a non-empty array." },
                    Newtonsoft.Json.Formatting.Indented);
            }
            // For example, 21 commands get BatchExecutor's too-many message built from that count.
            if (parsed.Count > RvtMcp.Plugin.Handlers.BatchExecutor.MaxCommands)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(
                    new { success = false, error = RvtMcp.Plugin.Handlers.BatchExecutor.TooManyCommandsMessage(parsed.Count) },
                    Newtonsoft.Json.Formatting.Indented);
            }

            // Validation changes parsed in place by trimming each command name, so the array sent
            // below is the checked and normalized one.
            var subcommandError = ValidateBatchSubcommands(parsed);
            if (subcommandError != null)
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(
                    new { success = false, error = subcommandError },
                    Newtonsoft.Json.Formatting.Indented);
            }

            // continueOnError and output are forwarded without checks; rollback and file output
            // are decided by the receiving side.
            var result = await ToolGateway.SendToRevit("batch_execute", new
            {
                commands = parsed,
                continueOnError,
                output
            });
            return Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
        }
        catch (Exception ex) { return $"Error: {ex.Message}"; }
    }

    /// <summary>Validates batch subcommands against the disallow list, the read
    /// policy and the active tool surface before a Revit round-trip, and
    /// writes each trimmed command name back.</summary>
    private static string? ValidateBatchSubcommands(Newtonsoft.Json.Linq.JArray parsed)
    {
        // A null config falls back to a default RvtMcpConfig, so the policy checks still run with
        // default flags.
        var config = ServerState.Config ?? new RvtMcpConfig();
        // The active tool set is computed once per batch, not once per command.
        var activeToolNames = ResolveActiveBatchToolNames(config);

        // Returns at the first bad entry, so each message names one index; a fully valid array
        // yields null.
        for (var i = 0; i < parsed.Count; i++)
        {
            if (parsed[i] is not Newtonsoft.Json.Linq.JObject obj)
                return $"Batch command at index {i} must be a JSON object.";

            // Only a JSON string qualifies; a number or an object given as command is reported as
            // missing a string field.
            if (obj["command"] is not Newtonsoft.Json.Linq.JValue { Type: Newtonsoft.Json.Linq.JTokenType.String } rawCommand)
                return $"Batch command at index {i} is missing a string 'command' field.";

            // Whitespace-only names trim to empty and are rejected; for example, " create_level "
            // becomes create_level.
            var command = rawCommand.Value<string>()?.Trim();
            if (string.IsNullOrEmpty(command))
                return $"Batch command at index {i} is missing a non-empty 'command' field.";

            // params may be omitted; when present it must be a JSON object.
            Newtonsoft.Json.Linq.JToken? paramsToken = obj["params"];
            // Omitted or explicit null params pass; an array or a scalar does not.
            if (paramsToken != null &&
                paramsToken.Type != Newtonsoft.Json.Linq.JTokenType.Null &&
                paramsToken is not Newtonsoft.Json.Linq.JObject)
                return $"Batch command at index {i} ('{command}') has invalid 'params'; expected a JSON object.";

            // The disallow list is checked before read policy and toolset membership, so a command
            // on that list reports that rule even if it is also gated or disabled.
            var disallowedBatchError = RvtMcp.Plugin.Handlers.BatchExecutor.GetDisallowedSubcommandError(command);
            if (disallowedBatchError != null)
                return $"Batch command at index {i}: {disallowedBatchError}";

            // Each subcommand faces the same read-only, send-code, toolbaker, adaptive-bake and
            // corrupt-config gates as a direct call, with the flags taken from config.
            var gateError = ToolReadPolicy.Rejection(command, config.ReadOnlyOrDefault,
                config.EnableSendCodeOrDefault, config.EnableToolbakerOrDefault, config.EnableAdaptiveBakeOrDefault, config.IsConfigCorrupt);
            if (gateError != null)
                return $"{gateError} (batch_execute subcommand '{command}' at index {i})";

            // Batch commands use bare names, and prefixing revit_ maps them to tool names:
            // create_level must appear as revit_create_level. Writing revit_create_level yields
            // revit_revit_create_level, which misses, hence the hint. The hint check ignores case,
            // but set membership is case-sensitive.
            var mappedName = "revit_" + command;
            if (!activeToolNames.Contains(mappedName))
            {
                var prefixedHint = command.StartsWith("revit_", StringComparison.OrdinalIgnoreCase)
                    ? " Omit the 'revit_' prefix inside batch_execute."
                    : string.Empty;
                return $"TOOL_DISABLED: batch_execute subcommand '{command}' (index {i}) is not enabled in the active toolsets or session policy.{prefixedHint}";
            }

            // Forward the trimmed command name.
            obj["command"] = command;
        }

        return null;
    }

    /// <summary>
    /// Collects the McpServerTool Name values of methods registered for the resolved toolsets and
    /// config. Missing or blank names are dropped, and lookups use ordinal, case-sensitive
    /// comparison.
    /// </summary>
    private static HashSet<string> ResolveActiveBatchToolNames(RvtMcpConfig config)
    {
        var allowedToolsets = ToolsetFilter.Resolve(config);
        var methods = Program.ResolveRegisteredToolMethods(allowedToolsets, config);
        return new HashSet<string>(
            methods.Select(m => m.GetCustomAttribute<ModelContextProtocol.Server.McpServerToolAttribute>()?.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))!,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// All six fields are forwarded, null ones included; nothing here checks that at least one
    /// field is set.
    /// </summary>
    [McpServerTool(
        Name = "revit_set_project_info",
        ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace project information fields; restore them with Revit Undo. Set typed fields on doc.ProjectInformation. Params: name, number, client_name, address, status, issue_date (all optional, at least one required). Before editing, survey the Project Information element with revit_survey_change_impact when its ID is known; read back parameters using the returned project_info_id. Also returns changed_fields and skipped reasons for read-only/missing parameters.")]
    public static async Task<string> SetProjectInfo(
        string? name = null,
        string? number = null,
        string? client_name = null,
        string? address = null,
        string? status = null,
        string? issue_date = null)
    {
        if (ServerState.BlockIfReadOnly("set_project_info") is { } readOnlyError)
            return readOnlyError;
        return await ToolGateway.CallAsync("set_project_info", new
        {
            name,
            number,
            client_name,
            address,
            status,
            issue_date
        });
    }

    [McpServerTool(
        Name = "revit_purge_unused",
        ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Delete unused family symbols; restore them with Revit Undo. Conservative purge of unused loadable family symbols. MVP supports targets=['families'] only. Skips in-place families and symbols with any placed instance. dry_run defaults to true. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> PurgeUnused(
        string[]? targets = null, bool dry_run = true, int limit = 500)
    {
        // Only real deletion is gated. With dry_run true, the default, the tool runs even in a
        // read-only session, since a preview deletes nothing.
        if (!dry_run && ServerState.BlockIfReadOnly("purge_unused") is { } readOnlyError)
            return readOnlyError;
        // targets defaults to families when omitted, and limit is passed through unchecked. The
        // parameters are supplied through a builder delegate rather than as a ready object.
        return await ToolGateway.CallWithParamsAsync("purge_unused", () => new
        {
            targets = targets ?? new[] { "families" },
            dry_run,
            limit
        });
    }

    /// <summary>
    /// Reads only local session data and journal files; nothing is sent to the host.
    /// </summary>
    [McpServerTool(
        Name = "revit_analyze_usage_patterns",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Analyze MCP tool usage. Returns session stats (call counts, success rates, top tools, flags) plus historical data from journal files. Params: days (int, default 1) — days of history to include. Use to spot most-used tools, frequent failures, repeated patterns.")]
    public static string AnalyzeUsagePatterns(int days = 1)
    {
        try
        {
            var session = ToolGateway.Session;
            // Without a session the result is a compact JSON error rather than the indented
            // report.
            if (session == null)
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = "No active session" });

            // Session figures come from GetPatternReport; history is counted separately from the
            // journal below.
            var report = session.GetPatternReport();
            var journal = session.Journal;

            // Also pull historical journal data
            var dates = journal.ListDates();
            // The cutoff is the UTC date that lies days back, and date keys compare as ordinal
            // strings, which sort correctly for yyyy-MM-dd keys. With days=1, the previous day and
            // today both pass; days=0 keeps only today; a negative value moves the cutoff into the
            // future and drops everything.
            var cutoff = DateTime.UtcNow.AddDays(-days);
            var cutoffStr = cutoff.ToString("yyyy-MM-dd");
            var historicalCounts = new Dictionary<string, int>();
            var historicalErrors = new Dictionary<string, int>();
            int historicalTotal = 0;

            foreach (var date in dates)
            {
                if (string.Compare(date, cutoffStr, StringComparison.Ordinal) < 0) continue;
                var entries = journal.ReadDayEntries(date);
                foreach (var e in entries)
                {
                    // Every entry adds to the total and to its tool's count. Failures are also
                    // counted per tool in a separate map, so a tool that never failed does not
                    // appear there.
                    historicalTotal++;
                    if (!historicalCounts.ContainsKey(e.Tool)) historicalCounts[e.Tool] = 0;
                    historicalCounts[e.Tool]++;
                    if (!e.Success)
                    {
                        if (!historicalErrors.ContainsKey(e.Tool)) historicalErrors[e.Tool] = 0;
                        historicalErrors[e.Tool]++;
                    }
                }
            }

            // Rates use the P0 format with the current culture, so 0.25 prints as a whole-number
            // percentage such as 25 %. Session items serialize as Tool, CallCount and ErrorCount
            // beside snake_case error_rate. History keeps the 10 most-called tools and the 5 with
            // the most errors.
            var output = new
            {
                session = new
                {
                    total_calls = report.TotalCalls,
                    total_errors = report.TotalErrors,
                    top_tools = report.TopTools.Select(t => new { t.Tool, t.CallCount, t.ErrorCount, error_rate = t.ErrorRate.ToString("P0") }),
                    error_prone = report.ErrorProne.Select(t => new { t.Tool, t.CallCount, t.ErrorCount, error_rate = t.ErrorRate.ToString("P0") }),
                    flags = report.Flags
                },
                history = new
                {
                    days_included = days,
                    total_calls = historicalTotal,
                    top_tools = historicalCounts.OrderByDescending(kv => kv.Value).Take(10).Select(kv => new { tool = kv.Key, count = kv.Value }),
                    error_tools = historicalErrors.OrderByDescending(kv => kv.Value).Take(5).Select(kv => new { tool = kv.Key, errors = kv.Value })
                }
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(output, Newtonsoft.Json.Formatting.Indented);
        }
        catch (Exception ex) { return $"Error: {ex.Message}"; }
    }
}
