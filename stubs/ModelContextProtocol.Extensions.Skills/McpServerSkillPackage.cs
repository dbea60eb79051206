/*
 * Stands in for the authoring side of the ModelContextProtocol.Extensions.Skills package, which the
 * registry does not serve: a skill package built from its files, whose entry (frontmatter read from
 * SKILL.md, manifest with SHA-256 digests and sizes) and whose ordinary resources, one per file at
 * skill://<skill-path>/<file>, come from the same bytes. Create refuses a package it could not serve
 * truthfully: no SKILL.md, a bad skill URI, or frontmatter that is missing, malformed or whose name
 * is not the skill path's last segment.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;

namespace ModelContextProtocol.Extensions.Skills;

/// <summary>One file of a skill package, by its path under the skill root.</summary>
public sealed class McpServerSkillFile
{
    private McpServerSkillFile(string path, string text, string? mimeType)
    {
        Path = path;
        Text = text;
        MimeType = mimeType;
    }

    public string Path { get; }
    public string Text { get; }
    public string? MimeType { get; }

    public static McpServerSkillFile FromText(string path, string text, string? mimeType = null) =>
        new(path, text, mimeType);
}

public sealed class McpServerSkillPackageCreateOptions
{
    /// <summary>The URI of the skill's SKILL.md; by default skill://{frontmatter name}/SKILL.md.</summary>
    public string? Uri { get; set; }
}

/// <summary>A registered skill: the entry skills/list and skills/get return.</summary>
public sealed class McpServerSkill
{
    internal McpServerSkill(Skill protocolSkill) => ProtocolSkill = protocolSkill;

    public Skill ProtocolSkill { get; }
}

public sealed class McpServerSkillPackage
{
    private McpServerSkillPackage(McpServerSkill skill, IReadOnlyList<McpServerResource> resources)
    {
        Skill = skill;
        Resources = resources;
    }

    public McpServerSkill Skill { get; }

    /// <summary>One resource per file, served through resources/read.</summary>
    public IReadOnlyList<McpServerResource> Resources { get; }

    public static McpServerSkillPackage Create(
        IEnumerable<McpServerSkillFile> files,
        McpServerSkillPackageCreateOptions? options = null)
    {
        var list = files.ToList();
        var main = list.FirstOrDefault(f => f.Path == SkillsProtocol.SkillFileName)
            ?? throw new ArgumentException("A skill package needs a SKILL.md file at its root.");

        var frontmatter = ReadFrontmatter(main.Text);
        var name = frontmatter["name"]!.GetValue<string>();
        var uri = options?.Uri ?? "skill://" + name + "/" + SkillsProtocol.SkillFileName;
        const string scheme = "skill://";
        const string suffix = "/" + SkillsProtocol.SkillFileName;
        if (!uri.StartsWith(scheme, StringComparison.Ordinal) || !uri.EndsWith(suffix, StringComparison.Ordinal)
            || uri.Length <= scheme.Length + suffix.Length)
            throw new ArgumentException($"Skill URI '{uri}' is not of the form skill://<skill-path>/SKILL.md.");
        var skillPath = uri[scheme.Length..^suffix.Length];
        if (!string.Equals(skillPath.Split('/')[^1], name, StringComparison.Ordinal))
            throw new ArgumentException($"Frontmatter name '{name}' is not the last segment of the skill path '{skillPath}'.");

        var manifest = new List<SkillResource>();
        var resources = new List<McpServerResource>();
        foreach (var file in list)
        {
            var fileUri = scheme + skillPath + "/" + file.Path;
            var bytes = Encoding.UTF8.GetBytes(file.Text);
            manifest.Add(new SkillResource
            {
                Uri = fileUri,
                Digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes)),
                Size = bytes.Length,
            });
            var text = file.Text;
            resources.Add(McpServerResource.Create(() => text, new McpServerResourceCreateOptions
            {
                UriTemplate = fileUri,
                Name = skillPath + "/" + file.Path,
                MimeType = file.MimeType ?? (file.Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? "text/markdown" : "text/plain"),
            }));
        }

        var skill = new Skill { Uri = uri, Frontmatter = frontmatter, Resources = manifest };
        return new McpServerSkillPackage(new McpServerSkill(skill), resources);
    }

    /// <summary>
    /// Reads the "---" block at the top of SKILL.md as flat "key: value" lines; a value may be plain,
    /// double-quoted (JSON escapes) or single-quoted (doubled quote for one). Nested YAML, lines
    /// without a key, and a missing name or description are refused.
    /// </summary>
    private static JsonObject ReadFrontmatter(string text)
    {
        var lf = text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (!lf.StartsWith("---\n", StringComparison.Ordinal))
            throw new ArgumentException("SKILL.md must start with a '---' frontmatter block.");
        var close = lf.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (close < 0)
            throw new ArgumentException("SKILL.md frontmatter is not closed by '---'.");

        var result = new JsonObject();
        foreach (var raw in lf[4..close].Split('\n'))
        {
            if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith('#'))
                continue;
            var colon = raw.IndexOf(':');
            if (char.IsWhiteSpace(raw[0]) || colon <= 0)
                throw new ArgumentException($"Unsupported frontmatter line: '{raw}'.");
            var key = raw[..colon].Trim();
            var value = raw[(colon + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = JsonNode.Parse(value)!.GetValue<string>();
            else if (value.Length >= 2 && value[0] == '\'' && value[^1] == '\'')
                value = value[1..^1].Replace("''", "'");
            result[key] = value;
        }

        foreach (var required in new[] { "name", "description" })
        {
            if (result[required] is not JsonValue v || string.IsNullOrWhiteSpace(v.GetValue<string>()))
                throw new ArgumentException($"SKILL.md frontmatter needs a '{required}'.");
        }
        return result;
    }
}
