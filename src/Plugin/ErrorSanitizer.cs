/*
 * Makes an error message safe to hand back to an MCP client, as McpResponsePrivacy does for
 * replies: credential-like values masked and local paths replaced.
 */
namespace RvtMcp.Plugin
{
    public static class ErrorSanitizer
    {
        public static string Sanitize(string message) => McpResponsePrivacy.RedactErrorForResponse(message);
    }
}
