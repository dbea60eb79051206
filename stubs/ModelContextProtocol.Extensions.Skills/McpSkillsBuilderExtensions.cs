/*
 * Stands in for the server wiring of the ModelContextProtocol.Extensions.Skills package, which the
 * registry does not serve. WithSkillPackages registers packages: their entries are served by
 * skills/list and skills/get and their files, as ordinary resources, by resources/read. WithSkills
 * sets a list handler (whose skills come before the packages' own in skills/list), a get handler
 * (asked for URIs no package serves) and filters around both, the first added outermost. Both
 * methods advertise the io.modelcontextprotocol/skills extension and answer the two methods through
 * the SDK's custom request handlers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace ModelContextProtocol.Extensions.Skills;

public sealed class McpSkillsOptions
{
    public McpRequestHandler<ListSkillsRequestParams, ListSkillsResult>? ListSkillsHandler { get; set; }
    public McpRequestHandler<GetSkillRequestParams, GetSkillResult>? GetSkillHandler { get; set; }
    public IList<McpRequestFilter<ListSkillsRequestParams, ListSkillsResult>> ListSkillsFilters { get; } =
        new List<McpRequestFilter<ListSkillsRequestParams, ListSkillsResult>>();
    public IList<McpRequestFilter<GetSkillRequestParams, GetSkillResult>> GetSkillFilters { get; } =
        new List<McpRequestFilter<GetSkillRequestParams, GetSkillResult>>();
}

public static class McpSkillsBuilderExtensions
{
    // The incoming-message filter leaves the session's server here, for the custom handlers, which
    // receive only the JSON-RPC request.
    private const string ServerItemKey = "io.modelcontextprotocol/skills:server";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    public static IMcpServerBuilder WithSkillPackages(this IMcpServerBuilder builder, IEnumerable<McpServerSkillPackage> packages)
    {
        var list = packages.ToList();
        GetOrAddRegistration(builder).Packages.AddRange(list);
        builder.WithResources(list.SelectMany(p => p.Resources));
        return builder;
    }

    public static IMcpServerBuilder WithSkills(this IMcpServerBuilder builder, Action<McpSkillsOptions>? configure = null)
    {
        configure?.Invoke(GetOrAddRegistration(builder).Options);
        return builder;
    }

    private sealed class Registration
    {
        internal readonly List<McpServerSkillPackage> Packages = new();
        internal readonly McpSkillsOptions Options = new();

        internal async ValueTask<ListSkillsResult> ListAsync(RequestContext<ListSkillsRequestParams> request, CancellationToken ct)
        {
            var result = Options.ListSkillsHandler is { } handler
                ? await handler(request, ct).ConfigureAwait(false)
                : new ListSkillsResult();
            var skills = new List<Skill>(result.Skills ?? []);
            foreach (var package in Packages)
            {
                var skill = package.Skill.ProtocolSkill;
                if (!skills.Any(s => string.Equals(s.Uri, skill.Uri, StringComparison.OrdinalIgnoreCase)))
                    skills.Add(skill);
            }
            result.Skills = skills;
            return result;
        }

        internal ValueTask<GetSkillResult> GetAsync(RequestContext<GetSkillRequestParams> request, CancellationToken ct)
        {
            var uri = request.Params?.Uri;
            if (string.IsNullOrWhiteSpace(uri))
                throw new McpProtocolException("skills/get needs a uri.", McpErrorCode.InvalidParams);
            var package = Packages.FirstOrDefault(p =>
                string.Equals(p.Skill.ProtocolSkill.Uri, uri, StringComparison.OrdinalIgnoreCase));
            if (package != null)
                return ValueTask.FromResult(new GetSkillResult { Skill = package.Skill.ProtocolSkill });
            if (Options.GetSkillHandler is { } handler)
                return handler(request, ct);
            throw new McpProtocolException($"Skill not found: {uri}", McpErrorCode.ResourceNotFound);
        }
    }

    private static Registration GetOrAddRegistration(IMcpServerBuilder builder)
    {
        if (builder.Services.FirstOrDefault(d => d.ServiceType == typeof(Registration))?.ImplementationInstance is Registration existing)
            return existing;

        var registration = new Registration();
        builder.Services.AddSingleton(registration);
        builder.WithMessageFilters(filters => filters.AddIncomingFilter(next => (context, ct) =>
        {
            if (context.JsonRpcMessage is JsonRpcRequest { Method: SkillsProtocol.MethodSkillsList or SkillsProtocol.MethodSkillsGet } request)
            {
                request.Context ??= new JsonRpcMessageContext();
                request.Context.Items ??= new Dictionary<string, object?>();
                request.Context.Items[ServerItemKey] = context.Server;
            }
            return next(context, ct);
        }));
        builder.Services.Configure<McpServerOptions>(options =>
        {
            options.Capabilities ??= new ServerCapabilities();
            options.Capabilities.Extensions ??= new Dictionary<string, object>();
            options.Capabilities.Extensions[SkillsProtocol.ExtensionId] = new JsonObject();
            options.RequestHandlers ??= new List<McpServerRequestHandler>();
            options.RequestHandlers.Add(CreateHandler(SkillsProtocol.MethodSkillsList,
                () => Pipeline(registration.ListAsync, registration.Options.ListSkillsFilters)));
            options.RequestHandlers.Add(CreateHandler(SkillsProtocol.MethodSkillsGet,
                () => Pipeline(registration.GetAsync, registration.Options.GetSkillFilters)));
        });
        return registration;
    }

    private static McpRequestHandler<TParams, TResult> Pipeline<TParams, TResult>(
        McpRequestHandler<TParams, TResult> core, IList<McpRequestFilter<TParams, TResult>> filters)
    {
        var handler = core;
        for (var i = filters.Count - 1; i >= 0; i--)
            handler = filters[i](handler);
        return handler;
    }

    private static McpServerRequestHandler CreateHandler<TParams, TResult>(
        string method, Func<McpRequestHandler<TParams, TResult>> pipeline)
        where TParams : new()
    {
        return new McpServerRequestHandler
        {
            Method = method,
            Handler = async (request, ct) =>
            {
                var server = request.Context?.Items is { } items && items.TryGetValue(ServerItemKey, out var s)
                    ? s as McpServer
                    : null;
                if (server == null)
                    throw new McpProtocolException($"{method} arrived without its session.", McpErrorCode.InternalError);
                var parameters = request.Params is null ? new TParams() : request.Params.Deserialize<TParams>(Json) ?? new TParams();
                var result = await pipeline()(new RequestContext<TParams>(server, request, parameters), ct).ConfigureAwait(false);
                return JsonSerializer.SerializeToNode(result, Json);
            },
        };
    }
}
