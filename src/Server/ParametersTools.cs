/*
 * Exposes shared-parameter and project-parameter binding operations as MCP tools. Each method
 * forwards its arguments to ToolGateway unchanged, with an empty string or null standing for
 * omitted options. Listing tools take filters and a limit, while tools that change bindings take a
 * dryRun or allowRebind flag whose safe default is set here.
 */
using ModelContextProtocol.Server;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RvtMcp.Server
{
    [McpServerToolType]
    [Toolset("parameters")]
    public class ParametersTools
    {
        /// <summary>
        /// An empty sharedParameterFilePath is sent as an empty string, not null. The same holds
        /// for groupName, and limit defaults to 1000.
        /// </summary>
        [McpServerTool(Name = "revit_list_shared_parameters", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("List all shared parameters defined in the shared parameter file. Returns guid, name, dataTypeId, isBound, bindingKind, categories.")]
        public static async Task<string> ListSharedParameters(string sharedParameterFilePath = "", string groupName = "", bool includeBindings = true, int limit = 1000)
            => await ToolGateway.CallAsync("list_shared_parameters", new { sharedParameterFilePath, groupName, includeBindings, limit });

        /// <summary>
        /// guid defaults to an empty string and is sent as such. createFileIfMissing defaults to
        /// true, so an omitted flag allows the file to be created.
        /// </summary>
        [McpServerTool(Name = "revit_create_shared_parameter", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), Description("Create a shared parameter definition in the shared parameter file.")]
        public static async Task<string> CreateSharedParameter(
            string name,
            string dataTypeId,
            string groupName = "RvtMcp",
            string guid = "",
            string sharedParameterFilePath = "",
            bool createFileIfMissing = true,
            string description = "",
            bool visible = true,
            bool userModifiable = true,
            bool hideWhenNoValue = false)
            => await ToolGateway.CallAsync("create_shared_parameter",
                new { name, dataTypeId, groupName, guid, sharedParameterFilePath, createFileIfMissing, description, visible, userModifiable, hideWhenNoValue });

        /// <summary>
        /// allowRebind defaults to false, so an existing binding is not replaced unless the caller
        /// asks. categories is a string array sent exactly as received.
        /// </summary>
        [McpServerTool(Name = "revit_bind_shared_parameter", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Add or replace parameter bindings; restore document changes with Revit Undo. Bind a shared parameter from the shared parameter file to categories in the project.")]
        public static async Task<string> BindSharedParameter(
            string guid,
            string[] categories,
            string bindingKind = "instance",
            string parameterGroupId = "",
            string sharedParameterFilePath = "",
            bool allowRebind = false)
            => await ToolGateway.CallAsync("bind_shared_parameter",
                new { guid, categories, bindingKind, parameterGroupId, sharedParameterFilePath, allowRebind });

        /// <summary>
        /// Arguments are forwarded like any other tool even though the description says the command
        /// reports itself unsupported. No early return is made here.
        /// </summary>
        [McpServerTool(Name = "revit_create_project_parameter", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), Description("Create a pure project parameter. Note: The public Revit API does not support non-shared project parameter creation; this command will fail explicitly stating it is unsupported.")]
        public static async Task<string> CreateProjectParameter(
            string name,
            string dataTypeId,
            string[] categories,
            string bindingKind = "instance",
            string parameterGroupId = "")
            => await ToolGateway.CallAsync("create_project_parameter", new { name, dataTypeId, categories, bindingKind, parameterGroupId });

        /// <summary>
        /// The three include flags all default to true, so an omitted flag widens rather than
        /// narrows the listing. Empty nameFilter and guid are sent as empty strings.
        /// </summary>
        [McpServerTool(Name = "revit_list_project_parameter_bindings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("List all project parameter bindings in the document, including name, GUID (if shared), categories, and binding type.")]
        public static async Task<string> ListProjectParameterBindings(
            bool includeCategories = true,
            bool includeShared = true,
            bool includeProject = true,
            string nameFilter = "",
            string guid = "",
            int limit = 1000)
            => await ToolGateway.CallAsync("list_project_parameter_bindings",
                new { includeCategories, includeShared, includeProject, nameFilter, guid, limit });

        /// <summary>
        /// categories defaults to null, alongside removeAllCategories=false. dryRun defaults to
        /// true, so a bare call only previews the removal.
        /// </summary>
        [McpServerTool(Name = "revit_remove_parameter_binding", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Remove parameter bindings or categories; restore them with Revit Undo. Remove a parameter binding or specific categories from a binding in the document.")]
        public static async Task<string> RemoveParameterBinding(
            string name = "",
            string guid = "",
            string[] categories = null,
            bool removeAllCategories = false,
            bool dryRun = true)
            => await ToolGateway.CallAsync("remove_parameter_binding", new { name, guid, categories, removeAllCategories, dryRun });

        /// <summary>
        /// output defaults to "inline" and is sent as a plain string. Writing to a file happens
        /// only when the caller passes another value, such as the file option named in the
        /// description.
        /// </summary>
        [McpServerTool(Name = "revit_export_shared_parameter_file", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false), Description("Export a shared parameter file as structured DTO data. output=file writes JSON to a local same-machine absolute path with schema and bounded preview; remote clients receive preview only.")]
        public static async Task<string> ExportSharedParameterFile(
            string sharedParameterFilePath = "",
            string output = "inline")
            => await ToolGateway.CallAsync("export_shared_parameter_file", new { sharedParameterFilePath, output });

        /// <summary>
        /// unit and target default to "auto" and are sent as strings, and value keeps any inline
        /// suffix such as '4 in'. allOrNothing defaults to true and is forwarded as a flag. Any
        /// all-or-nothing handling for the elements is not done in this method.
        /// </summary>
        [McpServerTool(Name = "revit_set_parameter_value_by_guid", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Replace parameter values by GUID; restore them with Revit Undo. Set the value of a parameter by its shared GUID on one or more elements. valueType can be auto/string/integer/double/elementId/display/internal; double values accept Metric or Imperial units via unit or inline suffix (e.g. '32 mm', '4 in', '25 m2'). Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> SetParameterValueByGuid(
            long[] elementIds,
            string guid,
            string value,
            string valueType = "auto",
            string unit = "auto",
            string target = "auto",
            bool allOrNothing = true)
            => await ToolGateway.CallAsync("set_parameter_value_by_guid",
                new { elementIds, guid, value, valueType, unit, target, allOrNothing });
    }
}
