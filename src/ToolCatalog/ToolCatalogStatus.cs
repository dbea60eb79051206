/*
 * Lists whether a connection and a current, valid tool catalog exist.
 */
namespace RvtMcp.ToolCatalog;

public enum ToolCatalogStatus
{
    NotConnected,
    ConnectedNoCatalog,
    Invalid,
    Current,
}
