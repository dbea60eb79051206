/*
 * Exposes view-template and saved-selection management as MCP tools, each forwarding its arguments
 * to ToolGateway under one command name. The read-only listing and loading tools and the changing
 * ones share the same pass-through shape and differ only in their annotations and defaults. Delete
 * tools default dryRun to true, so a caller has to pass false on purpose to go beyond a preview.
 */
using ModelContextProtocol.Server;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RvtMcp.Server
{
    [McpServerToolType]
    [Toolset("organization")]
    public class OrganizationTools
    {
        /// <summary>
        /// Empty viewType and null viewId are the unfiltered defaults and are sent as they are.
        /// limit is forwarded without clamping, so a negative or very large value reaches the
        /// gateway untouched.
        /// </summary>
        [McpServerTool(Name = "revit_list_view_templates", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("List view templates in the document.")]
        public static async Task<string> ListViewTemplates(
            string viewType = "",
            long? viewId = null,
            bool includeSettings = true,
            bool includeUsage = false,
            int limit = 500)
            => await ToolGateway.CallAsync("list_view_templates", new { viewType, viewId, includeSettings, includeUsage, limit });

        /// <summary>
        /// Both settings-id arrays default to null and are forwarded as null rather than as empty
        /// arrays. failIfNameExists defaults to true.
        /// </summary>
        [McpServerTool(Name = "revit_create_view_template_from_view", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), Description("Create a new view template from an existing view.")]
        public static async Task<string> CreateViewTemplateFromView(
            string templateName,
            long? sourceViewId = null,
            long[] controlledSettingIds = null,
            long[] nonControlledSettingIds = null,
            bool failIfNameExists = true)
            => await ToolGateway.CallAsync("create_view_template_from_view", new { templateName, sourceViewId, controlledSettingIds, nonControlledSettingIds, failIfNameExists });

        /// <summary>
        /// mode defaults to "assign" and is sent as a free string, and a null viewIds is forwarded
        /// as null. Choosing which views that means is left to the command.
        /// </summary>
        [McpServerTool(Name = "revit_apply_view_template", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Replace view settings or template assignments; restore them with Revit Undo. Apply or assign a view template to one or more views. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> ApplyViewTemplate(
            long templateId,
            long[] viewIds = null,
            string mode = "assign",
            bool replaceExisting = false)
            => await ToolGateway.CallAsync("apply_view_template", new { templateId, viewIds, mode, replaceExisting });

        [McpServerTool(Name = "revit_duplicate_view_template", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), Description("Duplicate an existing view template.")]
        public static async Task<string> DuplicateViewTemplate(long templateId, string newName)
            => await ToolGateway.CallAsync("duplicate_view_template", new { templateId, newName });

        /// <summary>
        /// Because dryRun defaults to true, omitting it sends a preview request. maxUsedByViews
        /// goes out under the key max_used_by_views.
        /// </summary>
        [McpServerTool(Name = "revit_delete_view_template", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Delete a view template and optionally detach dependent views; restore them with Revit Undo. Delete a view template. maxUsedByViews caps dependent-view/deleted-id response previews. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> DeleteViewTemplate(long templateId, bool dryRun = true, bool clearFromViews = false, int maxUsedByViews = 100)
            => await ToolGateway.CallAsync("delete_view_template", new { templateId, dryRun, clearFromViews, max_used_by_views = maxUsedByViews });

        /// <summary>
        /// Two inputs are renamed to snake_case keys, include_element_ids and
        /// max_element_id_results; the flags beside them keep camelCase. When elementIds is
        /// null and useActiveSelectionIfIdsOmitted stays true, the null is forwarded together with
        /// the flag.
        /// </summary>
        [McpServerTool(Name = "revit_save_selection", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Create or replace a saved selection; restore document changes with Revit Undo. Save a named selection. IDs are omitted from the response by default; opt in with includeElementIds and maxElementIdResults. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
        public static async Task<string> SaveSelection(string name, long[] elementIds = null, bool replaceExisting = false, bool useActiveSelectionIfIdsOmitted = true, bool includeElementIds = false, int maxElementIdResults = 100)
            => await ToolGateway.CallAsync("save_selection", new { name, elementIds, replaceExisting, useActiveSelectionIfIdsOmitted, include_element_ids = includeElementIds, max_element_id_results = maxElementIdResults });

        /// <summary>
        /// The 1000 cap in the description is not applied in this method; startIndex and maxResults
        /// are sent as given, under the keys start_index and max_results. For example,
        /// startIndex=200 with maxResults=200 requests the second page of 200.
        /// </summary>
        [McpServerTool(Name = "revit_load_selection", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Load a bounded page from a saved selection filter. Use startIndex + maxResults (hard max 1000).")]
        public static async Task<string> LoadSelection(
            string name = "",
            long? selectionId = null,
            bool includeElementSummary = false,
            int startIndex = 0,
            int maxResults = 200)
            => await ToolGateway.CallAsync("load_selection", new { name, selectionId, includeElementSummary, start_index = startIndex, max_results = maxResults });

        /// <summary>
        /// includeElementIds and includeElementSummary are both forwarded, and the limit of 500
        /// goes out unclamped.
        /// </summary>
        [McpServerTool(Name = "revit_list_saved_selections", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("List all saved selection filters in the document.")]
        public static async Task<string> ListSavedSelections(
            string nameFilter = "",
            bool includeElementIds = false,
            bool includeElementSummary = false,
            int limit = 500)
            => await ToolGateway.CallAsync("list_saved_selections", new { nameFilter, includeElementIds, includeElementSummary, limit });

        /// <summary>
        /// A selection can be named, given by id, or both; both values are sent. dryRun defaults to
        /// true.
        /// </summary>
        [McpServerTool(Name = "revit_delete_saved_selection", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Delete a saved selection filter; restore it with Revit Undo. Delete a saved selection filter by name or ID. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> DeleteSavedSelection(
            string name = "",
            long? selectionId = null,
            bool dryRun = true)
            => await ToolGateway.CallAsync("delete_saved_selection", new { name, selectionId, dryRun });

        /// <summary>
        /// The ids, the saved-selection name and the saved-selection id are all optional and all
        /// forwarded. Nothing here chooses between them when more than one is given.
        /// </summary>
        [McpServerTool(Name = "revit_select_elements", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Update active selection in the Revit UI. Runs pure UI selection mutation (must NOT run in transaction).")]
        public static async Task<string> SelectElements(
            long[] elementIds = null,
            string savedSelectionName = "",
            long? savedSelectionId = null,
            bool zoomToSelection = false)
            => await ToolGateway.CallAsync("select_elements", new { elementIds, savedSelectionName, savedSelectionId, zoomToSelection });
    }
}
