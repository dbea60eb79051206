/*
 * Viewport alignment on one sheet as an MCP tool. The sheet is named by number or id as
 * revit_analyze_sheet_layout takes it; each viewport comes with its target box centre in sheet mm.
 * dry_run defaults to true, as revit_purge_unused has it: the plan is sent even in a read-only
 * session (ToolGateway lets the preview through), while a real move is refused there. An empty
 * viewports list is refused before anything is sent.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace RvtMcp.Server;

[McpServerToolType, Toolset("sheets")]
public class SheetsTools
{
    [McpServerTool(Name = "revit_align_viewports", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Move viewports on one sheet so each box centre lands on its target; restore with Revit Undo. Params: sheetNumber or sheetId (as revit_analyze_sheet_layout takes them), viewports (required, at least one): [{viewportId, xMm, yMm}], the target box centre in sheet paper coordinates in mm as revit_analyze_sheet_layout reports them. dry_run defaults to true and returns the plan (current centre, new centre, move in mm) without moving anything; show it and move with dry_run=false only after the user confirms it. Read back with revit_analyze_sheet_layout.")]
    public static async Task<string> AlignViewports(object[] viewports, string sheetNumber = "", long? sheetId = null, bool dry_run = true)
    {
        // Only the real move is gated; the dry run changes nothing and runs in a read-only session.
        if (!dry_run && ServerState.BlockIfReadOnly("align_viewports") is { } readOnlyError)
            return readOnlyError;
        return await ToolGateway.CallWithParamsAsync("align_viewports", () => new
        {
            sheetNumber,
            sheetId,
            viewports = McpJsonInput.RequiredArray(viewports, "viewports") is { Count: > 0 } list ? list
                : throw new ArgumentException("viewports must name at least one viewport; no command was sent."),
            dry_run,
        });
    }
}
