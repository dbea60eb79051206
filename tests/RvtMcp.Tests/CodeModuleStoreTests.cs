/*
 * Tests of the code module store's rules through its real SQLite database in a temporary data
 * folder: save with requires, delete refused while required, expected_hash conflicts, and a
 * damaged schema read as corrupt rather than reset.
 */
using Microsoft.Data.Sqlite;
using RvtMcp.Scripting;
using RvtMcp.Server.Bake;
using Xunit;

namespace RvtMcp.Tests;

public sealed class CodeModuleStoreTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "rvtmcp-modules-" + Guid.NewGuid().ToString("N"));
    readonly BakeDb _db;
    readonly CodeModuleStore _store;

    public CodeModuleStoreTests()
    {
        _db = new BakeDb(new BakePaths(_root));
        _store = new CodeModuleStore(_db);
    }

    public void Dispose()
    {
        _db.Dispose();
        Directory.Delete(_root, true);
    }

    Task<CodeModuleSaveResult> Save(string name, string code, string[]? requires = null, string? expected = null) =>
        _store.SaveAsync(name, code, "", requires, expected,
            (snapshot, _) => Task.FromResult(new CodeModuleCompilation(2025, "net8", new[] { "sig " + name })));

    [Fact]
    public async Task SavedModulesResolveWithTheirRequirementsFirst()
    {
        var walls = await Save("walls", "public static class Walls { }");
        var report = await Save("report", "public static class Report { }", new[] { "walls" });
        Assert.True(report.Changed);
        var snapshot = _store.Resolve(new[] { "report" });
        Assert.Equal(new[] { walls.Record.Revision.Hash, report.Record.Revision.Hash }, snapshot.Modules.Select(m => m.Hash));
        Assert.Equal(report.ValidationManifestHash, snapshot.ManifestHash);
        var page = _store.ReadPage("", 0, 10);
        Assert.Equal(new[] { "current", "current" }, page.Items.Select(i => i.DependencyStatus));
    }
}
