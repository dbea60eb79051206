/*
 * One user skill as UserSkillStore loads, saves or deletes it: its name and skill URI, the stored
 * description, body and required toolsets, and the file's path, canonical size, SHA-256 and last
 * write time. A deleted record carries only its name, URI and path.
 */
namespace RvtMcp.Server.Prompts;

internal sealed class UserSkillRecord
{
    public string Name { get; init; } = string.Empty;
    public string SkillUri { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string[] RequiredToolsets { get; init; } = Array.Empty<string>();
    public string FilePath { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public string? Sha256 { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
}
