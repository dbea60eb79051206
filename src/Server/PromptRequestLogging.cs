/*
 * Builds and writes one-line diagnostic entries for prompt, skill, workflow-tool and
 * skill-mutation requests. Register installs a prompts/get filter that shows the request to the
 * optional observer, logs the prompt name, session and client, and then passes the request on. The
 * Log* helpers are called from other request paths and write straight to DiagnosticLog. Every
 * entry goes through FormatEntry, so all lines share one shape: prefix and value, a UTC time, the
 * session and usually the client, with a missing session id written as "stdio".
 */
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RvtMcp.Plugin;
using RvtMcp.Server.Prompts;

namespace RvtMcp.Server;

/// <summary>
/// MCP request filter for prompts/get, plus log line formatting for prompt, skill list/get/read,
/// workflow tool and skill mutation requests.
/// </summary>
internal static class PromptRequestLogging
{
    // Per-async-context session id so concurrent stdio sessions do not clobber each other.
    private static readonly AsyncLocal<string> SessionIdSlot = new();

    /// <summary>
    /// Backed by AsyncLocal, so a value set in one async flow reaches that flow's child work but no
    /// other flow; it reads null until it is set.
    /// </summary>
    internal static string CurrentSessionId
    {
        get => SessionIdSlot.Value;
        set => SessionIdSlot.Value = value;
    }

    /// <summary>
    /// Register the prompts/get request filter. <paramref name="sessionObserver"/> sees each
    /// intercepted request before it is logged and passed on.
    /// </summary>
    internal static IMcpServerBuilder Register(IMcpServerBuilder mcp, McpSessionObserver sessionObserver = null)
    {
        return mcp.WithRequestFilters(filters =>
        {
            filters.AddGetPromptFilter(next => async (request, ct) =>
            {
                sessionObserver?.Observe(request.Server, request.JsonRpcRequest);
                // A null Server or a null SessionId is logged as "stdio".
                var sid = request.Server is { SessionId: { } s } ? s : "stdio";
                Plugin.DiagnosticLog.Write("Prompts",
                    Format(request.Params?.Name, sid, DateTimeOffset.UtcNow, request.Server?.ClientInfo?.Name));
                // The entry is written before next runs, so the request is logged even if the
                // prompt handler later throws.
                return await next(request, ct).ConfigureAwait(false);
            });
        });
    }

    /// <summary>
    /// This overload leaves out the client= field entirely; the four-argument overload always adds
    /// it, even when clientName is null.
    /// </summary>
    internal static string Format(string name, string sessionId, DateTimeOffset utc)
    {
        return FormatEntry("prompts/get name=", name, sessionId, utc, includeClient: false, clientName: null);
    }

    internal static string Format(string name, string sessionId, DateTimeOffset utc, string clientName)
    {
        return FormatEntry("prompts/get name=", name, sessionId, utc, includeClient: true, clientName: clientName);
    }

    internal static string FormatSkillList(int count, string sessionId, DateTimeOffset utc, string clientName = null)
    {
        // Invariant culture keeps the number culture-independent; the -1 that the list filter
        // reports after a failure prints as "count=-1".
        return FormatEntry("skills/list count=", count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            sessionId, utc, includeClient: true, clientName: clientName);
    }

    internal static string FormatSkillGet(string uri, string sessionId, DateTimeOffset utc, string clientName = null)
    {
        return FormatEntry("skills/get uri=", uri, sessionId, utc, includeClient: true, clientName: clientName);
    }

    internal static string FormatSkillRead(string uri, string sessionId, DateTimeOffset utc, string clientName = null)
    {
        return FormatEntry("skills/read uri=", uri, sessionId, utc, includeClient: true, clientName: clientName);
    }

    internal static string FormatWorkflowTool(string name, string sessionId, DateTimeOffset utc, string clientName = null)
    {
        return FormatEntry("tools/revit_get_workflow name=", name, sessionId, utc, includeClient: true, clientName: clientName);
    }

    internal static void LogSkillList(int count, string sessionId, string clientName = null)
    {
        DiagnosticLog.Write("Skills", FormatSkillList(count, sessionId ?? "stdio", DateTimeOffset.UtcNow, clientName));
    }

    internal static void LogSkillGet(string uri, string sessionId, string clientName = null)
    {
        LogSkill("skills/get uri=", uri, sessionId, clientName);
    }

    internal static void LogSkillRead(string uri, string sessionId, string clientName = null)
    {
        if (uri == null || !uri.StartsWith("skill://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        LogSkill("skills/read uri=", uri, sessionId, clientName);
    }

    internal static void LogWorkflowTool(string rawName, WorkflowDefinition matched, string sessionId,
        string clientName = null, bool matchedUserSkill = false)
    {
        // A blank name logs "(list)", a matched built-in logs its Id, and otherwise the tag is
        // "(user)" or "(unknown)"; for example, rawName "foo" with matched null and
        // matchedUserSkill false logs "name=(unknown)".
        var tag = string.IsNullOrWhiteSpace(rawName)
            ? "(list)"
            : (matched != null ? matched.Id : (matchedUserSkill ? "(user)" : "(unknown)"));
        DiagnosticLog.Write("Workflows", FormatWorkflowTool(tag, sessionId ?? "stdio", DateTimeOffset.UtcNow, clientName));
    }

    internal static void LogSkillMutation(string action, bool ok, string sessionId, string clientName = null)
    {
        // The action is spliced into the path, so action "x" with ok true yields "skills/x ok=true
        // utc=… session=… client=…".
        DiagnosticLog.Write("Skills", FormatEntry("skills/" + action + " ok=", ok ? "true" : "false",
            sessionId ?? "stdio", DateTimeOffset.UtcNow, includeClient: true, clientName: clientName));
    }

    private static string FormatEntry(string prefix, string value, string sessionId, DateTimeOffset utc, bool includeClient, string clientName)
    {
        // ToUniversalTime plus the "O" format gives an ISO 8601 round-trip time with a +00:00
        // offset, whatever offset the caller passed.
        var line = prefix + value
                 + " utc=" + utc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                 + " session=" + sessionId;
        return includeClient ? line + " client=" + McpFeatureLogging.FormatToken(clientName) : line;
    }

    private static void LogSkill(string prefix, string uri, string sessionId, string clientName)
    {
        string tag;
        // The built-in catalog is checked first, so a URI found in both stores logs as built-in;
        // only built-in URIs are written verbatim, while user and unknown URIs are reduced to
        // placeholders.
        if (WorkflowCatalog.TryFindBySkillUri(uri, out var def))
        {
            tag = def.SkillUri;
        }
        else if (UserSkillStore.TryFindBySkillUri(uri, out _))
        {
            tag = "(user)";
        }
        else
        {
            tag = "(unknown)";
        }

        DiagnosticLog.Write("Skills", FormatEntry(prefix, tag, sessionId ?? "stdio", DateTimeOffset.UtcNow, includeClient: true, clientName: clientName));
    }
}
