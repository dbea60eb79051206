/*
 * The state of the last release update check this server ran, as the target status tools show it
 * (update_available). ReleaseUpdateCheck leaves each report here; the check is disabled in rvt-mcp,
 * so its reports carry no notification and status results show null.
 */
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

internal static class UpdateStatus
{
    private static JObject? _last;

    /// <summary>Keeps an update check's report as the last one.</summary>
    internal static void Remember(JObject report) => Volatile.Write(ref _last, (JObject)report.DeepClone());

    /// <summary>The last check's notification (code, message, agent_action, ...), or null when no check ran or it had nothing to report.</summary>
    internal static JObject? ForStatusResult() => Volatile.Read(ref _last)?["notification"] is JObject notification
        ? (JObject)notification.DeepClone()
        : null;
}
