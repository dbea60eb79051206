/*
 * Holds one immutable revision of a saved script module (name, line-ending-normalized code and the
 * names it requires) with its SHA-256 identity hashes, and the name rule every module name
 * follows. A manifest entry keeps only a module's name, revision hash and requirements, which is
 * what a module manifest hash is taken over.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RvtMcp.Server.Prompts;

namespace RvtMcp.Scripting;

public sealed class ScriptModuleRevision
{
    static readonly Regex NamePattern = new(@"\A[A-Za-z][A-Za-z0-9_]{0,63}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Code line endings are normalized to \n before hashing, so the same source saved from
    /// Windows or Unix gives one revision. Requirements keep their given order; a null list is
    /// empty. Their count is not capped here: the store applies its own limit.
    /// </summary>
    public ScriptModuleRevision(string? name, string? code, IEnumerable<string?>? requires)
    {
        ValidateName(name);
        if (code == null) throw new ScriptContractException(ScriptErrorCodes.InputInvalid, "Module code is required.");
        Name = name;
        Code = code.Replace("\r\n", "\n").Replace('\r', '\n');
        if (ScriptIdentity.Utf8Bytes(Code) > ScriptLimits.ModuleBytes)
            throw new ScriptContractException(ScriptErrorCodes.ModuleLimitExceeded, "Module code exceeds its size limit.");
        Requires = Array.AsReadOnly((requires ?? Enumerable.Empty<string>()).ToArray())!;
        foreach (var required in Requires) ValidateName(required);
        CodeSha256 = ScriptIdentity.CodeSha256(Code);
        Hash = UserSkillStore.ComputeSha256Hex(new JArray("module", ScriptLimits.IdentityVersion, Name, CodeSha256,
            new JArray(Requires)).ToString(Newtonsoft.Json.Formatting.None));
    }

    public string Name { get; }
    public string Code { get; }
    /// <summary>Revision hash over name, code hash and requirements (lowercase hex SHA-256).</summary>
    public string Hash { get; }
    public string CodeSha256 { get; }
    public ReadOnlyCollection<string> Requires { get; }

    /// <summary>A module name is a letter followed by up to 63 letters, digits or underscores;
    /// case is kept and compared ordinally.</summary>
    public static void ValidateName([NotNull] string? name)
    {
        if (name == null || !NamePattern.IsMatch(name))
            throw new ScriptContractException(ScriptErrorCodes.InputInvalid,
                "Module names start with a letter and hold at most 64 letters, digits or underscores.");
    }
}

public sealed class ScriptModuleManifestEntry
{
    public ScriptModuleManifestEntry(string name, string hash, IEnumerable<string>? requires)
    {
        Name = name;
        Hash = hash;
        Requires = Array.AsReadOnly((requires ?? Enumerable.Empty<string>()).ToArray());
    }

    public string Name { get; }
    public string Hash { get; }
    public ReadOnlyCollection<string> Requires { get; }
}
