/*
 * Exposes read-only model queries as MCP tools, each a thin wrapper that forwards a command name
 * and an arguments object to ToolGateway.CallAsync and returns the string it yields. No query
 * logic runs here; the anonymous object's property names become the argument keys, so renaming a
 * C# parameter or property changes what the command receives. Paging and filter arguments are
 * forwarded unchanged, with no clamping in this class. SurveyChangeImpact is the exception: it
 * builds its arguments as a JObject, runs them through the survey option parser locally, and only
 * then sends them through ToolGateway.SendToRevit.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace RvtMcp.Server
{
    [McpServerToolType, Toolset("query")]
    public class QueryTools
    {
        /// <summary>
        /// ReadOnly, Destructive, Idempotent and OpenWorld are MCP tool annotations advertised to
        /// clients; every tool in this class declares the same read-only, non-destructive,
        /// idempotent, closed-world set, so a tool added here that edits the model would need
        /// different values.
        /// </summary>
        [McpServerTool(Name = "revit_get_current_view_info", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read the active view's viewName, viewType (FloorPlan/Section/3D/Sheet), level, scale, detailLevel and displayStyle. Call before creating elements to know the active level.")]
        public static async Task<string> GetCurrentViewInfo()
        {
            // No arguments object is passed; the command name alone selects the query.
            return await ToolGateway.CallAsync("get_current_view_info");
        }

        [McpServerTool(Name = "revit_get_selected_elements", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Get currently selected Revit elements with paging. Use startIndex + maxResults (default 200, hard max 1000).")]
        public static async Task<string> GetSelectedElements(
            int startIndex = 0, int maxResults = 200)
        {
            // Keys are renamed to snake_case here, unlike the camelCase keys of the element tools
            // below; startIndex=200, maxResults=200 is sent as {start_index:200, max_results:200},
            // the second page, and maxResults=5000 is forwarded as 5000 because nothing here caps
            // it.
            return await ToolGateway.CallAsync("get_selected_elements", new { start_index = startIndex, max_results = maxResults });
        }

        [McpServerTool(Name = "revit_get_available_family_types", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("List loadable family types. Returns {familyName, typeName, typeId} grouped by category. Optional: filter by category (e.g. 'Doors', 'Windows', 'Furniture' — NOT 'OST_Doors'). Feed typeId into revit_create_point_based_element. System types (walls, floors, pipes) are not listed.")]
        public static async Task<string> GetAvailableFamilyTypes(string category = "")
        {
            // An empty category is forwarded as an empty string rather than omitted, so the
            // receiving command decides what "no filter" means.
            return await ToolGateway.CallAsync("get_available_family_types", new { category });
        }

        // ----------------------------------------------------------------
        // Element Analysis
        // ----------------------------------------------------------------

        [McpServerTool(Name = "revit_ai_element_filter", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Filter elements by category + parameter. Numeric values in mm (auto-converted). category uses human name ('Pipes', NOT 'OST_Pipes'). Operators: equals/contains/startswith/greaterthan/lessthan. select=true highlights results. limit caps the returned elements; with a parameter or viewSpecific filter every element of the category is still tested so totalFound is exact. parameterName with an empty parameterValue and operator='equals' matches elements whose parameter is empty or unset; a parameterName no element has returns an error. viewSpecific=true keeps view-owned elements (e.g. detail lines, with ownerViewId), false keeps model elements (e.g. model lines). Example: category='Pipes', parameterName='Diameter', parameterValue='200', operator='greaterthan', select=true.")]
        public static async Task<string> AiElementFilter(
            string category, string parameterName = "", string parameterValue = "",
            string @operator = "equals", int limit = 100, bool select = false,
            bool? viewSpecific = null)
        {
            // The verbatim identifier @operator yields a property named "operator", and the other
            // keys keep their camelCase C# names; viewSpecific stays nullable so null, true and
            // false reach the command as three distinct values.
            return await ToolGateway.CallAsync("ai_element_filter", new {
                category, parameterName, parameterValue, @operator, limit, select, viewSpecific
            });
        }

        [McpServerTool(Name = "revit_analyze_model_statistics", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Count elements grouped by category (Walls, Doors, Pipes, etc.). Call to understand project scope before detailed queries. Iteration is capped at maxElements (default 100000); raise it for full accuracy on very large models at the cost of a longer UI freeze.")]
        public static async Task<string> AnalyzeModelStatistics(int? maxElements = null)
        {
            // A null maxElements is forwarded as null, leaving the cap to the receiving side.
            return await ToolGateway.CallAsync("analyze_model_statistics", new { maxElements });
        }

        [McpServerTool(Name = "revit_get_material_quantities", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Sum material quantities (area m², volume m³) by category. Narrow with materialNameFilter and page with startIndex + maxResults (hard max 1000).")]
        public static async Task<string> GetMaterialQuantities(
            string category, string materialNameFilter = "", int startIndex = 0, int maxResults = 200)
        {
            // Naming is mixed: category keeps its own name while the filter and paging arguments
            // are renamed to snake_case keys.
            return await ToolGateway.CallAsync("get_material_quantities", new { category, material_name_filter = materialNameFilter, start_index = startIndex, max_results = maxResults });
        }

        [McpServerTool(Name = "revit_get_element_details", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read detailed metadata for one or more elements. Returns identity, category, type, level, workset, phase, owner view, design option, group/assembly ids, location, and bounding box in mm.")]
        public static async Task<string> GetElementDetails(long[] elementIds)
        {
            // The id array is forwarded whole under the key "elementIds"; an empty or null array
            // is not rejected here.
            return await ToolGateway.CallAsync("get_element_details", new { elementIds });
        }

        [McpServerTool(Name = "revit_get_element_parameters", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read instance parameters for one or more elements. Returns storage type, read-only state, display value, raw value, canonicalValue/canonicalUnit (mm/m2/m3/deg for measurable doubles), and data/spec ids.")]
        public static async Task<string> GetElementParameters(long[] elementIds, bool includeReadOnly = true)
        {
            // includeReadOnly defaults to true, so read-only parameters are requested unless the
            // caller turns them off.
            return await ToolGateway.CallAsync("get_element_parameters", new { elementIds, includeReadOnly });
        }

        [McpServerTool(Name = "revit_get_type_parameters", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read type parameters from explicit type ids or from the types of provided element ids. Includes display value, raw value, and canonicalValue/canonicalUnit (mm/m2/m3/deg) for measurable doubles.")]
        public static async Task<string> GetTypeParameters(long[]? elementIds = null, long[]? typeIds = null)
        {
            // Both id arrays are optional and may both be null; combining or rejecting them is
            // left to the command.
            return await ToolGateway.CallAsync("get_type_parameters", new { elementIds, typeIds });
        }

        [McpServerTool(Name = "revit_list_project_parameters", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("List project/shared parameter bindings, including instance/type binding kind and bound categories.")]
        public static async Task<string> ListProjectParameters(bool includeCategories = true)
        {
            // includeCategories defaults to true, so bound categories are requested unless
            // disabled.
            return await ToolGateway.CallAsync("list_project_parameters", new { includeCategories });
        }

        [McpServerTool(Name = "revit_get_element_relationships", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read host, group, assembly, owner view, design option, family nesting, and dependent-element relationships for elements.")]
        public static async Task<string> GetElementRelationships(long[] elementIds, bool includeDependents = true)
        {
            // includeDependents defaults to true, so dependent-element relationships are requested
            // unless disabled.
            return await ToolGateway.CallAsync("get_element_relationships", new { elementIds, includeDependents });
        }

        [McpServerTool(Name = "revit_survey_change_impact", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Survey ten relationship groups for explicit active-document targets before proposing a change. Returns found/none/not_checked, coverage, exact/lower-bound counts and stopFlags; never an authorization to write. Linked contents and engineering correctness are not covered. Views/schedules are not scanned unless maxViews > 0; native view calls can exceed the soft time budget. Observational parameters are not trusted history baselines.")]
        public static async Task<string> SurveyChangeImpact(
            [Description("1-25 active-document element IDs; never an implicit whole-model scope.")] long[]? elementIds,
            [Description("Required scope threshold agreed for this request, 1-200000. Counts target/propagation candidates, not predicted modifications. No fixed default.")] int scopeThreshold,
            [Description("instance|type|unknown. Type means editing a type definition; assigning a different type to instances is instance.")] string changeKind = "unknown",
            [Description("1 or 2. Depth2 expands type/group/join/physical-connector neighbors only.")] int depth = 1,
            [Description("sheets|all; applies only when maxViews > 0.")] string viewScope = "sheets",
            [Description("Optional explicit phase ID (0 can be valid); otherwise use a valid active-view phase, never the last project phase.")] long? phaseId = null,
            [Description("Optional IDs of up to 100 views within viewScope. Does not implicitly enable view scanning.")] long[]? viewIds = null,
            [Description("Bounding-box candidate padding in millimeters, 0-10000; this is not clash detection.")] double proximityPaddingMm = 100,
            [Description("Returned ID/evidence preview cap per group, 1-200; counts remain independent of this cap.")] int maxIdsPerRelation = 100,
            [Description("Soft elapsed-time budget, 1-30000 ms. Stops between native API calls; cannot preempt a native call.")] int budgetMs = 10000,
            [Description("0-100. Default 0 skips view/schedule iteration. Set a positive value only for an explicitly scoped presentation survey.")] int maxViews = 0,
            [Description("Shared scan-work cap, 1-200000; exhausted coverage remains partial.")] int maxScannedElements = 50000,
            [Description("Distinct discovered-node cap per relation and propagation scope, 1-20000.")] int maxGraphNodes = 10000)
        {
            // The try covers both the local option parsing and the round trip, so a failure in
            // either returns an "Error: " string instead of propagating.
            try
            {
                // A JObject is used instead of an anonymous object so that optional keys can be
                // left out entirely; elementIds is always present, written as an explicit JSON
                // null when the caller passed none.
                var parameters = new JObject
                {
                    ["elementIds"] = elementIds == null ? JValue.CreateNull() : new JArray(elementIds),
                    ["scopeThreshold"] = scopeThreshold,
                    ["changeKind"] = changeKind,
                    ["depth"] = depth,
                    ["viewScope"] = viewScope,
                    ["proximityPaddingMm"] = proximityPaddingMm,
                    ["maxIdsPerRelation"] = maxIdsPerRelation,
                    ["budgetMs"] = budgetMs,
                    ["maxViews"] = maxViews,
                    ["maxScannedElements"] = maxScannedElements,
                    ["maxGraphNodes"] = maxGraphNodes
                };
                // phaseId is added only when supplied, so "absent" differs from every value; the
                // test is against null, not zero, so phaseId=0 is sent as 0.
                if (phaseId != null) parameters["phaseId"] = phaseId.Value;
                // viewIds is likewise added only when non-null; passing it does not change
                // maxViews, which stays 0 by default.
                if (viewIds != null) parameters["viewIds"] = new JArray(viewIds);
                // The parsed options are discarded, so this call serves only as a gate: if it
                // throws on the finished object, the catch returns the message and SendToRevit is
                // never reached.
                RvtMcp.Plugin.Survey.SurveyOptions.Parse(parameters);
                // This path uses SendToRevit rather than CallAsync, so the result comes back as an
                // object that this method must serialize itself.
                var result = await ToolGateway.SendToRevit(
                    "survey_change_impact",
                    parameters);
                // Indented formatting is chosen here, unlike the compact output of the report
                // history tool.
                return JsonConvert.SerializeObject(result, Formatting.Indented);
            }
            catch (Exception ex) { return "Error: " + ex.Message; }
        }

        [McpServerTool(Name = "revit_list_groups", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("List model/detail/attached groups with type, owner view, parent, and optional member ids.")]
        public static async Task<string> ListGroups(string groupKind = "all", bool includeMembers = false)
        {
            // groupKind is forwarded as free text with default "all"; it is not checked against a
            // list here.
            return await ToolGateway.CallAsync("list_groups", new { groupKind, includeMembers });
        }

        [McpServerTool(Name = "revit_get_group_members", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read a group instance and a page of member elements. Use startIndex + maxResults (hard max 1000).")]
        public static async Task<string> GetGroupMembers(long groupId, int startIndex = 0, int maxResults = 200)
        {
            // groupId keeps its camelCase key while the paging pair uses snake_case keys, matching
            // the selection tool's paging names.
            return await ToolGateway.CallAsync("get_group_members", new { groupId, start_index = startIndex, max_results = maxResults });
        }

        [McpServerTool(Name = "revit_list_assemblies", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("List a page of assembly instances. maxMembersPerAssembly caps optional member-id previews.")]
        public static async Task<string> ListAssemblies(bool includeMembers = false, int startIndex = 0, int maxResults = 100, int maxMembersPerAssembly = 50)
        {
            // All three caps are forwarded unchanged; maxMembersPerAssembly matters only when
            // includeMembers is true, according to the tool description.
            return await ToolGateway.CallAsync("list_assemblies", new { includeMembers, start_index = startIndex, max_results = maxResults, max_members_per_assembly = maxMembersPerAssembly });
        }

        [McpServerTool(Name = "revit_get_assembly_members", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Read an assembly instance and a page of members. Use startIndex + maxResults (hard max 1000).")]
        public static async Task<string> GetAssemblyMembers(long assemblyId, int startIndex = 0, int maxResults = 200)
        {
            // Same paging shape as GetGroupMembers, with assemblyId in place of groupId.
            return await ToolGateway.CallAsync("get_assembly_members", new { assemblyId, start_index = startIndex, max_results = maxResults });
        }

        [McpServerTool(Name = "revit_list_worksets", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("List document worksets and active workset. Optionally includes per-workset element counts.")]
        public static async Task<string> ListWorksets(bool includeElementCounts = false)
        {
            // includeElementCounts defaults to false, so per-workset counts are requested only
            // when the caller asks for them.
            return await ToolGateway.CallAsync("list_worksets", new { includeElementCounts });
        }
    }
}
