/*
 * Decides for each tool call whether the tasks extension may run it as a background task: the
 * listed export and clash tools get Optional, and every other call gets Synchronous.
 * Register plugs this selector and a task store into the server builder.
 */
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Extensions.Tasks;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace RvtMcp.Server;

/// <summary>
/// Task-augmented execution for long-running tools: the listed tools may run as tasks,
/// every other tool call runs immediately.
/// </summary>
internal static class RevitTaskSupport
{
    // Tools that may be executed as tasks.
    internal static readonly HashSet<string> TaskEnabledTools = new(StringComparer.Ordinal)
    {
        "revit_clash_detection",
        "revit_batch_export_sheets",
        "revit_export_ifc",
        "revit_export_nwc",
    };

    internal static McpTaskExecutionMode SelectExecutionMode(RequestContext<CallToolRequestParams> request)
    {
        var name = request?.Params?.Name;
        // Names are matched ordinally, so a name that differs only in case runs immediately.
        if (!string.IsNullOrEmpty(name) && TaskEnabledTools.Contains(name!))
        {
            // The log records whether the client opted into a task, but Optional is returned
            // either way.
            McpFeatureLogging.LogTaskEligible(name!, McpFeatureLogging.HasTaskOptIn(request.Server, request.JsonRpcRequest), request.Server, request.JsonRpcRequest);
            return McpTaskExecutionMode.Optional;
        }
        return McpTaskExecutionMode.Synchronous;
    }

    /// <summary>
    /// Register task support with the given store (or a new default one) and
    /// <see cref="SelectExecutionMode"/> as the execution mode selector.
    /// </summary>
    internal static IMcpServerBuilder Register(IMcpServerBuilder mcp, OperationBackedTaskStore store = null)
    {
        // A new default store is created when the caller passes none.
        return mcp.WithTasks(store ?? new OperationBackedTaskStore(), opts =>
        {
            opts.ExecutionModeSelector = SelectExecutionMode;
        });
    }
}
