/*
 * Parses an internal script request from JSON text with strict type checks, holds the script input
 * with a fixed list of resolved module snapshots, and writes the same field names back out for the
 * worker. Parse checks the protocol version and every field type, rebuilds each module revision
 * and rejects any whose hash differs from the pinned one. It then hands off to the constructor,
 * which enforces the module budget and requires a snapshot for every requested name. Metadata
 * derives a runtime identity from the same Input and Modules, and ValidateMetadata compares
 * incoming metadata against that identity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;

namespace RvtMcp.Scripting
{
    /// <summary>Strict script request and exact worker request coupling.</summary>
    public sealed class ScriptWireRequest
    {
        public ScriptInput Input { get; }
        public ReadOnlyCollection<ScriptModuleRevision> Modules { get; }

        public ScriptWireRequest(ScriptInput input, IEnumerable<ScriptModuleRevision> modules = null)
        {
            Input = input ?? throw new ArgumentNullException(nameof(input));
            // The modules are copied into an array, so the count and budget checks below see a
            // fixed list; a null sequence becomes an empty list.
            Modules = Array.AsReadOnly((modules ?? Enumerable.Empty<ScriptModuleRevision>()).ToArray());
            // At most 32 modules, and their code may total at most 262144 UTF-8 bytes, summed as a
            // long; 33 tiny modules still fail.
            if (Modules.Count > ScriptLimits.ModuleCount ||
                Modules.Sum(m => ScriptIdentity.Utf8Bytes(m.Code)) > ScriptLimits.ResolvedModuleBytes)
                throw new ScriptContractException("MODULE_LIMIT_EXCEEDED", "Resolved modules exceed their budget.");
            // Every requested name needs a snapshot with an exactly equal name. Extra snapshots
            // that were not requested are allowed, and an empty request list always passes.
            if (input.Modules.Any(name => !Modules.Any(m => m.Name == name)))
                throw new ScriptContractException("MODULE_NOT_FOUND", "No resolved snapshot is available for a requested module.");
        }

        /// <summary>
        /// The field names match the ones Parse reads, and script_protocol is always 1.
        /// </summary>
        public JObject Parameters()
        {
            var p = new JObject
            {
                ["code"] = Input.Code,
                ["script_protocol"] = ScriptLimits.ProtocolVersion,
                ["modules"] = new JArray(Input.Modules),
                ["compile_only"] = Input.CompileOnly,
                ["result_contract"] = Input.ResultContract,
                ["usage_context"] = Input.UsageContext,
                ["resolved_modules"] = new JArray(Modules.Select(m => new JObject
                {
                    ["name"] = m.Name,
                    ["code"] = m.Code,
                    ["hash"] = m.Hash,
                    ["requires"] = new JArray(m.Requires)
                }))
            };
            // data_json is written only when data was provided, because Parse treats a missing
            // data_json as no data.
            if (Input.Data.IsProvided) p["data_json"] = Input.Data.Json;
            return p;
        }

        /// <summary>
        /// Each call creates a fresh LogicalCallId, so ValidateMetadata checks only that the
        /// incoming id parses as a GUID and compares the other fields.
        /// </summary>
        public ScriptRuntimeMetadata Metadata()
        {
            return new ScriptRuntimeMetadata(Input.Code)
            {
                LogicalCallId = Guid.NewGuid().ToString("N"),
                EntryTool = "revit_send_code_to_revit",
                ExecutionKind = Input.CompileOnly ? "compile_only" : "script",
                UsageContext = Input.UsageContext,
                ModuleManifestHash = ScriptIdentity.ManifestHash(Modules.Select(m =>
                    new ScriptModuleManifestEntry(m.Name, m.Hash, m.Requires))),
                DataHash = Input.Data.Hash
            };
        }
        public void ValidateMetadata(JObject metadata)
        {
            var expected = Metadata();
            // Accepts metadata from a module-compile child call: compile-only, no data, exactly
            // one module, legacy contract, test context, entry tool revit_save_code_module, and a
            // parent id and own id that are both GUIDs and differ.
            bool child = metadata?.Value<string>("execution_kind") == "module_compile"
                && Input.CompileOnly && !Input.Data.IsProvided && Input.Modules.Count == 1 &&
                Input.ResultContract == "legacy" && Input.UsageContext == "test" &&
                metadata.Value<string>("entry_tool") == "revit_save_code_module" &&
                Guid.TryParse(metadata.Value<string>("parent_logical_call_id"), out var parent) &&
                Guid.TryParse(metadata.Value<string>("logical_call_id"), out var child_id) &&
                parent != child_id;
            // This is the normal case: entry_tool and execution_kind equal the values Metadata
            // would produce.
            bool expectedMatches = metadata?.Value<string>("entry_tool") == expected.EntryTool &&
                metadata?.Value<string>("execution_kind") == expected.ExecutionKind;
            // Null metadata throws. Otherwise the protocol must be 1, the id must be a GUID, and
            // the code, manifest and data hashes must all match. Either the normal or the child
            // case must hold, and usage_context must match the input in both cases.
            if (metadata == null || metadata.Value<int?>("script_protocol") != ScriptLimits.ProtocolVersion ||
                !Guid.TryParse(metadata.Value<string>("logical_call_id"), out _) ||
                metadata.Value<string>("script_code_sha256") != expected.CodeSha256 ||
                metadata.Value<string>("module_manifest_hash") != expected.ModuleManifestHash ||
                metadata.Value<string>("data_hash") != expected.DataHash ||
                (!((expectedMatches || child) &&
                   metadata.Value<string>("usage_context") == Input.UsageContext)))
                throw new ScriptContractException("SCRIPT_INPUT_INVALID", "Script runtime identity does not match its source/input snapshot.");
        }

        /// <summary>
        /// Returns true when any field departs from the legacy defaults. For example,
        /// {"code":"x","compile_only":false,"modules":[]} gives false, while adding "modules":["a"]
        /// or a non-boolean compile_only gives true.
        /// </summary>
        public static bool HasEnhancedOptions(JObject parameters)
        {
            return parameters["script_protocol"] != null || parameters["data_json"] != null
                || (parameters["data"] != null && parameters["data"].Type != JTokenType.Null)
                || NonEmptyArrayOption(parameters["modules"]) || NonEmptyArrayOption(parameters["resolved_modules"])
                || (parameters["compile_only"] != null && (parameters["compile_only"].Type != JTokenType.Boolean
                    || parameters.Value<bool>("compile_only")))
                || (parameters["result_contract"] != null && parameters.Value<string>("result_contract") != "legacy")
                || (parameters["usage_context"] != null && parameters.Value<string>("usage_context") != "unknown");
        }
        /// <summary>
        /// A present value that is not an array counts as non-empty, so a malformed value marks the
        /// request as enhanced.
        /// </summary>
        private static bool NonEmptyArrayOption(JToken value)
        {
            return value != null && value.Type != JTokenType.Null &&
                (!(value is JArray array) || array.Count != 0);
        }

        public static ScriptWireRequest Parse(string parameters)
        {
            // Duplicate keys are rejected, so one field cannot carry two different values.
            var o = JObject.Parse(parameters, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // The protocol must be an integer token equal to 1; the string "1" or the float 1.0
            // fail with SCRIPT_CAPABILITY_REQUIRED.
            if (o["script_protocol"]?.Type != JTokenType.Integer || o.Value<int?>("script_protocol") != ScriptLimits.ProtocolVersion)
                throw new ScriptContractException("SCRIPT_CAPABILITY_REQUIRED", "Script protocol version is required.");
            // A raw "data" field is always rejected, because data must arrive as data_json text.
            // modules must be an array made only of strings.
            if (o["code"]?.Type != JTokenType.String ||
                o["data"] != null ||
                (o["compile_only"] != null && o["compile_only"].Type != JTokenType.Boolean) ||
                (o["result_contract"] != null && o["result_contract"].Type != JTokenType.String) ||
                (o["usage_context"] != null && o["usage_context"].Type != JTokenType.String) ||
                (o["modules"] != null && (!(o["modules"] is JArray ma) || ma.Any(n => n.Type != JTokenType.String))) ||
                (o["resolved_modules"] != null && !(o["resolved_modules"] is JArray)))
                throw new ScriptContractException("SCRIPT_INPUT_INVALID", "Invalid internal script request types.");
            if (o["data_json"] != null && o["data_json"].Type != JTokenType.String)
                throw new ScriptContractException("SCRIPT_INPUT_INVALID", "Internal script data must be JSON text.");
            // Missing fields default to no modules, compile_only false, result contract "legacy"
            // and usage context "unknown".
            var input = new ScriptInput(o.Value<string>("code"), ScriptData.FromJson(o.Value<string>("data_json")),
                (o["modules"] as JArray)?.Values<string>() ?? Enumerable.Empty<string>(),
                o.Value<bool?>("compile_only") ?? false,
                o.Value<string>("result_contract") ?? "legacy",
                o.Value<string>("usage_context") ?? "unknown");
            var modules = new List<ScriptModuleRevision>();
            foreach (var token in o["resolved_modules"] as JArray ?? new JArray())
            {
                // Unlike the top-level fields, requires is mandatory and must be an array of
                // strings.
                if (!(token is JObject m) || m["name"]?.Type != JTokenType.String || m["code"]?.Type != JTokenType.String || m["hash"]?.Type != JTokenType.String ||
                    (!(m["requires"] is JArray ra) || ra.Any(n => n.Type != JTokenType.String)))
                    throw new ScriptContractException("SCRIPT_INPUT_INVALID", "Invalid resolved module snapshot.");
                var module = new ScriptModuleRevision(m.Value<string>("name"), m.Value<string>("code"), (m["requires"] as JArray)?.Values<string>());
                // The pinned hash is compared by exact string equality, so a difference in letter
                // case also fails with MODULE_CHANGED.
                if (module.Hash != m.Value<string>("hash")) throw new ScriptContractException("MODULE_CHANGED", "Resolved module content does not match its pinned revision.");
                modules.Add(module);
            }
            // The constructor then applies the budget and the requested-name checks.
            return new ScriptWireRequest(input, modules);
        }
    }
}
