/*
 * Redaction helpers shared by logs, telemetry and replies: SecretMasker hides credential-like
 * values, BakeRedactor turns a body of text into its SHA-256 hex digest so logs can name code
 * without holding it, and McpResponsePrivacy makes an error message safe to hand to a client.
 */
using System.Text.RegularExpressions;

namespace RvtMcp.Plugin
{
    public static class SecretMasker
    {
        /// <summary>
        /// key=value or key: value pairs whose key names a secret, bearer tokens, and long
        /// token-like runs.
        /// </summary>
        static readonly Regex KeyValue = new(
            @"(?i)\b((?:password|passwd|pwd|secret|token|api[_-]?key|apikey|access[_-]?key|auth(?:orization)?|client[_-]?secret|connectionstring)\s*[""']?\s*[:=]\s*[""']?)([^\s""',;&]+)",
            RegexOptions.Compiled);
        static readonly Regex Bearer = new(@"(?i)\b(bearer\s+)[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled);
        static readonly Regex KnownTokens = new(@"\b(?:sk-[A-Za-z0-9_\-]{16,}|gh[pousr]_[A-Za-z0-9]{20,}|AKIA[0-9A-Z]{16}|eyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]+)", RegexOptions.Compiled);

        public static string Mask(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            text = KeyValue.Replace(text, m => m.Groups[1].Value + "***");
            text = Bearer.Replace(text, m => m.Groups[1].Value + "***");
            return KnownTokens.Replace(text, "***");
        }
    }

    public static class BakeRedactor
    {
        public static string HashBody(string body) => RvtMcp.Scripting.ScriptIdentity.CodeSha256(body);
    }

    public static class McpResponsePrivacy
    {
        static readonly Regex Paths = new(@"(?i)(?:[a-z]:[\\/]|\\\\)[^\s""<>|]*|(?<![\w.])/(?:home|root|Users|tmp|var)/[^\s""<>|]*", RegexOptions.Compiled);

        /// <summary>
        /// Secrets masked and local paths replaced; null stays null.
        /// </summary>
        public static string RedactErrorForResponse(string message) =>
            message == null ? null : Paths.Replace(SecretMasker.Mask(message), "[local path]");
    }
}
