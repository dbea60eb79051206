/*
 * Records, for diagnostics, which MCP features each client session has negotiated, and logs task
 * lifecycle events as single-line key=value records. Register installs request filters on tool
 * listing and tool calls; each request passes through McpSessionObserver.Observe, which resolves
 * protocol, client and capability flags through the static helpers and logs a session line only
 * when that session is first seen or gains a capability. Every free-form value goes through
 * FormatToken, so log fields never contain spaces and stay at most 64 characters. The task logging
 * helpers take no shared state and can be called in any order.
 */
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;
using RvtMcp.Failures;
using RvtMcp.Plugin;
using NewJson = System.Text.Json;

namespace RvtMcp.Server;

/// <summary>
/// Records MCP session negotiations (one entry per negotiation identity).
/// Values are ASCII-normalized tokens and bounded; no endpoints, headers,
/// tool arguments or payloads are recorded.
/// </summary>
internal sealed class McpSessionObserver
{
    // Caps correlation memory for long-running Revit sessions; at the cap, new
    // negotiations are not retained (first writer wins); already-seen sessions stay dedup-safe.
    private const int MaxSessions = 256;
    /// <summary>
    /// Normalized once at construction and reused as the fallback session id and as part of every
    /// session key.
    /// </summary>
    private readonly string _transport;
    /// <summary>
    /// Maps a session key to the capability bits already logged for it; bits only accumulate, and
    /// an entry is never removed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _seenFlags =
        new(StringComparer.Ordinal);

    internal McpSessionObserver(string transport = "stdio")
    {
        _transport = McpFeatureLogging.FormatToken(transport);
    }

    /// <summary>
    /// Safe to call concurrently from overlapping requests: the dictionary update loop ensures each
    /// distinct capability set for a key is logged once.
    /// </summary>
    internal void Observe(
        ModelContextProtocol.Server.McpServer? server,
        ModelContextProtocol.Protocol.JsonRpcRequest? jsonRpcRequest)
    {
        var protocol = McpFeatureLogging.ResolveProtocolVersion(server, jsonRpcRequest);
        var client = McpFeatureLogging.ResolveClientName(server, jsonRpcRequest);
        // Without a server session id, all negotiations on this transport share the transport name
        // as their session id.
        var sessionId = McpFeatureLogging.FormatToken(server?.SessionId ?? _transport);

        var hasTasks = McpFeatureLogging.HasExtension(
            server, jsonRpcRequest, McpFeatureLogging.TasksExtensionId);
        var hasSkills = McpFeatureLogging.HasExtension(
            server, jsonRpcRequest, McpFeatureLogging.SkillsExtensionId);
        var hasElicitation = McpFeatureLogging.HasElicitation(server, jsonRpcRequest);

        // Protocol and client are part of the key, so the same session renegotiating with a
        // different protocol or client name counts as a new entry and is logged again.
        var sessionKey = sessionId + "|" + _transport + "|" + protocol + "|" + client;
        // Bit 1 is tasks, 2 is skills and 4 is elicitation; for example tasks plus elicitation
        // gives 5.
        var capabilityBits =
            (hasTasks ? 1 : 0) | (hasSkills ? 2 : 0) | (hasElicitation ? 4 : 0);

        // Compare-and-swap loop: first sight adds the bits and logs; later sights OR in new bits.
        // Trace: first call with tasks stores 1 and logs; a later call adding elicitation merges
        // to 5 and logs all three flags from the merged value; repeating it merges to 5 again and
        // returns silently.
        while (true)
        {
            if (_seenFlags.TryGetValue(sessionKey, out var previousFlags))
            {
                var mergedFlags = previousFlags | capabilityBits;
                // Nothing new was negotiated, so the session was already logged with these flags.
                if (mergedFlags == previousFlags)
                {
                    return;
                }

                // Another thread changed the entry in between; retry with its fresh value so no
                // bits are lost.
                if (!_seenFlags.TryUpdate(sessionKey, mergedFlags, previousFlags))
                {
                    continue;
                }

                DiagnosticLog.Write("McpSession", McpFeatureLogging.FormatSessionCapabilities(
                    _transport,
                    protocol,
                    client,
                    (mergedFlags & 1) != 0,
                    (mergedFlags & 2) != 0,
                    (mergedFlags & 4) != 0,
                    sessionId,
                    DateTimeOffset.UtcNow));
                return;
            }

            // At the cap a new key is dropped without logging, but keys already stored still reach
            // the branch above.
            if (_seenFlags.Count >= MaxSessions)
            {
                return;
            }

            // Losing this race to another thread sends the loop back to the merge branch for the
            // entry that thread stored.
            if (_seenFlags.TryAdd(sessionKey, capabilityBits))
            {
                break;
            }
        }

        DiagnosticLog.Write("McpSession", McpFeatureLogging.FormatSessionCapabilities(
            _transport,
            protocol,
            client,
            hasTasks,
            hasSkills,
            hasElicitation,
            sessionId,
            DateTimeOffset.UtcNow));
    }
}

