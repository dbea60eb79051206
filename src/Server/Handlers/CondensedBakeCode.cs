/*
 * The condensed code an ICodeCondenser makes from redacted samples.
 */
namespace RvtMcp.Server.Handlers;

public sealed class CondensedBakeCode
{
    public string Code { get; init; } = "";
}
