/*
 * Serves workflow guides. GetWorkflow lists or renders bundled definitions from
 * Prompts.WorkflowCatalog and user skills from Prompts.UserSkillStore, while SaveSkill and
 * DeleteSkill change the user store. Every method works out a session id and client name and
 * passes them to PromptRequestLogging, so lookups, misses and refused edits all leave a log entry.
 * Name lookups try the built-in catalog before user skills. Save and delete refuse first on a
 * corrupt configuration, then in read-only mode, and only then touch storage. All three return
 * synchronously, giving indented JSON or rendered guide text rather than going through
 * ToolGateway.
 */
using System;
using System.Linq;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using RvtMcp.Plugin;

namespace RvtMcp.Server;

/// <summary>
/// Registered as an MCP tool container in the "meta" toolset.
/// </summary>
[McpServerToolType]
[Toolset("meta")]
public class WorkflowGuideTools
{
    /// <summary>
    /// Serves two jobs: with no name it returns a JSON catalogue, and with a name it returns the
    /// rendered body of one guide.
    /// </summary>
    [McpServerTool(Name="revit_get_workflow", ReadOnly=true, Destructive=false, Idempotent=true, OpenWorld=false), System.ComponentModel.Description(
        "Read a bundled or user-saved Revit workflow guide (or list all available guides when name is omitted): " +
        "change (disciplined survey-first edit guide), getting_started, model_audit, pre_issue_check, drawing_layout, stairs, " +
        "plus any custom skills saved with revit_save_skill. Honors --read-only and active toolsets. Read-only fallback for clients " +
        "without MCP Skills. Example: {name: \"change\"} to read a guide, or {} to list all workflows.")]
    public static string GetWorkflow([System.ComponentModel.Description("Workflow or user skill name (e.g. change, getting_started, company-bep, or skill://<name>/SKILL.md), or omit to list all.")] string? name = null)
    {
        // config and the resolved toolsets are read once and reused for both the availability
        // flags and rendering, so a listing and a later render agree on which toolsets are active.
        var config = ServerState.Config;
        var toolsets = ToolsetFilter.Resolve(config);

        // Without a current session id, the literal "stdio" is used, so log entries never carry a
        // null session.
        var sessionId = PromptRequestLogging.CurrentSessionId ?? "stdio";
        var context = TargetCallContext.Current;
        // The property pattern is false when context is null or its name is unresolved. In both
        // cases the gateway's client name is used instead.
        var client = context is { ClientNameResolved: true } ? context.ClientName : ToolGateway.ClientName;

        // Null, empty and whitespace-only names all produce the listing.
        if (string.IsNullOrWhiteSpace(name))
        {
            // The listing request is still logged, with no definition and matchedUserSkill false.
            PromptRequestLogging.LogWorkflowTool(name, null, sessionId, client, matchedUserSkill: false);
            var list = new System.Collections.Generic.List<object>();
            // Built-in guides come first in the list. The out reason from IsAvailable is
            // discarded, so only the boolean reaches the client.
            foreach (var def in Prompts.WorkflowCatalog.All)
            {
                list.Add(new
                {
                    name = def.Id,
                    source = "built-in",
                    prompt = def.PromptName,
                    skill = def.SkillUri,
                    description = def.Description,
                    available = Prompts.WorkflowCatalog.IsAvailable(def, toolsets, config, out _)
                });
            }
            // User skills follow the built-ins. prompt is always null for them. updated_utc uses
            // the "O" round-trip format in UTC with invariant culture, so the text does not depend
            // on the machine's locale.
            foreach (var us in Prompts.UserSkillStore.ListAll())
            {
                list.Add(new
                {
                    name = us.Name,
                    source = "user",
                    prompt = (string?)null,
                    skill = us.SkillUri,
                    description = us.Description,
                    available = Prompts.UserSkillStore.IsAvailable(us, toolsets, config, out _),
                    updated_utc = us.UpdatedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            // skills_dir tells the client where user skills are stored on disk.
            var payload = new
            {
                workflows = list,
                skills_dir = Prompts.UserSkillStore.SkillsDirectory,
                hint = "Call revit_get_workflow(name=\"change\") (or any listed workflow/user skill name) to load its full procedure."
            };
            return JsonConvert.SerializeObject(payload, Formatting.Indented);
        }

        // The built-in catalog is checked before the user store, so a name found in both resolves
        // to the bundled guide.
        if (Prompts.WorkflowCatalog.TryFind(name, out var foundDef))
        {
            PromptRequestLogging.LogWorkflowTool(name, foundDef, sessionId, client, matchedUserSkill: false);
            return Prompts.WorkflowCatalog.RenderBody(foundDef, toolsets, config);
        }

        // Reached only when no built-in matched.
        if (Prompts.UserSkillStore.TryFind(name, out var foundSkill))
        {
            PromptRequestLogging.LogWorkflowTool(name, null, sessionId, client, matchedUserSkill: true);
            return Prompts.UserSkillStore.RenderBody(foundSkill, toolsets, config);
        }

        // Unknown names are logged too, so failed lookups can be traced.
        PromptRequestLogging.LogWorkflowTool(name, null, sessionId, client, matchedUserSkill: false);
        // Lists every known name from both sources, so the client can retry with a valid one.
        var known = Prompts.WorkflowCatalog.All.Select(w => w.Id)
            .Concat(Prompts.UserSkillStore.ListAll().Select(u => u.Name)).ToArray();
        // Answers with ok=false and the known names, instead of throwing.
        var err = new { ok = false, error = $"INVALID_ARGUMENT: unknown workflow name. Call revit_get_workflow() with no arguments to list available workflows.", available_workflows = known };
        return JsonConvert.SerializeObject(err, Formatting.Indented);
    }

    [McpServerTool(Name="revit_save_skill", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), System.ComponentModel.Description(
        "Save a user-defined Markdown workflow skill to local MCP storage (%LOCALAPPDATA%\\Dalnorix\\rvt-mcp\\skills\\<name>\\SKILL.md) " +
        "without Revit. Served immediately via MCP Skills and revit_get_workflow. Built-in skills cannot be overwritten. " +
        "Set overwrite=true to replace an existing user skill. Changes local storage; Revit Undo cannot restore it. " +
        "Example: {\"name\":\"company-bep\",\"description\":\"Company BIM naming and QA checklist.\",\"content\":\"# Company BEP\\n1. Check view naming.\"}.")]
    public static string SaveSkill(
        [System.ComponentModel.Description("Lowercase kebab-case skill name (1-64 chars, e.g. company-bep). Cannot match a built-in skill.")] string name,
        [System.ComponentModel.Description("Short single-line description (<=500 chars) shown in skills/list and revit_get_workflow.")] string description,
        [System.ComponentModel.Description("Markdown procedure body (<=96 KiB UTF-8). Declarative guidance only; server safety gates still apply.")] string content,
        [System.ComponentModel.Description("Optional comma-separated required toolsets (e.g. 'sheets,annotation'). Omit if no extra toolsets are required.")] string? required_toolsets = null,
        [System.ComponentModel.Description("Set true to update an existing user skill; default false refuses overwriting an existing skill.")] bool overwrite = false)
    {
        // Session and client resolution match GetWorkflow, so all log entries identify callers the
        // same way.
        var sessionId = PromptRequestLogging.CurrentSessionId ?? "stdio";
        var context = TargetCallContext.Current;
        var client = context is { ClientNameResolved: true } ? context.ClientName : ToolGateway.ClientName;
        // Uses "== true" on a nullable chain, so a null Config passes both this check and the
        // read-only one.
        if (ServerState.Config?.IsConfigCorrupt == true)
        {
            // The refused attempt is logged as a failed save before returning.
            PromptRequestLogging.LogSkillMutation("save", false, sessionId, client);
            return JsonConvert.SerializeObject(new { ok = false, error = "CONFIG_CORRUPT: rvtmcp.config.json is unreadable or invalid JSON. Writes, send_code, ToolBaker, and skill edits are disabled until the configuration file is repaired or removed." }, Formatting.Indented);
        }
        // Read-only mode blocks the save only after the corruption check has passed.
        if (ServerState.Config?.ReadOnlyOrDefault == true)
        {
            PromptRequestLogging.LogSkillMutation("save", false, sessionId, client);
            return JsonConvert.SerializeObject(new { ok = false, error = "READ_ONLY: revit_save_skill is disabled when the server runs with --read-only." }, Formatting.Indented);
        }

        // Name, size and overwrite rules are applied by Save; its result carries Ok, Error, Action
        // and the stored record.
        var result = Prompts.UserSkillStore.Save(name, description, content, required_toolsets, overwrite);
        // Logged with the real outcome before either response branch is taken.
        PromptRequestLogging.LogSkillMutation("save", result.Ok, sessionId, client);
        if (!result.Ok)
            return JsonConvert.SerializeObject(new { ok = false, error = result.Error }, Formatting.Indented);

        // The record is taken as non-null on success.
        var rec = result.Skill!;
        // Echoes the stored path, byte size, SHA-256 and UTC update time, so the caller can
        // confirm what was written.
        return JsonConvert.SerializeObject(new
        {
            ok = true,
            action = result.Action,
            name = rec.Name,
            skill = rec.SkillUri,
            description = rec.Description,
            required_toolsets = rec.RequiredToolsets,
            path = rec.FilePath,
            bytes = rec.SizeBytes,
            sha256 = rec.Sha256,
            updated_utc = rec.UpdatedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        }, Formatting.Indented);
    }

    [McpServerTool(Name="revit_delete_skill", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), System.ComponentModel.Description(
        "Delete a user-defined workflow skill from local MCP storage (%LOCALAPPDATA%\\Dalnorix\\rvt-mcp\\skills\\<name>) without Revit. " +
        "Built-in skills cannot be deleted. Immediately removes the skill from MCP Skills and revit_get_workflow. " +
        "Changes local storage; Revit Undo cannot restore it. Example: {\"name\":\"company-bep\"}.")]
    public static string DeleteSkill([System.ComponentModel.Description("User skill name (e.g. company-bep) or skill URI (skill://company-bep/SKILL.md).")] string name)
    {
        // Same caller resolution as the other tools here.
        var sessionId = PromptRequestLogging.CurrentSessionId ?? "stdio";
        var context = TargetCallContext.Current;
        var client = context is { ClientNameResolved: true } ? context.ClientName : ToolGateway.ClientName;
        // Same corruption-then-read-only order as SaveSkill, and each refusal is logged as a
        // failed delete.
        if (ServerState.Config?.IsConfigCorrupt == true)
        {
            PromptRequestLogging.LogSkillMutation("delete", false, sessionId, client);
            return JsonConvert.SerializeObject(new { ok = false, error = "CONFIG_CORRUPT: rvtmcp.config.json is unreadable or invalid JSON. Writes, send_code, ToolBaker, and skill edits are disabled until the configuration file is repaired or removed." }, Formatting.Indented);
        }
        if (ServerState.Config?.ReadOnlyOrDefault == true)
        {
            PromptRequestLogging.LogSkillMutation("delete", false, sessionId, client);
            return JsonConvert.SerializeObject(new { ok = false, error = "READ_ONLY: revit_delete_skill is disabled when the server runs with --read-only." }, Formatting.Indented);
        }

        // Delete accepts either a bare name or a skill URI, according to the parameter
        // description.
        var result = Prompts.UserSkillStore.Delete(name);
        // Logged before the outcome is returned, whether or not the delete succeeded.
        PromptRequestLogging.LogSkillMutation("delete", result.Ok, sessionId, client);
        if (!result.Ok)
            return JsonConvert.SerializeObject(new { ok = false, error = result.Error }, Formatting.Indented);

        // Returns the canonical name and URI from the deleted record, not the caller's input, so a
        // URI argument comes back as its name.
        return JsonConvert.SerializeObject(new
        {
            ok = true,
            deleted = true,
            name = result.Skill!.Name,
            skill = result.Skill!.SkillUri
        }, Formatting.Indented);
    }
}
