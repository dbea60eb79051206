/*
 * Exposes read-only geometry queries on the building model as MCP tools. Each method copies its C#
 * parameters into an anonymous object with snake_case keys and hands it, with a fixed command
 * name, to ToolGateway, returning the gateway's string reply unchanged. No method here keeps state
 * or checks its arguments, so the ranges written in descriptions are not enforced in this file.
 * Every tool is flagged read-only, non-destructive and idempotent, which tells clients a call can
 * be repeated freely.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

[McpServerToolType, Toolset("geometry")]
public partial class GeometryTools
{
    /// <summary>
    /// The anonymous object always has a view_id member, which is null when no view is given, and
    /// include_transform defaults to false.
    /// </summary>
    [McpServerTool(
        Name = "revit_get_element_bounding_box",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get the bounding box of one or more elements, optionally relative to a view, and optionally including transform data")]
    public static async Task<string> GetElementBoundingBox(
        long[] elementIds,
        long? viewId = null,
        bool includeTransform = false)
        => await ToolGateway.CallAsync("get_element_bounding_box", new
        {
            element_ids = elementIds,
            view_id = viewId,
            include_transform = includeTransform
        });

    /// <summary>
    /// detailLevel is a free string defaulting to "Medium". sample_limit is sent even when
    /// includeSamples is false, so the receiving command decides whether the limit applies.
    /// </summary>
    [McpServerTool(
        Name = "revit_get_element_geometry",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get geometric details and optional vertex samples for one or more elements")]
    public static async Task<string> GetElementGeometry(
        long[] elementIds,
        string detailLevel = "Medium",
        bool includeSamples = false,
        int sampleLimit = 20)
        => await ToolGateway.CallAsync("get_element_geometry", new
        {
            element_ids = elementIds,
            detail_level = detailLevel,
            include_samples = includeSamples,
            sample_limit = sampleLimit
        });

    /// <summary>
    /// The strategy member uses C#'s inferred property name, so its key is the parameter name
    /// itself while the ids are renamed to element_id_1 and element_id_2. Renaming that parameter
    /// would change the key that is sent.
    /// </summary>
    [McpServerTool(
        Name = "revit_measure_distance_between_elements",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Measure shortest distance between two elements based on bounding boxes, element locations, or bounding box pre-filter")]
    public static async Task<string> MeasureDistanceBetweenElements(
        long elementId1,
        long elementId2,
        string strategy = "bbox")
        => await ToolGateway.CallAsync("measure_distance_between_elements", new
        {
            element_id_1 = elementId1,
            element_id_2 = elementId2,
            strategy
        });

    /// <summary>
    /// The 1-10000 and 1-500 limits exist only as description text, so maxPairs = 50000 reaches the
    /// gateway as 50000. The per-parameter Description attributes are what clients see for each
    /// argument.
    /// </summary>
    [McpServerTool(
        Name = "revit_clash_detection",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Detect clashes between elements of category A and category B (maxPairs 1-10000, maxResults 1-500). Scope with viewId per floor/view on large models when pairs exceed 10000. Do not retry on 60s timeout; Revit may still be running the command.")]
    public static async Task<string> ClashDetection(
        string[] categoriesA,
        string[] categoriesB,
        long? viewId = null,
        string strategy = "bbox_then_solid",
        [Description("Maximum element pairs to test (1-10000, default 1000; hard max 10000). Scope by viewId if total pairs exceed 10000.")] int maxPairs = 1000,
        [Description("Maximum clash results to return (1-500, default 100; hard max 500).")] int maxResults = 100)
        => await ToolGateway.CallAsync("clash_detection", new
        {
            categories_a = categoriesA,
            categories_b = categoriesB,
            view_id = viewId,
            strategy,
            max_pairs = maxPairs,
            max_results = maxResults
        });

    /// <summary>
    /// The direction is forwarded exactly as given, with no normalisation. x, y, z and categories
    /// keep their parameter names as keys, and only the direction components gain the dir_ prefix.
    /// </summary>
    [McpServerTool(
        Name = "revit_raycast_from_point",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Cast a ray from a 3D origin point in a given direction to find the nearest element hit within a 3D view")]
    public static async Task<string> RaycastFromPoint(
        double x,
        double y,
        double z,
        double dirX,
        double dirY,
        double dirZ,
        long view3dId,
        string[]? categories = null,
        double maxDistance = 100000.0)
        => await ToolGateway.CallAsync("raycast_from_point", new
        {
            x,
            y,
            z,
            dir_x = dirX,
            dir_y = dirY,
            dir_z = dirZ,
            view_3d_id = view3dId,
            categories,
            max_distance = maxDistance
        });

    /// <summary>
    /// Unlike its neighbours, this tool passes a factory to CallWithParamsAsync. The parameter
    /// object, including the McpJsonInput.OptionalObject conversion of the loosely typed volume
    /// argument, is built when the gateway invokes the delegate, not before the call. match
    /// defaults to "intersects" and limit to 200.
    /// </summary>
    [McpServerTool(
        Name = "revit_find_elements_in_volume",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Find elements inside or intersecting an axis-aligned 3D volume or a room's bounding box")]
    public static async Task<string> FindElementsInVolume(object? volume = null, long? roomId = null, string[]? categories = null, long? viewId = null, string match = "intersects", int limit = 200)
        => await ToolGateway.CallWithParamsAsync("find_elements_in_volume", () => new
        {
            volume = McpJsonInput.OptionalObject(volume, "volume"),
            room_id = roomId,
            categories,
            view_id = viewId,
            match,
            limit
        });

    /// <summary>
    /// The volume tool and the area tool send the same two keys and differ only in command name.
    /// detailLevel is passed through untouched.
    /// </summary>
    [McpServerTool(
        Name = "revit_compute_element_volume",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Compute the geometric solid volume of one or more elements in cubic meters (m3)")]
    public static async Task<string> ComputeElementVolume(
        long[] elementIds,
        string detailLevel = "Medium")
        => await ToolGateway.CallAsync("compute_element_volume", new
        {
            element_ids = elementIds,
            detail_level = detailLevel
        });

    [McpServerTool(
        Name = "revit_compute_element_area",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Compute the total face area of one or more elements in square meters (m2)")]
    public static async Task<string> ComputeElementArea(
        long[] elementIds,
        string detailLevel = "Medium")
        => await ToolGateway.CallAsync("compute_element_area", new
        {
            element_ids = elementIds,
            detail_level = detailLevel
        });

    /// <summary>
    /// faceIndex is nullable so that an omitted index stays distinct from 0. A null value travels
    /// as face_index and, per the description, selects the face nearest the point, while 0 names
    /// the first solid face.
    /// </summary>
    [McpServerTool(
        Name = "revit_project_point_onto_face",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Project a 3D point onto a face of a Revit element: the face given by faceIndex, or the face nearest to the point when faceIndex is omitted.")]
    public static async Task<string> ProjectPointOntoFace(
        long elementId,
        double x,
        double y,
        double z,
        [Description("0-based index among the element's solid faces; omit to use the face nearest to the point.")] int? faceIndex = null,
        string detailLevel = "Medium")
        => await ToolGateway.CallAsync("project_point_onto_face", new
        {
            element_id = elementId,
            x,
            y,
            z,
            face_index = faceIndex,
            detail_level = detailLevel
        });

    /// <summary>
    /// Takes one category rather than two lists, since pairs are formed within that single
    /// category. Caps default to 1000 pairs and 100 results.
    /// </summary>
    [McpServerTool(
        Name = "revit_find_overlapping_elements",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Find potentially overlapping elements of the same category using bounding box intersection analysis (maxPairs 1-10000, maxResults 1-500). Scope with viewId on large models.")]
    public static async Task<string> FindOverlappingElements(
        string category,
        long? viewId = null,
        [Description("Maximum element pairs to test (1-10000, default 1000; hard max 10000). Scope by viewId on large models.")] int maxPairs = 1000,
        [Description("Maximum overlapping results to return (1-500, default 100; hard max 500).")] int maxResults = 100)
        => await ToolGateway.CallAsync("find_overlapping_elements", new
        {
            category,
            view_id = viewId,
            max_pairs = maxPairs,
            max_results = maxResults
        });

    /// <summary>
    /// strategy is a plain string defaulting to "solid_then_bbox". An unrecognised value is
    /// forwarded as is and judged by the receiver.
    /// </summary>
    [McpServerTool(
        Name = "revit_get_element_centroid",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Compute the geometric centroid of one or more elements")]
    public static async Task<string> GetElementCentroid(
        long[] elementIds,
        string strategy = "solid_then_bbox")
        => await ToolGateway.CallAsync("get_element_centroid", new
        {
            element_ids = elementIds,
            strategy
        });

    /// <summary>
    /// All three selectors may be null together, which leaves limit (default 200) as the only bound
    /// sent.
    /// </summary>
    [McpServerTool(
        Name = "revit_analyze_geometry_complexity",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Infer geometry complexity based on solid/face count and complexity metrics")]
    public static async Task<string> AnalyzeGeometryComplexity(
        long[]? elementIds = null,
        string[]? categories = null,
        long? viewId = null,
        string detailLevel = "Medium",
        int limit = 200)
        => await ToolGateway.CallAsync("analyze_geometry_complexity", new
        {
            element_ids = elementIds,
            categories,
            view_id = viewId,
            detail_level = detailLevel,
            limit
        });
}
