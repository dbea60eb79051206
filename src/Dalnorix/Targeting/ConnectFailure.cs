/*
 * Lists the reasons a connection attempt fails: busy, unavailable or access denied.
 */
namespace Dalnorix.Targeting;

internal enum ConnectFailure
{
    Busy,
    Unavailable,
    AccessDenied,
}
