/*
 * Classifies tool activity as either a read or a write.
 */
namespace RvtMcp.Plugin.Views.Toast;

public enum ToolActivityKind
{
    Read,
    Write,
}
