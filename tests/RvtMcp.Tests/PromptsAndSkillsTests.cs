/*
 * Tests of the workflow prompts and skills: PromptBody's rendering and availability notices, the
 * user skill store's rules, and skills served over MCP as the start registers them. Every test uses
 * its own temporary skills and log folders.
 */
using System.IO.Pipelines;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Server;
using RvtMcp.Server.Prompts;
using Xunit;

namespace RvtMcp.Tests;

// Sets the process-wide config and log folder, so it runs apart from other tests, as the gateway's do.
[Collection("Gateway")]
public sealed class PromptsAndSkillsTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor replaces it, so Dispose can restore the earlier log folder
    /// override.
    /// </summary>
    private readonly string? _previousOverride = DiagnosticLog.LocalAppDataOverride;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rvtmcp-skills-" + Guid.NewGuid().ToString("N"));

    public PromptsAndSkillsTests()
    {
        Directory.CreateDirectory(_root);
        // Logs and skills go under this test's temporary root, and a default config is set.
        // Because these are process-wide statics, the Gateway collection keeps other tests from
        // running alongside.
        DiagnosticLog.LocalAppDataOverride = Path.Combine(_root, "appdata");
        UserSkillStore.SkillsDirOverride = Path.Combine(_root, "skills");
        ServerState.Config = new RvtMcpConfig();
    }

    public void Dispose()
    {
        UserSkillStore.SkillsDirOverride = null;
        ServerState.Config = null;
        // The log is flushed while the override still points at this test's folder; only then is
        // the earlier folder restored and the root deleted.
        DiagnosticLog.Flush();
        DiagnosticLog.LocalAppDataOverride = _previousOverride;
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void PromptRendersItsArgumentIntoTheShippedBody()
    {
        // The argument is rendered as "Scope: whole model", and no brace is left in the text, so
        // every placeholder in the shipped body was filled.
        var text = WorkflowCatalog.RenderForPrompt("revit_model_audit", "whole model");

        Assert.Contains("Scope: whole model", text);
        Assert.Contains("revit_workflow_model_audit", text);
        Assert.DoesNotContain("{", text);
    }

    [Fact]
    public void ArgumentValuesAreNotExpandedAgain()
    {
        // One pass over the template: mode's value "{change}" is inserted as text and not expanded
        // again to "x", change becomes "x", and {other}, which has no value, stays as written.
        var text = PromptBody.Render("{mode} / {change} / {other}", Array.Empty<string>(), false,
            new HashSet<string>(), null, new Dictionary<string, string> { ["mode"] = "{change}", ["change"] = "x" }, null);

        Assert.Equal("{change} / x / {other}", text);
    }

    [Fact]
    public void WorkflowReportsItselfUnavailableWithoutItsToolsetsOrSendCode()
    {
        // Only the query and meta toolsets are enabled, and the server is read-only.
        var config = new RvtMcpConfig { Toolsets = new List<string> { "query", "meta" }, ReadOnly = true };
        var enabled = ToolsetFilter.Resolve(config);
        WorkflowCatalog.TryFind("model_audit", out var audit);
        WorkflowCatalog.TryFind("stairs", out var stairs);
        WorkflowCatalog.TryFind("change", out var change);

        // The audit needs toolsets that are off, and its notice names them. Stairs is refused
        // because the server is read-only, so its notice names --read-only. Change needs nothing
        // missing here.
        Assert.False(WorkflowCatalog.IsAvailable(audit, enabled, config, out var auditNotice));
        Assert.Contains("workflows, families, lint", auditNotice);
        Assert.False(WorkflowCatalog.IsAvailable(stairs, enabled, config, out var stairsNotice));
        Assert.Contains("--read-only", stairsNotice);
        // For an unavailable workflow, RenderBody returns the notice in place of the body.
        Assert.StartsWith("WORKFLOW UNAVAILABLE", WorkflowCatalog.RenderBody(stairs, enabled, config));
        Assert.True(WorkflowCatalog.IsAvailable(change, enabled, config, out _));
    }

    [Fact]
    public async Task SavedSkillIsServedAfterTheBuiltInsOverMcp()
    {
        var saved = UserSkillStore.Save("my-check", "My check.", "# My check\nLook at the doors.");
        Assert.True(saved.Ok, saved.Error);

        // Two in-memory pipes join server and client in one process: the server reads toServer and
        // writes toClient, and the client does the reverse.
        var toServer = new Pipe();
        var toClient = new Pipe();
        var builder = Host.CreateApplicationBuilder(Array.Empty<string>());
        var mcp = builder.Services.AddMcpServer()
            .WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        var config = new RvtMcpConfig();
        // Registers workflows and skills in the same way as the server's start does.
        Program.AddWorkflows(mcp, ToolsetFilter.Resolve(config), config, null);
        using var host = builder.Build();
        await host.StartAsync();
        await using var client = await McpClient.CreateAsync(
            new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream(), null));

        var list = await client.SendRequestAsync(new JsonRpcRequest { Method = "skills/list" });
        var uris = list.Result!["skills"]!.AsArray().Select(s => (string)s!["uri"]!).ToList();
        Assert.Equal(WorkflowCatalog.All.Select(w => w.SkillUri).Append("skill://my-check/SKILL.md"), uris);

        var get = await client.SendRequestAsync(new JsonRpcRequest
        {
            Method = "skills/get",
            Params = new JsonObject { ["uri"] = "skill://my-check/SKILL.md" },
        });
        Assert.Equal("my-check", (string)get.Result!["skill"]!["frontmatter"]!["name"]!);

        var read = await client.ReadResourceAsync("skill://my-check/SKILL.md");
        Assert.Contains("Look at the doors.", ((TextResourceContents)read.Contents[0]).Text);
        var builtIn = await client.ReadResourceAsync("skill://revit-stairs/SKILL.md");
        // Built-in skill text opens with a frontmatter block naming the skill.
        Assert.StartsWith("---\nname: revit-stairs\n", ((TextResourceContents)builtIn.Contents[0]).Text);
        await host.StopAsync();
    }

    [Fact]
    public void GetWorkflowListsRendersAndNamesTheKnownOnAMiss()
    {
        // The tool wraps the store's save and reports success as JSON.
        Assert.Contains("\"ok\": true", WorkflowGuideTools.SaveSkill("my-check", "d", "Look at the doors."));

        var list = JObject.Parse(WorkflowGuideTools.GetWorkflow());
        // With no name, GetWorkflow lists the built-in workflows in this order, followed by user
        // skills.
        Assert.Equal(new[] { "change", "getting_started", "model_audit", "pre_issue_check", "drawing_layout", "stairs", "my-check" },
            list["workflows"]!.Select(w => (string)w["name"]!));
        // A workflow can be fetched by its skill name, or by a full skill URI as in the next line.
        Assert.StartsWith("# Revit: create a stair", WorkflowGuideTools.GetWorkflow("revit-stairs"));
        Assert.EndsWith("Look at the doors.", WorkflowGuideTools.GetWorkflow("skill://my-check/SKILL.md"));
        // An unknown name gives INVALID_ARGUMENT and lists the names that exist, user skills
        // included.
        var miss = JObject.Parse(WorkflowGuideTools.GetWorkflow("nope"));
        Assert.StartsWith("INVALID_ARGUMENT", (string)miss["error"]!);
        Assert.Contains("my-check", miss["available_workflows"]!.Select(n => (string)n!));

        // Once the server is read-only, delete is refused, and the skill is still there
        // afterwards.
        ServerState.Config = new RvtMcpConfig { ReadOnly = true };
        Assert.Contains("READ_ONLY", WorkflowGuideTools.DeleteSkill("my-check"));
        Assert.True(UserSkillStore.TryFind("my-check", out _));
    }

    [Fact]
    public void StoreRefusesBuiltInAndBadNamesAndSilentOverwrites()
    {
        // Each of these three spellings counts as a collision with a built-in name.
        foreach (var name in new[] { "revit-stairs", "model-audit", "revit_change" })
            Assert.Contains("collides with a built-in", UserSkillStore.Save(name, "d", "body").Error);
        // A name with capitals is refused, and so is "con".
        foreach (var name in new[] { "Bad-Name", "con" })
            Assert.Contains("invalid skill name", UserSkillStore.Save(name, "d", "body").Error);
        Assert.Contains("cannot be deleted", UserSkillStore.Delete("skill://revit-stairs/SKILL.md").Error);

        Assert.Equal("created", UserSkillStore.Save("my-check", "d", "one").Action);
        // A second save of the same name without overwrite is a conflict; with overwrite it
        // becomes an update.
        Assert.StartsWith("CONFLICT", UserSkillStore.Save("my-check", "d", "two").Error);
        Assert.Equal("updated", UserSkillStore.Save("my-check", "d", "two", overwrite: true).Action);
        Assert.Equal("deleted", UserSkillStore.Delete("skill://my-check/SKILL.md").Action);
        Assert.False(UserSkillStore.TryFind("my-check", out _));
        // Delete takes a skill URI or a bare name; once the skill is gone, the bare name gives
        // NOT_FOUND.
        Assert.StartsWith("NOT_FOUND", UserSkillStore.Delete("my-check").Error);
    }

    [Fact]
    public void SkillNeedingAWorkflowOnlyToolsetIsGatedLikeTheBuiltIns()
    {
        // "sheets" is known only because a workflow requires it.
        var saved = UserSkillStore.Save("sheet-notes", "d", "Check the sheets.", "sheets");
        Assert.True(saved.Ok, saved.Error);
        // A toolset name the server does not know is refused when the skill is saved.
        Assert.StartsWith("INVALID_ARGUMENT: unknown toolset", UserSkillStore.Save("x", "d", "b", "nosuch").Error);

        var config = new RvtMcpConfig { Toolsets = new List<string> { "query" } };
        // With only query enabled, the served skill is the unavailable notice, and none of its own
        // text is shown.
        var served = UserSkillStore.RenderBody(saved.Skill, ToolsetFilter.Resolve(config), config);
        Assert.Contains("WORKFLOW UNAVAILABLE", served);
        Assert.DoesNotContain("Check the sheets.", served);
    }

    [Fact]
    public void DisabledUserSkillsRefuseSavingAndListNothing()
    {
        Assert.True(UserSkillStore.Save("my-check", "d", "body").Ok);
        ServerState.Config = new RvtMcpConfig();
        // A fresh config with the disable flag applied, as it would come from the command line.
        ServerState.Config.ApplyArguments(new[] { "--disable-user-skills" });

        Assert.Equal(UserSkillStore.DisabledError, UserSkillStore.Save("other", "d", "body").Error);
        Assert.Empty(UserSkillStore.ListAll());
        // Disabling hides skills and blocks saving, but the skill saved earlier stays on disk.
        Assert.True(File.Exists(Path.Combine(UserSkillStore.SkillsDirectory, "my-check", "SKILL.md")));
    }

    [Fact]
    public void SymlinkedSkillsFolderIsRefused()
    {
        var real = Path.Combine(_root, "real");
        Directory.CreateDirectory(real);
        var link = Path.Combine(_root, "link");
        Directory.CreateSymbolicLink(link, real);
        UserSkillStore.SkillsDirOverride = Path.Combine(link, "skills");

        // The skills folder sits under a symbolic link, so the save is refused; the real folder
        // stays empty, which shows nothing was written through the link.
        Assert.Equal(UserSkillStore.ReparsePointError, UserSkillStore.Save("my-check", "d", "body").Error);
        Assert.Empty(Directory.EnumerateFileSystemEntries(real));
    }
}
