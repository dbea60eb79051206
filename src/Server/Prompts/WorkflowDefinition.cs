/*
 * Describes one built-in workflow with init-only properties, and its required members must be set
 * in every initializer. UserSkillStore.IsBuiltInQuery compares user skill names against Id,
 * PromptName and SkillName in both hyphen and underscore spellings to block collisions.
 */
using ModelContextProtocol.Extensions.Skills;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace RvtMcp.Server.Prompts;

internal sealed class WorkflowDefinition
{
    public required string Id { get; init; }
    public required string PromptName { get; init; }
    public required string SkillName { get; init; }
    public required string SkillUri { get; init; }
    public required string Description { get; init; }
    public required string[] RequiredToolsets { get; init; }
    public bool RequiresSendCode { get; init; }
    public string[] RequiredTools { get; init; }
    public string ArgName { get; init; }
    public string DefaultPromptArg { get; init; }
    public string DefaultWorkflowArg { get; init; }
    public string ModeReadOnly { get; init; }
    public string ModeWritable { get; init; }
}