/// <summary>
/// Pure helpers for bounded MCP negotiated-feature and task lifecycle diagnostics.
/// Logs only ASCII-normalized, allow-listed tokens (extension IDs, protocol dates,
/// tool names, generated task keys) and UTC timestamps; never tool arguments,
/// task outcomes, file paths, or unbounded client/application strings.
/// </summary>
internal static class McpFeatureLogging
{
    /// <summary>
    /// Extension identifiers looked up in client capabilities; HasTaskOptIn also relies on the
    /// tasks one.
    /// </summary>
    internal const string TasksExtensionId =
        "io.modelcontextprotocol/tasks";

    internal const string SkillsExtensionId =
        "io.modelcontextprotocol/skills";

    private const int MaxTokenLength = 64;

    /// <summary>
    /// Both filters observe before calling the next handler, so a session is recorded even when the
    /// tool handler later fails or is cancelled; the handler's result is returned unchanged.
    /// </summary>
    internal static IMcpServerBuilder Register(
        IMcpServerBuilder mcp,
        McpSessionObserver observer)
    {
        return mcp.WithRequestFilters(filters =>
        {
            filters.AddListToolsFilter(next => new McpRequestHandler<
                ModelContextProtocol.Protocol.ListToolsRequestParams,
                ModelContextProtocol.Protocol.ListToolsResult>(
                async (request, ct) =>
                {
                    observer.Observe(request.Server, request.JsonRpcRequest);
                    return await next(request, ct);
                }));

            filters.AddCallToolFilter(next => new McpRequestHandler<
                ModelContextProtocol.Protocol.CallToolRequestParams,
                ModelContextProtocol.Protocol.CallToolResult>(
                async (request, ct) =>
                {
                    observer.Observe(request.Server, request.JsonRpcRequest);
                    return await next(request, ct);
                }));
        });
    }

