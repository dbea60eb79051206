/*
 * The values of targeting: a parsed selector (auto, a host year, pid:<n> or id:<target id>) with its
 * canonical text, the parser that reads one, a discovered target with its descriptor, the payload
 * that explains why a call found no usable target, and what a process probe observed.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Dalnorix.Targeting;

/// <summary>One way of choosing a host instance. Canonical is the text that parses back to it.</summary>
internal sealed record TargetSelector(SelectorKind Kind, int? Year = null, int? Pid = null, string? TargetId = null)
{
    internal static readonly TargetSelector Auto = new(SelectorKind.Auto);

    internal string Canonical => Kind switch
    {
        SelectorKind.Year => Year!.Value.ToString(CultureInfo.InvariantCulture),
        SelectorKind.Pid => "pid:" + Pid!.Value.ToString(CultureInfo.InvariantCulture),
        SelectorKind.TargetId => "id:" + TargetId,
        _ => "auto",
    };
}

internal static class SelectorParser
{
    /// <summary>The host years a selector may name.</summary>
    internal const int FirstYear = 2022, LastYear = 2027;

    private static readonly Regex RCode = new(@"^[Rr]\d{2,4}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads auto, a year from FirstYear to LastYear, pid:&lt;n&gt;, id:&lt;product&gt;-&lt;year&gt;-&lt;pid&gt;
    /// or such a target id without its prefix. On failure, raw holds the part after a recognised
    /// pid: or id: prefix that could not be read, and null otherwise.
    /// </summary>
    internal static bool TryParse(HostProduct product, string? text, out TargetSelector? selector,
        out SelectorError error, out string? raw)
    {
        selector = null;
        error = SelectorError.Invalid;
        raw = null;
        var value = text?.Trim() ?? "";
        if (value.Length == 0) { error = SelectorError.Empty; return false; }
        if (value.Equals("auto", StringComparison.OrdinalIgnoreCase)) { selector = TargetSelector.Auto; return true; }
        if (RCode.IsMatch(value)) { error = SelectorError.RCode; return false; }
        if (value.Length == 4 && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var year))
        {
            if (year < FirstYear || year > LastYear) return false;
            selector = new TargetSelector(SelectorKind.Year, Year: year);
            return true;
        }
        if (value.StartsWith("pid:", StringComparison.OrdinalIgnoreCase))
        {
            raw = value.Substring(4).Trim();
            if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid <= 0) return false;
            selector = new TargetSelector(SelectorKind.Pid, Pid: pid);
            raw = null;
            return true;
        }
        var id = value.StartsWith("id:", StringComparison.OrdinalIgnoreCase) ? value.Substring(3).Trim() : value;
        if (TargetIdParts(product, id) is not { } parts)
        {
            if (!ReferenceEquals(id, value)) raw = id;
            return false;
        }
        selector = new TargetSelector(SelectorKind.TargetId, TargetId: TargetIdOf(product, parts.Year, parts.Pid));
        return true;
    }

    /// <summary>The id of one instance, for example revit-2025-4120.</summary>
    internal static string TargetIdOf(HostProduct product, int year, int pid) =>
        product.ToString().ToLowerInvariant() + "-" + year.ToString(CultureInfo.InvariantCulture)
        + "-" + pid.ToString(CultureInfo.InvariantCulture);

    private static (int Year, int Pid)? TargetIdParts(HostProduct product, string id)
    {
        var match = Regex.Match(id, "^" + product.ToString().ToLowerInvariant() + @"-(\d{4})-(\d{1,10})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        int year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        return year >= FirstYear && year <= LastYear
            && int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0
            ? (year, pid) : null;
    }
}

/// <summary>What a discovery file says about one running instance and how to reach it.</summary>
internal sealed record TargetDescriptor(
    int Pid,
    int HostYear,
    string TargetId,
    string Transport,
    int Port,
    string? PipeName,
    string? Token,
    string? RevitBuild,
    string? RevitLanguage,
    IReadOnlyList<string> Capabilities,
    DateTime? ProcessStartUtc,
    string FileName,
    DescriptorSource Source);

/// <summary>
/// A descriptor whose process was found running. IdentityVerified is true when the process start
/// time the descriptor recorded matches the one observed.
/// </summary>
internal sealed record TargetCandidate(
    int Pid,
    string? WindowTitle,
    int HostYear,
    string TargetId,
    DateTime? ObservedStartUtc,
    bool IdentityVerified,
    TargetDescriptor Descriptor)
{
    /// <summary>The candidate as a payload shows it; window_title only when one is known.</summary>
    internal JObject View()
    {
        var view = new JObject { ["target_id"] = TargetId, ["pid"] = Pid, ["host_year"] = HostYear };
        if (WindowTitle != null) view["window_title"] = WindowTitle;
        return view;
    }
}

/// <summary>Why a call has no usable target, with the step that resolves it.</summary>
internal sealed record TargetPayload(TargetCode Code, string Message, string NextStep, string? RecommendedNextTool)
{
    /// <summary>The selector in force, or the text that failed to parse.</summary>
    internal string? Selector { get; init; }
    /// <summary>The instance the failure concerns, when there is one.</summary>
    internal JObject? Current { get; init; }
    /// <summary>The live instances to choose from, when the choice is the problem.</summary>
    internal IReadOnlyList<JObject>? Candidates { get; init; }

    internal JObject ToJson()
    {
        var json = new JObject
        {
            ["code"] = CodeName(Code),
            ["message"] = Message,
            ["next_step"] = NextStep,
            ["recommended_next_tool"] = RecommendedNextTool,
        };
        if (Selector != null) json["selector"] = Selector;
        if (Current != null) json["current"] = Current.DeepClone();
        if (Candidates != null) json["candidates"] = new JArray(Candidates.Select(c => c.DeepClone()));
        return json;
    }

    /// <summary>The code as clients see it, for example NoTarget as NO_TARGET.</summary>
    internal static string CodeName(TargetCode code) =>
        Regex.Replace(code.ToString(), "(?<=[a-z])(?=[A-Z])", "_").ToUpperInvariant();

    internal static TargetPayload InvalidSelector(HostProduct product, string? raw, string message) =>
        new(TargetCode.InvalidTargetSelector, message,
            $"Call revit_list_available_targets to see which {product} instances are running, then select one as auto, a year, pid:<n> or id:<target_id>.",
            "revit_list_available_targets")
        { Selector = raw };
}

/// <summary>What a probe saw of one process id.</summary>
internal sealed record ProcessProbeResult(ProcessState State, DateTime? StartUtc = null, string? WindowTitle = null)
{
    /// <summary>Only a process that is gone is proven dead; one that refuses access may still run.</summary>
    internal Liveness Liveness => State is ProcessState.NotFound or ProcessState.Exited ? Liveness.ProvenDead : Liveness.Alive;
}
