/*
 * Exposes material reading, creation, editing, assignment and takeoff as MCP tools; each method
 * forwards its arguments under snake_case names to ToolGateway.CallAsync and returns the reply
 * string as is. Most calls target a material either by a nullable id or by a name that defaults to
 * empty. Both are always sent, so choosing between them happens outside this class. The editing
 * tools are annotated Destructive, and their descriptions ask for a change-impact survey first,
 * but nothing here enforces that order.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace RvtMcp.Server;

/// <summary>
/// Material management tools, including material takeoff.
/// </summary>
[McpServerToolType]
[Toolset("materials")]
public class MaterialsTools
{
    // ── Material reads ─────────────────────────────────────────────

    [McpServerTool(Name = "revit_list_materials", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List and filter materials in the active document")]
    public static async Task<string> ListMaterials(
        string namePattern = "",
        string classFilter = "",
        bool includeAssets = true,
        bool includeUseCount = false,
        int limit = 1000)
    {
        // Use counts are requested only when includeUseCount is set, and limit defaults to 1000.
        // An omitted namePattern or classFilter is sent as an empty string.
        return await ToolGateway.CallAsync("list_materials",
            new { name_pattern = namePattern, class_filter = classFilter, include_assets = includeAssets, include_use_count = includeUseCount, limit });
    }

    /// <summary>
    /// Either materialId or materialName identifies the material. Both go out even when only one is
    /// set: an unset id as null and an unset name as empty.
    /// </summary>
    [McpServerTool(Name = "revit_get_material_properties", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get detailed properties of a material by ID or name")]
    public static async Task<string> GetMaterialProperties(
        long? materialId = null,
        string materialName = "",
        bool includeAssets = true,
        bool includeParameters = true)
    {
        return await ToolGateway.CallAsync("get_material_properties",
            new { material_id = materialId, material_name = materialName, include_assets = includeAssets, include_parameters = includeParameters });
    }

    // ── Material writes ────────────────────────────────────────────

    [McpServerTool(Name = "revit_create_material", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Create a new material with optional graphics parameters")]
    public static async Task<string> CreateMaterial(
        string name,
        string materialClass = "",
        string materialCategory = "",
        int? red = null,
        int? green = null,
        int? blue = null,
        int? transparency = null)
    {
        // Only name is required. red, green, blue and transparency stay null when omitted and are
        // passed without range checks, so any int value reaches the command.
        return await ToolGateway.CallAsync("create_material",
            new { name, material_class = materialClass, material_category = materialCategory, red, green, blue, transparency });
    }

    /// <summary>
    /// The source can be given by id or by name, as in the property read; newName is the only
    /// required argument.
    /// </summary>
    [McpServerTool(Name = "revit_duplicate_material", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Duplicate an existing material with a new name")]
    public static async Task<string> DuplicateMaterial(
        string newName,
        long? sourceMaterialId = null,
        string sourceMaterialName = "")
    {
        return await ToolGateway.CallAsync("duplicate_material",
            new { new_name = newName, source_material_id = sourceMaterialId, source_material_name = sourceMaterialName });
    }

    /// <summary>
    /// Every appearance field is nullable and defaults to null, so omitted fields go out as null
    /// rather than as zero or false. The four pattern ids are passed through as given.
    /// </summary>
    [McpServerTool(Name = "revit_set_material_appearance", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace material graphics; restore them with Revit Undo. Set shading, transparency, and pattern assets for a material. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetMaterialAppearance(
        long? materialId = null,
        string materialName = "",
        int? red = null,
        int? green = null,
        int? blue = null,
        int? transparency = null,
        int? shininess = null,
        int? smoothness = null,
        bool? useRenderAppearanceForShading = null,
        long? surfaceForegroundPatternId = null,
        long? surfaceBackgroundPatternId = null,
        long? cutForegroundPatternId = null,
        long? cutBackgroundPatternId = null)
    {
        // useRenderAppearanceForShading is a nullable bool, so null, true and false are three
        // distinct values in the payload.
        return await ToolGateway.CallAsync("set_material_appearance",
            new { material_id = materialId, material_name = materialName, red, green, blue, transparency, shininess, smoothness,
                  use_render_appearance_for_shading = useRenderAppearanceForShading,
                  surface_foreground_pattern_id = surfaceForegroundPatternId,
                  surface_background_pattern_id = surfaceBackgroundPatternId,
                  cut_foreground_pattern_id = cutForegroundPatternId,
                  cut_background_pattern_id = cutBackgroundPatternId });
    }

    /// <summary>
    /// Identity fields are nullable strings that default to null, unlike materialName's empty
    /// default. An omitted field is therefore sent as null, while an explicit empty string is sent
    /// as empty.
    /// </summary>
    [McpServerTool(Name = "revit_set_material_identity", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace material identity values; restore them with Revit Undo. Set identity parameters for a material. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetMaterialIdentity(
        long? materialId = null,
        string materialName = "",
        string? manufacturer = null,
        string? model = null,
        string? cost = null,
        string? keynote = null,
        string? mark = null,
        string? url = null,
        string? materialClass = null,
        string? materialCategory = null)
    {
        return await ToolGateway.CallAsync("set_material_identity",
            new { material_id = materialId, material_name = materialName, manufacturer, model, cost, keynote, mark, url,
                  material_class = materialClass, material_category = materialCategory });
    }

    /// <summary>
    /// The units are fixed by the names: density in kg/m³ and Young's and shear modulus in MPa,
    /// with Poisson's ratio unitless. structuralClass defaults to generic and assetName to empty.
    /// </summary>
    [McpServerTool(Name = "revit_set_material_structural_asset", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace material structural properties; restore them with Revit Undo. Set or create a structural physical property asset for a material. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetMaterialStructuralAsset(
        long? materialId = null,
        string materialName = "",
        string assetName = "",
        string structuralClass = "generic",
        double? densityKgPerM3 = null,
        double? youngModulusMpa = null,
        double? poissonRatio = null,
        double? shearModulusMpa = null)
    {
        return await ToolGateway.CallAsync("set_material_structural_asset",
            new { material_id = materialId, material_name = materialName, asset_name = assetName, structural_class = structuralClass,
                  density_kg_per_m3 = densityKgPerM3, young_modulus_mpa = youngModulusMpa, poisson_ratio = poissonRatio,
                  shear_modulus_mpa = shearModulusMpa });
    }

    /// <summary>
    /// The units follow the names: conductivity in W/(m·K), specific heat in J/(kg·K) and density
    /// in kg/m³. Emissivity and permeability carry no unit in their names.
    /// </summary>
    [McpServerTool(Name = "revit_set_material_thermal_asset", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace material thermal properties; restore them with Revit Undo. Set or create a thermal property asset for a material. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> SetMaterialThermalAsset(
        long? materialId = null,
        string materialName = "",
        string assetName = "",
        double? conductivityWPerMK = null,
        double? specificHeatJPerKgK = null,
        double? emissivity = null,
        double? permeability = null,
        double? densityKgPerM3 = null)
    {
        return await ToolGateway.CallAsync("set_material_thermal_asset",
            new { material_id = materialId, material_name = materialName, asset_name = assetName,
                  conductivity_w_per_m_k = conductivityWPerMK, specific_heat_j_per_kg_k = specificHeatJPerKgK,
                  emissivity, permeability, density_kg_per_m3 = densityKgPerM3 });
    }

    /// <summary>
    /// elementIds is required and is sent as a whole array, so one call can cover many elements.
    /// allowTypeMutation defaults to false, duplicateTypeName to empty, and a null
    /// compoundLayerIndex is sent as null.
    /// </summary>
    [McpServerTool(Name = "revit_assign_material_to_element", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Replace element or type material assignments; restore them with Revit Undo. Assign a material to one or more elements, optionally specifying parameter name or compound layer index. Call revit_survey_change_impact first and read back the result.")]
    public static async Task<string> AssignMaterialToElement(
        long[] elementIds,
        long? materialId = null,
        string materialName = "",
        string parameterName = "",
        int? compoundLayerIndex = null,
        bool allowTypeMutation = false,
        string duplicateTypeName = "")
    {
        return await ToolGateway.CallAsync("assign_material_to_element",
            new { element_ids = elementIds, material_id = materialId, material_name = materialName, parameter_name = parameterName,
                  compound_layer_index = compoundLayerIndex, allow_type_mutation = allowTypeMutation,
                  duplicate_type_name = duplicateTypeName });
    }

    // ── Material Takeoff ───────────────────────────────────────────

    [McpServerTool(Name = "revit_get_material_takeoff", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Calculate material takeoff. output=file writes SQLite to a local same-machine absolute path with schema and bounded preview; remote clients receive preview only.")]
    public static async Task<string> GetMaterialTakeoff(
        string categoryFilter = "",
        string materialNamePattern = "",
        bool includeElements = false,
        int elementLimit = 100,
        string output = "inline")
    {
        // The tool is annotated ReadOnly=false and Idempotent=false because, per the description,
        // output=file writes a SQLite file. output defaults to inline and elementLimit to 100, and
        // element rows are requested only when includeElements is true.
        return await ToolGateway.CallAsync("get_material_takeoff",
            new { category_filter = categoryFilter, material_name_pattern = materialNamePattern,
                  include_elements = includeElements, element_limit = elementLimit, output });
    }
}
