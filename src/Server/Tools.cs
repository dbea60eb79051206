/*
 * Each tool method puts its arguments into an anonymous object and passes it, with a command name,
 * to the gateway, which returns the reply as a string. Lengths and coordinates are in millimetres.
 * Levels are given by name and types by id. Resolving them, and applying defaults such as the
 * first level, is left to the command. The surface and delete tools take JSON text and parse it
 * inside a callback given to CallWithParamsAsync, not before the call.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;

namespace RvtMcp.Server
{
    [McpServerToolType, Toolset("create")]
    public class CreateTools
    {
        [Description("Create a wall from two points. Params: elementType (wall is the only supported value), startX/Y, endX/Y (mm), level (name of an existing level; omitted = first level), typeId (optional; must be a wall type, any other type fails), height (mm, default 3000).")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_create_line_based_element",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        public static async Task<string> CreateLineBasedElement(
            string elementType, double startX, double startY,
            double endX, double endY, string level = "",
            long? typeId = null, double height = 3000)
        {
            // Every argument is forwarded, defaults included; checking elementType, level and
            // typeId is left to the create_line_based_element command.
            return await ToolGateway.CallAsync("create_line_based_element",
                new { elementType, startX, startY, endX, endY, level,
                      typeId, height });
        }

        [Description("Create a OneLevelBased or OneLevelBasedHosted family (door, window, furniture). typeId from revit_get_available_family_types; x/y/z are model coordinates in mm; level is a name. Hosted families require host_id of the intended local host; no host is inferred. Non-hosted families ignore host_id with a warning. Work-plane/face and other placement types are unsupported. Validates actual host and position within 1 mm before commit; returns placement_type, actual host_id and location_mm.")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_create_point_based_element",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        public static async Task<string> CreatePointBasedElement(
            long typeId, double x, double y, double z = 0,
            string level = "", long? host_id = null)
        {
            // host_id keeps its snake_case spelling on the wire, unlike the fields beside it,
            // because anonymous property names are taken from the parameter names.
            return await ToolGateway.CallAsync("create_point_based_element", new
            {
                typeId, x, y, z, level, host_id
            });
        }

        [Description("Create a surface-based element (floor, ceiling). Params: elementType, points (JSON array of {x,y} in mm, min 3), level (name of an existing level; omitted = first level), typeId (optional; must be a floor or ceiling type matching elementType). Example points: [{\"x\":0,\"y\":0},{\"x\":6000,\"y\":0},{\"x\":6000,\"y\":4000},{\"x\":0,\"y\":4000}].")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_create_surface_based_element",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        public static async Task<string> CreateSurfaceBasedElement(
            string elementType, string points, string level = "",
            long? typeId = null)
        {
            // Parsing runs inside the callback, so malformed points text throws within the gateway
            // call rather than before it.
            return await ToolGateway.CallWithParamsAsync("create_surface_based_element", () =>
            {
                // Text that is not a JSON array makes JArray.Parse throw; the items go on as
                // parsed, with their x and y values unchanged.
                var pts = JArray.Parse(points);
                // Wire shape: { elementType, points: [{x,y}], level?, typeId? }
                return new
                {
                    elementType,
                    points = pts,
                    level,
                    typeId
                };
            });
        }

        [Description("Create a level at specified elevation. Params: elevation (mm), name (optional).")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_create_level",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        public static async Task<string> CreateLevel(double elevation, string name = "")
        {
            // The elevation and optional name are forwarded as given, with no conversion here.
            return await ToolGateway.CallAsync("create_level", new
            {
                elevation,
                name
            });
        }

        [Description("Create a grid line. Params: startX/Y, endX/Y (mm), name (optional).")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_create_grid",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        public static async Task<string> CreateGrid(
            double startX, double startY,
            double endX, double endY,
            string name = "")
        {
            // Only the two end points and the name are sent; the grid takes no level argument.
            return await ToolGateway.CallAsync("create_grid", new
            {
                startX, startY, endX, endY, name
            });
        }

        [Description("Create and place a room at a point. Params: x/y (mm), level (name of an existing level; omitted = first level; no plan view of it is needed), name (optional), number (optional).")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_create_room",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        public static async Task<string> CreateRoom(
            double x, double y,
            string level = "",
            string name = "",
            string number = "")
        {
            // The optional level, name and number strings are sent even when left at their
            // defaults.
            return await ToolGateway.CallAsync("create_room", new
            {
                x, y, level, name, number
            });
        }

        [Description("Create a Revit group from two or more element ids. Optional name renames the generated group type.")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_create_group_from_elements",
            ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        public static async Task<string> CreateGroupFromElements(
            long[] elementIds,
            string name = "")
        {
            // The ids arrive already typed as long[], unlike revit_delete_element, which takes
            // them as JSON text.
            return await ToolGateway.CallAsync("create_group_from_elements",
                new { elementIds, name });
        }

    }

    [McpServerToolType, Toolset("delete")]
    public class DeleteTools
    {
        [Description("Delete elements by ID; restore them with Revit Undo in Revit (no MCP undo tool). elementIds: JSON int array e.g. '[12345, 67890]'. Fetch IDs from revit_get_selected_elements or revit_ai_element_filter first. Call revit_survey_change_impact first and read back the result.")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_delete_element",
            ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
        public static async Task<string> DeleteElement(string elementIds)
        {
            // As with the surface tool, the ids are parsed in the callback passed to
            // CallWithParamsAsync.
            return await ToolGateway.CallWithParamsAsync("delete_element", () =>
            {
                var arr = JArray.Parse(elementIds);
                // ToObject converts each item to long; a non-numeric item throws, so a partial id
                // list is never sent.
                var ids = arr.ToObject<long[]>();
                return new { elementIds = ids };
            });
        }
    }

}
