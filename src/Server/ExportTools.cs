/*
 * Exposes the host's export and print-setting commands as MCP tools. Each one forwards its
 * arguments to ToolGateway.CallAsync under a command name equal to the tool name without its
 * revit_ prefix. The camelCase C# parameters are renamed to snake_case keys in an anonymous
 * object, so outputFolder arrives as output_folder and viewIds as view_ids. Only the IFC and FBX
 * exports take a timeout, validate it locally and pass it on; the others call CallAsync without
 * one. Defaults such as null id lists and empty names are sent as they are, not resolved here.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace RvtMcp.Server;

[McpServerToolType, Toolset("export")]
public class ExportTools
{
    /// <summary>
    /// output is forwarded with no check that it is inline or file. When the client omits it, the
    /// string inline is sent.
    /// </summary>
    [McpServerTool(Name = "revit_export_room_data", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Export all rooms. output=inline returns DTO data; output=file writes SQLite to a local same-machine absolute path with schema and bounded preview. Remote clients can use preview but cannot read the local file.")]
    public static async Task<string> ExportRoomData(string output = "inline") =>
        await ToolGateway.CallAsync("export_room_data", new { output });

    /// <summary>
    /// A null viewIds goes out as a null view_ids, and the empty fileName default as an empty
    /// file_name. This method substitutes no active view and no generated name, and it does not
    /// check that outputFolder exists or is absolute.
    /// </summary>
    [McpServerTool(Name = "revit_export_pdf", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export sheets or views to PDF. outputFolder must be an existing absolute path. viewIds defaults to the active view. combine=true produces one combined PDF. Do not retry on 60s timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportPdf(
        string outputFolder,
        long[]? viewIds = null,
        bool combine = false,
        string fileName = "") =>
        await ToolGateway.CallAsync("export_pdf", new { output_folder = outputFolder, view_ids = viewIds, combine, file_name = fileName });

    /// <summary>
    /// An empty settingsName is forwarded as an empty settings_name, not omitted. Renaming a key
    /// here would change what the command receives even though the C# signature stays the same.
    /// </summary>
    [McpServerTool(Name = "revit_export_dwg", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export sheets or views to AutoCAD DWG. outputFolder must be an existing absolute path. viewIds defaults to the active view. settingsName optionally selects a saved ExportDWGSettings. Do not retry on 60s timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportDwg(
        string outputFolder,
        long[]? viewIds = null,
        string settingsName = "",
        string fileNamePrefix = "") =>
        await ToolGateway.CallAsync("export_dwg", new { output_folder = outputFolder, view_ids = viewIds, settings_name = settingsName, file_name_prefix = fileNamePrefix });

    /// <summary>
    /// seedFile and fileNamePrefix default to empty strings and are sent that way. No check is made
    /// here that a given seed path exists or ends in .dgn.
    /// </summary>
    [McpServerTool(Name = "revit_export_dgn", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export sheets or views to MicroStation DGN. outputFolder must be an existing absolute path. viewIds defaults to the active view. seedFile optionally supplies an existing absolute .dgn seed path; omitted uses Revit defaults, which may require a configured seed. Do not retry on 60s timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportDgn(
        string outputFolder,
        long[]? viewIds = null,
        string fileNamePrefix = "",
        string seedFile = "") =>
        await ToolGateway.CallAsync("export_dgn", new { output_folder = outputFolder, view_ids = viewIds, file_name_prefix = fileNamePrefix, seed_file = seedFile });

    /// <summary>
    /// useDwfx travels as use_dwfx. With the default false the same call is forwarded, only with
    /// that flag unset.
    /// </summary>
    [McpServerTool(Name = "revit_export_dwf", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export sheets or views to Autodesk DWF/DWFx. outputFolder must be an existing absolute path. viewIds defaults to the active view. useDwfx=true exports DWFx. Do not retry on 60s timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportDwf(
        string outputFolder,
        long[]? viewIds = null,
        string fileName = "",
        bool useDwfx = false) =>
        await ToolGateway.CallAsync("export_dwf", new { output_folder = outputFolder, view_ids = viewIds, file_name = fileName, use_dwfx = useDwfx });

    /// <summary>
    /// ifcVersion is a free string, forwarded without comparing it to IFC2x3, IFC4 or default.
    /// fileName has no default, so the client must always supply it.
    /// </summary>
    [McpServerTool(Name = "revit_export_ifc", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export the model to IFC. outputFolder must be an existing absolute path. ifcVersion: IFC2x3|IFC4|default. timeout_seconds: plugin wait 1-900s, default 600; a large model export can exceed 60s. Do not retry after a timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportIfc(
        string outputFolder,
        string fileName,
        string ifcVersion = "default",
        int timeout_seconds = 600)
    {
        // Validation comes before the call, so an out-of-range timeout returns its error text and
        // nothing is forwarded to the host.
        var timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError is not null) return timeoutError;
        // timeout_seconds is given to CallAsync separately and is not part of the payload, which
        // holds only output_folder, file_name and ifc_version.
        return await ToolGateway.CallAsync("export_ifc", new { output_folder = outputFolder, file_name = fileName, ifc_version = ifcVersion }, timeout_seconds);
    }

    /// <summary>
    /// A null exportScopeViewId is forwarded as a null export_scope_view_id; no view is chosen here
    /// when it is absent.
    /// </summary>
    [McpServerTool(Name = "revit_export_nwc", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export the model to Navisworks NWC. outputFolder must be an existing absolute path. Optional exportScopeViewId scopes the export to one view. Requires the Navisworks NWC exporter add-in installed. Do not retry on 60s timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportNwc(string outputFolder, string fileName, long? exportScopeViewId = null) =>
        await ToolGateway.CallAsync("export_nwc", new { output_folder = outputFolder, file_name = fileName, export_scope_view_id = exportScopeViewId });

    /// <summary>
    /// viewId stays null unless supplied. Whether the view is 3D is not checked in this method.
    /// </summary>
    [McpServerTool(Name = "revit_export_fbx", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export a 3D view to Autodesk FBX. outputFolder must be an existing absolute path. viewId must reference a 3D view (defaults to the active view, which must be 3D). timeout_seconds: plugin wait 1-900s, default 600; FBX of a full model can take minutes. Do not retry after a timeout; Revit may still be exporting. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportFbx(
        string outputFolder,
        string fileName,
        long? viewId = null,
        int timeout_seconds = 600)
    {
        // Same gate as the IFC export. A timeout that fails validation ends the tool call here
        // with the returned message.
        var timeoutError = ToolGateway.ValidateTimeoutSeconds(timeout_seconds);
        if (timeoutError is not null) return timeoutError;
        // The FBX payload carries view_id but not the timeout, which goes to CallAsync as its own
        // argument.
        return await ToolGateway.CallAsync("export_fbx", new { output_folder = outputFolder, file_name = fileName, view_id = viewId }, timeout_seconds);
    }

    /// <summary>
    /// Only output_folder and file_name are sent. No room, space or energy setting is checked
    /// before forwarding.
    /// </summary>
    [McpServerTool(Name = "revit_export_gbxml", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export the model's energy analytical data to gbXML. outputFolder must be an existing absolute path. Requires rooms/spaces with energy settings. Do not retry on 60s timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportGbxml(string outputFolder, string fileName) =>
        await ToolGateway.CallAsync("export_gbxml", new { output_folder = outputFolder, file_name = fileName });

    /// <summary>
    /// pixelSize is forwarded without a range check. The default 2048 is sent when the client omits
    /// it. imageFormat is not compared with outputPath's extension, so a .png path with jpeg goes
    /// through unchanged.
    /// </summary>
    [McpServerTool(Name = "revit_export_image", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export a view to a raster image. outputPath is an absolute file path (.png/.jpg). viewId defaults to the active view. pixelSize sets the longer dimension. imageFormat: png|jpeg. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportImage(
        string outputPath,
        long? viewId = null,
        int pixelSize = 2048,
        string imageFormat = "png") =>
        await ToolGateway.CallAsync("export_image", new { output_path = outputPath, view_id = viewId, pixel_size = pixelSize, image_format = imageFormat });

    /// <summary>
    /// Both scheduleId and scheduleName are always sent, even when only one is given. This method
    /// picks neither and does not reject a call where both are empty. delimiter defaults to a
    /// single comma.
    /// </summary>
    [McpServerTool(Name = "revit_export_schedule_csv", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export a Revit schedule's data to a delimited text/CSV file. outputPath is an absolute file path. Identify the schedule by scheduleId or scheduleName. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportScheduleCsv(
        string outputPath,
        long? scheduleId = null,
        string scheduleName = "",
        string delimiter = ",") =>
        await ToolGateway.CallAsync("export_schedule_csv", new { output_path = outputPath, schedule_id = scheduleId, schedule_name = scheduleName, delimiter });

    /// <summary>
    /// A null parameterNames is forwarded as a null parameter_names rather than replaced with a
    /// list here. format is sent without checking it is json or csv.
    /// </summary>
    [McpServerTool(Name = "revit_export_elements_data", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export element parameter data for a category to a JSON or CSV file. outputPath is an absolute file path. parameterNames defaults to a common set. format: json|csv. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> ExportElementsData(string category, string outputPath, string[]? parameterNames = null, string format = "json") =>
        await ToolGateway.CallAsync("export_elements_data", new { category, output_path = outputPath, parameter_names = parameterNames, format });

    /// <summary>
    /// A null sheetIds and an empty sheetNumberFilter are both forwarded as given. format is
    /// required but not checked against pdf or dwg in this method.
    /// </summary>
    [McpServerTool(Name = "revit_batch_export_sheets", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Export many sheets at once to PDF or DWG. outputFolder must be an existing absolute path. format: pdf|dwg. sheetIds defaults to ALL sheets; sheetNumberFilter narrows by sheet-number substring. Do not retry on 60s timeout; Revit may still be running the command. May overwrite existing output files. Revit Undo cannot restore them; back up the destination first.")]
    public static async Task<string> BatchExportSheets(
        string outputFolder,
        string format,
        long[]? sheetIds = null,
        string sheetNumberFilter = "") =>
        await ToolGateway.CallAsync("batch_export_sheets", new { output_folder = outputFolder, format, sheet_ids = sheetIds, sheet_number_filter = sheetNumberFilter });

    /// <summary>
    /// startIndex and maxResults are forwarded without bounds checks, so negative or very large
    /// values reach the command as sent.
    /// </summary>
    [McpServerTool(Name = "revit_list_export_settings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false),
     Description("List bounded export settings. kindFilter: all|dwg|print|view_sheet_set; use startIndex + maxResults.")]
    public static async Task<string> ListExportSettings(
        string kindFilter = "all", int startIndex = 0, int maxResults = 50) =>
        await ToolGateway.CallAsync("list_export_settings", new { kind_filter = kindFilter, start_index = startIndex, max_results = maxResults });

    /// <summary>
    /// viewIds has no default, yet it is not checked for emptiness here; an empty array is
    /// forwarded as an empty view_ids.
    /// </summary>
    [McpServerTool(Name = "revit_create_view_sheet_set", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Create a named ViewSheetSet (a saved set of views/sheets) for batch printing/exporting. viewIds are the ViewSheet/View ElementIds to include.")]
    public static async Task<string> CreateViewSheetSet(string name, long[] viewIds) =>
        await ToolGateway.CallAsync("create_view_sheet_set", new { name, view_ids = viewIds });

    /// <summary>
    /// Uses the same kind_filter, start_index and max_results keys as the export-settings listing.
    /// Like that listing, it forwards them unchecked.
    /// </summary>
    [McpServerTool(Name = "revit_get_print_settings", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false),
     Description("Report PrintManager state and bounded setting lists. kindFilter: all|print|view_sheet_set; use startIndex + maxResults.")]
    public static async Task<string> GetPrintSettings(
        string kindFilter = "all", int startIndex = 0, int maxResults = 50) =>
        await ToolGateway.CallAsync("get_print_settings", new { kind_filter = kindFilter, start_index = startIndex, max_results = maxResults });
}
