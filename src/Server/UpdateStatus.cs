/*
 * The update state the target status tools show (update_available). The release update check is
 * disabled in rvt-mcp (ReleaseUpdateCheck.CheckAsync reports no notification), so there is never
 * an update to show.
 */
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

internal static class UpdateStatus
{
    /// <summary>The update check's notification, which is always null while the check is disabled.</summary>
    internal static JObject? ForStatusResult() => null;
}
