/*
 * Defines an ArgumentException that carries a separate ErrorCode next to its message, for
 * permanently invalid conditions or indexes.
 */
namespace RvtMcp.Scripting;

/// <summary>Thrown for a permanent invalid condition/index; the WebView adapter converts exactly this to
/// script-facing ERROR.</summary>
public sealed class ScriptContractException : ArgumentException
{
    public string ErrorCode { get; }
    public ScriptContractException(string code, string message) : base(message) => ErrorCode = code;
}
