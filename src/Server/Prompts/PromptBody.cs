/*
 * Loads a workflow body (Workflows/<id>.md beside the program) and renders it: when the session
 * lacks what the workflow needs, the rendering is a notice saying what is missing and how to get
 * it; otherwise each {name} placeholder with a value in the arguments is replaced in one pass, so
 * a value that itself contains braces is left as given. The prompt path renders against the global
 * config, the skill and tool paths against the enabled set and config they pass.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using ModelContextProtocol.Server;
using RvtMcp.Plugin;

namespace RvtMcp.Server.Prompts;

internal static class PromptBody
{
    internal const string MissingBody = "This workflow's body was not found in the installed server build.";

    private static readonly Regex Placeholder = new("\\{([a-z_]+)\\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal static string BodiesDirectory => Path.Combine(AppContext.BaseDirectory, "Workflows");

    /// <summary>The Markdown body shipped for a catalogue id, or <see cref="MissingBody"/>.</summary>
    internal static string Load(string id)
    {
        try
        {
            return File.ReadAllText(Path.Combine(BodiesDirectory, id + ".md"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("Prompts", "workflow_body_missing id=" + id + " reason=" + ex.GetType().Name);
            return MissingBody;
        }
    }

    /// <summary>Renders against the global config and the toolsets it enables.</summary>
    internal static string Render(
        string body,
        string[] requiredToolsets,
        bool requiresSendCode,
        Dictionary<string, string>? args,
        string[]? requiredTools)
    {
        var config = ServerState.Config;
        return Render(body, requiredToolsets, requiresSendCode, ToolsetFilter.Resolve(config), config, args, requiredTools);
    }

    internal static string Render(
        string body,
        string[] requiredToolsets,
        bool requiresSendCode,
        HashSet<string> enabled,
        RvtMcpConfig? config,
        Dictionary<string, string>? args,
        string[]? requiredTools)
    {
        if (TryGetUnavailableNotice(requiredToolsets, requiresSendCode, requiredTools, enabled, config, out var notice))
            return notice;
        if (args == null)
            return body;
        return Placeholder.Replace(body, m => args.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
    }

    /// <summary>
    /// True, with the notice, when a required toolset is not enabled, when the workflow needs
    /// revit_send_code_to_revit and the session hides it, or when a required tool is not registered
    /// in this session.
    /// </summary>
    internal static bool TryGetUnavailableNotice(
        string[]? requiredToolsets,
        bool requiresSendCode,
        string[]? requiredTools,
        HashSet<string> enabled,
        RvtMcpConfig? config,
        out string notice)
    {
        var reasons = new List<string>();
        var missingSets = (requiredToolsets ?? Array.Empty<string>()).Where(t => !enabled.Contains(t)).ToList();
        if (missingSets.Count > 0)
        {
            reasons.Add("it needs the toolset(s) " + string.Join(", ", missingSets) + ", which this session does not "
                + "expose. Add them to \"toolsets\" in rvtmcp.config.json (or remove that list) and restart the server");
        }

        if (requiresSendCode && config?.ReadOnlyOrDefault == true)
            reasons.Add("it writes through revit_send_code_to_revit, which a read-only server (--read-only) hides");
        else if (requiresSendCode && config?.EnableSendCodeOrDefault == false)
            reasons.Add("it writes through revit_send_code_to_revit, which is turned off (--disable-send-code or "
                + "\"enableSendCode\": false)");

        if (requiredTools is { Length: > 0 })
        {
            var registered = ToolNames(enabled, config ?? new RvtMcpConfig());
            var hidden = requiredTools.Where(t => !registered.Contains(t)).ToList();
            if (hidden.Count > 0)
                reasons.Add("it needs the tool(s) " + string.Join(", ", hidden) + ", which this session does not register");
        }

        notice = reasons.Count == 0
            ? string.Empty
            : "WORKFLOW UNAVAILABLE in this session: " + string.Join("; ", reasons) + ". Tell the user what is "
                + "missing; do not work around it with other tools.";
        return reasons.Count > 0;
    }

    private static HashSet<string> ToolNames(HashSet<string> toolsets, RvtMcpConfig config) =>
        Program.ResolveRegisteredToolMethods(toolsets, config)
            .Select(m => m.GetCustomAttribute<McpServerToolAttribute>()!.Name ?? m.Name)
            .ToHashSet(StringComparer.Ordinal);
}
