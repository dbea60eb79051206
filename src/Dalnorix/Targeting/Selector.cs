/*
 * Lists the ways a target can be selected and the reasons a selector fails.
 */
namespace Dalnorix.Targeting;

internal enum SelectorKind
{
    Auto,
    Year,
    Pid,
    TargetId,
}

internal enum SelectorError
{
    Empty,
    RCode,
    Invalid,
}
