/*
 * Adds the one model-changing geometry tool. After two guard checks, it forwards a mesh file path
 * and three flags to the create_mesh_shapes command with a caller-chosen timeout.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RvtMcp.Server;

// Mesh-shape authoring: the JSON file is the single source of truth, so
// create and recreate are the same call with different flags.
public partial class GeometryTools
{
    /// <summary>
    /// Flagged destructive and non-idempotent because replace_existing deletes earlier shapes and
    /// update_materials rewrites material colors used by other elements.
    /// </summary>
    [McpServerTool(
        Name = "revit_create_mesh_shapes",
        ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Create DirectShape elements with materials from a JSON mesh file; replace_existing deletes earlier shapes and update_materials overwrites material colors, both restorable with Revit Undo. Use for freeform massing that walls and floors cannot express; the payload is read from a local absolute .json path because it is too big for arguments. File: {materials:[{name, color:[r,g,b] 0-255, transparency 0-100, shininess 0-128?}], shapes:[{name, category: GenericModel|Mass|StructuralColumns|StructuralFraming|Roofs|Floors|Walls|Site|Entourage|Planting|Furniture|SpecialtyEquipment, material, vertices:[[x,y,z]...] in mm, faces:[[i,j,k] or [i,j,k,l]...] 0-based, CCW from outside}]}. Existing materials with the same name (any case) are reused unchanged; update_materials=true changes them for every element that uses them. Each shape becomes one DirectShape named after 'name'. Open surfaces fall back to mesh geometry; degenerate faces are skipped and counted. replace_existing deletes shapes this tool created earlier with the same names; mesh_only skips the solid attempt for huge shapes. Limits per call: 64 MB file, 500,000 faces. One transaction per file: any failure rolls back everything and names the failing shape. timeout_seconds is 1-900 (default 600). Example: file='C:/models/canopy.json', replace_existing=true. Call revit_survey_change_impact before modifying existing elements and read back the result.")]
    public static async Task<string> CreateMeshShapes(
        string file,
        bool replace_existing = false,
        bool update_materials = false,
        bool mesh_only = false,
        int timeout_seconds = 600)
    {
        // The read-only guard runs first. On a read-only server even an invalid timeout, such as
        // timeout_seconds = 0, returns only the read-only error.
        var readOnlyError = ServerState.BlockIfReadOnly("create_mesh_shapes");
        if (readOnlyError is not null)
            return readOnlyError;
        // A non-null validation result becomes the tool's answer, so an out-of-range timeout never
        // reaches the gateway.
        var timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError is not null)
            return timeoutError;
        // The parameter names are already snake_case, so the inferred keys need no renaming.
        // timeout_seconds stays out of the payload and goes to CallAsync as its third argument,
        // which the two-argument calls in the other file omit.
        return await ToolGateway.CallAsync(
            "create_mesh_shapes",
            new { file, replace_existing, update_materials, mesh_only },
            timeout_seconds);
    }
}
