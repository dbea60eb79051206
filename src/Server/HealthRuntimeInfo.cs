/*
 * Builds the diagnostic identity reports for the server and its loaded plugin from plain JSON
 * objects, without contacting a live client. Enrich takes a health object and a gateway identity
 * object, splits each informational version string into version, build and revision, and writes
 * alignment verdicts and the identity a client should see back into the health object.
 * ClientRuntime supplies that expected identity and is shared with the client verification block.
 * UpdateGuidance turns an update report into a mode, instructional steps and authorization flags;
 * it never runs anything.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RvtMcp.Scripting;

namespace RvtMcp.Server;

// Internal pure helpers for the two runtime reports exposed by the server and
// the loaded plugin. Keeping this isolated makes stale-component and client
// verification behavior testable without reading live MCP client transports.
internal static class HealthRuntimeInfo
{
    /// <summary>
    /// Metadata key under which the runtime identity from ClientRuntime is published, so tool-list
    /// metadata and health output use the same key.
    /// </summary>
    internal const string ClientRuntimeMetadataKey =
        "dalnorix/rvt-mcp/runtime";

    /// <summary>
    /// Copies four gateway identity fields plus the script protocol description into a new object;
    /// missing fields become null rather than throwing, and DeepClone keeps later edits to either
    /// object from reaching the other.
    /// </summary>
    internal static JObject ClientRuntime(JObject gateway) =>
        new()
        {
            ["server_informational_version"] = gateway["assembly_informational_version"]?.DeepClone(),
            ["module_version_id"] = gateway["module_version_id"]?.DeepClone(),
            ["process_id"] = gateway["process_id"]?.DeepClone(),
            ["process_started_utc"] = gateway["process_started_utc"]?.DeepClone(),
            ["script_protocol"] = ScriptProtocol.Describe()
        };

    /// <summary>
    /// Mutates health in place and reads its setup_plugin entry, so that entry must already be
    /// present when the plugin is connected; gateway is only read and cloned.
    /// </summary>
    internal static void Enrich(
        JObject health,
        JObject gateway,
        bool connected)
    {
        // When disconnected the plugin is treated as absent even if health still holds a stale
        // setup_plugin, so every plugin-derived value becomes null and both alignments report
        // unknown.
        var plugin = connected ? health["setup_plugin"] as JObject : null;
        var serverInfo = Text(gateway, "assembly_informational_version");
        var pluginInfo = Text(plugin, "assembly_informational_version");
        // The server version falls back to Program.ServerVersion when the gateway has no
        // informational string; the plugin has no fallback, which is what lets version_alignment
        // report unknown.
        var serverVersion = VersionOf(serverInfo) ?? Program.ServerVersion;
        var pluginVersion = VersionOf(pluginInfo);
        var serverRevision = RevisionOf(serverInfo);
        var pluginRevision = RevisionOf(pluginInfo);

        health["host_connected"] = connected;
        health["setup_gateway"] = gateway.DeepClone();
        health["gateway_script_protocol"] = ScriptProtocol.Describe();
        health["mcp"] = new JObject
        {
            ["name"] = "rvt-mcp",
            ["server_version"] = serverVersion,
            ["server_informational_version"] = serverInfo,
            ["plugin_version"] = pluginVersion,
            ["server_build_id"] = BuildId(serverInfo, gateway),
            ["plugin_build_id"] = BuildId(pluginInfo, plugin),
            ["version_alignment"] = pluginVersion is null
                ? "unknown"
                : serverVersion == pluginVersion ? "match" : "mismatch",
            ["revision_alignment"] = serverRevision is null || pluginRevision is null
                ? "unknown"
                : string.Equals(serverRevision, pluginRevision, StringComparison.OrdinalIgnoreCase)
                    ? "match" : "mismatch"
        };

        // Revit health observes the runtime loaded below Setup, not the
        // client's live tools/list cache. Publish expected identity, ownership
        // metadata and full catalog shape so verification never falls back to
        // name-only comparison.
        health["client_verification"] = new JObject
        {
            ["status"] = "not_observable_by_server",
            ["expected_server_info"] = new JObject
            {
                ["name"] = "rvt-mcp",
                ["version"] = serverInfo
            },
            ["tools_list_metadata_key"] = ClientRuntimeMetadataKey,
            ["expected_runtime"] = ClientRuntime(gateway)
        };
    }

    // Builds agent-facing update steps from an update report, without
    // launching or executing an installer.
    internal static JObject UpdateGuidance(JObject update)
    {
        var notification = update["notification"] as JObject;
        // Only an explicit boolean true enables a proposal; a missing, null or false flag, or a
        // missing notification, leaves it false.
        var proposal = notification?.Value<bool?>("bundle_update_proposal_allowed") == true;
        // Branches are checked in order, so status wins over the proposal flag: a not_checked or
        // unknown status never yields prepare_update. The review branch is reached only with a
        // non-null notification, which is why its message is read without a null check.
        var mode = update.Value<string>("status") == "not_checked" ? "check_only"
            : update.Value<string>("status") == "unknown" ? "retry_check"
            : proposal ? "prepare_update"
            : notification is not null ? "review"
            : "none";
        var steps = mode == "prepare_update"
            ? new JArray(
                "Keep the exact confirmed release tag, download its official Setup ZIP and companion .zip.sha256 asset, and compare the ZIP SHA-256 before extraction. Require manifest.json; the installer preview validates extracted file checksums. Health provides no ZIP digest and performs no package verification. Never automatically replace a development build.",
                "Preview install.ps1 -WhatIf and obtain or reuse user authorization. Close every Revit instance manually; never save, close documents or kill processes automatically to enable an update.",
                "Run the installer with rollback protection and preserve client configuration and personal data. Restart Revit and reconnect/restart the MCP client; record a new initialize serverInfo and fresh tools/list on the same connection.",
                "Call revit_health on that connection and compare client_verification.expected_server_info/expected_runtime with the fresh handshake and catalog, including schema and annotations. Verify the loaded plugin; unavailable client evidence remains unverified.")
            : mode == "check_only"
            ? new JArray(
                "The release check was not requested. Report the current runtime observations without claiming the release is current.",
                "If network access is permitted and release comparison is needed, call revit_health(check_updates=true). No installation is proposed and no installation authorization is needed for this check.")
            : mode == "retry_check"
            ? new JArray(
                notification?.Value<string>("message")
                ?? "The official release lookup is unavailable; reported runtime identities are unchanged.",
                "Report the lookup reason and retry the check when access is available. Do not infer a local runtime fault or request installation authorization.")
            : mode == "review"
            ? new JArray(
                notification!.Value<string>("message")
                ?? "Review the available runtime and release comparison evidence.",
                "Read both update.components, lookup_reason, protected_component_reasons, unobserved_components and the full notification message; notification.components is only the primary affected set. Preserve known newer or unresolved observed builds and report unobserved identities separately. No installation is proposed.",
                "If comparison_reason=release_revision_unavailable, report the external lookup_reason and obtain missing release evidence without inferring a runtime fault. Stop the update workflow; otherwise healthy Revit work can continue.")
            : new JArray("Report the completed component comparison and its evidence limits. No update action or installation authorization is requested.");

        // automatic_update_supported is constant false, and user authorization is requested only
        // for prepare_update.
        return new JObject
        {
            ["mode"] = mode,
            ["automatic_update_supported"] = false,
            ["requires_user_authorization"] = mode == "prepare_update",
            ["documentation_url"] = "https://docs.example",
            ["steps"] = steps
        };
    }

    /// <summary>
    /// Returns a value only for string tokens; a missing key, a null identity or a number, object
    /// or JSON null all give null.
    /// </summary>
    internal static string? Text(JObject? identity, string key)
    {
        var token = identity?[key];
        return token?.Type == JTokenType.String ? (string)token : null;
    }

    /// <summary>
    /// Keeps everything before the first '+': "2.1.0+abc" gives "2.1.0"; a string without '+' is
    /// returned whole, and a blank one gives null.
    /// </summary>
    internal static string? VersionOf(string? informational)
    {
        return string.IsNullOrWhiteSpace(informational)
            ? null
            : informational.Split('+')[0];
    }

    /// <summary>
    /// Uses the text after the first '+' as the build id ("1.0+a+b" gives "a+b"); with no suffix or
    /// an empty one it falls back to "mvid:" plus the identity's string module_version_id, or null.
    /// </summary>
    internal static string? BuildId(string? informational, JObject? identity)
    {
        var suffix = informational?.Split(['+'], 2);
        if (suffix is null || suffix.Length != 2 || suffix[1].Length == 0)
        {
            var mvid = Text(identity, "module_version_id");
            return mvid is null ? null : "mvid:" + mvid;
        }
        return suffix[1];
    }

    /// <summary>
    /// Accepts the suffix only if it is exactly 40 or 64 hex digits, anchored at both ends;
    /// anything else, including a short hash, yields null.
    /// </summary>
    internal static string? RevisionOf(string? informational)
    {
        var suffix = informational?.Split(['+'], 2);
        return suffix is not null && suffix.Length == 2
            && Regex.IsMatch(suffix[1], @"\A[0-9a-fA-F]{40}([0-9a-fA-F]{24})?\z")
            ? suffix[1]
            : null;
    }
}
