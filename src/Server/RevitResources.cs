/*
 * The MCP resources the server serves: revit://session/context, the session summary that
 * SessionContext.GetSummary builds, or a fixed no-session object until a session is set.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using RvtMcp.Server.Memory;

namespace RvtMcp.Server;

/// <summary>
/// MCP resources — contextual data the AI can read for session awareness.
/// </summary>
[McpServerResourceType]
public class RevitResources
{
    // Shared session context
    internal static SessionContext? Session { get; set; }

    [McpServerResource(UriTemplate = "revit://session/context", Name = "Session Context", MimeType = "application/json")]
    [Description("Current MCP session context: tool call history, success rates, usage patterns, and flags. Use this to understand what has been done in this session.")]
    public static string GetSessionContext()
    {
        // Session is a static property that is set elsewhere; until it is set, readers get a fixed
        // no-session JSON object instead of null.
        return Session?.GetSummary() ?? "{\"status\": \"no session\"}";
    }
}
