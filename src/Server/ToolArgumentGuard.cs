/*
 * Compares each tool call's arguments with the tool's declared input schema before the tool's
 * handler runs. InvokeAsync reads the schema through TryReadSchema and works out which keys are
 * missing, unknown or nested. It then either returns a structured rejection or passes the call on
 * to next; enhanced script calls are the exception, and it runs those itself through SendCodeCore.
 * Its second return value is a compact JSON log string, which holds redacted arguments for
 * code-module tools and capability scripts. The remaining helpers only turn the computed lists
 * into text and JSON, with every list capped at MaxKeys and every name at MaxNameLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RvtMcp.Scripting;

namespace RvtMcp.Server
{
    internal static class ToolArgumentGuard
    {
        /// <summary>
        /// Holds normalized names (no underscores or hyphens, lower case), so a key is tested only
        /// after Normalize. An unknown key such as "View_Id" normalizes to "viewid" and makes the
        /// call rejectable even on a read-only tool.
        /// </summary>
        private static readonly HashSet<string> SafetyOrScopeKeys = new HashSet<string>(
            new[] { "dryrun", "confirm", "scope", "viewid", "viewonly", "cascadedeleteinstances", "overwriteexisting", "allowinplace", "force", "limit", "maxviews" },
            System.StringComparer.Ordinal);

        /// <summary>
        /// Caps how many keys any reported list carries, and MaxNameLength caps each reported name,
        /// so a huge argument object still yields bounded output.
        /// </summary>
        internal const int MaxKeys = 32;
        internal const int MaxNameLength = 64;

        /// <summary>
        /// Returns either a rejection, in which case next is never called, or the call's result.
        /// The log item is null when the schema can't be read or when a plain call passes;
        /// otherwise it is compact JSON describing the rejection or a redacted copy of the
        /// arguments.
        /// </summary>
        internal static async ValueTask<(CallToolResult? Result, string? GuardLog)> InvokeAsync(
            RequestContext<CallToolRequestParams> request,
            McpRequestHandler<CallToolRequestParams, CallToolResult> next,
            CancellationToken ct)
        {
            var tool = request.MatchedPrimitive as McpServerTool;
            // Tools without a recognisable object schema are passed straight through unchecked.
            if (tool is null || !TryReadSchema(tool.ProtocolTool.InputSchema, out var properties, out var required, out var extraAllowed))
                return (await next(request, ct), null);

            var name = tool.ProtocolTool.Name;
            // Marks tools whose name, minus the revit_ prefix, CodeModuleAudit recognises; these
            // get script-style validation and redacted logging below.
            var isModuleTool = name.StartsWith("revit_", System.StringComparison.Ordinal)
                && CodeModuleAudit.IsTool(name.Substring("revit_".Length));

            var arguments = request.Params?.Arguments;
            var received = arguments?.Keys.ToList() ?? new List<string>();
            // A null argument map counts every required key as missing.
            var missing = required.Where(key => arguments is null || !arguments.ContainsKey(key)).ToList();
            // Declaring additionalProperties: true opts the tool out of name checking entirely.
            List<string> unknown = extraAllowed ? new List<string>() : received.Where(key => !properties.ContainsKey(key)).ToList();
            // Enhanced script fields are not in the declared schema, so they are dropped from
            // unknown before any rejection is decided. Their presence also routes the call to
            // SendCodeCore instead of next.
            var usesEnhancedScript = name == "revit_send_code_to_revit"
                && arguments != null
                && SendCodeCore.EnhancedArguments.Any(arguments.ContainsKey);
            if (usesEnhancedScript)
                unknown.RemoveAll(key => SendCodeCore.EnhancedArguments.Contains(key, System.StringComparer.Ordinal));
            // Flags unknown keys whose value is an object holding a declared parameter name, e.g.
            // {"args": {"viewId": 5}} when viewId is declared, so hints can say to flatten it.
            // arguments is non-null here because unknown keys come from it.
            var nestedUnder = unknown.Where(key =>
            {
                if (arguments![key].ValueKind != JsonValueKind.Object)
                    return false;
                return arguments[key].EnumerateObject().Any(p => properties.ContainsKey(p.Name));
            }).ToList();

            // Missing required fields reject every tool, read-only or not, and are checked before
            // unknown fields.
            if (missing.Count > 0)
            {
                var evidence = new JObject
                {
                    ["rejected"] = true,
                    ["reason"] = "missing_required",
                    ["missing"] = Names(missing),
                    ["unknown"] = Names(unknown),
                    ["received_keys"] = Names(received)
                };
                return (Rejection(name, properties, required, missing, unknown, received, nestedUnder), evidence.ToString(Newtonsoft.Json.Formatting.None));
            }

            var annotations = tool.ProtocolTool.Annotations;
            // A tool with no annotations or no ReadOnlyHint counts as mutating, so any unknown key
            // rejects it.
            var mutatesOrRuns = !(annotations?.ReadOnlyHint ?? false);
            // Read-only tools still reject when an unknown key looks like a safety or scope flag,
            // because ignoring it would run the call without the limit or confirmation the caller
            // asked for.
            if (unknown.Count > 0 && (mutatesOrRuns || unknown.Any(key => IsSafetyOrScopeMismatch(key, properties))))
            {
                var evidence = new JObject
                {
                    ["rejected"] = true,
                    ["reason"] = "unknown_arguments",
                    ["missing"] = Names(missing),
                    ["unknown"] = Names(unknown),
                    ["received_keys"] = Names(received)
                };
                return (
                    UnknownRejection(name, properties, required, unknown, received, nestedUnder),
                    evidence.ToString(Newtonsoft.Json.Formatting.None));
            }

            // Validation reads the raw JSON-RPC params rather than the parsed dictionary. Any
            // listed exception becomes the single SCRIPT_INPUT_INVALID error.
            if (name == "revit_send_code_to_revit" || isModuleTool)
            {
                try
                {
                    SendCodeCore.ValidateOriginalRequest(request.JsonRpcRequest.Params);
                    if (isModuleTool)
                        CodeModuleAudit.ValidateArguments(name.Substring("revit_".Length), arguments);
                }
                catch (Exception ex) when (ex is RvtMcp.Scripting.ScriptContractException || ex is JsonException || ex is ArgumentException)
                {
                    // The log keeps only the received key names, never argument values.
                    var rejectionLog = new JObject
                    {
                        ["received_keys"] = Names(received),
                        ["rejected"] = true
                    }.ToString(Newtonsoft.Json.Formatting.None);
                    return (
                        ScriptResult("Error: SCRIPT_INPUT_INVALID: Invalid or duplicate script request properties."),
                        rejectionLog);
                }
            }

            // Module tools log the arguments as filtered by CodeModuleAudit.SafeArguments rather
            // than the raw values. Other calls log nothing unless the enhanced path below sets a
            // value.
            var guardLog = isModuleTool
                ? CodeModuleAudit.SafeArguments(JsonSerializer.Serialize(arguments))
                : null;

            CallToolResult result;
            // Enhanced script calls are executed here through SendCodeCore and never reach next,
            // so the tool's own handler does not run for them.
            if (usesEnhancedScript)
            {
                try
                {
                    var source = SendCodeCore.ReadArguments(arguments);
                    // Only scripts needing a capability replace the log value, using
                    // SendCodeCore's redacted form.
                    if (source.RequiresCapability)
                        guardLog = SendCodeCore.SafeLogArguments(source);
                    result = ScriptResult(await SendCodeCore.SendAsync(source, null));
                }
                catch (ScriptContractException ex)
                {
                    // A contract failure becomes an error result carrying its ErrorCode, and the
                    // log is reduced to key names.
                    guardLog = new JObject
                    {
                        ["received_keys"] = Names(received),
                        ["rejected"] = true
                    }.ToString(Newtonsoft.Json.Formatting.None);
                    result = ScriptResult($"Error: {ex.ErrorCode}: {ex.Message}");
                }
            }
            else
            {
                result = await next(request, ct);
            }

            // Reaching here with unknown keys means the tool is read-only and none of the keys is
            // a safety or scope key. The call ran without them, so the result is annotated
            // instead.
            if (unknown.Count > 0)
                AttachIgnored(result, new JObject { ["unknown"] = Unknown(unknown, properties), ["note"] = Ignored(name, nestedUnder) });
            return (result, guardLog);
        }

        /// <summary>
        /// Marks the result as an error exactly when its text starts with "Error:", so SendCodeCore
        /// output beginning that way is reported as an error too.
        /// </summary>
        private static CallToolResult ScriptResult(string text) => new CallToolResult
        {
            Content = new[] { new TextContentBlock { Text = text } },
            IsError = text.StartsWith("Error:", System.StringComparison.Ordinal)
        };

        /// <summary>
        /// Checks the key itself and then the declared name it would be renamed to, both after
        /// Normalize; e.g. "Dry-Run" normalizes to "dryrun" and returns true.
        /// </summary>
        private static bool IsSafetyOrScopeMismatch(string key, Dictionary<string, JsonElement> properties)
        {
            if (SafetyOrScopeKeys.Contains(Normalize(key)))
                return true;
            var suggestion = Suggest(key, properties);
            return suggestion != null && SafetyOrScopeKeys.Contains(Normalize(suggestion));
        }

        /// <summary>
        /// Builds the missing-field rejection. Its suggestion string joins an add hint, rename
        /// hints from Suggest and flatten hints for nestedUnder. Its invalid_arguments block lists
        /// up to MaxKeys declared parameters, each with its type and required flag.
        /// </summary>
        private static CallToolResult Rejection(string tool, Dictionary<string, JsonElement> properties, List<string> required, List<string> missing, List<string> unknown, List<string> received, List<string> nestedUnder)
        {
            var missingText = string.Join(", ", missing.Take(MaxKeys).Select(key => "'" + Clip(key) + "'"));
            var message = "INVALID_ARGUMENT: Parameter validation failed: required "
                + (missing.Count == 1 ? $"field {missingText} is missing" : $"fields {missingText} are missing");
            var suggestions = new List<string> { $"Add {missingText} to the arguments of {tool}." };
            suggestions.AddRange(unknown.Take(MaxKeys).Where(key => Suggest(key, properties) != null)
                .Select(key => $"Rename '{Clip(key)}' to '{Suggest(key, properties)}'."));
            suggestions.AddRange(nestedUnder.Take(MaxKeys).Select(key => $"Move the parameters nested under '{Clip(key)}' to the top level of arguments."));
            var evidence = new JObject
            {
                ["success"] = false,
                ["error"] = message,
                ["suggestion"] = string.Join(" ", suggestions),
                ["hint"] = "Argument names are case-sensitive. Received keys: " + (received.Count == 0 ? "(none)" : string.Join(", ", received.Take(MaxKeys).Select(Clip))) + ".",
                ["invalid_arguments"] = new JObject
                {
                    ["missing"] = Names(missing),
                    ["unknown"] = Unknown(unknown, properties),
                    ["received"] = Names(received),
                    ["expected"] = new JArray(properties.Take(MaxKeys).Select(p => new JObject { ["name"] = Clip(p.Key), ["type"] = TypeOf(p.Value), ["required"] = required.Contains(p.Key) }))
                }
            };
            return new CallToolResult { IsError = true, Content = new[] { new TextContentBlock { Text = evidence.ToString(Newtonsoft.Json.Formatting.None) } } };
        }

        /// <summary>
        /// Same layout as Rejection, but missing is always an empty array, because this path runs
        /// only after no required field was found missing.
        /// </summary>
        private static CallToolResult UnknownRejection(string tool, Dictionary<string, JsonElement> properties, List<string> required, List<string> unknown, List<string> received, List<string> nestedUnder)
        {
            var unknownText = string.Join(", ", unknown.Take(MaxKeys).Select(key => "'" + Clip(key) + "'"));
            var message = "INVALID_ARGUMENT: Parameter validation failed: unknown "
                + (unknown.Count == 1 ? $"field {unknownText} is not a parameter of {tool}" : $"fields {unknownText} are not parameters of {tool}");
            var suggestions = new List<string>();
            suggestions.AddRange(unknown.Take(MaxKeys).Where(key => Suggest(key, properties) != null)
                .Select(key => $"Rename '{Clip(key)}' to '{Suggest(key, properties)}'."));
            suggestions.AddRange(nestedUnder.Take(MaxKeys).Select(key => $"Move the parameters nested under '{Clip(key)}' to the top level of arguments."));
            // With no rename or nesting hint to offer, the fallback tells the caller to drop the
            // keys outright.
            if (suggestions.Count == 0)
                suggestions.Add($"Remove {unknownText} and retry with exact parameter names declared for {tool}.");
            var evidence = new JObject
            {
                ["success"] = false,
                ["error"] = message,
                ["suggestion"] = string.Join(" ", suggestions),
                ["hint"] = "Argument names are case-sensitive. Received keys: " + (received.Count == 0 ? "(none)" : string.Join(", ", received.Take(MaxKeys).Select(Clip))) + ".",
                ["invalid_arguments"] = new JObject
                {
                    ["missing"] = new JArray(),
                    ["unknown"] = Unknown(unknown, properties),
                    ["received"] = Names(received),
                    ["expected"] = new JArray(properties.Take(MaxKeys).Select(p => new JObject { ["name"] = Clip(p.Key), ["type"] = TypeOf(p.Value), ["required"] = required.Contains(p.Key) }))
                }
            };
            return new CallToolResult { IsError = true, Content = new[] { new TextContentBlock { Text = evidence.ToString(Newtonsoft.Json.Formatting.None) } } };
        }

        /// <summary>
        /// Builds the note that accompanies the ignored keys, adding the nesting hint when some
        /// unknown key held declared parameters.
        /// </summary>
        private static string Ignored(string tool, List<string> nestedUnder)
        {
            var message = $"These keys are not parameters of {tool} and were ignored; the call ran without them. Argument names are case-sensitive.";
            if (nestedUnder.Count > 0)
                message += " Parameters appear to be nested under " + string.Join(", ", nestedUnder.Take(MaxKeys).Select(k => "'" + Clip(k) + "'")) + ".";
            return message;
        }

        /// <summary>
        /// Changes the result's first text block in place; a null result, or one with no text
        /// block, gets no advisory.
        /// </summary>
        private static void AttachIgnored(CallToolResult? result, JObject ignored)
        {
            // The handler can return several content blocks; the first text block is the result.
            var text = result?.Content?.OfType<TextContentBlock>().FirstOrDefault();
            if (text is null)
                return;
            try
            {
                // A JSON object body gains an _ignored_arguments property and is reserialized
                // compactly. A parse failure, or a non-object value such as an array, falls
                // through to the plain-text append.
                if (Newtonsoft.Json.Linq.JToken.Parse(text.Text ?? "") is JObject body)
                {
                    body["_ignored_arguments"] = ignored;
                    text.Text = body.ToString(Newtonsoft.Json.Formatting.None);
                    return;
                }
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
            }
            // Results that are not JSON objects cannot carry a key, so make the advisory visible in the text.
            text.Text = string.Concat(text.Text, "\n_ignored_arguments: ", ignored.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Lists each unknown key, clipped, adding did_you_mean only when Suggest finds a declared
        /// name that is equal after normalization.
        /// </summary>
        private static JArray Unknown(List<string> unknown, Dictionary<string, JsonElement> properties)
        {
            return new JArray(unknown.Take(MaxKeys).Select(key =>
            {
                var item = new JObject { ["key"] = Clip(key) };
                var suggestion = Suggest(key, properties);
                if (suggestion != null)
                    item["did_you_mean"] = suggestion;
                return item;
            }));
        }

        /// <summary>
        /// Matches while ignoring case, underscores and hyphens, so "View_Id" finds a declared
        /// "viewId". When several declared names normalize the same, the first one the dictionary
        /// yields wins.
        /// </summary>
        private static string? Suggest(string key, Dictionary<string, JsonElement> properties)
        {
            var normalized = Normalize(key);
            var match = properties.Keys.FirstOrDefault(p => Normalize(p) == normalized);
            return match == null ? null : Clip(match);
        }

        private static string Normalize(string key) => key.Replace("_", "").Replace("-", "").ToLowerInvariant();

        private static JArray Names(IEnumerable<string> keys) => new JArray(keys.Take(MaxKeys).Select(Clip));

        /// <summary>
        /// Keeps only the first MaxNameLength (64) characters, so a 100-character key is reported
        /// as its first 64.
        /// </summary>
        private static string Clip(string key) => key.Length <= MaxNameLength ? key : key.Substring(0, MaxNameLength);

        /// <summary>
        /// Reports the schema's type keyword: when it is absent the result is "any", and an array
        /// such as ["string","null"] gives "string|null".
        /// </summary>
        private static string TypeOf(JsonElement property)
        {
            if (!property.TryGetProperty("type", out var type))
                return "any";
            return type.ValueKind == JsonValueKind.Array ? string.Join("|", type.EnumerateArray().Select(t => t.GetString())) : type.GetString()!;
        }

        /// <summary>
        /// Returns false, so that InvokeAsync skips every check, unless the schema is an object
        /// with an object-valued properties member. Non-string entries in required are skipped. Any
        /// additionalProperties value except false, including true or a schema object, turns off
        /// unknown-key checking.
        /// </summary>
        private static bool TryReadSchema(JsonElement schema, out Dictionary<string, JsonElement> properties, out List<string> required, out bool extraAllowed)
        {
            properties = new Dictionary<string, JsonElement>(System.StringComparer.Ordinal);
            required = new List<string>();
            extraAllowed = false;
            if (schema.ValueKind != JsonValueKind.Object || !schema.TryGetProperty("properties", out var item) || item.ValueKind != JsonValueKind.Object)
                return false;
            foreach (var property in item.EnumerateObject())
                properties[property.Name] = property.Value;
            if (schema.TryGetProperty("required", out var values) && values.ValueKind == JsonValueKind.Array)
                required.AddRange(values.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
            if (schema.TryGetProperty("additionalProperties", out var extra) && extra.ValueKind != JsonValueKind.False)
                extraAllowed = true;
            return true;
        }
    }
}
