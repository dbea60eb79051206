/*
 * The gateway's choice of Revit instance. Scan reads the discovery files and keeps the instances
 * whose process still runs; the binding holds the selector in force (auto unless --target or the
 * config's target names one), the record of the instance bound to, its generation (raised each
 * time the binding moves to another instance) and its state. Plan resolves the selector against a
 * scan for one call: the bound instance while it lives, else the single match, else a payload that
 * says why there is none. Switch moves the binding on a tool's request; after a switch, writes wait
 * until Confirm has accepted the instance's document, and Restore puts back the binding a failed
 * verification left.
 */
using System.ComponentModel;
using System.Diagnostics;
using Dalnorix.Targeting;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

internal sealed record TargetScan(IReadOnlyList<TargetCandidate> Live);

/// <summary>A switch's outcome: the binding it left (Previous) and made (Current), or the Failure that left it unchanged.</summary>
internal sealed record SwitchResult(bool Ok, TargetPayload? Failure, BindingRecord? Previous, BindingRecord? Current);

internal static class RevitTargetBinding
{
    private static readonly IProcessProbe Probe = new SystemProcessProbe();
    /// <summary>A recorded and an observed start time further apart than this belong to different processes.</summary>
    private static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(2);

    private static readonly object Gate = new();
    private static TargetSelector _selector = TargetSelector.Auto;
    /// <summary>Set while the configured target could not be parsed; every call fails with it.</summary>
    private static TargetPayload? _selectorFailure;
    private static long _generation;
    private static BindingRecord? _record;
    private static BindingState _state = BindingState.None;
    private static SwitchInfo? _lastSwitch;
    /// <summary>Set by a switch: from then on model writes go only to a record whose document was confirmed.</summary>
    private static bool _confirmationRequired;

    /// <summary>The live instances: descriptors whose process runs and, where both start times are known, is the process that wrote them.</summary>
    internal static TargetScan Scan()
    {
        var live = new List<TargetCandidate>();
        foreach (var descriptor in AuthToken.ReadAll())
        {
            var probe = Probe.Probe(descriptor.Pid);
            if (probe.Liveness == Liveness.ProvenDead) continue;
            bool bothKnown = probe.StartUtc != null && descriptor.ProcessStartUtc != null;
            bool sameStart = bothKnown && (probe.StartUtc!.Value - descriptor.ProcessStartUtc!.Value).Duration() <= StartTolerance;
            // The pid now belongs to another process than the one that wrote the file.
            if (bothKnown && !sameStart) continue;
            live.Add(new TargetCandidate(descriptor.Pid, probe.WindowTitle, descriptor.HostYear, descriptor.TargetId,
                probe.StartUtc, sameStart, descriptor));
        }
        return new TargetScan(live);
    }

    internal static BindingSnapshot Snapshot()
    {
        // ConfirmationRequired: writes wait for a confirmation now.
        lock (Gate) return new BindingSnapshot(_state, _selector, _generation, _record, _lastSwitch,
            _confirmationRequired && _record?.SelectionConfirmed != true);
    }

    /// <summary>
    /// Sets the selector from the configured target (--target or the config file); blank means
    /// auto. A target that does not parse makes every call fail with the reason. Drops any binding.
    /// </summary>
    internal static void Configure(string? target)
    {
        lock (Gate)
        {
            _selector = TargetSelector.Auto;
            _selectorFailure = null;
            if (!string.IsNullOrWhiteSpace(target))
            {
                if (SelectorParser.TryParse(HostProduct.Revit, target, out var selector, out var error, out var raw))
                    _selector = selector!;
                else
                    _selectorFailure = TargetPayload.InvalidSelector(HostProduct.Revit, raw ?? target,
                        $"{TargetPayload.CodeName(TargetCode.InvalidTargetSelector)}: the configured target '{target}' is not a selector"
                        + (error == SelectorError.RCode ? " (use a 4-digit year, not an R-code)" : "")
                        + ". Allowed: auto | 2022..2027 | pid:<n> | id:revit-<year>-<pid>.");
            }
            _record = null;
            _state = BindingState.None;
            _lastSwitch = null;
            _confirmationRequired = false;
            _generation++;
        }
    }

    /// <summary>
    /// The instance one call goes to. A bound instance that is still live is kept; otherwise the
    /// selector is resolved again, and a single match becomes the new binding with a new generation.
    /// </summary>
    internal static CallPlan Plan(IReadOnlyList<TargetCandidate> live)
    {
        lock (Gate)
        {
            if (_selectorFailure != null) return new FailPlan(_selectorFailure);
            if (_record != null)
            {
                var bound = live.FirstOrDefault(c => c.Pid == _record.Pid
                    && string.Equals(c.TargetId, _record.TargetId, StringComparison.OrdinalIgnoreCase));
                if (bound != null)
                {
                    _state = BindingState.Bound;
                    return new ConnectPlan(bound, _record, _generation);
                }
                _state = BindingState.Lost;
            }
            var matches = Matches(_selector, live);
            if (matches.Count != 1) return new FailPlan(Failure(_selector, live, matches));
            var chosen = matches[0];
            _generation++;
            _record = new BindingRecord(_generation,
                _selector.Kind == SelectorKind.Auto ? BindingKind.Implicit : BindingKind.Explicit,
                _selector, chosen.TargetId, chosen.Pid, chosen.ObservedStartUtc, chosen.HostYear,
                chosen.IdentityVerified, DateTime.UtcNow);
            _state = BindingState.Bound;
            return new ConnectPlan(chosen, _record, _generation);
        }
    }

