/*
 * Stands in for the wire types of the ModelContextProtocol.Extensions.Skills package (the MCP
 * Skills extension, io.modelcontextprotocol/skills), which the registry does not serve: the skill
 * entry with its frontmatter and file manifest, and the params and results of skills/list and
 * skills/get. Only what RvtMcp's callers and the wire need.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ModelContextProtocol.Extensions.Skills;

public static class SkillsProtocol
{
    public const string ExtensionId = "io.modelcontextprotocol/skills";
    public const string MethodSkillsList = "skills/list";
    public const string MethodSkillsGet = "skills/get";
    public const string SkillFileName = "SKILL.md";
}

/// <summary>One skill: the URI of its SKILL.md, that file's frontmatter and its files' manifest.</summary>
public sealed class Skill
{
    [JsonPropertyName("uri")] public required string Uri { get; set; }
    [JsonPropertyName("frontmatter")] public required JsonObject Frontmatter { get; set; }
    [JsonPropertyName("resources")] public IList<SkillResource> Resources { get; set; } = new List<SkillResource>();
}

/// <summary>One file of a skill: its URI, "sha256:{hex}" digest of its bytes and their length.</summary>
public sealed class SkillResource
{
    [JsonPropertyName("uri")] public required string Uri { get; set; }
    [JsonPropertyName("digest")] public required string Digest { get; set; }
    [JsonPropertyName("size")] public required long Size { get; set; }
}

public sealed class ListSkillsRequestParams
{
    [JsonPropertyName("cursor")] public string? Cursor { get; set; }
}

public sealed class ListSkillsResult
{
    [JsonPropertyName("skills")] public IList<Skill> Skills { get; set; } = new List<Skill>();
    [JsonPropertyName("nextCursor")] public string? NextCursor { get; set; }
}

public sealed class GetSkillRequestParams
{
    [JsonPropertyName("uri")] public string? Uri { get; set; }
}

public sealed class GetSkillResult
{
    [JsonPropertyName("skill")] public required Skill Skill { get; set; }
}
