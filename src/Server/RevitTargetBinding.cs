/*
 * The gateway's choice of Revit instance. Scan reads the discovery files and keeps the instances
 * whose process still runs; the binding holds the selector in force (auto unless --target or the
 * config's target names one), the record of the instance bound to, its generation (raised each
 * time the binding moves to another instance) and its state. Plan resolves the selector against a
 * scan for one call: the bound instance while it lives, else the single match, else a payload that
 * says why there is none.
 */
using System.ComponentModel;
using System.Diagnostics;
using Dalnorix.Targeting;

namespace RvtMcp.Server;

internal sealed record TargetScan(IReadOnlyList<TargetCandidate> Live);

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
        lock (Gate) return new BindingSnapshot(_state, _selector, _generation, _record, null, false);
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
            var matches = Matches(live);
            if (matches.Count != 1) return new FailPlan(Failure(live, matches));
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
            var matches = Matches(live);
            return matches.Count == 1 ? matches[0].TargetId : null;
        }
    }

    internal static string? WindowTitle(int pid) => Probe.Probe(pid).WindowTitle;

    private static List<TargetCandidate> Matches(IReadOnlyList<TargetCandidate> live) => live.Where(c => _selector.Kind switch
    {
        SelectorKind.Year => c.HostYear == _selector.Year,
        SelectorKind.Pid => c.Pid == _selector.Pid,
        SelectorKind.TargetId => string.Equals(c.TargetId, _selector.TargetId, StringComparison.OrdinalIgnoreCase),
        _ => true,
    }).ToList();

    private static TargetPayload Failure(IReadOnlyList<TargetCandidate> live, List<TargetCandidate> matches)
    {
        var selector = _selector.Canonical;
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
