/*
 * Exposes saving and checkpoint work on the open model as MCP tools. Each one is a thin wrapper
 * that runs two local gates and then forwards its arguments to the host command of the same name.
 * Every method first asks ServerState whether the server is read-only, then checks the timeout.
 * The first non-null message is returned as the tool result, and nothing is forwarded. Only when
 * both gates pass does ToolGateway.CallAsync receive the command name, an anonymous object of the
 * tool's arguments and the timeout.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace RvtMcp.Server;

[McpServerToolType, Toolset("documents")]
public class DocumentTools
{
    [McpServerTool(Name = "revit_save_document", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Save the confirmed active document after verified work, following revit_get_document_state policy. This overwrites the working file; Revit keeps a backup. Older formats require explicit user approval and allow_format_upgrade=true. A document with no project file yet (unsaved, or a .rte template opened for editing) is saved only with save_as_path, a new local .rvt the user named; existing files are never overwritten. A timeout may leave the operation running; inspect its status before retrying. Example: revit_save_document(allow_format_upgrade=false, timeout_seconds=600).")]
    public static async Task<string> SaveDocument(
        [Description("Allow saving in the host's newer Revit format only after explicit user approval (default false).")] bool allow_format_upgrade = false,
        [Description("Seconds to wait, 1-900 (default 600); inspect operation status after a timeout before retrying.")] int timeout_seconds = 600,
        [Description("First save only: absolute local .rvt path the user gave, for an unsaved document or an opened .rte template. Omit for a normal save.")] string? save_as_path = null)
    {
        // The read-only gate runs before timeout validation. A read-only server therefore answers
        // with its block message even when timeout_seconds is also invalid, so the caller sees the
        // more fundamental refusal first.
        var blocked = ServerState.BlockIfReadOnly("save_document");
        if (blocked is not null) return blocked;
        // Any non-null result here is an error text returned unchanged as the tool's answer, so a
        // rejected timeout never reaches the host.
        var timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError is not null) return timeoutError;
        // timeout_seconds is passed as CallAsync's own argument rather than inside the payload, so
        // the command receives only allow_format_upgrade and save_as_path. A null save_as_path,
        // the default, is forwarded unchanged rather than dropped.
        return await ToolGateway.CallAsync("save_document", new { allow_format_upgrade, save_as_path }, timeout_seconds);
    }

    /// <summary>
    /// The 1-80 character label and 500 character reason limits are not checked in this method.
    /// label, reason, milestone and allow_format_upgrade reach the command exactly as the client
    /// sent them.
    /// </summary>
    [McpServerTool(Name = "revit_save_checkpoint", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Create a checkpoint of a local model or family before risky work or at handover; this may first save and overwrite the working file, and Revit keeps a backup. Use only with user approval, following revit_get_document_state policy. A timeout may leave the operation running; inspect its status before retrying. Example: revit_save_checkpoint(label=\"Before renumbering sheets\", reason=\"User approved the sheet plan\", milestone=true).")]
    public static async Task<string> SaveCheckpoint(
        [Description("Checkpoint label, 1-80 characters.")] string label,
        [Description("Optional reason, up to 500 characters.")] string? reason = null,
        [Description("Keep this checkpoint during pruning without counting it toward keep_last (default false).")] bool milestone = false,
        [Description("Allow saving in the host's newer Revit format only after explicit user approval (default false).")] bool allow_format_upgrade = false,
        [Description("Seconds to wait, 1-900 (default 600); inspect operation status after a timeout before retrying.")] int timeout_seconds = 600)
    {
        var blocked = ServerState.BlockIfReadOnly("save_checkpoint");
        if (blocked is not null) return blocked;
        var timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError is not null) return timeoutError;
        return await ToolGateway.CallAsync("save_checkpoint",
            new { label, reason, milestone, allow_format_upgrade }, timeout_seconds);
    }

    /// <summary>
    /// Every argument is forwarded whatever the action. A prune call therefore also carries
    /// checkpoint_id null, and a restore carries keep_last 5 and dry_run true. This method checks
    /// neither the action word nor the 1-100 keep_last range.
    /// </summary>
    [McpServerTool(Name = "revit_manage_checkpoints", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("List checkpoints to inspect them, prune to free space, or restore to inspect an earlier state of the confirmed active local model or family. Prune cannot be undone: show a dry-run plan and apply its plan_hash only after user approval. Restore creates a new file; the working model is not overwritten. A timeout may leave a restore copying; inspect its status before retrying. Example: revit_manage_checkpoints(action=\"prune\", keep_last=5, dry_run=true).")]
    public static async Task<string> ManageCheckpoints(
        [Description("list, prune, or restore.")] string action,
        [Description("Non-milestone snapshots to retain when pruning, 1-100.")] int keep_last = 5,
        [Description("For prune, preview without deleting (default true).")] bool dry_run = true,
        [Description("Hash of the user-approved prune plan, required when applying.")] string? plan_hash = null,
        [Description("Indexed checkpoint to restore.")] string? checkpoint_id = null,
        [Description("Seconds to wait, 1-900 (default 600); inspect operation status after a timeout before retrying.")] int timeout_seconds = 600)
    {
        var blocked = ServerState.BlockIfReadOnly("manage_checkpoints");
        if (blocked is not null) return blocked;
        var timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError is not null) return timeoutError;
        // dry_run defaults to true, so a prune sent without dry_run=false and a plan_hash is
        // forwarded as a preview request rather than a deletion.
        return await ToolGateway.CallAsync("manage_checkpoints",
            new { action, keep_last, dry_run, plan_hash, checkpoint_id }, timeout_seconds);
    }
}
