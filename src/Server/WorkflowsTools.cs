/*
 * Exposes multi-step model workflows as MCP tools that each forward their arguments in one
 * anonymous object to ToolGateway under a matching command name and return its string unchanged.
 * The class holds no state and calls no guard of its own. Defaults lean toward previews and
 * bounded output: every workflow that takes dry_run defaults it to true, limits cap section sizes,
 * and output defaults to "inline".
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace RvtMcp.Server;

/// <summary>
/// Registered as an MCP tool container in the "workflows" toolset.
/// </summary>
[McpServerToolType][Toolset("workflows")]
public class WorkflowsTools
{
    /// <summary>
    /// dry_run defaults to true, so a call without it reports clashes without changing the model.
    /// max_pairs=200 bounds the pairs requested, and create_markers is off unless asked for.
    /// </summary>
    [McpServerTool(Name="revit_workflow_clash_review", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Create clash-review views and overwrite graphics; restore model changes with Revit Undo. Run clash detection, optionally create a review view, color clash hits, and add review markers with an auditable workflow report. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> WorkflowClashReview(string category_a, string category_b, long? view_id=null, int max_pairs=200, bool create_review_view=true, bool color_hits=true, bool create_markers=false, bool dry_run=true, bool continue_on_error=false) => await ToolGateway.CallAsync("workflow_clash_review", new { category_a, category_b, view_id, max_pairs, create_review_view, color_hits, create_markers, dry_run, continue_on_error });

    /// <summary>
    /// Each include flag turns one audit section on, and limit_per_section caps every section
    /// alike, for example at most 100 warnings and 100 families.
    /// </summary>
    [McpServerTool(Name="revit_workflow_model_audit", ReadOnly=true, Destructive=false, Idempotent=true, OpenWorld=false), Description("Run a read-only composite model audit covering warnings, families, views, schedules, and MEP connectivity signals.")]
    public static async Task<string> WorkflowModelAudit(bool include_warnings=true, bool include_families=true, bool include_views=true, bool include_schedules=true, bool include_mep=true, int limit_per_section=100) => await ToolGateway.CallAsync("workflow_model_audit", new { include_warnings, include_families, include_views, include_schedules, include_mep, limit_per_section });

    /// <summary>
    /// room_ids null with an empty level_name forwards no room filter. limit=50 caps the rooms, and
    /// dry_run defaults to true.
    /// </summary>
    [McpServerTool(Name="revit_workflow_room_documentation", ReadOnly=false, Destructive=false, Idempotent=false, OpenWorld=false), Description("Generate room documentation records, optional callouts, room tags, finish schedule, and sheet placement.")]
    public static async Task<string> WorkflowRoomDocumentation(long[]? room_ids=null, string level_name="", bool create_callouts=true, bool create_finish_schedule=true, bool tag_rooms=true, long? sheet_id=null, bool dry_run=true, int limit=50) => await ToolGateway.CallAsync("workflow_room_documentation", new { room_ids, level_name, create_callouts, create_finish_schedule, tag_rooms, sheet_id, dry_run, limit });

    /// <summary>
    /// sheets arrives as a list of deserialized objects and is forwarded without inspection, so the
    /// sheet_number and sheet_name requirement is not checked here.
    /// </summary>
    [McpServerTool(Name="revit_workflow_sheet_set", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Create sheets and replace sheet data; restore model changes with Revit Undo. Create a coordinated sheet set, place views and schedules, and set sheet parameters with dry-run and rollback reporting. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> WorkflowSheetSet(
        [Description("Array of sheet objects: {sheet_number, sheet_name (both required), titleblock_type_id?, view_ids?: [id], schedule_ids?: [id], parameters?: {name: value}}. Example: [{\"sheet_number\":\"A-101\",\"sheet_name\":\"Plan\",\"view_ids\":[12345]}].")] System.Collections.Generic.List<object> sheets,
        [Description("Only 'none' is implemented; rename sheet numbers afterwards with revit_renumber_sheets.")] string renumber_strategy="none",
        bool dry_run=true,
        bool continue_on_error=false) => await ToolGateway.CallAsync("workflow_sheet_set", new { sheets, renumber_strategy, dry_run, continue_on_error });

    /// <summary>
    /// mode defaults to "export_only", so an import needs an explicit mode plus import_path.
    /// key_field "element_id" pairs imported rows with elements, and output "inline" keeps the
    /// report in the response.
    /// </summary>
    [McpServerTool(Name="revit_workflow_data_roundtrip", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Export or import category parameter data; import modes modify existing elements (restore with Revit Undo) and file outputs may overwrite existing files that Undo cannot restore, so back up destinations first. output=file writes the response report as NDJSON to a local same-machine absolute path with bounded preview; remote clients receive preview only. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> WorkflowDataRoundtrip(string category, string export_path, string import_path="", string mode="export_only", bool dry_run=true, string key_field="element_id", string[]? parameter_names=null, string output="inline") => await ToolGateway.CallAsync("workflow_data_roundtrip", new { category, export_path, import_path, mode, dry_run, key_field, parameter_names, output });

    /// <summary>
    /// Deleting needs both delete_empty_views=true and dry_run=false. With the defaults, the
    /// workflow only analyses unused views, empty schedules and names.
    /// </summary>
    [McpServerTool(Name="revit_workflow_view_cleanup", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Delete eligible views or schedules; restore them with Revit Undo. Analyze unused views, empty schedules, and naming outliers, with guarded optional deletion of safe candidates. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> WorkflowViewCleanup(bool include_unused_views=true, bool include_empty_schedules=true, bool include_naming_outliers=true, bool delete_empty_views=false, bool dry_run=true, int limit=200) => await ToolGateway.CallAsync("workflow_view_cleanup", new { include_unused_views, include_empty_schedules, include_naming_outliers, delete_empty_views, dry_run, limit });

    /// <summary>
    /// target is the only required argument. profile and pattern default to empty, ids null
    /// forwards no id filter, and limit=200 caps the elements considered.
    /// </summary>
    [McpServerTool(Name="revit_workflow_naming_normalization", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Rename existing model elements; restore their names with Revit Undo. Analyze and optionally rename views, sheets, levels, and grids using deterministic normalization or a token pattern. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> WorkflowNamingNormalization(string target, string profile="", string pattern="", long[]? ids=null, bool dry_run=true, int limit=200) => await ToolGateway.CallAsync("workflow_naming_normalization", new { target, profile, pattern, ids, dry_run, limit });

    /// <summary>
    /// categories null forwards no category filter, and limit_per_category=500 caps rows per
    /// category. An empty output_path with output "inline" leaves the report in the response, and
    /// include_cost must be set to add costs.
    /// </summary>
    [McpServerTool(Name="revit_workflow_takeoff_report", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Generate a takeoff report and optionally overwrite a JSON/CSV file via output_path; Revit Undo cannot restore files, so back up the destination. Generate category, quantity, material, and optional cost takeoff reports. output=file writes relational SQLite to a local same-machine absolute path with schema and bounded preview; remote clients receive preview only.")]
    public static async Task<string> WorkflowTakeoffReport(string[]? categories=null, bool include_materials=true, bool include_quantities=true, bool include_cost=false, string output_path="", int limit_per_category=500, string output="inline") => await ToolGateway.CallAsync("workflow_takeoff_report", new { categories, include_materials, include_quantities, include_cost, output_path, limit_per_category, output });
}
