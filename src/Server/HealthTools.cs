/*
 * Reports gateway and plugin health as one JSON text result. Health builds the real update checker
 * and gateway identity and passes them to Probe. Probe asks the plugin for its health and turns
 * each failure kind into an object of the same shape. It then adds runtime, sandbox, config and
 * update sections, with the connected flag deciding which plugin data later steps may use.
 */
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RvtMcp.Server;

[McpServerToolType, Toolset("meta")]
public static class HealthTools
{
    // Release lookups are opt-in: the default call stays offline so a caller
    // probing a possibly-missing target always gets an immediate answer.
    [McpServerTool(Name = "revit_health",
        ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = true),
     System.ComponentModel.Description(
         "Read gateway/plugin identity and last observed host state after selecting a target; "
         + "defaults offline, with check_updates=true opting into a release lookup. "
         + "Observations do not authorize writes: verify writable sessions with revit_switch_target; "
         + "in --read-only select --target at startup. Follow update_guidance/client_verification, "
         + "treat missing/offline evidence as unknown (unknown is not current), and never auto-install or downgrade.")]
    public static Task<CallToolResult> Health(
        bool check_updates = false,
        CancellationToken cancellationToken = default)
        => Probe(check_updates, cancellationToken, new ReleaseUpdateCheck(), GatewayRuntime.Identity);

    /// <summary>
    /// The update checker and identity arrive as arguments, so callers other than Health can supply
    /// their own. Cancellation is checked before sending, after a handled failure, and again before
    /// enrichment.
    /// </summary>
    internal static async Task<CallToolResult> Probe(
        bool checkUpdates, CancellationToken ct,
        ReleaseUpdateCheck updates, JObject gateway)
    {
        ct.ThrowIfCancellationRequested();
        var connected = false;
        JObject? health;
        try
        {
            health = await ToolGateway.SendToRevit("health", new { }, 10);
            // Only a boolean ok counts as a valid reply. A null reply, or ok sent as the string
            // "true", becomes INVALID_HEALTH_RESPONSE and leaves connected false.
            if (health?["ok"]?.Type == JTokenType.Boolean)
            {
                connected = true;
                health["health_supported"] = true;
            }
            else
            {
                health = Failure("INVALID_HEALTH_RESPONSE", "The plugin returned invalid health data.");
            }
        }
        catch (TargetException error)
        {
            // Preserve the target's evidence so health and later diagnostics agree.
            health = (JObject)MetaTools.TargetEnvelope(
                error.Payload, error.Operation).DeepClone();
            health["ok"] = false;
            // Observation only: this target state belongs in this result.
            var current = TargetCallContext.Current;
            // Clearing Payload and Operation on the current call context keeps this target state
            // in this result only. connected stays false on this path.
            if (current is not null)
            {
                current.Payload = null;
                current.Operation = null;
            }
        }
        catch (Exception error) when (error is InvalidOperationException or System.IO.IOException or Newtonsoft.Json.JsonException)
        {
            // Exception types outside the filter leave Probe uncaught. If cancellation was
            // requested while the send failed, this check reports cancellation instead of a
            // TARGET_UNAVAILABLE result.
            ct.ThrowIfCancellationRequested();
            // A plugin that rejects the health command by name still answered, so connected
            // becomes true with HEALTH_UNSUPPORTED. An IOException or JsonException instead gives
            // TARGET_UNAVAILABLE with connected false.
            var old = error is InvalidOperationException
                && (error.Message.StartsWith("Unknown command: health", StringComparison.Ordinal)
                    || error.Message.Contains("does not know the command 'health'", StringComparison.Ordinal));
            connected = old;
            health = Failure(old ? "HEALTH_UNSUPPORTED" : "TARGET_UNAVAILABLE",
                old ? "The responding add-in does not support health; its loaded identity is unverified."
                    : "Health probe failed. Verify the intended Revit connection; no model operation was started.");
            if (old)
                health["health_supported"] = false;
        }
        ct.ThrowIfCancellationRequested();

        HealthRuntimeInfo.Enrich(health, gateway, connected);
        var sandbox = ClientSandbox.Current;
        if (sandbox is not null && sandbox.Detected)
        {
            // The client reads its real filesystem; never infer the user's
            // environment from the server's own process state.
            health["sandbox"] = ClientSandboxGuidance.SandboxJson(sandbox);
        }

        var config = ServerState.Config;
        if (config is not null && config.IsConfigCorrupt)
        {
            health["config"] = new JObject
            {
                ["corrupt"] = true,
                ["code"] = "CONFIG_CORRUPT",
                ["message"] = config.ConfigLoadError
            };
        }

        // For an add-in without health support, connected is true but health is a Failure object
        // with no setup_plugin, so pluginSetup ends up null.
        var pluginSetup = connected ? health["setup_plugin"] as JObject : null;
        // Without check_updates, NotChecked fills the section with no lookup. update_guidance is
        // always derived from whichever update section results.
        health["update"] = checkUpdates
            ? await updates.CheckAsync(gateway, pluginSetup, ct)
            : ReleaseUpdateCheck.NotChecked(gateway, pluginSetup);
        health["update_guidance"] = HealthRuntimeInfo.UpdateGuidance(
            (JObject)health["update"]!);
        // Value<bool?> yields null when ok is absent, and GetValueOrDefault turns that into false,
        // so a missing ok is flagged as an error. The text is compact single-line JSON.
        return new CallToolResult
        {
            IsError = !health.Value<bool?>("ok").GetValueOrDefault(),
            Content = [new TextContentBlock { Text = health.ToString(Newtonsoft.Json.Formatting.None) }]
        };
    }

    private static JObject Failure(string code, string message) => new()
    {
        ["ok"] = false,
        ["error"] = new JObject { ["code"] = code, ["message"] = message }
    };
}
