/*
 * The program's start: takes the admin and server flags, loads rvtmcp.config.json, and runs the
 * admin console, the MCP server over stdio, or both. Standard output carries only the protocol;
 * logs go to standard error and DiagnosticLog. The registered tool set is worked out here once, so
 * the server, the admin console and the batch checks of MetaTools see the same tools.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RvtMcp.Plugin;
using RvtMcp.Server.Admin;
using RvtMcp.Server.Prompts;

namespace RvtMcp.Server;

internal static class Program
{
    internal static string ServerVersion { get; } =
        typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    internal static async Task Main(string[] args)
    {
        var admin = AdminHost.ParseArguments(ref args);
        var config = RvtMcpConfig.Load(RvtMcpConfig.DefaultConfigFilePath);
        config.ApplyArguments(args);
        ServerState.Config = config;
        DiagnosticLog.MaintainLegacyLogs();
        if (config.IsConfigCorrupt)
            DiagnosticLog.Write("Startup", "rvtmcp.config.json could not be read: " + config.ConfigLoadError);

        if (admin.AdminOnly)
        {
            await AdminHost.RunAsync(config, admin);
            return;
        }
        if (admin.Enabled) AdminHost.StartBackground(config, admin);
        await RunServerAsync(config);
    }

    private static async Task RunServerAsync(RvtMcpConfig config)
    {
        var toolsets = ToolsetFilter.Resolve(config);
        var builder = Host.CreateApplicationBuilder(Array.Empty<string>());
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        var mcp = builder.Services
            .AddMcpServer(o => o.ServerInfo = new Implementation { Name = "rvt-mcp", Version = ServerVersion })
            .WithStdioServerTransport()
            .WithTools(CreateRegisteredTools(toolsets, config))
            .WithResources<RevitResources>();
        RevitResources.Session = ToolGateway.Session;
        var observer = new McpSessionObserver();
        McpFeatureLogging.Register(mcp, observer);
        builder.Services.AddHostedService(_ => new SpillCleanupService(() => ResponseSpillCleanup.Run(
            ResponseSpillCleanup.Folder(AuthToken.DiscoveryDir()), DateTime.UtcNow)));
        AddWorkflows(mcp, toolsets, config, observer);
        // Gateway: the configured target, and one TargetCallContext around each tool call, which the session records.
        RevitTargetBinding.Configure(config.Target);
        mcp.WithRequestFilters(filters => filters.AddCallToolFilter(next =>
            new McpRequestHandler<CallToolRequestParams, CallToolResult>(async (request, ct) =>
            {
                using var call = TargetCallContext.Begin(request.Server?.ClientInfo?.Name, ct);
                if (call.ClientNameResolved) ToolGateway.ClientName = call.ClientName;
                return await ToolGateway.RecordCallAsync(request.Params?.Name, () => next(request, ct));
            })));
        // The argument guard runs each call; each call leaves one line in mcp-calls.jsonl.
        mcp.WithRequestFilters(filters => filters.AddCallToolFilter(next =>
            new McpRequestHandler<CallToolRequestParams, CallToolResult>(async (request, ct) =>
            {
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                CallToolResult? result = null;
                string? guardLog = null;
                var outcome = "exception";
                try
                {
                    (result, guardLog) = await ToolArgumentGuard.InvokeAsync(request, next, ct);
                    outcome = RuntimeToolFilter.Failed(result!) ? "error" : "ok";
                    return result!;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { outcome = "cancelled"; throw; }
                finally
                {
                    McpCallLog.Append(AuthToken.DiscoveryDir(), request.Params?.Name ?? "(unknown)", outcome,
                        System.Diagnostics.Stopwatch.GetElapsedTime(started), guardLog, result);
                }
            })));
        // tools/list carries the runtime identity under the key that revit_health names.
        var runtime = HealthRuntimeInfo.ClientRuntime(GatewayRuntime.Identity).ToString(Newtonsoft.Json.Formatting.None);
        mcp.WithRequestFilters(filters => filters.AddListToolsFilter(next =>
            new McpRequestHandler<ListToolsRequestParams, ListToolsResult>(async (request, ct) =>
            {
                var result = await next(request, ct);
                (result.Meta ??= new System.Text.Json.Nodes.JsonObject())[HealthRuntimeInfo.ClientRuntimeMetadataKey] =
                    System.Text.Json.Nodes.JsonNode.Parse(runtime);
                return result;
            })));
        // Each tool call's collected changes, report reminder and size limit; reminders only where the report tool is served.
        bool reports = ResolveRegisteredToolMethods(toolsets, config).Any(m => m.GetCustomAttribute<McpServerToolAttribute>()?.Name == RuntimeToolFilter.ReportTool);
        var reminder = new AgentReportReminder(() => reports);
        mcp.WithRequestFilters(filters => filters.AddCallToolFilter(next => RuntimeToolFilter.Create(next, reminder)));
        // Task-augmented tools/call for the long export and clash tools.
        RevitTaskSupport.Register(mcp);
        await builder.Build().RunAsync();
    }

    /// <summary>
    /// The workflow skills (built-in and user) and the six workflow prompts, with their request
    /// logging.
    /// </summary>
    internal static IMcpServerBuilder AddWorkflows(IMcpServerBuilder mcp, HashSet<string> toolsets, RvtMcpConfig config,
        McpSessionObserver? observer)
    {
        RevitSkills.Register(mcp, toolsets, config, observer);
        PromptRequestLogging.Register(mcp, observer);
        return mcp.WithPrompts(WorkflowCatalog.All.Select(CreateWorkflowPrompt).ToList());
    }

    /// <summary>
    /// A workflow's prompt: its name and optional argument from the catalogue, rendered per request.
    /// </summary>
    private static McpServerPrompt CreateWorkflowPrompt(WorkflowDefinition def)
    {
        var prompt = McpServerPrompt.Create(
            (RequestContext<GetPromptRequestParams> request) => WorkflowCatalog.RenderForPrompt(def.Id,
                def.ArgName != null && request.Params?.Arguments?.TryGetValue(def.ArgName, out var arg) == true
                    && arg.ValueKind == System.Text.Json.JsonValueKind.String ? arg.GetString() : null),
            new McpServerPromptCreateOptions { Name = def.PromptName, Description = def.Description });
        if (def.ArgName != null)
            prompt.ProtocolPrompt.Arguments = [new PromptArgument { Name = def.ArgName, Required = false, Description = "Optional. Default: " + def.DefaultPromptArg }];
        return prompt;
    }

    /// <summary>
    /// The tool methods of every tool type whose toolset is enabled; the code-module types only as
    /// CodeModuleToolRegistration picks them, and revit_send_code_to_revit not at all on a
    /// read-only server or with sending code disabled.
    /// </summary>
    internal static IEnumerable<MethodInfo> ResolveRegisteredToolMethods(HashSet<string> toolsets, RvtMcpConfig config)
    {
        var types = ToolsetFilter.ToolTypes
            .Where(t => t.GetCustomAttribute<ToolsetAttribute>() is { } set && toolsets.Contains(set.Name)
                && !CodeModuleToolRegistration.Definitions.Contains(t))
            .Concat(CodeModuleToolRegistration.Resolve(toolsets, config, true));
        bool sendCode = !config.ReadOnlyOrDefault && config.EnableSendCodeOrDefault;
        return types
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            .Where(m => m.GetCustomAttribute<McpServerToolAttribute>() is { } tool
                && (sendCode || tool.Name != "revit_send_code_to_revit"))
            .ToList();
    }

    internal static IEnumerable<McpServerTool> CreateRegisteredTools(HashSet<string> toolsets, RvtMcpConfig config) =>
        ResolveRegisteredToolMethods(toolsets, config)
            .Select(m => m.IsStatic
                ? McpServerTool.Create(m)
                : McpServerTool.Create(m, _ => Activator.CreateInstance(m.DeclaringType!)!))
            .ToList();
}
