/*
 * The condensed code an ICodeCondenser makes from redacted samples; no caller reads it yet, so it
 * is only the condenser's return type.
 */
namespace RvtMcp.Server.Handlers;

public sealed class CondensedBakeCode
{
}