    /// <summary>The connection of this generation ended; the binding stays until a call finds the instance gone.</summary>
    internal static void MarkLost(long generation)
    {
        lock (Gate)
            if (generation == _generation && _state == BindingState.Bound) _state = BindingState.Lost;
    }

    /// <summary>The target id the next call would use, or null when it would fail.</summary>
    internal static string? NextTargetId(IReadOnlyList<TargetCandidate> live)
    {
        lock (Gate)
        {
            if (_selectorFailure != null) return null;
            if (_record != null && live.Any(c => c.Pid == _record.Pid
                    && string.Equals(c.TargetId, _record.TargetId, StringComparison.OrdinalIgnoreCase)))
                return _record.TargetId;
            var matches = Matches(_selector, live);
            return matches.Count == 1 ? matches[0].TargetId : null;
        }
    }

    /// <summary>
    /// Moves the binding to the one live instance the selector names, with a new generation; its
    /// document counts as unconfirmed until Confirm, and from now on writes need a confirmed one.
    /// Refused with the binding unchanged when no or several instances match, or when it would leave
    /// a live instance whose document was confirmed and forceRebind is not set.
    /// </summary>
    internal static SwitchResult Switch(TargetSelector selector, IReadOnlyList<TargetCandidate> live, bool forceRebind,
        string? expectedDocumentId, out BindingSnapshot previous)
    {
        lock (Gate)
        {
            previous = Snapshot();
            var matches = Matches(selector, live);
            if (matches.Count != 1) return new SwitchResult(false, Failure(selector, live, matches), previous.Record, null);
            var chosen = matches[0];
            if (_record is { SelectionConfirmed: true } confirmed && !forceRebind && !Same(chosen, confirmed)
                && live.Any(c => Same(c, confirmed)))
                return new SwitchResult(false, new TargetPayload(TargetCode.TargetRebindRequired,
                    $"{TargetPayload.CodeName(TargetCode.TargetRebindRequired)}: the gateway is bound to {confirmed.TargetId}, which is running with its document {confirmed.DocumentId} confirmed. The binding was not changed.",
                    "Call revit_switch_target again with rebind=true to leave it on purpose.",
                    "revit_switch_target") { Selector = selector.Canonical, Current = chosen.View() }, confirmed, null);
            _generation++;
            _selector = selector;
            _selectorFailure = null;
            _record = new BindingRecord(_generation,
                selector.Kind == SelectorKind.Auto ? BindingKind.Implicit : BindingKind.Explicit,
                selector, chosen.TargetId, chosen.Pid, chosen.ObservedStartUtc, chosen.HostYear,
                chosen.IdentityVerified, DateTime.UtcNow) { ExpectedDocumentId = expectedDocumentId };
            _state = BindingState.Bound;
            _confirmationRequired = true;
            _lastSwitch = new SwitchInfo(previous.Record?.TargetId ?? previous.Selector!.Canonical, chosen.TargetId, DateTime.UtcNow);
            return new SwitchResult(true, null, previous.Record, _record);
        }
    }

    /// <summary>
    /// Confirms the document a verification reply named (its _target) for the binding of this
    /// generation: it must name a document, the bound instance and, when one was given, the expected
    /// document.
    /// </summary>
    internal static bool Confirm(long generation, JObject? target)
    {
        var documentId = target?.Value<string>("document_id");
        var targetId = target?.Value<string>("target_id");
        lock (Gate)
        {
            if (_record == null || _generation != generation || _record.Generation != generation || string.IsNullOrEmpty(documentId)
                || targetId != null && !string.Equals(targetId, _record.TargetId, StringComparison.OrdinalIgnoreCase)
                || _record.ExpectedDocumentId != null && _record.ExpectedDocumentId != documentId)
                return false;
            _record = _record with { SelectionConfirmed = true, DocumentId = documentId };
            return true;
        }
    }

