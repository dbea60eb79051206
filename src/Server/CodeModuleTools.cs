/*
 * Lists, saves and deletes stored C# helper modules. Each tool call opens a new store through a
 * shared factory, wraps it in a core object, and turns any exception into a JSON error string. A
 * save passes the store a callback that sends a compile-only request for the module snapshot to
 * the host. The callback accepts the save only if the returned receipt echoes that request field
 * by field. Writes are refused when the session config is read-only or disables sending code, and
 * registration leaves out the write tools in those same cases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalnorix.Targeting;
using Microsoft.Data.Sqlite;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RvtMcp.Plugin;
using RvtMcp.Scripting;
using RvtMcp.Server.Bake;

namespace RvtMcp.Server
{
    internal static class CodeModuleTools
    {
        /// <summary>
        /// Not readonly, so it can be reassigned; each tool call creates its own store from it and
        /// disposes it in a using block when the call ends, so no store outlives a call.
        /// </summary>
        internal static Func<BakeDb> StoreFactory = () => new BakeDb(new BakePaths());

        /// <summary>
        /// Builds a core with no sender argument, so every tool call compiles through the default
        /// send path.
        /// </summary>
        internal static CodeModuleToolCore Core(BakeDb db)
            => new CodeModuleToolCore(new CodeModuleStore(db));

        /// <summary>
        /// Turns any exception into the shared failure JSON; a contract exception gets its error
        /// code prefixed, so code X with message "bad" becomes "X: bad", and the text is redacted
        /// before it is returned.
        /// </summary>
        internal static string Error(Exception error)
        {
            string message = error is ScriptContractException scriptError
                ? scriptError.ErrorCode + ": " + scriptError.Message
                : error.Message;
            var response = new JObject
            {
                ["success"] = false,
                ["error"] = McpResponsePrivacy.RedactErrorForResponse(message)
            };
            // A rejected compile still carries the host receipt, so the failure response keeps the
            // compile metadata even though nothing was saved.
            if (error is ModuleValidationException validation
                && validation.Receipt != null)
            {
                response["compile_receipt"] = new JObject();
                SafetyResponseMetadata.Attach(
                    (JObject)response["compile_receipt"], validation.Receipt);
                ToolGateway.CarryOnce(validation.Receipt, response);
            }
            return response.ToString(Formatting.None);
        }
    }

    [McpServerToolType, Toolset("meta")]
    public sealed class CodeModuleReadTools
    {
        [System.ComponentModel.Description("List stored C# helper modules without Revit; use before reusing, replacing or deleting a module. name_filter matches part of a name; include_code includes source (default false); start_index is the zero-based page offset; limit is 1-500 (default 100). Returns revision hashes, dependencies and scoped compile metadata. Example: {\"name_filter\":\"quantity\",\"include_code\":true,\"start_index\":0,\"limit\":10}.")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_list_code_modules",
            ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        public static string ListCodeModules(
            string name_filter = "", bool include_code = false,
            int start_index = 0, int limit = 100)
        {
            // No write-policy check here, so listing works in read-only sessions too; any
            // exception is returned as the error JSON rather than thrown.
            try
            {
                using (var db = CodeModuleTools.StoreFactory())
                {
                    return CodeModuleTools.Core(db).List(
                        name_filter, include_code, start_index, limit)
                        .ToString(Formatting.None);
                }
            }
            catch (Exception error) { return CodeModuleTools.Error(error); }
        }

    }

    /// <summary>
    /// Holds the tool logic apart from the tool attributes; the host sender can be injected through
    /// the constructor, while the static tools always use the default.
    /// </summary>
    internal sealed class CodeModuleToolCore
    {
        private readonly CodeModuleStore _store;
        /// <summary>
        /// Sends a script input with the resolved module revisions and call metadata to the host
        /// and yields its receipt.
        /// </summary>
        private readonly Func<ScriptInput, IReadOnlyList<ScriptModuleRevision>,
            ScriptRuntimeMetadata, Task<JObject>> _send;

        internal CodeModuleToolCore(
            CodeModuleStore store,
            Func<ScriptInput, IReadOnlyList<ScriptModuleRevision>,
                ScriptRuntimeMetadata, Task<JObject>> send = null)
        {
            _store = store;
            // A null sender falls back to the real send path.
            _send = send ?? SendCodeCore.SendResolvedAsync;
        }

        internal async Task<JObject> SaveAsync(
            string name, string code, string description, string[] requires,
            string expectedHash, CancellationToken cancellation = default)
        {
            // Checked here as well, so the core refuses writes on its own and not only through the
            // tool method.
            CheckWritePolicy("save_code_module");
            // One id per save; it becomes the parent call id of the compile request and is
            // returned as logical_call_id, so the save and its compile can be matched.
            string logicalId = Guid.NewGuid().ToString("N");
            // Captured by the callback so the receipt is still available after the store returns,
            // for the compile_receipt block and for the error path.
            JObject validationReceipt = null;
            // The store hands this callback a snapshot of the module and its dependencies; the
            // callback returns the compilation details read from the receipt, or throws when the
            // receipt does not confirm a clean compile.
            CodeModuleSaveResult saved = await _store.SaveAsync(
                name, code, description, requires, expectedHash, async
                (snapshot, token) =>
                {
                    // Checked before anything is sent, so a cancelled call never reaches the host.
                    token.ThrowIfCancellationRequested();
                    // The placeholder body "return null;" gives the host something to compile
                    // against the snapshot roots; "legacy" and "test" reappear as the
                    // result_contract and usage_context that the receipt must echo.
                    var input = new ScriptInput(
                        "return null;", null, snapshot.Roots, true, "legacy", "test");
                    var request = new ScriptWireRequest(input, snapshot.Modules);
                    // The metadata is taken from the wire request and then tagged, so
                    // ValidateCompilation compares the receipt against exactly these call ids,
                    // entry tool and code hash.
                    var metadata = request.Metadata();
                    metadata.EntryTool = "revit_save_code_module";
                    metadata.ExecutionKind = "module_compile";
                    metadata.ParentLogicalCallId = logicalId;
                    validationReceipt = await _send(input, snapshot.Modules, metadata)
                        .ConfigureAwait(false);
                    return ValidateCompilation(
                        validationReceipt, metadata, snapshot, name);
                }, cancellation).ConfigureAwait(false);
            // saved tells whether the stored record changed, and unchanged is its inverse;
            // native_verified and runtime_observed are always false because the module was only
            // compiled, never run.
            var response = new JObject
            {
                ["success"] = true,
                ["saved"] = saved.Changed,
                ["unchanged"] = !saved.Changed,
                ["logical_call_id"] = logicalId,
                ["module"] = Describe(saved.Record),
                ["validation"] = new JObject
                {
                    ["compile"] = "passed",
                    ["module_manifest_hash"] = saved.ValidationManifestHash,
                    ["host_year"] = saved.Validation.HostYear,
                    ["runtime_identity"] = saved.Validation.RuntimeIdentity,
                    ["native_verified"] = false,
                    ["runtime_observed"] = false
                }
            };
            // Null only when the store returned without invoking the callback.
            if (validationReceipt != null)
            {
                var compileReceipt = new JObject();
                SafetyResponseMetadata.Attach(compileReceipt, validationReceipt);
                response["compile_receipt"] = compileReceipt;
                ToolGateway.CarryOnce(validationReceipt, response);
            }
            return response;
        }

        internal JObject List(
            string nameFilter, bool includeCode, int startIndex, int limit)
        {
            // Filtering and paging happen in the store; this method only shapes the items and
            // derives the paging fields.
            CodeModulePage page = _store.ReadPage(nameFilter, startIndex, limit);
            var modules = new JArray(page.Items.Select(item =>
            {
                var description = Describe(item.Record);
                description["dependency_status"] = item.DependencyStatus;
                // Source is included only on request, to keep list responses small.
                if (includeCode) description["code"] = item.Record.Revision.Code;
                return description;
            }));
            // end is the index after the last returned item: starting at 0 with 10 returned out of
            // 25 gives end 10, has_more true and next_start_index 10; starting at 20 with 5
            // returned, end is 25, which equals the total, so next_start_index is null.
            long end = startIndex + modules.Count;
            return new JObject
            {
                ["success"] = true,
                ["modules"] = modules,
                ["total"] = page.TotalCount,
                ["start_index"] = startIndex,
                ["limit"] = limit,
                ["returned"] = modules.Count,
                ["has_more"] = end < page.TotalCount,
                ["next_start_index"] = end < page.TotalCount
                    ? new JValue(end) : JValue.CreateNull()
            };
        }

        internal JObject Delete(string name, string expectedHash)
        {
            CheckWritePolicy("delete_code_module");
            // The name and expected revision hash go to the store unchanged; a refusal there
            // surfaces as an exception and so as the tool's error JSON.
            _store.Delete(name, expectedHash);
            return new JObject { ["success"] = true, ["deleted"] = true, ["name"] = name };
        }

        /// <summary>
        /// Throws with a coded reason when storage writes are off; read-only is checked before the
        /// send-code switch, and a missing server config is replaced by a default config.
        /// </summary>
        internal static void CheckWritePolicy(string command)
        {
            RvtMcpConfig config = ServerState.Config ?? new RvtMcpConfig();
            string reason = config.ReadOnlyOrDefault
                ? "READ_ONLY: module storage mutations are disabled for this session."
                : !config.EnableSendCodeOrDefault
                ? "SEND_CODE_DISABLED: module storage mutations are disabled for this session."
                : null;
            if (reason != null) throw new InvalidOperationException(reason);
        }

        /// <summary>
        /// Signatures and compiled host are stored as JSON text and parsed back here, so malformed
        /// stored text throws and reaches the tool's error path; the byte counts are UTF-8 sizes of
        /// the stored code.
        /// </summary>
        internal static JObject Describe(CodeModuleRecord record) => new JObject
        {
            ["name"] = record.Revision.Name,
            ["hash"] = record.Revision.Hash,
            ["description"] = record.Description,
            ["code_sha256"] = record.Revision.CodeSha256,
            ["normalized_byte_count"] = ScriptIdentity.Utf8Bytes(
                record.Revision.Code),
            ["requires"] = new JArray(record.Revision.Requires),
            ["byte_count"] = ScriptIdentity.Utf8Bytes(record.Revision.Code),
            ["signatures"] = JArray.Parse(record.SignaturesJson),
            ["compiled_host"] = JObject.Parse(record.CompiledHostJson),
            ["updated_at"] = record.UpdatedAt
        };

        /// <summary>
        /// Accepts a host receipt only if it proves a compile-only run of exactly this request,
        /// finished without invoking the script or applying a mutation, and returns the host year,
        /// runtime identity and this module's signatures from it.
        /// </summary>
        private static CodeModuleCompilation ValidateCompilation(
            JObject receipt,
            ScriptRuntimeMetadata metadata,
            CodeModuleSnapshot snapshot,
            string name)
        {
            // Every rejection carries the receipt, so the error response can still attach its
            // compile metadata.
            ModuleValidationException Reject(string message) =>
                new ModuleValidationException(message, receipt);
            // Strict checks: a missing key, a string "true" or a number counts as neither true nor
            // false, so an absent field fails either check.
            bool True(JToken token) => token != null &&
                token.Type == JTokenType.Boolean && token.Value<bool>();
            bool False(JToken token) => token != null &&
                token.Type == JTokenType.Boolean && !token.Value<bool>();
            // A failed or pending receipt reuses the host's own error text when it has one.
            if (receipt == null || ToolGateway.IsFailureOrPending(receipt))
            {
                throw Reject(receipt?.Value<string>("error")
                    ?? "SCRIPT_COMPILE_FAILED: native compilation was not confirmed; no module was saved.");
            }
            var script = receipt["_script"] as JObject;
            var operation = receipt["_operation"] as JObject;
            var compileHost = receipt["compile_host"] as JObject;
            var session = receipt["_target"] as JObject;
            var task = receipt["_task"] as JObject;
            // Only the signatures listed under this module's name are taken.
            var signatures = (receipt["module_signatures"] as JObject)?.Property(name)?.Value as JArray;
            // Every condition must hold, or the receipt is rejected. The echo checks tie it to
            // this request's call ids, code hash and manifest hash, so a receipt answering another
            // call does not match. mutationApplied may be null or false, outcome unknown or
            // not_started, and data_hash absent or null. The host year must lie in 2022 to 2027
            // and the process id must be positive, and both must equal the target session's
            // values; a missing session value reads as null and fails. At most 200 signatures are
            // allowed, each a string of at most 512 characters.
            if (!True(receipt["compiled"]) || !True(receipt["compile_only"])
                || !False(receipt["executed"]) || !True(script?["compile_attempted"])
                || !False(script?["invoke_started"])
                || ReadString(script, "script_stage") != "compiled"
                || ReadString(script, "mode") != "compile_only"
                || ReadString(script, "logical_call_id") != metadata.LogicalCallId
                || ReadString(script, "parent_logical_call_id")
                    != metadata.ParentLogicalCallId
                || ReadString(script, "execution_kind") != "module_compile"
                || ReadString(script, "entry_tool") != metadata.EntryTool
                || ReadString(script, "script_code_sha256")
                    != metadata.CodeSha256
                || ReadString(script, "module_manifest_hash")
                    != snapshot.ManifestHash
                || ReadString(script, "usage_context") != "test"
                || ReadString(script, "result_contract") != "legacy"
                || (script["data_hash"] != null
                    && script["data_hash"].Type != JTokenType.Null)
                || ReadString(task, "contract") != "legacy"
                || ReadString(task, "status") != "not_reported"
                || ReadString(operation, "execution") != "completed"
                || !True(operation?["complete"])
                || !Guid.TryParse(ReadString(operation, "operationId"), out _)
                || (operation["mutationApplied"]?.Type != JTokenType.Null
                    && !False(operation["mutationApplied"]))
                || (ReadString(operation, "outcome") != "unknown"
                    && ReadString(operation, "outcome") != "not_started")
                || ReadString(compileHost, "identity_basis")
                    != "loaded_runtime"
                || string.IsNullOrWhiteSpace(
                    ReadString(compileHost, "runtime_identity"))
                || ReadInt(compileHost, "host_year") is not int year
                || year < SelectorParser.FirstYear || year > SelectorParser.LastYear
                || ReadInt(compileHost, "process_id") is not int processId
                || processId <= 0
                || year != ReadInt(session, "host_year")
                || processId != ReadInt(session, "pid")
                || signatures == null || signatures.Count > 200
                || signatures.Any(s => s.Type != JTokenType.String
                    || ((string)s).Length > 512))
            {
                throw Reject(
                    "SCRIPT_COMPILE_FAILED: the native compile-only receipt is incomplete or mismatched; no module was saved.");
            }
            // compileHost is non-null here, because the checks above required its host_year and
            // runtime_identity.
            return new CodeModuleCompilation(
                compileHost["host_year"].Value<int>(),
                compileHost["runtime_identity"].Value<string>(),
                signatures.Values<string>());
        }

        /// <summary>
        /// Returns null for a missing object, a missing key or a non-string value, so a number
        /// never equals an expected string.
        /// </summary>
        internal static string ReadString(JObject obj, string key)
            => obj != null && obj[key]?.Type == JTokenType.String
                ? obj.Value<string>(key)
                : null;

        /// <summary>
        /// Only JSON integers that fit in an int are returned; floats, numeric strings and
        /// out-of-range integers give null.
        /// </summary>
        internal static int? ReadInt(JObject obj, string key)
            => obj != null && obj[key]?.Type == JTokenType.Integer
                && int.TryParse(obj[key].ToString(), out int value)
                ? value
                : (int?)null;
    }

    [McpServerToolType, Toolset("meta")]
    public sealed class CodeModuleWriteTools
    {
        [System.ComponentModel.Description("Save a reusable C# declarations-only helper after compile-only validation on the pinned capable Revit host. name identifies the module; code is its C# source; description is optional; requires lists existing dependency names. For a new name omit expected_hash or set it to null; to replace one, list it first and pass its current revision hash. Changes local storage; Revit Undo cannot restore it. Example: {\"name\":\"math_helper\",\"code\":\"public static class MathHelper { public static int Twice(int n) => n * 2; }\",\"requires\":[],\"expected_hash\":null}.")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_save_code_module",
            ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        public static async Task<string> SaveCodeModule(
            string name, string code, string description = "",
            string[] requires = null, string expected_hash = null)
        {
            try
            {
                // Checked before the store is opened, so a disabled session never creates a store.
                CodeModuleToolCore.CheckWritePolicy("save_code_module");
                using (var db = CodeModuleTools.StoreFactory())
                {
                    // The current target call's cancellation, when there is one, reaches the
                    // compile callback; otherwise the save cannot be cancelled.
                    return (await CodeModuleTools.Core(db).SaveAsync(
                        name, code, description, requires, expected_hash,
                        TargetCallContext.Current?.Cancellation
                            ?? CancellationToken.None))
                        .ToString(Formatting.None);
                }
            }
            catch (Exception error) { return CodeModuleTools.Error(error); }
        }

        [System.ComponentModel.Description("Delete an unused module head from local storage without Revit. Set name to the module name and expected_hash to its current revision hash from revit_list_code_modules. Refuses live module dependents; retained revisions are immutable and there is no force delete. Revit Undo cannot restore it. Example: {\"name\":\"math_helper\",\"expected_hash\":\"<current revision hash from list>\"} (replace the placeholder with the actual hash).")]
        [ModelContextProtocol.Server.McpServerTool(Name = "revit_delete_code_module",
            ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
        public static string DeleteCodeModule(string name, string expected_hash)
        {
            try
            {
                // As with save, the policy is checked before any store is opened.
                CodeModuleToolCore.CheckWritePolicy("delete_code_module");
                using (var db = CodeModuleTools.StoreFactory())
                {
                    return CodeModuleTools.Core(db).Delete(name, expected_hash)
                        .ToString(Formatting.None);
                }
            }
            catch (Exception error) { return CodeModuleTools.Error(error); }
        }

    }

    /// <summary>
    /// Picks which tool types a session exposes, from the enabled toolsets, the config and
    /// readiness.
    /// </summary>
    internal static class CodeModuleToolRegistration
    {
        /// <summary>
        /// Every tool type defined here, whether or not Resolve exposes it.
        /// </summary>
        internal static readonly Type[] Definitions =
        {
            typeof(CodeModuleReadTools),
            typeof(CodeModuleWriteTools)
        };

        internal static IEnumerable<Type> Resolve(
            HashSet<string> enabled, RvtMcpConfig config, bool ready)
        {
            // && binds tighter than ||, so this reads: not ready, or neither the meta nor the
            // toolbaker toolset is enabled.
            if (!ready || !enabled.Contains("meta") && !enabled.Contains("toolbaker"))
            {
                yield break;
            }
            yield return typeof(CodeModuleReadTools);
            // A null config counts as not read-only with send-code enabled, so the write tools are
            // exposed.
            if (config?.ReadOnlyOrDefault != true)
            {
                if (config?.EnableSendCodeOrDefault ?? true)
                {
                    yield return typeof(CodeModuleWriteTools);
                }
            }
        }
    }
}
