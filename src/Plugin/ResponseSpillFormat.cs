/*
 * Lists the formats a tool response can be spilled to, including an automatic choice.
 */
namespace RvtMcp.Plugin;

public enum ResponseSpillFormat
{
    Sqlite,
    Ndjson,
    Json,
    Text,
    Auto,
}
