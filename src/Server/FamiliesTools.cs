/*
 * The family audit as an MCP tool: it forwards to ToolGateway under audit_families and returns the
 * reply unchanged. It only reads, so a read-only session may call it.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace RvtMcp.Server;

[McpServerToolType, Toolset("families")]
public class FamiliesTools
{
    [McpServerTool(Name = "revit_audit_families", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Read-only audit of the loaded families: lists family problems with the element ids of the families and types concerned. Nothing is changed; propose fixes separately.")]
    public static async Task<string> AuditFamilies() => await ToolGateway.CallAsync("audit_families");
}
