/*
 * Exposes a read-only tool that hands a type name and an optional member filter to the gateway
 * under "describe_api", rejecting a blank type before any parameters are produced.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Newtonsoft.Json;

namespace RvtMcp.Server;

/// <summary>API introspection: describes one Revit API type as loaded in the running Revit.</summary>
[McpServerToolType, Toolset("meta")]
public class ApiTools
{
    [McpServerTool(Name = "revit_describe_api", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false),
     Description("List one Revit API type as loaded in the running Revit, to write send_code against this version: constructors and static factories, properties with get/set, methods with parameter types, enum values, obsolete marks, base types and direct subtypes; inherited members are grouped by declaring type. Reads no document and changes nothing. type is a short or full name; " +
                  "member keeps members whose name contains it. " +
                  "Example: type=\"FamilyManager\", member=\"Parameter\".")]
    public static async Task<string> DescribeApi(string type, string? member = null) =>
        await ToolGateway.CallWithParamsAsync("describe_api", () =>
        {
            // Whitespace-only names count as missing; the message starts with the INVALID_ARGUMENT
            // code and shows a short and a full name.
            if (string.IsNullOrWhiteSpace(type))
                throw new ArgumentException("INVALID_ARGUMENT: type is required, e.g. \"Wall\" or \"Autodesk.Revit.DB.Wall\".");
            // The anonymous object's property names, type and member, become the parameter names
            // sent with the call.
            return new { type, member };
        });
}
