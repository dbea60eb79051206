/*
 * Exposes view operations to MCP clients as stateless static tools. Each tool packs its arguments
 * into an anonymous object whose property names match the tool parameters, then forwards it with a
 * command name to ToolGateway and returns the gateway's string unchanged. Tools that change saved
 * view state, export images or drive the UI first call ServerState.BlockIfReadOnly. A non-null
 * result from that call is returned as the answer, and the gateway is never called. CreateView,
 * PlaceViewOnSheet and AnalyzeSheetLayout forward without that guard, and the class holds no
 * state, so tools can be called in any order.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace RvtMcp.Server;

/// <summary>
/// Registers the class as an MCP tool container and tags all its tools with the "view" toolset
/// name.
/// </summary>
[McpServerToolType][Toolset("view")]
public class ViewTools
{
    /// <summary>
    /// Empty strings are the defaults for level and name, so an omitted argument still reaches the
    /// gateway as an empty value. level is forwarded without a check here, whatever viewType is.
    /// </summary>
    [McpServerTool(Name="revit_create_view", ReadOnly=false, Destructive=false, Idempotent=false, OpenWorld=false), Description("Create a view (floorplan or 3d). Params: viewType ('floorplan' or '3d'), level (name, required for floorplan), name (optional).")]
    public static async Task<string> CreateView(string viewType, string level="", string name="") =>
        await ToolGateway.CallAsync("create_view", new { viewType, level, name });

    /// <summary>
    /// sheetId, xMm and yMm are nullable so that omission is forwarded as null, while 0 stays a
    /// real coordinate. This method does not enforce the both-or-neither rule for xMm and yMm.
    /// sheetName defaults to "MCP Generated Sheet" and is sent even when sheetId is given.
    /// </summary>
    [McpServerTool(Name="revit_place_view_on_sheet", ReadOnly=false, Destructive=false, Idempotent=false, OpenWorld=false), Description("Place a view on a sheet. Auto-creates sheet if sheetId omitted. Params: viewId (required), sheetId (optional), sheetNumber (optional), sheetName (optional), xMm and yMm (optional, both or neither): viewport centre in sheet paper coordinates in mm, as revit_place_schedule_on_sheet and revit_analyze_sheet_layout use. Without them the viewport goes to the fixed default point (304.8, 228.6) mm, whatever the sheet size. Returns the placed centre {u, v} in mm and placement (requested or default_point). Example: viewId=1234, sheetNumber='A101', xMm=420, yMm=297 centres the view on an A1 sheet.")]
    public static async Task<string> PlaceViewOnSheet(long viewId, long? sheetId=null, string sheetNumber="", string sheetName="MCP Generated Sheet", double? xMm=null, double? yMm=null) => await ToolGateway.CallAsync("place_view_on_sheet", new { viewId, sheetId, sheetNumber, sheetName, xMm, yMm });

    /// <summary>
    /// startViewport and maxViewports page through the viewports. For example, startViewport=100
    /// with maxViewports=100 asks for the second page of 100. Both values go through unchanged,
    /// with no cap applied in this method, and sheetNumber and sheetId are both forwarded.
    /// </summary>
    [McpServerTool(Name="revit_analyze_sheet_layout", ReadOnly=true, Destructive=false, Idempotent=true, OpenWorld=false), Description("Analyze title block and a bounded viewport page in mm. Use startViewport + maxViewports (hard max 500). box_overlaps lists at most 200 pairs; box_overlap_count and box_overlaps_truncated give the total.")]
    public static async Task<string> AnalyzeSheetLayout(string sheetNumber="", long? sheetId=null, int startViewport=0, int maxViewports=100) => await ToolGateway.CallAsync("analyze_sheet_layout", new { sheetNumber, sheetId, startViewport, maxViewports });

    /// <summary>
    /// The guard runs before anything is sent, so a refusal means no export is attempted. A null
    /// view_id goes through as null, which the description ties to the active view. The
    /// parameter-level Description on hide_markers_outside_crop documents only that argument for
    /// clients.
    /// </summary>
    [McpServerTool(Name="revit_capture_view_image", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Export the active or specified view as png/jpeg (default 1600 pixels), optionally to an absolute output_path inside %TEMP%, %LOCALAPPDATA%\\Dalnorix\\rvt-mcp\\captures\\ or a folder the user allowed (captureRoots). Returns the saved path and, when include_image=true (default) and it fits the response cap, the image inline. Use pixel_size=768 or 1024 (or image_format='jpeg') for smaller context, or include_image=false for disk-only saves. May overwrite files that Revit Undo cannot restore; back up the destination first.")]
    public static async Task<string> CaptureViewImage(string? output_path = null, long? view_id = null, int pixel_size = 1600, string image_format = "png", bool include_image = true, [Description("On a cropped view, section/elevation/callout marks wholly outside the crop are hidden for the export only (rolled back) so they do not widen the image; false keeps them.")] bool hide_markers_outside_crop = true) { var guard = ServerState.BlockIfReadOnly("capture_view_image"); if (guard != null) return guard; return await ToolGateway.CallAsync("capture_view_image", new { view_id, output_path, pixel_size, image_format, include_image, hide_markers_outside_crop }); }

    /// <summary>
    /// bounds_json is parsed inside the lambda given to CallWithParamsAsync, so parsing only
    /// happens after the guard passes. A null or blank string leaves bounds null. Any other text
    /// must be a JSON object, because JObject.Parse throws on malformed or non-object JSON. For
    /// example, {"min_x_mm":0,"min_y_mm":0,"max_x_mm":5000,"max_y_mm":3000} becomes a nested object
    /// under bounds. padding_mm is always sent, including with explicit bounds.
    /// </summary>
    [McpServerTool(Name="revit_set_view_crop", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Replace saved view crop settings; restore them with Revit Undo. Modify view crop: enabled, visible, explicit bounds_json, or fit_element_ids with padding_mm (not both). bounds_json is {\"min_x_mm\",\"min_y_mm\",\"max_x_mm\",\"max_y_mm\"}, model XY for plan views, optional min_z_mm/max_z_mm together (default: keep the crop depth); unknown keys, missing values or an empty box are refused. Params: view_id (optional, default active), enabled, visible, bounds_json, fit_element_ids, padding_mm (default 100). Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetViewCrop(long? view_id = null, bool? enabled = null, bool? visible = null, string? bounds_json = null, long[]? fit_element_ids = null, double padding_mm = 100) { var guard = ServerState.BlockIfReadOnly("set_view_crop"); if (guard != null) return guard; return await ToolGateway.CallWithParamsAsync("set_view_crop", () => { object? bounds = null; if (!string.IsNullOrWhiteSpace(bounds_json)) bounds = Newtonsoft.Json.Linq.JObject.Parse(bounds_json); return new { view_id, enabled, visible, bounds, fit_element_ids, padding_mm }; }); }

    /// <summary>
    /// scale is the denominator, so 50 means 1:50. The method applies no range check of its own; it
    /// only guards and forwards.
    /// </summary>
    [McpServerTool(Name="revit_set_view_scale", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Replace a saved view scale; restore it with Revit Undo. Set the graphical scale denominator of a view (e.g., 50 for 1:50). Params: view_id (optional, default active), scale (required, positive integer). Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetViewScale(int scale, long? view_id = null) { var guard = ServerState.BlockIfReadOnly("set_view_scale"); if (guard != null) return guard; return await ToolGateway.CallAsync("set_view_scale", new { view_id, scale }); }

    /// <summary>
    /// view_id and view_name are both forwarded, and both may be null. Although this is a UI-only
    /// command, it still passes through the read-only guard.
    /// </summary>
    [McpServerTool(Name="revit_activate_view", ReadOnly=true, Destructive=false, Idempotent=true, OpenWorld=false), Description("Set the active view in Revit UI. UI-only operation. Params: view_id OR view_name (required).")]
    public static async Task<string> ActivateView(long? view_id = null, string? view_name = null) { var guard = ServerState.BlockIfReadOnly("activate_view"); if (guard != null) return guard; return await ToolGateway.CallAsync("activate_view", new { view_id, view_name }); }

    [McpServerTool(Name="revit_show_element_in_view", ReadOnly=true, Destructive=false, Idempotent=true, OpenWorld=false), Description("Activate view, select elements, zoom to elements. UI-only. Params: element_ids (required), view_id (optional), activate_view (default true), select (default true), zoom (default true). Zooms only to elements the active view shows; the others are returned in not_visible_in_view_ids, so pass view_id of a view that shows them.")]
    public static async Task<string> ShowElementInView(long[] element_ids, long? view_id = null, bool activate_view = true, bool select = true, bool zoom = true)
    {
        // A non-null guard result is the refusal text and replaces the gateway result.
        var guard = ServerState.BlockIfReadOnly("show_element_in_view");
        if (guard != null) return guard;
        // activate_view, select and zoom default to true, so leaving them out activates, selects
        // and zooms together. element_ids is forwarded as given.
        return await ToolGateway.CallAsync("show_element_in_view", new { element_ids, view_id, activate_view, select, zoom });
    }

    [McpServerTool(Name="revit_set_view_style", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Replace a view's display style and detail level; restore them with Revit Undo. Use before revit_capture_view_image to get shaded or realistic images. display_style: wireframe|hidden_line|shaded|shaded_edges|consistent_colors|realistic; detail_level: coarse|medium|fine. View by view_id or view_name; default active view. For category visibility use revit_set_category_visibility. Example: view_name='3D Overview', display_style='shaded', detail_level='fine'. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetViewStyle(long? view_id = null, string? view_name = null, string? display_style = null, string? detail_level = null)
    {
        // Same guard pattern: a non-null result ends the call before the gateway is reached.
        var guard = ServerState.BlockIfReadOnly("set_view_style");
        if (guard != null) return guard;
        // display_style and detail_level are forwarded as raw strings without checking the listed
        // spellings. With view_id and view_name both null, the description says the active view is
        // used.
        return await ToolGateway.CallAsync("set_view_style", new { view_id, view_name, display_style, detail_level });
    }

    [McpServerTool(Name="revit_set_view_orientation", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Replace a 3D view's camera orientation; restore it with Revit Undo. The default 3D view ({3D}, or {3D - user} when workshared) only moves its temporary camera, which is not saved and has no Undo. Pass view_name or view_id; without them the active view is used. To capture the result, e.g. for turntable images, pass the returned view.view_id to revit_capture_view_image, which otherwise exports the active view. eye and target are [x,y,z] in mm; up defaults to +Z and falls back to another axis when parallel to the view direction. perspective=true toggles an isometric view to perspective (false toggles back) when Revit allows. Zooms to fit if the view is open. The default 3D view's crop box is turned off; a named view keeps its crop box unless fit=true; fit=false changes neither. Example: view_name='{3D}', eye=[-50000,-50000,30000], target=[0,0,0]. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetViewOrientation(double[] eye, double[] target, long? view_id = null, string? view_name = null, double[]? up = null, bool? perspective = null, bool? fit = null)
    {
        // Checked before the camera is touched, so a refused call leaves the view as it was.
        var guard = ServerState.BlockIfReadOnly("set_view_orientation");
        if (guard != null) return guard;
        // eye and target are forwarded without checking that each holds three values. up,
        // perspective and fit are nullable so that "omitted" stays distinct from false, which
        // matters because the description gives fit=false and an omitted fit different effects on
        // the crop box.
        return await ToolGateway.CallAsync("set_view_orientation", new { view_id, view_name, eye, target, up, perspective, fit });
    }

    [McpServerTool(Name="revit_create_camera_view", ReadOnly=false, Destructive=true, Idempotent=false, OpenWorld=false), Description("Create a perspective 3D camera view, or replace the orientation of an existing perspective view with the same name; restore it with Revit Undo. Use for eye-level or aerial perspective images with revit_capture_view_image. eye and target are [x,y,z] in mm, optional up. Far clipping is turned off unless far_clip=true. Returns the view id. Example: name='Entrance Camera', eye=[0,-30000,1700], target=[0,0,1700]. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> CreateCameraView(string name, double[] eye, double[] target, double[]? up = null, bool far_clip = false)
    {
        // Guarded like the other camera and style changes.
        var guard = ServerState.BlockIfReadOnly("create_camera_view");
        if (guard != null) return guard;
        // far_clip is not nullable, so false is always sent unless the caller asks for far
        // clipping. Example: name='Entrance Camera', eye=[0,-30000,1700], target=[0,0,1700] looks
        // along +Y at eye height.
        return await ToolGateway.CallAsync("create_camera_view", new { name, eye, target, up, far_clip });
    }
}