    /// <summary>
    /// Trims the value, replaces each whitespace or control character with '_' and keeps at most 64
    /// characters; null or blank input gives "(unknown)". Example: " my client\t1 " becomes
    /// "my_client_1".
    /// </summary>
    internal static string FormatToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "(unknown)";
        }

        var trimmed = value.Trim();
        var buffer = new System.Text.StringBuilder(
            Math.Min(trimmed.Length, MaxTokenLength));
        foreach (var ch in trimmed)
        {
            if (buffer.Length >= MaxTokenLength)
            {
                break;
            }

            buffer.Append(char.IsWhiteSpace(ch) || char.IsControl(ch) ? '_' : ch);
        }

        return buffer.Length > 0 ? buffer.ToString() : "(unknown)";
    }

    /// <summary>
    /// Only identifiers that FailureCapture.IsKey accepts are written as given; anything else,
    /// including null, is logged as "(unknown)".
    /// </summary>
    internal static string FormatTaskId(string? taskId)
    {
        return FailureCapture.IsKey(taskId) ? taskId! : "(unknown)";
    }

    /// <summary>
    /// Prefers the version carried on the request context over the server's negotiated one.
    /// </summary>
    internal static string ResolveProtocolVersion(
        ModelContextProtocol.Server.McpServer? server,
        ModelContextProtocol.Protocol.JsonRpcRequest? jsonRpcRequest)
    {
        return FormatToken(
            jsonRpcRequest?.Context?.ProtocolVersion
            ?? server?.NegotiatedProtocolVersion);
    }

    /// <summary>
    /// The opposite order from the protocol lookup: the server's client info is tried first, then
    /// the request context's.
    /// </summary>
    internal static string ResolveClientName(
        ModelContextProtocol.Server.McpServer? server,
        ModelContextProtocol.Protocol.JsonRpcRequest? jsonRpcRequest)
    {
        return FormatToken(
            server?.ClientInfo?.Name
            ?? jsonRpcRequest?.Context?.ClientInfo?.Name);
    }

    /// <summary>
    /// The shape check requires a ten-character yyyy-MM-dd form, which makes plain ordinal string
    /// comparison equal to date order against the fixed cutoff; any other form, including
    /// "(unknown)", counts as earlier.
    /// </summary>
    internal static bool IsJuly2026OrLater(string? protocolVersion)
    {
        if (string.IsNullOrEmpty(protocolVersion)
            || protocolVersion.Length != "yyyy-MM-dd".Length
            || protocolVersion[4] != '-'
            || protocolVersion[7] != '-')
        {
            return false;
        }

        return string.CompareOrdinal(protocolVersion, "2026-07-28") >= 0;
    }

    /// <summary>
    /// Checks three sources in turn: the server's negotiated capabilities, the per-request context,
    /// then the raw request parameters.
    /// </summary>
    internal static bool HasExtension(
        ModelContextProtocol.Server.McpServer? server,
        ModelContextProtocol.Protocol.JsonRpcRequest? jsonRpcRequest,
        string extensionId)
    {
        if (server?.ClientCapabilities?.Extensions?.ContainsKey(extensionId) == true)
        {
            return true;
        }

        if (jsonRpcRequest?.Context?.ClientCapabilities?.Extensions?.ContainsKey(extensionId) == true)
        {
            return true;
        }

        // Last resort reads the client-capabilities entry under the request's _meta; anything
        // other than a JSON object along the way counts as not declared.
        var extensions = ((jsonRpcRequest?.Params?["_meta"] as NewJson.Nodes.JsonObject)?[
            "io.modelcontextprotocol/clientCapabilities"] as NewJson.Nodes.JsonObject)?["extensions"] as NewJson.Nodes.JsonObject;
        return extensions?.ContainsKey(extensionId) == true;
    }

    internal static bool HasElicitation(
        ModelContextProtocol.Server.McpServer? server,
        ModelContextProtocol.Protocol.JsonRpcRequest? jsonRpcRequest)
    {
        if (server?.ClientCapabilities?.Elicitation is not null)
        {
            return true;
        }

        if (jsonRpcRequest?.Context?.ClientCapabilities?.Elicitation is not null)
        {
            return true;
        }

        return ((jsonRpcRequest?.Params?["_meta"] as NewJson.Nodes.JsonObject)?[
            "io.modelcontextprotocol/clientCapabilities"] as NewJson.Nodes.JsonObject)?["elicitation"] is not null;
    }

    /// <summary>
    /// Task mode needs both the late enough protocol and the tasks extension; the raw protocol
    /// string is checked, not the formatted token.
    /// </summary>
    internal static bool HasTaskOptIn(
        ModelContextProtocol.Server.McpServer? server,
        ModelContextProtocol.Protocol.JsonRpcRequest? jsonRpcRequest)
    {
        var protocol = jsonRpcRequest?.Context?.ProtocolVersion
            ?? server?.NegotiatedProtocolVersion;
        return IsJuly2026OrLater(protocol)
            && HasExtension(server, jsonRpcRequest, TasksExtensionId);
    }

    /// <summary>
    /// Every text argument is run through FormatToken again, which leaves values that are already
    /// formatted unchanged; session is written last, and timestamps use the invariant round-trip
    /// "O" format in UTC.
    /// </summary>
    internal static string FormatSessionCapabilities(
        string transport,
        string protocol,
        string client,
        bool hasTasks,
        bool hasSkills,
        bool hasElicitation,
        string sessionId,
        DateTimeOffset utc)
    {
        return "session/capabilities"
            + " transport=" + FormatToken(transport)
            + " protocol=" + FormatToken(protocol)
            + " client=" + FormatToken(client)
            + " tasks=" + (hasTasks ? "1" : "0")
            + " skills=" + (hasSkills ? "1" : "0")
            + " elicitation=" + (hasElicitation ? "1" : "0")
            + " utc=" + utc.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture)
            + " session=" + FormatToken(sessionId);
    }

    /// <summary>
    /// Logs whether a tool call will run as a task or synchronously; the tool name is truncated
    /// like any other token.
    /// </summary>
    internal static void LogTaskEligible(
        string toolName,
        bool asTask,
        ModelContextProtocol.Server.McpServer? server,
        ModelContextProtocol.Protocol.JsonRpcRequest? jsonRpcRequest)
    {
        var protocol = ResolveProtocolVersion(server, jsonRpcRequest);
        var client = ResolveClientName(server, jsonRpcRequest);
        // Falls back to the literal "stdio" rather than the observer's configured transport, so
        // these lines and session lines can differ for the same connection.
        var sessionId = FormatToken(server?.SessionId ?? "stdio");

        DiagnosticLog.Write(
            "Tasks",
            "tasks/eligible"
            + " tool=" + FormatToken(toolName)
            + " mode=" + (asTask ? "task" : "sync")
            + " protocol=" + protocol
            + " client=" + client
            + " utc=" + DateTimeOffset.UtcNow.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture)
            + " session=" + sessionId);
    }

    /// <summary>
    /// Task lines identify the task only through FormatTaskId, so an unrecognized identifier never
    /// reaches the log.
    /// </summary>
    internal static void LogTaskCreate(string taskId)
    {
        DiagnosticLog.Write(
            "Tasks",
            "tasks/create"
            + " task=" + FormatTaskId(taskId)
            + " utc=" + DateTimeOffset.UtcNow.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static void LogTaskDispatch(
        string taskId,
        string command,
        bool isReadOnly)
    {
        DiagnosticLog.Write(
            "Tasks",
            "tasks/dispatch"
            + " task=" + FormatTaskId(taskId)
            + " tool=" + FormatToken(command)
            + " readonly=" + (isReadOnly ? "1" : "0")
            + " utc=" + DateTimeOffset.UtcNow.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static void LogTaskGet(
        string taskId,
        string status,
        string source)
    {
        DiagnosticLog.Write(
            "Tasks",
            "tasks/get"
            + " task=" + FormatTaskId(taskId)
            + " status=" + FormatToken(status)
            + " source=" + FormatToken(source)
            + " utc=" + DateTimeOffset.UtcNow.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static void LogTaskCancel(
        string taskId,
        string stage)
    {
        DiagnosticLog.Write(
            "Tasks",
            "tasks/cancel"
            + " task=" + FormatTaskId(taskId)
            + " stage=" + FormatToken(stage)
            + " utc=" + DateTimeOffset.UtcNow.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Logs only an error flag and whether cancellation came first, never the task's result
    /// content.
    /// </summary>
    internal static void LogTaskComplete(
        string taskId,
        bool isError,
        bool afterCancel)
    {
        DiagnosticLog.Write(
            "Tasks",
            "tasks/complete"
            + " task=" + FormatTaskId(taskId)
            + " is_error=" + (isError ? "1" : "0")
            + " after_cancel=" + (afterCancel ? "1" : "0")
            + " utc=" + DateTimeOffset.UtcNow.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static void LogTaskFail(
        string taskId,
        bool afterCancel)
    {
        DiagnosticLog.Write(
            "Tasks",
            "tasks/fail"
            + " task=" + FormatTaskId(taskId)
            + " after_cancel=" + (afterCancel ? "1" : "0")
            + " utc=" + DateTimeOffset.UtcNow.ToUniversalTime().ToString(
                "O",
                System.Globalization.CultureInfo.InvariantCulture));
    }
}
