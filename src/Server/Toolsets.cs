/*
 * Names the toolset a tool type belongs to, lists the program's tool types, and resolves which
 * toolsets a session exposes: the config's "toolsets" list when it is set, else every known toolset.
 */
using System.Reflection;
using ModelContextProtocol.Server;

namespace RvtMcp.Server;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolsetAttribute : Attribute
{
    public ToolsetAttribute(string name) { Name = name; }

    public string Name { get; }
}

internal static class ToolsetFilter
{
    /// <summary>
    /// Every tool type ([McpServerToolType]) of the program: the one scan that the tool selection,
    /// the toolsets and ToolReadPolicy read.
    /// </summary>
    internal static readonly IReadOnlyList<Type> ToolTypes = typeof(ToolsetFilter).Assembly.GetTypes()
        .Where(t => t.GetCustomAttribute<McpServerToolTypeAttribute>() != null)
        .ToList();

    /// <summary>
    /// Every toolset named by a [Toolset] attribute or required by a bundled workflow.
    /// </summary>
    internal static readonly IReadOnlyList<string> KnownToolsets = ToolTypes
        .Select(t => t.GetCustomAttribute<ToolsetAttribute>()?.Name)
        .Concat(Prompts.WorkflowCatalog.All.SelectMany(w => w.RequiredToolsets))
        .Where(n => !string.IsNullOrEmpty(n))
        .Select(n => n!)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(n => n, StringComparer.Ordinal)
        .ToList();

    internal static HashSet<string> Resolve(RvtMcpConfig? config)
    {
        var names = config?.Toolsets is { Count: > 0 } configured ? configured : KnownToolsets;
        return new HashSet<string>(names.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
    }
}
