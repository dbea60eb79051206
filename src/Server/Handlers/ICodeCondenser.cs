/*
 * Contract for condensing a list of redacted samples into condensed code.
 */
namespace RvtMcp.Server.Handlers;

public interface ICodeCondenser
{
    CondensedBakeCode Condense(IReadOnlyList<string> redactedSamples);
}
