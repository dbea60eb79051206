/*
 * Wires workflow skills into the server. Built-in catalog entries become static skill packages,
 * while user skills are built on demand from UserSkillStore in the list, get and resource-read
 * handlers. Filters around skills/list, skills/get and resources/read show each request to the
 * optional session observer and log it; the list filter also reorders the result. Register changes
 * the builder it is given and returns that same builder.
 */
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Extensions.Skills;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RvtMcp.Plugin;
using RvtMcp.Server.Prompts;

namespace RvtMcp.Server;

/// <summary>
/// Registers the built-in workflow skill packages, plus the handlers and filters that serve
/// user skills, order skills/list (built-in skills first) and log skill requests.
/// </summary>
internal static class RevitSkills
{
    internal static McpServerSkillPackage[] CreatePackages(HashSet<string> enabled, RvtMcpConfig config)
    {
        // Makes one package per catalog entry, each holding a single SKILL.md that is rendered
        // from enabled and config at call time. Built-in markdown is therefore fixed when the
        // packages are created, while the user-skill handlers below read the same set on every
        // request.
        return WorkflowCatalog.All.Select(def => McpServerSkillPackage.Create(
            [
                McpServerSkillFile.FromText(
                    "SKILL.md",
                    WorkflowCatalog.BuildSkillMarkdown(def, enabled, config)),
            ],
            new McpServerSkillPackageCreateOptions { Uri = def.SkillUri }))
            .ToArray();
    }

    internal static IMcpServerBuilder Register(IMcpServerBuilder mcp, HashSet<string> enabled, RvtMcpConfig config,
        McpSessionObserver sessionObserver = null)
    {
        mcp.WithSkillPackages(CreatePackages(enabled, config));
        mcp.WithSkills(options =>
        {
            options.ListSkillsHandler = (request, ct) =>
            {
                // The handler itself lists only user skills.
                var skills = new List<Skill>();
                foreach (var user in UserSkillStore.ListAll())
                {
                    // A user skill whose package fails to build is dropped and logged with its
                    // name and exception type, so one bad skill does not fail the whole list.
                    try
                    {
                        skills.Add(UserSkillStore.BuildPackage(user, enabled, config).Skill.ProtocolSkill);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Write("Skills",
                            $"user_skill_package_skipped name={user.Name} reason={ex.GetType().Name}");
                    }
                }
                return ValueTask.FromResult(new ListSkillsResult { Skills = skills });
            };
            options.GetSkillHandler = (request, ct) =>
            {
                var uri = request.Params?.Uri;
                if (UserSkillStore.TryFindBySkillUri(uri, out var user))
                {
                    var package = UserSkillStore.BuildPackage(user, enabled, config);
                    return ValueTask.FromResult(new GetSkillResult { Skill = package.Skill.ProtocolSkill });
                }
                // A URI that is not a user skill ends here with ResourceNotFound; this handler has
                // no built-in fallback.
                throw new McpProtocolException($"Skill not found: {uri}", McpErrorCode.ResourceNotFound);
            };
            options.ListSkillsFilters.Add(next => async (request, ct) =>
            {
                var sid = request.Server?.SessionId ?? "stdio";
                sessionObserver?.Observe(request.Server, request.JsonRpcRequest);
                // Stays -1 if next throws, so the finally block still logs the failed call.
                int count = -1;
                try
                {
                    var result = await next(request, ct).ConfigureAwait(false);
                    var list = result?.Skills;
                    if (list is { Count: > 1 })
                    {
                        // ToDictionary throws if two catalog entries share a SkillUri, ignoring
                        // case.
                        var builtInOrder = WorkflowCatalog.All
                            .Select((w, i) => (w.SkillUri, i))
                            .ToDictionary(x => x.SkillUri, x => x.i, StringComparer.OrdinalIgnoreCase);
                        var ordered = list.OrderBy(s => builtInOrder.TryGetValue(s.Uri, out _) ? 0 : 1)
                                  .ThenBy(s => builtInOrder.TryGetValue(s.Uri, out var o) ? o : int.MaxValue)
                                  .ThenBy(s => s.Uri, StringComparer.OrdinalIgnoreCase)
                                  .ToList();
                        // The list is reordered in place because result is returned as-is; ToList
                        // above materializes the order first, because a lazy query would otherwise
                        // read the list after it has been cleared.
                        result.Skills.Clear();
                        foreach (var s in ordered)
                        {
                            result.Skills.Add(s);
                        }
                    }
                    count = result?.Skills?.Count ?? 0;
                    return result;
                }
                finally
                {
                    PromptRequestLogging.LogSkillList(count, sid, request.Server?.ClientInfo?.Name);
                }
            });
            options.GetSkillFilters.Add(next => async (request, ct) =>
            {
                var sid = request.Server is { SessionId: { } s } ? s : "stdio";
                sessionObserver?.Observe(request.Server, request.JsonRpcRequest);
                // The entry is logged before next, so a URI the handler then rejects with
                // ResourceNotFound is still recorded.
                PromptRequestLogging.LogSkillGet(request.Params?.Uri, sid, request.Server?.ClientInfo?.Name);
                return await next(request, ct).ConfigureAwait(false);
            });
        });
        mcp.WithRequestFilters(filters =>
        {
            filters.AddReadResourceFilter(next => async (request, ct) =>
            {
                var sid = request.Server is { SessionId: { } s } ? s : "stdio";
                sessionObserver?.Observe(request.Server, request.JsonRpcRequest);
                var uri = request.Params?.Uri;
                PromptRequestLogging.LogSkillRead(uri, sid, request.Server?.ClientInfo?.Name);
                // User skill URIs are served here with the current enabled set; everything else
                // goes on to the next handler.
                if (UserSkillStore.TryFindBySkillUri(uri, out var userReadRecord))
                {
                    // The markdown is rendered fresh on each read, using the current enabled set
                    // and config.
                    var servedContent = UserSkillStore.BuildServedSkillMarkdown(userReadRecord, enabled, config);
                    return new ReadResourceResult
                    {
                        Contents = new List<ResourceContents>
                        {
                            new TextResourceContents
                            {
                                // Reports the stored record's URI, not the raw request string.
                                Uri = userReadRecord.SkillUri,
                                MimeType = "text/markdown",
                                Text = servedContent,
                            },
                        },
                    };
                }
                return await next(request, ct).ConfigureAwait(false);
            });
        });
        return mcp;
    }

}
