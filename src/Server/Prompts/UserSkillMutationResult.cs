/*
 * The outcome of a user skill save or delete: Ok with the action taken ("created", "updated" or
 * "deleted") and the record, or not Ok with the error text the tool hands back.
 */
namespace RvtMcp.Server.Prompts;

internal sealed class UserSkillMutationResult
{
    public bool Ok { get; private init; }
    public string? Error { get; private init; }
    public string? Action { get; private init; }
    public UserSkillRecord? Skill { get; private init; }

    internal static UserSkillMutationResult Fail(string error) => new() { Ok = false, Error = error };

    internal static UserSkillMutationResult Success(string action, UserSkillRecord skill) =>
        new() { Ok = true, Action = action, Skill = skill };
}
