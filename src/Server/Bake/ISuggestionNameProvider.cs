/*
 * Contract for producing a suggested name from a cluster candidate.
 */
namespace RvtMcp.Server.Bake;

public interface ISuggestionNameProvider
{
    string SuggestName(ClusterCandidate candidate);
}
