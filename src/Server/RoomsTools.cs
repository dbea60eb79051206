/*
 * Exposes room, area and space tools as MCP wrappers that forward a command name and an arguments
 * object through ToolGateway. Every argument key is renamed to snake_case, so the C# parameter
 * names are not what the command receives. Listing and boundary tools are annotated as read-only.
 * Creation, tagging and finish computation are annotated as non-idempotent writes.
 * CreateRoomSeparator alone builds its arguments lazily through CallWithParamsAsync, so its points
 * check runs inside that call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModelContextProtocol.Server;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace RvtMcp.Server
{
    [McpServerToolType, Toolset("rooms")]
    public class RoomsTools
    {
        [McpServerTool(Name = "revit_list_rooms", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("List all rooms in the model with status classification (placed, unplaced, not_enclosed) and optional level/phase filters.")]
        public static async Task<string> ListRooms(
            string levelName = "", string phaseName = "", string status = "all", bool includeParameters = false, int limit = 5000)
        {
            // An empty levelName or phaseName is sent as an empty string and status as free text;
            // limit defaults to 5000 and is not capped here.
            return await ToolGateway.CallAsync("list_rooms", new { level_name = levelName, phase_name = phaseName, status, include_parameters = includeParameters, limit });
        }

        [McpServerTool(Name = "revit_get_room_boundaries", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Report room boundary segments (points in mm) and their bounding elements.")]
        public static async Task<string> GetRoomBoundaries(long roomId, string boundaryLocation = "finish", bool includeBoundaryElements = true)
        {
            // boundaryLocation is forwarded as text with default "finish"; no allowed-value check
            // happens in this method.
            return await ToolGateway.CallAsync("get_room_boundaries", new { room_id = roomId, boundary_location = boundaryLocation, include_boundary_elements = includeBoundaryElements });
        }
        
        [McpServerTool(Name = "revit_get_room_openings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("Retrieve doors and windows belonging to a room boundary.")]
        public static async Task<string> GetRoomOpenings(long roomId, bool includeDoors = true, bool includeWindows = true)
        {
            // Both opening kinds are requested by default; setting both flags false is still
            // forwarded unchanged.
            return await ToolGateway.CallAsync("get_room_openings", new { room_id = roomId, include_doors = includeDoors, include_windows = includeWindows });
        }
        
        [McpServerTool(Name = "revit_create_room_separator", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Create room separator lines from an array of {x,y,z} points (mm).")]
        public static async Task<string> CreateRoomSeparator(object[] points, long? viewId = null, string levelName = "", bool closeLoop = false)
        {
            // points arrive as untyped objects and are passed through McpJsonInput.RequiredArray
            // under the name "points" inside the factory; viewId stays null when omitted, and
            // closeLoop defaults to false.
            return await ToolGateway.CallWithParamsAsync("create_room_separator", () => new { points = McpJsonInput.RequiredArray(points, "points"), view_id = viewId, level_name = levelName, close_loop = closeLoop });
        }

        [McpServerTool(Name = "revit_create_area", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Create an area element at specified coordinates (mm) in an area plan.")]
        public static async Task<string> CreateArea(
            double x, double y, long? areaPlanViewId = null, string areaPlanViewName = "", string areaSchemeName = "",
            string levelName = "", bool createAreaPlanIfMissing = false, string name = "", string number = "")
        {
            // x and y are plain doubles in millimetres; a plan can be identified by id, by name or
            // both, and all of them are forwarded together, with the choice among them left to the
            // command.
            return await ToolGateway.CallAsync("create_area", new { x, y, area_plan_view_id = areaPlanViewId, area_plan_view_name = areaPlanViewName, area_scheme_name = areaSchemeName, level_name = levelName, create_area_plan_if_missing = createAreaPlanIfMissing, name, number });
        }
        
        [McpServerTool(Name = "revit_create_space", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Create an MEP space element at specified coordinates (mm) on a target level.")]
        public static async Task<string> CreateSpace(
            double x, double y, string levelName = "", string phaseName = "", string name = "", string number = "")
        {
            // Only x and y are given; the space's elevation comes from the level named in
            // levelName, sent as an empty string when omitted.
            return await ToolGateway.CallAsync("create_space", new { x, y, level_name = levelName, phase_name = phaseName, name, number });
        }

        [McpServerTool(Name = "revit_list_areas", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [Description("List area elements in the model with optional scheme/level filters.")]
        public static async Task<string> ListAreas(string areaSchemeName = "", string levelName = "", string status = "all", int limit = 5000)
        {
            // Same filter shape as ListRooms, with an area scheme in place of a phase and no
            // parameter option.
            return await ToolGateway.CallAsync("list_areas", new { area_scheme_name = areaSchemeName, level_name = levelName, status, limit });
        }

        /// <summary>
        /// Annotated ReadOnly=false even though it computes a report, because output=file writes a
        /// SQLite file on the local machine.
        /// </summary>
        [McpServerTool(Name = "revit_compute_room_finishes", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Calculate room finishes and boundary materials. output=file writes relational SQLite to a local same-machine absolute path with schema and bounded preview; remote clients receive preview only.")]
        public static async Task<string> ComputeRoomFinishes(long[]? roomIds = null, string levelName = "", bool includeEmpty = true, int limit = 5000, string output = "inline")
        {
            // roomIds may be null, which is forwarded as null rather than as an empty array.
            return await ToolGateway.CallAsync("compute_room_finishes", new { room_ids = roomIds, level_name = levelName, include_empty = includeEmpty, limit, output });
        }
        
        [McpServerTool(Name = "revit_auto_create_rooms_from_walls", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Automatically generate room elements in all enclosed boundary circuits found on the target level.")]
        public static async Task<string> AutoCreateRoomsFromWalls(
            string levelName, string phaseName = "", string namePrefix = "", string numberPrefix = "",
            int startNumber = 1, bool dryRun = true, int limit = 500)
        {
            // dryRun defaults to true, so a call that omits it asks for a preview; startNumber
            // defaults to 1, and both prefixes default to empty strings.
            return await ToolGateway.CallAsync("auto_create_rooms_from_walls", new { level_name = levelName, phase_name = phaseName, name_prefix = namePrefix, number_prefix = numberPrefix, start_number = startNumber, dry_run = dryRun, limit });
        }
        
        [McpServerTool(Name = "revit_tag_all_areas", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
        [Description("Place area tags for a bounded batch of untagged areas. limit hard max 5000; response is a compact mutation summary.")]
        public static async Task<string> TagAllAreas(long? areaPlanViewId = null, string areaPlanViewName = "", bool skipExisting = true, long? tagTypeId = null, int limit = 500)
        {
            // skipExisting defaults to true; limit defaults to 500 and is forwarded unchanged,
            // leaving the hard maximum to the receiving command.
            return await ToolGateway.CallAsync("tag_all_areas", new { area_plan_view_id = areaPlanViewId, area_plan_view_name = areaPlanViewName, skip_existing = skipExisting, tag_type_id = tagTypeId, limit });
        }
    }
}
