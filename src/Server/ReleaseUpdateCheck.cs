/*
 * Builds a JSON report comparing the server and plugin components against an official release.
 * CheckAsync starts from the NotChecked template, where Component builds each component entry from
 * its runtime identity, and returns it marked disabled with no notification. Compare classifies
 * one component against a stable version and a release revision. Notification turns per-component
 * statuses into one agent-facing code, message and action. ReleaseRevisionAsync resolves a tag to
 * a commit through GetMetadataAsync, which bounds and strictly parses each response, and
 * IsMetadataFailure and FailureReason map fetch exceptions to short reason strings.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RvtMcp.Server;

// Official-release comparison is intentionally separate from health checks and
// installs: release metadata is a client contract, never a live-Revit probe.
internal sealed class ReleaseUpdateCheck
{
    /// <summary>
    /// The limit is enforced twice in GetMetadataAsync: once against a declared Content-Length and
    /// once against the bytes actually read.
    /// </summary>
    internal const int MaxResponseBytes = 256 * 1024; // Generous for GitHub metadata, still bounded.

    /// <summary>
    /// Every instance built with the parameterless constructor shares this client. Redirects are
    /// disabled, so a 3xx answer is not a success status: GetMetadataAsync throws, and
    /// FailureReason reports it as, for example, "http_302".
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler { AllowAutoRedirect = false });
    private const string RepositoryApi = "https://api.github.com/repos/dalnorix/rvt-mcp";
    private readonly HttpClient _client;
    internal ReleaseUpdateCheck() : this(SharedClient) { }
    /// <summary>
    /// Takes a caller-supplied client, so requests can go through any handler; this instance never
    /// disposes it.
    /// </summary>
    internal ReleaseUpdateCheck(HttpClient client) { _client = client; }

    /// <summary>
    /// Every field a checked report may carry is present here with null, "not_checked" or
    /// "not_performed", so consumers see the same shape whatever the status.
    /// </summary>
    internal static JObject NotChecked(JObject gateway, JObject plugin) => new()
    {
        ["status"] = "not_checked",
        ["comparison_basis"] = "semantic_version_and_release_source_revision",
        ["latest_version"] = null,
        ["release_revision"] = null,
        ["update_available"] = null,
        ["release_url"] = null,
        ["artifact_verification"] = "not_performed",
        ["notification"] = null,
        ["components"] = new JObject { ["server"] = Component(gateway), ["plugin"] = Component(plugin) },
    };

    /// <summary>
    /// Makes no request and ignores the token: it returns the template with status "disabled", a
    /// fixed reason and a null notification.
    /// </summary>
    internal async Task<JObject> CheckAsync(JObject gateway, JObject plugin, CancellationToken ct)
    {
        JObject result = NotChecked(gateway, plugin);
        result["status"] = "disabled";
        result["reason"] = "update_check_disabled_in_rvt_mcp";
        result["notification"] = null;
        return result;
    }

    /// <summary>
    /// Returns null when the lookup succeeded and no component has an update, an incomplete
    /// identity or a newer local version. Otherwise it returns one notification whose code follows
    /// a fixed priority: lookup failure, then any update, then a revision mismatch, then unverified
    /// identity, then local-ahead.
    /// </summary>
    private static JObject Notification(JObject result)
    {
        var availableComponents = new JArray();
        var incompleteComponents = new JArray();
        var localAheadComponents = new JArray();
        var unobservedComponents = new JArray();
        var protectedComponents = new JArray();
        var protectedComponentReasons = new JObject();
        var protectionDetails = new System.Collections.Generic.List<string>();
        // A top-level "reason" takes precedence over "build_reason". Any non-null value later
        // blocks the bundle proposal and, on a successful lookup, adds a lookup note to the
        // message.
        string? lookupReason = (string?)result["reason"] ?? (string?)result["build_reason"];
        bool lookupFailed = (string?)result["status"] == "unknown";
        bool requiresReleaseReview = false;
        foreach (JProperty item in ((JObject)result["components"]!).Properties())
        {
            var component = (JObject)item.Value;
            string? status = (string?)component["status"];
            if (component.Value<bool?>("update_available") == true) availableComponents.Add(item.Name);
            // When the lookup failed, only update availability is gathered, so the notification
            // lists no components and carries no protection details.
            if (lookupFailed) continue;
            // A component with no observed identity is not examined further and counts as both
            // unobserved and incomplete.
            if (!component.Value<bool>("identity_observed"))
            {
                unobservedComponents.Add(item.Name);
                incompleteComponents.Add(item.Name);
                protectionDetails.Add($"{item.Name} runtime identity was not observed; verify the intended Revit connection and obtain runtime metadata.");
                continue;
            }
            if (status is "release_mismatch" or "unknown") incompleteComponents.Add(item.Name);
            if (status == "ahead_of_release")
            {
                localAheadComponents.Add(item.Name);
                protectionDetails.Add($"{item.Name} version {(string?)component["current_version"]} is newer than stable release {(string?)result["latest_version"]}; preserve this local component.");
            }
            if (status is "ahead_of_release" or "release_mismatch" or "unknown")
            {
                string? protectionReason = status == "unknown" ? (string?)component["comparison_reason"] : status;
                // A missing release revision only adds a detail line. The component is not
                // protected, so this alone does not block a bundle proposal.
                if (protectionReason == "release_revision_unavailable")
                {
                    protectionDetails.Add($"Release revision comparison is unavailable for {item.Name}.");
                }
                else
                {
                    protectedComponents.Add(item.Name);
                    protectedComponentReasons[item.Name] = protectionReason;
                    if (status == "release_mismatch")
                    {
                        protectionDetails.Add($"{item.Name} has the same release version but a different source revision; review the observed build before replacement.");
                    }
                    if (status == "unknown")
                    {
                        protectionDetails.Add($"{item.Name} was observed, but {protectionReason}; obtain the missing runtime evidence before replacement.");
                    }
                }
            }
            requiresReleaseReview |= status == "release_mismatch";
        }
        if (!lookupFailed && availableComponents.Count == 0 && incompleteComponents.Count == 0 && localAheadComponents.Count == 0) return null;
        // Example: a server with "update_available" and a plugin with "release_mismatch" gives
        // code NEW_RELEASE_AVAILABLE. The plugin is protected, though, so this is false, the
        // message ends with the no-installation sentence and the action is
        // notify_user_and_review_update_state.
        bool bundleUpdateProposalAllowed = !lookupFailed && lookupReason == null && availableComponents.Count > 0 && protectedComponents.Count == 0 && unobservedComponents.Count == 0;
        // Lists the components behind the chosen code, using the same priority order as the code
        // itself.
        JArray components = lookupFailed
            ? new JArray()
            : availableComponents.Count > 0 ? availableComponents : incompleteComponents.Count > 0 ? incompleteComponents : localAheadComponents;
        string code = lookupFailed ? "UPDATE_CHECK_UNAVAILABLE" : availableComponents.Count > 0 ? "NEW_RELEASE_AVAILABLE" : requiresReleaseReview ? "RELEASE_REVIEW_REQUIRED" : incompleteComponents.Count > 0 ? "RELEASE_IDENTITY_UNVERIFIED" : "LOCAL_VERSION_AHEAD";
        string message = lookupFailed
            ? $"Official release lookup is unavailable ({lookupReason}). Reported runtime identities are unchanged; no release comparison or installation recommendation is available."
            : availableComponents.Count > 0 ? $"rvt-mcp {(string?)result["latest_version"]} is available for: {string.Join(", ", availableComponents.Values<string>())}."
            : code == "LOCAL_VERSION_AHEAD" ? "Local version is ahead of the published stable release."
            : "Review the runtime/release comparison.";
        if (!lookupFailed && lookupReason is not null)
        {
            message += $" Release revision lookup is unavailable ({lookupReason}); reported runtime identities are unchanged.";
        }
        if (protectionDetails.Count > 0)
        {
            message += " " + string.Join(" ", protectionDetails);
        }
        if (!bundleUpdateProposalAllowed && !lookupFailed) message += " No full Setup ZIP installation is proposed.";
        return new JObject
        {
            ["code"] = code,
            ["components"] = components,
            ["message"] = message,
            ["lookup_reason"] = lookupReason,
            ["protected_components"] = protectedComponents,
            ["protected_component_reasons"] = protectedComponentReasons,
            ["unobserved_components"] = unobservedComponents,
            ["bundle_update_proposal_allowed"] = bundleUpdateProposalAllowed,
            ["agent_action"] = lookupFailed ? "report_release_check_unavailable" : bundleUpdateProposalAllowed ? "notify_user_and_propose_update" : "notify_user_and_review_update_state",
            ["requires_user_authorization"] = bundleUpdateProposalAllowed,
        };
    }

    /// <summary>
    /// Builds an entry that has not been compared yet. identity_observed is true exactly when an
    /// identity object was supplied, which Notification relies on.
    /// </summary>
    private static JObject Component(JObject? identity)
    {
        string? attribute = HealthRuntimeInfo.Text(identity, "assembly_informational_version");
        return new JObject
        {
            ["status"] = "not_checked",
            ["current_version"] = HealthRuntimeInfo.VersionOf(attribute),
            ["identity_observed"] = identity != null,
            ["comparison_reason"] = "not_checked",
            ["current_build_id"] = HealthRuntimeInfo.BuildId(attribute, identity),
            ["version_status"] = "unknown",
            ["build_status"] = "unknown",
            ["update_available"] = null,
            ["update_available_basis"] = "semantic_version",
        };
    }

    /// <summary>
    /// Sets the entry to "unknown" with a reason first, so an unparseable runtime version leaves it
    /// unknown rather than keeping earlier values.
    /// </summary>
    private static void Compare(JObject component, JObject? identity, Version latest, string? releaseRevision)
    {
        component["status"] = "unknown";
        string? attribute = HealthRuntimeInfo.Text(identity, "assembly_informational_version");
        string? current = HealthRuntimeInfo.VersionOf(attribute);
        component["comparison_reason"] = identity is null
            ? "runtime_identity_not_observed"
            : "runtime_version_unavailable";
        // Only the part before the first '-' is parsed, and it must be a strict major.minor.patch;
        // "1.2" or "1.02.0" leaves the component unknown.
        if (current == null || !TryVersion(current.Split('-')[0], out Version? currentVersion)) return;

        // A prerelease of the same version counts as older: current "1.2.0-beta" against latest
        // 1.2.0 gives version_status "older" and status "update_available".
        bool versionUpdate = latest > currentVersion || (latest == currentVersion && current.Contains('-'));
        component["version_status"] = versionUpdate ? "older" : latest == currentVersion ? "match" : "newer";
        component["update_available"] = versionUpdate;
        string? currentBuild = HealthRuntimeInfo.RevisionOf(attribute);
        string buildStatus = currentBuild == null || releaseRevision == null
            ? "unknown"
            : string.Equals(currentBuild, releaseRevision, StringComparison.OrdinalIgnoreCase) ? "match" : "mismatch";
        component["build_status"] = buildStatus;
        component["comparison_reason"] = releaseRevision == null
            ? "release_revision_unavailable"
            : currentBuild == null ? "runtime_revision_unavailable" : null;
        // Version order decides first, and the revision comparison chooses match, mismatch or
        // unknown only when the versions are equal. Current "1.3.0" against 1.2.0 gives
        // "ahead_of_release" whatever the revision.
        component["status"] = versionUpdate ? "update_available"
            : latest < currentVersion ? "ahead_of_release"
            : buildStatus == "match" ? "release_match" : buildStatus == "mismatch" ? "release_mismatch" : "unknown";
    }

    /// <summary>
    /// A lightweight tag reference points straight at the commit. An annotated one points at a tag
    /// object, which is fetched once and must name the same tag. Only one level is followed, so a
    /// tag that points to another tag fails the commit check.
    /// </summary>
    private async Task<string> ReleaseRevisionAsync(string tag, CancellationToken ct)
    {
        JObject reference = await GetMetadataAsync($"/git/ref/tags/{tag}", ct);
        if (HealthRuntimeInfo.Text(reference, "ref") != $"refs/tags/{tag}") throw new InvalidDataException("Unexpected tag reference.");
        JObject? resolved = reference["object"] as JObject;
        if (HealthRuntimeInfo.Text(resolved, "type") == "tag")
        {
            JObject annotated = await GetMetadataAsync($"/git/tags/{ValidRevision(resolved!)}", ct);
            if (HealthRuntimeInfo.Text(annotated, "tag") != tag) throw new InvalidDataException("Unexpected annotated tag.");
            resolved = annotated["object"] as JObject;
        }
        if (HealthRuntimeInfo.Text(resolved, "type") != "commit") throw new InvalidDataException("Tag does not resolve to a commit.");
        return ValidRevision(resolved!);
    }

    /// <summary>
    /// Accepts exactly 40 or 64 hex digits and lowercases them; the result is placed into the next
    /// metadata path, so nothing else can reach it.
    /// </summary>
    private static string ValidRevision(JObject value)
    {
        string? revision = HealthRuntimeInfo.Text(value, "sha");
        if (revision is null || !Regex.IsMatch(revision, @"\A[0-9a-fA-F]{40}([0-9a-fA-F]{24})?\z"))
        {
            throw new InvalidDataException("Invalid tag revision.");
        }
        return revision.ToLowerInvariant();
    }

    private async Task<JObject> GetMetadataAsync(string path, CancellationToken ct)
    {
        // Every path is appended to the one fixed repository API base.
        using var request = new HttpRequestMessage(HttpMethod.Get, RepositoryApi + path);
        request.Headers.UserAgent.ParseAdd("rvt-mcp/" + Program.ServerVersion);
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
        using HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Release API failed.", null, response.StatusCode);
        if (response.Content.Headers.ContentLength > MaxResponseBytes) throw new InvalidDataException("Metadata exceeds the response limit.");
        using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        using var bytes = new MemoryStream();
        byte[] buffer = new byte[4096];
        // The running total catches bodies whose length was undeclared or understated; for
        // example, a 300 KiB body fails once the total would pass 256 KiB.
        int read; while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (bytes.Length + read > MaxResponseBytes) throw new InvalidDataException("Metadata exceeds the response limit.");
            bytes.Write(buffer, 0, read);
        }
        // Nesting beyond 32 levels fails, and date-like strings stay strings instead of being
        // converted.
        using var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(bytes.ToArray()))) { MaxDepth = 32, DateParseHandling = DateParseHandling.None };
        // A repeated property name raises an error rather than silently overwriting the earlier
        // value.
        JObject result = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        // Anything after the first JSON object, such as a second object, is rejected.
        if (reader.Read()) throw new InvalidDataException("Trailing metadata.");
        return result;
    }

    /// <summary>
    /// Covers the exception types the metadata path throws for network, stream, size-limit and
    /// parse failures; other exceptions are not classified here.
    /// </summary>
    private static bool IsMetadataFailure(Exception ex) => ex is HttpRequestException or IOException or InvalidDataException or JsonException;
    /// <summary>
    /// Example: a 404 gives "http_404", a connection failure with no status gives
    /// "network_unavailable", and every non-HTTP failure gives "invalid_release_metadata".
    /// </summary>
    private static string FailureReason(Exception ex) => ex is not HttpRequestException request ? "invalid_release_metadata"
        : request.StatusCode is { } status ? "http_" + ((int)status).ToString()
        : "network_unavailable";
    private static bool TryVersion(string value, out Version version)
    {
        version = null!;
        // The regex runs first so that forms Version.TryParse would accept, such as two or four
        // parts or leading zeros, are refused.
        return Regex.IsMatch(value, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z") && Version.TryParse(value, out version!);
    }
}
