/*
 * Holds one grouped script request candidate: its source, normalized key, tool, occurrence count,
 * first and last sighting times and JSON payload.
 */
namespace RvtMcp.Server.Bake;

public sealed class ClusterCandidate
{
    public string Source { get; set; }
    public string NormalizedKey { get; set; }
    public string Tool { get; set; }
    public int Count { get; set; }
    public DateTimeOffset FirstSeenUtc { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
    public string PayloadJson { get; set; }
}
