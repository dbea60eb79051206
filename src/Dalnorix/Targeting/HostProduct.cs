/*
 * Lists the desktop host products that a target descriptor can name.
 */
namespace Dalnorix.Targeting;

internal enum HostProduct
{
    Revit,
    AutoCad,
    Navisworks,
    Inventor,
}
