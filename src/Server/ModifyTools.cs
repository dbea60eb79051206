/*
 * Exposes model-editing commands as MCP tools that an AI client can call, each one a static method
 * whose parameters form the tool's inputs. Every method packs its arguments into an anonymous
 * object and hands it to ToolGateway under a fixed command name, returning the gateway's string
 * result unchanged. No state is kept between calls, so tools can be called in any order. Only
 * OperateElement reshapes an argument first, and only SetWallTop checks ServerState before
 * forwarding.
 */
using ModelContextProtocol.Server;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RvtMcp.Server
{
    /// <summary>
    /// The MCP attributes on each method carry the tool name, the annotation hints and the
    /// description that clients read. The gateway command string is written separately in each
    /// body, so renaming a tool does not change the command it reaches.
    /// </summary>
    [McpServerToolType]
    [Toolset("modify")]
    public class ModifyTools
    {
        /// <summary>
        /// The three deltas have no defaults, so a client must supply all of them, and they go out
        /// under their own names. Idempotent is false because repeating the call moves the elements
        /// again: dx_mm=500 sent twice gives 1000 mm in total.
        /// </summary>
        [McpServerTool(Name = "revit_move_elements", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Translate existing elements by dx_mm/dy_mm/dz_mm along the model X/Y/Z axes (project north, not true north); every element moves by the same delta; restore with Revit Undo. Use for furniture placement and offsets. All three millimetre deltas are required. Rejects missing IDs, types, pinned elements and individual group members. Supports elements with a point or bounded curve location; constrained movement rolls back the entire selection. Returns actual before/after placement. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> MoveElements(long[] elementIds, double dx_mm, double dy_mm, double dz_mm)
            => await ToolGateway.CallAsync("move_elements", new { elementIds, dx_mm, dy_mm, dz_mm });

        /// <summary>
        /// Nothing here enforces the rule of exactly one pivot form. All six values are forwarded,
        /// and any omitted pivot coordinate or pivot_mode goes out as null, so the check for
        /// conflicting or missing pivots happens past the gateway. angle_degrees is not normalised
        /// here, so 450 is sent as 450 and not as 90.
        /// </summary>
        [McpServerTool(Name = "revit_rotate_elements", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Rotate existing elements about a vertical axis; restore with Revit Undo. angle_degrees is positive counterclockwise when viewed from above. There is no default pivot; pass exactly one of: (1) pivot_x_mm and pivot_y_mm (pivot_z_mm is optional and does not change a vertical-axis turn): one pivot for the whole selection, which turns together like Revit Rotate with a placed center. The pivot is in model coordinates (mm from the internal origin, the frame of location_mm), not Project Base Point or Survey Point coordinates. (2) pivot_mode='each_location': each element turns in place about its own location, which is a family instance's insertion point (not its geometric center) or the midpoint of a wall's or beam's location line. Supports point or bounded curve locations. Invalid or constrained selections roll back atomically; returns actual before/after placement. Example: elementIds=[123,456], angle_degrees=90, pivot_mode='each_location'. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> RotateElements(long[] elementIds, double angle_degrees, double? pivot_x_mm = null, double? pivot_y_mm = null, double? pivot_z_mm = null, string pivot_mode = null)
            => await ToolGateway.CallAsync("rotate_elements",
                new { elementIds, angle_degrees, pivot_x_mm, pivot_y_mm, pivot_z_mm, pivot_mode });

        /// <summary>
        /// elementIds arrives as JSON text rather than an array, and r/g/b are bytes, so a channel
        /// value outside 0-255 cannot reach the gateway. The defaults 255,0,0 give red when
        /// setcolor is called without colours. The parameters are built inside a lambda, so the
        /// parsing below runs when CallWithParamsAsync invokes it, not before the call.
        /// </summary>
        [McpServerTool(Name = "revit_operate_element", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Change element visibility or graphics; restore document changes with Revit Undo. Select/hide/isolate/color elements in current view. operation: select (highlight), hide, unhide, isolate (hide everything else), setcolor (RGB override). elementIds: JSON int array e.g. '[12345, 67890]'. For setcolor: r/g/b 0-255 (default red 255,0,0). Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> OperateElement(string operation, string elementIds, byte r = 255, byte g = 0, byte b = 0)
            => await ToolGateway.CallWithParamsAsync("operate_element", () =>
            {
                // JArray.Parse throws on text that is not a JSON array, and ToObject<long[]>
                // throws when an item is not an integer. For example, '[12345, 67890]' becomes
                // {12345, 67890}, while '12345' alone or '["a"]' fails at this step.
                var ids = Newtonsoft.Json.Linq.JArray.Parse(elementIds).ToObject<long[]>();
                // The parsed array replaces the string under the same elementIds key, so the
                // command receives numbers rather than the raw text.
                return new { operation, elementIds = ids, r, g, b };
            });

        /// <summary>
        /// maxGroups goes out under the key max_groups, so renaming either side breaks the link
        /// between them. Idempotent is true because recolouring by the same parameter gives the
        /// same result.
        /// </summary>
        [McpServerTool(Name = "revit_color_elements", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false), Description("Overwrite element graphics; restore them with Revit Undo. Color-code all matching elements by parameter value. maxGroups caps response detail only; mutation summary remains complete. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> ColorElements(string category, string parameterName, int maxGroups = 100)
            => await ToolGateway.CallAsync("color_elements", new { category, parameterName, max_groups = maxGroups });

        /// <summary>
        /// value stays a string here; neither the unit suffixes nor valueType are parsed in this
        /// method, so '32 mm' is passed through exactly as typed.
        /// </summary>
        [McpServerTool(Name = "revit_set_element_parameter_values", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Replace instance parameter values; restore them with Revit Undo. Set an instance parameter on multiple elements. valueType can be auto/string/integer/double/elementId/display/internal. Plain numeric doubles use mm (all length-family specs including PipeSize/DuctSize/insulation), m2 (area), m3 (volume), and deg (angle); append an explicit Metric or Imperial unit (e.g. '32 mm', '4 in', '1.5 ft', '25000000 mm2') to override. Use valueType='display' for project-formatted strings or unmapped physical specs (Flow/Pressure/Slope), or valueType='internal' for raw Revit internal units. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> SetElementParameterValues(long[] elementIds, string parameterName, string value, string valueType = "auto")
            => await ToolGateway.CallAsync("set_element_parameter_values", new { elementIds, parameterName, value, valueType });

        /// <summary>
        /// typeIds and elementIds are both optional and are both forwarded even when both are null
        /// or both are given. Which set is used, or whether one is required, is not decided here.
        /// </summary>
        [McpServerTool(Name = "revit_set_type_parameter_values", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Replace type parameter values; restore them with Revit Undo. Set a type parameter on explicit type ids or on the types resolved from element ids. valueType can be auto/string/integer/double/elementId/display/internal. Plain numeric doubles use mm (all length-family specs including PipeSize/DuctSize/insulation), m2 (area), m3 (volume), and deg (angle); append an explicit Metric or Imperial unit (e.g. '32 mm', '4 in', '1.5 ft', '25000000 mm2') to override. Use valueType='display' for project-formatted strings or unmapped physical specs (Flow/Pressure/Slope), or valueType='internal' for raw Revit internal units. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> SetTypeParameterValues(string parameterName, string value, long[]? typeIds = null, long[]? elementIds = null, string valueType = "auto")
            => await ToolGateway.CallAsync("set_type_parameter_values", new { parameterName, value, typeIds, elementIds, valueType });

        /// <summary>
        /// Type compatibility is not checked here: typeId is sent as given together with every
        /// element id.
        /// </summary>
        [McpServerTool(Name = "revit_change_element_type", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Replace element types; restore them with Revit Undo. Change one or more elements to a target ElementType id after validating type compatibility. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> ChangeElementType(long[] elementIds, long typeId)
            => await ToolGateway.CallAsync("change_element_type", new { elementIds, typeId });

        /// <summary>
        /// worksetId defaults to null and worksetName to an empty string, and both are always sent,
        /// so a call that gives neither still reaches the gateway.
        /// </summary>
        [McpServerTool(Name = "revit_assign_elements_to_workset", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Replace element workset assignments; restore them with Revit Undo. Assign elements to a user workset by worksetId or worksetName in a workshared document. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> AssignElementsToWorkset(long[] elementIds, long? worksetId = null, string worksetName = "")
            => await ToolGateway.CallAsync("assign_elements_to_workset", new { elementIds, worksetId, worksetName });

        /// <summary>
        /// This is the only tool in this class with a block body, because it checks the server
        /// state before forwarding. The argument keys use snake_case (wall_ids, top_level,
        /// top_offset), matching the parameter names rather than the camelCase used by most sibling
        /// tools.
        /// </summary>
        [McpServerTool(Name = "revit_set_wall_top", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false), Description("Replace walls' top constraint; restore it with Revit Undo. Attach walls to a level (Top Constraint: Up to level) with an optional top_offset in mm. Use after revit_create_line_based_element, which only sets an unconnected height. Every wall is checked first: a non-wall id or a top at or below a wall's base changes nothing. Returns the stored constraint, offset and height per wall. Example: wall_ids=[1234,1235], top_level='Roof', top_offset=0. Call revit_survey_change_impact first and read back the result.")]
        public static async Task<string> SetWallTop(long[] wall_ids, string top_level, double top_offset = 0)
        {
            // BlockIfReadOnly is keyed by the command name and returns a message string when the
            // call must be refused, or null when it may go ahead.
            var refusal = ServerState.BlockIfReadOnly("set_wall_top");
            // A refusal is returned as the tool's result, so the gateway is never called and
            // nothing changes.
            if (refusal != null) return refusal;
            return await ToolGateway.CallAsync("set_wall_top", new { wall_ids, top_level, top_offset });
        }
    }
}
