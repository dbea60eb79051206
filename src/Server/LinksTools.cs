/*
 * Exposes linked-model, CAD and shared-coordinate operations as MCP tools, each a static method
 * that does no work of its own but hands a command name and an anonymous argument object to
 * ToolGateway.CallAsync and returns its string unchanged. The C# parameters are camelCase while
 * the anonymous object's members are snake_case, so the member name, not the parameter name, is
 * what reaches the gateway. Only the two link-loading calls validate and pass a timeout first.
 * Every other method forwards its arguments without checks of its own.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace RvtMcp.Server;

/// <summary>
/// The attributes on each method set the MCP tool name and its annotation hints; ReadOnly,
/// Destructive, Idempotent and OpenWorld are advisory flags that clients see, not checks applied
/// anywhere in this class.
/// </summary>
[McpServerToolType]
[Toolset("links")]
public class LinksTools
{
    /// <summary>
    /// Both flags default to true, so a bare call asks for instances and for unloaded links as well
    /// as loaded ones.
    /// </summary>
    [McpServerTool(Name = "revit_list_linked_models", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List external Revit linked models and instances.")]
    public static async Task<string> ListLinkedModels(bool includeInstances = true, bool includeUnloaded = true)
    {
        return await ToolGateway.CallAsync("list_linked_models", new { include_instances = includeInstances, include_unloaded = includeUnloaded });
    }

    /// <summary>
    /// Imports and links are both requested unless the caller turns one of the flags off.
    /// </summary>
    [McpServerTool(Name = "revit_list_linked_cad", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List imported or linked CAD files in the model.")]
    public static async Task<string> ListLinkedCad(bool includeImports = true, bool includeLinks = true)
    {
        return await ToolGateway.CallAsync("list_linked_cad", new { include_imports = includeImports, include_links = includeLinks });
    }

    /// <summary>
    /// Idempotent=false tells clients that repeating the call is not a no-op. With viewId left
    /// null, the payload names no view, and link=false asks for an import rather than a link.
    /// </summary>
    [McpServerTool(Name = "revit_import_cad_to_view", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Import or link a CAD drawing (.dwg, .dxf) into a specific view.")]
    public static async Task<string> ImportCadToView(
        string path,
        long? viewId = null,
        bool link = false,
        string placement = "origin",
        string unit = "default",
        bool thisViewOnly = true,
        bool visibleLayersOnly = true)
    {
        // path, link, placement and unit use member shorthand, so their payload names follow the
        // C# parameter names; renaming one of those parameters renames the argument sent.
        return await ToolGateway.CallAsync("import_cad_to_view", new
        {
            path, view_id = viewId, link, placement, unit, this_view_only = thisViewOnly, visible_layers_only = visibleLayersOnly
        });
    }

    /// <summary>
    /// The wait defaults to 600 seconds because, per the description, linking a large model can run
    /// past 60 seconds.
    /// </summary>
    [McpServerTool(Name = "revit_link_revit_model", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Link a Revit model (.rvt) into the project. timeout_seconds: plugin wait 1-900s, default 600 - linking a large model can exceed 60s.")]
    public static async Task<string> LinkRevitModel(
        string path,
        string placement = "origin",
        bool relative = false,
        bool reuseExistingType = false,
        int timeout_seconds = 600)
    {
        // A non-null result is an error message that is returned as the tool's reply, so a
        // rejected timeout never reaches the gateway.
        string? timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError != null) return timeoutError;
        // timeoutSeconds is passed only here and in ReloadLink; the other tools get whatever wait
        // CallAsync uses by default.
        return await ToolGateway.CallAsync(
            "link_revit_model",
            new { path, placement, relative, reuse_existing_type = reuseExistingType },
            timeoutSeconds: timeout_seconds);
    }

    /// <summary>
    /// Both ids are optional and neither is checked here, so a call with both null is still
    /// forwarded. scope defaults to all_users.
    /// </summary>
    [McpServerTool(Name = "revit_unload_link", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Unload a Revit link outside a document transaction; Revit Undo may not restore this, so save a model backup first. Target by linkTypeId or linkInstanceId. Call revit_survey_change_impact on affected host elements first and read back the result.")]
    public static async Task<string> UnloadLink(long? linkTypeId = null, long? linkInstanceId = null, string scope = "all_users")
    {
        return await ToolGateway.CallAsync("unload_link", new { link_type_id = linkTypeId, link_instance_id = linkInstanceId, scope });
    }

    [McpServerTool(Name = "revit_reload_link", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Reload a Revit link outside a document transaction; Revit Undo may not restore this, so save a model backup first. Target by linkTypeId or linkInstanceId. timeout_seconds: plugin wait 1-900s, default 600 - reloading a large link can exceed 60s. Call revit_survey_change_impact on affected host elements first and read back the result.")]
    public static async Task<string> ReloadLink(long? linkTypeId = null, long? linkInstanceId = null, int timeout_seconds = 600)
    {
        // This is the same guard as in LinkRevitModel: a validation message, when present,
        // replaces the call entirely.
        string? timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError != null) return timeoutError;
        return await ToolGateway.CallAsync("reload_link", new { link_type_id = linkTypeId, link_instance_id = linkInstanceId }, timeoutSeconds: timeout_seconds);
    }

    /// <summary>
    /// category defaults to empty and limit to 500. Bounding boxes are requested only when
    /// includeBoundingBox is set.
    /// </summary>
    [McpServerTool(Name = "revit_get_link_elements", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Retrieve elements from a Revit link instance document.")]
    public static async Task<string> GetLinkElements(
        long linkInstanceId,
        string category = "",
        int limit = 500,
        bool includeBoundingBox = false)
    {
        return await ToolGateway.CallAsync("get_link_elements", new { link_instance_id = linkInstanceId, category, limit, include_bounding_box = includeBoundingBox });
    }

    [McpServerTool(Name = "revit_get_project_coordinate_system", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Read the complete project coordinate setup: immutable Internal Origin, Project Base Point, Survey Point, active and named Project Locations, coordinates under each location, angle to True North, and geographic site data. Lengths are returned in mm; angles and latitude/longitude in degrees.")]
    public static async Task<string> GetProjectCoordinateSystem()
    {
        // Sends an empty anonymous object as arguments, unlike DetectFirmProfile, which calls
        // CallAsync with the command name alone.
        return await ToolGateway.CallAsync("get_project_coordinate_system", new { });
    }

    /// <summary>
    /// This returns the linked Project Location ids that PublishCoordinatesToLink takes as
    /// linkedProjectLocationId, so this call comes first in that sequence.
    /// </summary>
    [McpServerTool(Name = "revit_get_link_coordinate_system", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Inspect a Revit or CAD link's instance and total transforms and map its origins into host internal/shared coordinates. For a loaded Revit link, also returns its Internal Origin, Project Base Point, Survey Point, and all linked Project Locations with ids. Use the returned Project Location id as linkedProjectLocationId for revit_publish_coordinates_to_link.")]
    public static async Task<string> GetLinkCoordinateSystem(long linkInstanceId)
    {
        return await ToolGateway.CallAsync(
            "get_link_coordinate_system",
            new { link_instance_id = linkInstanceId });
    }

    [McpServerTool(Name = "revit_acquire_coordinates_from_link", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace host shared coordinates; restore them with Revit Undo. Acquire shared coordinates from a Revit link or linked CAD instance into the host project. Requires confirm=true and modifies the host shared-coordinate system. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> AcquireCoordinatesFromLink(
        long linkInstanceId,
        bool confirm = false)
    {
        // confirm defaults to false, so a call that omits it sends confirm=false; the description
        // says true is needed before host coordinates change.
        return await ToolGateway.CallAsync(
            "acquire_coordinates_from_link",
            new { link_instance_id = linkInstanceId, confirm });
    }

    [McpServerTool(Name = "revit_publish_coordinates_to_link", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Publish host shared coordinates into a loaded Revit link, modifying the linked model; back up that model first because restoring its prior file may be required. Call revit_get_link_coordinate_system first to discover linkedProjectLocationId; omit it to target the linked active Project Location. Requires confirm=true. CAD links are not supported. Call revit_survey_change_impact on affected host elements first and read back the result.")]
    public static async Task<string> PublishCoordinatesToLink(
        long linkInstanceId,
        long? linkedProjectLocationId = null,
        bool confirm = false)
    {
        // A null linkedProjectLocationId is forwarded as null, which per the description targets
        // the link's active Project Location. As in AcquireCoordinatesFromLink, confirm defaults
        // to false.
        return await ToolGateway.CallAsync(
            "publish_coordinates_to_link",
            new { link_instance_id = linkInstanceId, linked_project_location_id = linkedProjectLocationId, confirm });
    }

    [McpServerTool(Name = "revit_set_project_base_point", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace base point or survey point values; restore them with Revit Undo. Set project base point or survey point parameters. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetProjectBasePoint(
        double eastWest,
        double northSouth,
        double elevation = 0,
        double angleToTrueNorth = 0,
        string pointKind = "project_base_point",
        bool dryRun = false)
    {
        // elevation and angleToTrueNorth default to 0, so omitting them sends zeros rather than
        // leaving them out. pointKind selects the project base point by default.
        return await ToolGateway.CallAsync("set_project_base_point", new
        {
            east_west = eastWest, north_south = northSouth, elevation, angle_to_true_north = angleToTrueNorth, point_kind = pointKind, dry_run = dryRun
        });
    }
}
