/*
 * The condensed code an ICodeCondenser makes from redacted samples: the condenser's return type,
 * with no members.
 */
namespace RvtMcp.Server.Handlers;

public sealed class CondensedBakeCode
{
}
