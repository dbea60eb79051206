/*
 * Holds the records that the code module store passes around. CodeModuleCompilation checks a
 * compile host year and runtime identity when it is built, then renders them as a host JSON object
 * stamped with a manifest hash supplied by the caller. CodeModuleSnapshot computes that kind of
 * hash from its own module revisions when it is created. A save result pairs a stored record with
 * its compilation and the manifest hash it was validated against. List items and pages wrap
 * records for paged listings.
 */
using System.Collections.ObjectModel;
using Dalnorix.Targeting;
using Newtonsoft.Json.Linq;
using RvtMcp.Scripting;

namespace RvtMcp.Server.Bake;

internal sealed class CodeModuleCompilation
{
    internal int HostYear { get; }
    internal string RuntimeIdentity { get; }
    internal ReadOnlyCollection<string> Signatures { get; }
    internal CodeModuleCompilation(int hostYear, string runtimeIdentity,
        IEnumerable<string>? signatures = null)
    {
        // Host years outside 2022 through 2027, such as 2021 or 2028, are rejected with
        // SCRIPT_INPUT_INVALID before any property is set, as are null, empty or whitespace-only
        // runtime identities.
        if (hostYear is < SelectorParser.FirstYear or > SelectorParser.LastYear || string.IsNullOrWhiteSpace(runtimeIdentity))
            throw new ScriptContractException("SCRIPT_INPUT_INVALID",
                "A verified compile host and runtime identity are required.");
        HostYear = hostYear;
        RuntimeIdentity = runtimeIdentity;
        // A null signature list becomes an empty one, and ToArray copies the input so later
        // changes to the caller's collection do not show here.
        Signatures = Array.AsReadOnly((signatures ?? Enumerable.Empty<string>()).ToArray());
        // A null entry makes the constructor throw, so no instance holding one is ever returned.
        if (Signatures.Any(s => s is null)) throw new ScriptContractException(
            "SCRIPT_INPUT_INVALID", "Invalid compile signatures.");
    }

    /// <summary>
    /// Builds a new object on each call. compile_verified is always true, while native_verified and
    /// runtime_observed are always false.
    /// </summary>
    internal JObject Host(string manifestHash) => new()
    {
        ["host_year"] = HostYear,
        ["runtime_identity"] = RuntimeIdentity,
        ["compile_verified"] = true,
        ["native_verified"] = false,
        ["runtime_observed"] = false,
        ["module_manifest_hash"] = manifestHash
    };
}

internal sealed class CodeModuleRecord
{
    internal CodeModuleRecord(ScriptModuleRevision revision, string description,
        string signatures, string host, string updatedAt)
    { Revision=revision; Description=description; SignaturesJson=signatures; CompiledHostJson=host; UpdatedAt=updatedAt; }
    internal ScriptModuleRevision Revision { get; }
    internal string Description { get; }
    internal string SignaturesJson { get; }
    internal string CompiledHostJson { get; }
    internal string UpdatedAt { get; }
}

internal sealed class CodeModuleSnapshot
{
    internal CodeModuleSnapshot(IEnumerable<string> roots, IEnumerable<ScriptModuleRevision> modules)
    {
        Roots = Array.AsReadOnly(roots.ToArray());
        Modules = Array.AsReadOnly(modules.ToArray());
        // The hash is taken once from the frozen Modules copy, using each module's name, hash and
        // requirements, so it always matches the Modules exposed below.
        ManifestHash = ScriptIdentity.ManifestHash(Modules.Select(m =>
            new ScriptModuleManifestEntry(m.Name, m.Hash, m.Requires)));
    }
    internal ReadOnlyCollection<string> Roots { get; }
    internal ReadOnlyCollection<ScriptModuleRevision> Modules { get; }
    internal string ManifestHash { get; }
}

internal sealed class CodeModuleSaveResult
{
    internal CodeModuleSaveResult(CodeModuleRecord record, bool changed,
        CodeModuleCompilation validation, string validationManifestHash)
    { Record=record; Changed=changed; Validation=validation; ValidationManifestHash=validationManifestHash; }
    internal CodeModuleRecord Record { get; }
    internal bool Changed { get; }
    internal CodeModuleCompilation Validation { get; }
    internal string ValidationManifestHash { get; }
}

internal sealed class CodeModuleListItem
{
    internal CodeModuleListItem(CodeModuleRecord record, string dependencyStatus)
    { Record=record; DependencyStatus=dependencyStatus; }
    internal CodeModuleRecord Record { get; }
    internal string DependencyStatus { get; }
}

internal sealed class CodeModulePage
{
    /// <summary>
    /// TotalCount is stored apart from Items, so it can be larger than the number of items on this
    /// page.
    /// </summary>
    internal CodeModulePage(IEnumerable<CodeModuleListItem> items, int totalCount)
    { Items=Array.AsReadOnly(items.ToArray()); TotalCount=totalCount; }
    internal ReadOnlyCollection<CodeModuleListItem> Items { get; }
    internal int TotalCount { get; }
}
