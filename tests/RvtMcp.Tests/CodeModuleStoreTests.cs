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

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own folder, database and store,
/// and Dispose removes them.
/// </summary>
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

    /// <summary>
    /// The compile callback stands in for Revit: it always succeeds with a fixed compilation whose
    /// one signature carries the module's name.
    /// </summary>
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
        // Resolving report brings in its requirement walls first, then report itself, by revision
        // hash.
        Assert.Equal(new[] { walls.Record.Revision.Hash, report.Record.Revision.Hash }, snapshot.Modules.Select(m => m.Hash));
        // The manifest hash fixed at save must match the one resolve computes for the same set.
        Assert.Equal(report.ValidationManifestHash, snapshot.ManifestHash);
        var page = _store.ReadPage("", 0, 10);
        // Both are current because no requirement has changed since report was saved.
        Assert.Equal(new[] { "current", "current" }, page.Items.Select(i => i.DependencyStatus));
    }

    /// <summary>
    /// Both helpers return only the ScriptContractException's error code, so the tests compare
    /// codes rather than messages.
    /// </summary>
    static string Code(Action call) => Assert.Throws<ScriptContractException>(call).ErrorCode;
    static async Task<string> CodeAsync(Func<Task> call) => (await Assert.ThrowsAsync<ScriptContractException>(call)).ErrorCode;

    [Fact]
    public async Task DeleteIsRefusedWhileRequiredAndNeedsTheCurrentHash()
    {
        var walls = await Save("walls", "public static class Walls { }");
        var report = await Save("report", "public static class Report { }", new[] { "walls" });
        var wallsHash = walls.Record.Revision.Hash;
        // walls is still required by report, so deleting it is refused even with its right hash.
        Assert.Equal("MODULE_IN_USE", Code(() => _store.Delete("walls", wallsHash)));
        // The hash given is walls', not report's current one.
        Assert.Equal("MODULE_CONFLICT", Code(() => _store.Delete("report", wallsHash)));
        Assert.Equal("SCRIPT_INPUT_INVALID", Code(() => _store.Delete("report", null!)));
        // An upper-case copy of the hash is accepted, so the hash comparison ignores case.
        _store.Delete("report", report.Record.Revision.Hash.ToUpperInvariant());
        // With report gone, nothing requires walls any longer.
        _store.Delete("walls", wallsHash);
        Assert.Empty(_store.List());
    }

    [Fact]
    public async Task SaveChecksExpectedHashAndRequirementsBeforeCompiling()
    {
        var first = await Save("walls", "public static class Walls { }");
        // A second save of a name that exists needs its hash; a new name must not be given one.
        Assert.Equal("MODULE_CONFLICT", await CodeAsync(() => Save("walls", "public static class Walls2 { }")));
        // other does not exist yet, so any expected hash for it is a conflict.
        Assert.Equal("MODULE_CONFLICT", await CodeAsync(() => Save("other", "class O { }", expected: first.Record.Revision.Hash)));
        // A requirement naming no saved module is refused before the compile runs.
        Assert.Equal("MODULE_NOT_FOUND", await CodeAsync(() => Save("report", "class R { }", new[] { "missing" })));
        // Source holding a password literal is refused as not storable.
        Assert.Equal("SCRIPT_SOURCE_NOT_STORABLE", await CodeAsync(() => Save("secret", "var password = \"hunter22\";")));
        var same = await Save("walls", "public static class Walls { }", expected: first.Record.Revision.Hash);
        // The same code saved again under its current hash is reported as unchanged.
        Assert.False(same.Changed);
        var next = await Save("walls", "public static class Walls2 { }", expected: first.Record.Revision.Hash);
        Assert.True(next.Changed);
        Assert.NotEqual(first.Record.Revision.Hash, next.Record.Revision.Hash);
        // The new revision replaces the old one under the same name rather than adding a second
        // entry.
        Assert.Equal(new[] { "walls" }, _store.List().Select(r => r.Revision.Name));
    }

    [Fact]
    public async Task CyclesAreRefusedAndMovedDependenciesListAsChanged()
    {
        var a = await Save("a", "class A { }");
        var b = await Save("b", "class B { }", new[] { "a" });
        // a requiring b, which already requires a, would close a cycle.
        Assert.Equal("MODULE_CYCLE", await CodeAsync(() => Save("a", "class A { }", new[] { "b" }, a.Record.Revision.Hash)));
        await Save("a", "class A2 { }", expected: a.Record.Revision.Hash);
        var statuses = _store.ReadPage("", 0, 10).Items.ToDictionary(i => i.Record.Revision.Name, i => i.DependencyStatus);
        Assert.Equal("current", statuses["a"]);
        // b was saved against a's earlier revision, so after a moves on b lists as changed while a
        // stays current.
        Assert.Equal("changed", statuses["b"]);
    }

    [Fact]
    public async Task FailedCompileOrAbortedWriteStoresNothing()
    {
        // An exception thrown by the compile callback passes out of SaveAsync unchanged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.SaveAsync("walls", "class W { }", "", null, null,
            (_, _) => throw new InvalidOperationException("compile failed")));
        // A compile callback that returns no compilation counts as a failed compile.
        Assert.Equal("SCRIPT_COMPILE_FAILED", await CodeAsync(() => _store.SaveAsync("walls", "class W { }", "", null, null,
            (_, _) => Task.FromResult<CodeModuleCompilation>(null!))));
        // The hook throws at the after_head step, part way through the write; the empty list shows
        // nothing from that write is visible.
        _store.WriteCheckpointForTests = step => { if (step == "after_head") throw new IOException("crash"); };
        await Assert.ThrowsAsync<IOException>(() => Save("walls", "class W { }"));
        Assert.Empty(_store.List());
    }

    [Fact]
    public async Task DamagedSchemaIsReportedCorruptAndNotReset()
    {
        await Save("walls", "class W { }");
        using (var connection = _db.OpenModuleConnection(false))
        using (var command = connection.CreateCommand())
        {
            // Dropping a column the store reads leaves a schema it no longer matches.
            command.CommandText = "ALTER TABLE code_modules DROP COLUMN signatures_json";
            command.ExecuteNonQuery();
        }
        Assert.Equal("MODULE_STORE_CORRUPT", Code(() => _store.List()));
        // A new store opened on the same folder reports the damage as well, so opening does not
        // rebuild the schema.
        Assert.Equal("MODULE_STORE_CORRUPT", Code(() => new CodeModuleStore(new BakeDb(new BakePaths(_root))).List()));
    }
}