    /// <summary>
    /// Puts back the binding a snapshot holds, under a new generation, when nothing has moved the
    /// binding since the given generation and the instance it names is still live.
    /// </summary>
    internal static bool Restore(BindingSnapshot snapshot, long generation, IReadOnlyList<TargetCandidate> live)
    {
        lock (Gate)
        {
            if (_generation != generation || snapshot.Record is not { } earlier || !live.Any(c => Same(c, earlier)))
                return false;
            _generation++;
            _selector = snapshot.Selector ?? TargetSelector.Auto;
            _record = earlier with { Generation = _generation };
            _state = BindingState.Bound;
            _lastSwitch = snapshot.LastSwitch;
            // Only a switch confirms a document, so a confirmed record means writes needed one then.
            _confirmationRequired = snapshot.ConfirmationRequired || earlier.SelectionConfirmed;
            return true;
        }
    }

    /// <summary>
    /// Why a model write may not go to this plan's instance: after a switch, a write needs the
    /// document confirmed; open_model, which changes the document, does not. Null when it may go.
    /// </summary>
    internal static TargetPayload? Unconfirmed(ConnectPlan plan, string command, bool isWrite)
    {
        lock (Gate)
        {
            if (!_confirmationRequired || !isWrite || command == "open_model" || plan.Record.SelectionConfirmed) return null;
        }
        return new TargetPayload(TargetCode.TargetUnconfirmed,
            $"{TargetPayload.CodeName(TargetCode.TargetUnconfirmed)}: the document of {plan.Record.TargetId} has not been confirmed since the target was switched. '{command}' was not sent.",
            "Open the intended model, then call revit_switch_target with verify=true to confirm it.",
            "revit_switch_target") { Current = plan.FirstCandidate.View() };
    }

    private static bool Same(TargetCandidate candidate, BindingRecord record) =>
        candidate.Pid == record.Pid && string.Equals(candidate.TargetId, record.TargetId, StringComparison.OrdinalIgnoreCase);

    internal static string? WindowTitle(int pid) => Probe.Probe(pid).WindowTitle;

    private static List<TargetCandidate> Matches(TargetSelector by, IReadOnlyList<TargetCandidate> live) => live.Where(c => by.Kind switch
    {
        SelectorKind.Year => c.HostYear == by.Year,
        SelectorKind.Pid => c.Pid == by.Pid,
        SelectorKind.TargetId => string.Equals(c.TargetId, by.TargetId, StringComparison.OrdinalIgnoreCase),
        _ => true,
    }).ToList();

    private static TargetPayload Failure(TargetSelector by, IReadOnlyList<TargetCandidate> live, List<TargetCandidate> matches)
    {
        var selector = by.Canonical;
        var lost = _state == BindingState.Lost && _record != null
            ? $" The Revit instance bound before ({_record.TargetId}) is no longer running." : "";
        if (live.Count == 0)
            return new TargetPayload(TargetCode.NoTarget,
                $"{TargetPayload.CodeName(TargetCode.NoTarget)}: no running Revit with the rvt-mcp add-in was found in {AuthToken.DiscoveryDir()}.{lost} The command was not sent.",
                "Start Revit and check that the rvt-mcp add-in is loaded (Add-Ins ribbon), then call the tool again. revit_list_available_targets shows what the gateway discovers.",
                "revit_list_available_targets") { Selector = selector };
        var candidates = live.Select(c => c.View()).ToList();
        if (matches.Count > 1)
            return new TargetPayload(TargetCode.AmbiguousTarget,
                $"{TargetPayload.CodeName(TargetCode.AmbiguousTarget)}: {matches.Count} running Revit instances match '{selector}' and the gateway does not guess.{lost} The command was not sent.",
                "Call revit_list_available_targets, identify the intended instance by pid and window title, and pin it with revit_switch_target(version=\"pid:<n>\").",
                "revit_switch_target") { Selector = selector, Candidates = candidates };
        return new TargetPayload(_state == BindingState.Lost ? TargetCode.TargetLost : TargetCode.TargetUnavailable,
            $"{TargetPayload.CodeName(_state == BindingState.Lost ? TargetCode.TargetLost : TargetCode.TargetUnavailable)}: no running Revit matches '{selector}'.{lost} The command was not sent.",
            "Call revit_list_available_targets and select one of the running instances with revit_switch_target.",
            "revit_list_available_targets") { Selector = selector, Candidates = candidates };
    }
}

/// <summary>Observes a process through System.Diagnostics.</summary>
internal sealed class SystemProcessProbe : IProcessProbe
{
    public ProcessProbeResult Probe(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return new ProcessProbeResult(ProcessState.Exited);
            DateTime? start = null;
            string? title = null;
            try { start = process.StartTime.ToUniversalTime(); } catch (Win32Exception) { }
            try { title = string.IsNullOrEmpty(process.MainWindowTitle) ? null : process.MainWindowTitle; } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            return new ProcessProbeResult(ProcessState.Running, start, title);
        }
        catch (ArgumentException) { return new ProcessProbeResult(ProcessState.NotFound); }
        catch (InvalidOperationException) { return new ProcessProbeResult(ProcessState.Exited); }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException) { return new ProcessProbeResult(ProcessState.AccessDenied); }
    }
}
