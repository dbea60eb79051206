/*
 * Holds a fixed set of six workflow definitions and finds one by its id, prompt name, skill name
 * or skill URI. Prompts and skills are rendered along two paths. The prompt path uses the global
 * ServerState.Config and the prompt default argument. The skill path uses the caller's enabled set
 * and config, plus the workflow default argument, and BuildSkillMarkdown adds a frontmatter header
 * to it. Both paths call BuildArgs, which picks the read-only or writable mode text from the
 * config. IsAvailable hands the same toolset and tool requirements to PromptBody and reports the
 * result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RvtMcp.Plugin;

namespace RvtMcp.Server.Prompts
{
    /// <summary>Catalog of guided workflows exposed as prompts and skills.</summary>
    internal static class WorkflowCatalog
    {
        /// <summary>
        /// These descriptions become each definition's Description, which BuildSkillMarkdown writes
        /// into the skill frontmatter as a JSON-quoted string.
        /// </summary>
        internal const string ChangeDescription =
            "Survey a requested model change, agree the smallest scope, confirm before writing, " +
            "then read back and record why. Read-only sessions survey and propose only.";

        internal const string GettingStartedDescription =
            "Read-only orientation for the connected Revit: current target, active view, model statistics. Safe first command.";

        internal const string ModelAuditDescription =
            "Read-only model health audit over a scope: composite audit, family problems, warnings, dry-run purge candidates.";

        internal const string PreIssueCheckDescription =
            "Read-only checks for resolved sheets: layout, tags, dimensions, revisions, and "
            + "model-wide warning context. Incomplete checks are NOT VERIFIED.";

        internal const string DrawingLayoutDescription =
            "Arrange viewports on one sheet: read real sheet-space positions, agree the alignment, "
            + "confirm a dry-run plan, then move and read back. Read-only sessions report and propose only.";

        internal const string StairsDescription =
            "Guided stair creation via send_code: resolve the design together, confirm, then write and verify.";

        /// <summary>
        /// Each definition keeps a reference to these toolset arrays, not a copy. They are passed
        /// to PromptBody for rendering and availability checks. GettingStartedSets and ChangeSets
        /// hold the same names but are separate arrays.
        /// </summary>
        private static readonly string[] GettingStartedSets = { "query", "meta" };

        private static readonly string[] ChangeSets = { "query", "meta" };

        private static readonly string[] ModelAuditSets =
            { "workflows", "families", "lint", "meta" };

        /// <summary>
        /// Only the model audit workflow lists individual tools. The other definitions leave
        /// RequiredTools unset.
        /// </summary>
        private static readonly string[] ModelAuditTools =
        {
            "revit_workflow_model_audit",
            "revit_audit_families",
            "revit_get_model_warnings_summary",
            "revit_purge_unused",
        };

        private static readonly string[] PreIssueSets =
            { "sheets", "view", "annotation", "lint", "meta" };

        private static readonly string[] DrawingLayoutSets =
            { "query", "sheets", "view", "meta" };

        private static readonly string[] StairsSets = { "meta" };

        /// <summary>
        /// TryFind returns the first entry with a matching name, so names must stay unique across
        /// all entries and kinds. A duplicate would be hidden by the earlier entry. Entries with no
        /// ArgName and no mode text, such as getting_started and stairs, make BuildArgs return
        /// null.
        /// </summary>
        internal static readonly WorkflowDefinition[] All = new[]
        {
            new WorkflowDefinition
            {
                // This entry sets ArgName and both mode texts, so BuildArgs produces both a "mode"
                // key and a "change" key for it.
                Id = "change",
                PromptName = "revit_change",
                SkillName = "revit-change",
                SkillUri = "skill://revit-change/SKILL.md",
                Description = ChangeDescription,
                RequiredToolsets = ChangeSets,
                RequiresSendCode = false,
                ArgName = "change",
                DefaultPromptArg = "Not specified. Ask me what change I want before surveying or writing.",
                DefaultWorkflowArg = "Use the user's requested change from the conversation. " +
                                     "If unspecified, ask before surveying or writing.",
                ModeReadOnly = "READ-ONLY: survey and propose only. Do not write or change the session configuration.",
                ModeWritable = "Use only exposed tools. Writes require confirmation of the concrete " +
                               "proposal below.",
            },
            new WorkflowDefinition
            {
                Id = "getting_started",
                PromptName = "revit_getting_started",
                SkillName = "revit-getting-started",
                SkillUri = "skill://revit-getting-started/SKILL.md",
                Description = GettingStartedDescription,
                RequiredToolsets = GettingStartedSets,
                RequiresSendCode = false,
            },
            new WorkflowDefinition
            {
                Id = "model_audit",
                PromptName = "revit_model_audit",
                SkillName = "revit-model-audit",
                SkillUri = "skill://revit-model-audit/SKILL.md",
                Description = ModelAuditDescription,
                RequiredToolsets = ModelAuditSets,
                RequiresSendCode = false,
                RequiredTools = ModelAuditTools,
                ArgName = "scope",
                DefaultPromptArg = "all",
                DefaultWorkflowArg = "the requested scope (or 'all' for the whole model)",
            },
            new WorkflowDefinition
            {
                Id = "pre_issue_check",
                PromptName = "revit_pre_issue_check",
                SkillName = "revit-pre-issue-check",
                SkillUri = "skill://revit-pre-issue-check/SKILL.md",
                Description = PreIssueCheckDescription,
                RequiredToolsets = PreIssueSets,
                RequiresSendCode = false,
                ArgName = "scope",
                DefaultPromptArg = "all",
                DefaultWorkflowArg = "the requested sheets or filter (or 'all' if the user asks for all sheets)",
            },
            new WorkflowDefinition
            {
                Id = "drawing_layout",
                PromptName = "revit_drawing_layout",
                SkillName = "revit-drawing-layout",
                SkillUri = "skill://revit-drawing-layout/SKILL.md",
                Description = DrawingLayoutDescription,
                RequiredToolsets = DrawingLayoutSets,
                RequiresSendCode = false,
                ArgName = "request",
                DefaultPromptArg = "Not specified. Ask me which sheet and which viewports, and how to arrange them, before reading or moving anything.",
                DefaultWorkflowArg = "Use the user's requested sheet layout from the conversation. " +
                                     "If unspecified, ask which sheet, viewports, and alignment before reading or moving anything.",
                ModeReadOnly = "READ-ONLY: report positions and propose moves only. Do not call " +
                               "revit_align_viewports.",
                ModeWritable = "Use only exposed tools. Moves need confirmation of the dry-run plan below.",
            },
            new WorkflowDefinition
            {
                Id = "stairs",
                PromptName = "revit_stairs",
                SkillName = "revit-stairs",
                SkillUri = "skill://revit-stairs/SKILL.md",
                Description = StairsDescription,
                RequiredToolsets = StairsSets,
                RequiresSendCode = true,
            },
        };

        /// <summary>
        /// Trims the query, then compares it without regard to case against the Id, PromptName,
        /// SkillName and SkillUri of each entry in order. For example, " Revit-Change " trims to
        /// "Revit-Change", which matches the SkillName "revit-change".
        /// </summary>
        internal static bool TryFind(string query, out WorkflowDefinition def)
        {
            def = null;
            // A null, empty or whitespace query returns false and leaves def null.
            if (string.IsNullOrWhiteSpace(query))
            {
                return false;
            }

            var key = query.Trim();
            foreach (var d in All)
            {
                if (string.Equals(key, d.Id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, d.PromptName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, d.SkillName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, d.SkillUri, StringComparison.OrdinalIgnoreCase))
                {
                    def = d;
                    return true;
                }
            }

            return false;
        }

        internal static bool TryFindBySkillUri(string uri, out WorkflowDefinition def)
        {
            def = null;
            if (string.IsNullOrWhiteSpace(uri))
            {
                return false;
            }

            var key = uri.Trim();
            foreach (var d in All)
            {
                if (string.Equals(key, d.SkillUri, StringComparison.OrdinalIgnoreCase))
                {
                    def = d;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Render the per-turn prompt body for a workflow id with <c>{arg}</c> substituted.</summary>
        internal static string RenderForPrompt(string id, string argValue = null)
        {
            // The id may be any of the names TryFind accepts. An unknown name returns a fixed
            // message instead of throwing.
            if (!TryFind(id, out var def))
            {
                return "This workflow's body was not found in the installed server build.";
            }

            // The prompt path reads the global ServerState.Config and uses DefaultPromptArg. It
            // calls the Render overload that takes no enabled set or config.
            var args = BuildArgs(def, argValue, def.DefaultPromptArg, ServerState.Config);
            var body = PromptBody.Load(def.Id);
            return PromptBody.Render(
                body,
                def.RequiredToolsets,
                def.RequiresSendCode,
                args,
                def.RequiredTools);
        }

        /// <summary>Render the skill markdown body (frontmatter excluded).</summary>
        internal static string RenderBody(
            WorkflowDefinition def,
            HashSet<string> enabled,
            RvtMcpConfig config)
        {
            // Skills never receive a user argument, so the argument key always gets
            // DefaultWorkflowArg.
            var args = BuildArgs(def, null, def.DefaultWorkflowArg, config);
            var body = PromptBody.Load(def.Id);
            // CRLF is replaced before lone CR, so every line break ends as a single "\n". In the
            // reverse order, "\r\n" would first become "\n\n" and add blank lines.
            return PromptBody
                .Render(body, def.RequiredToolsets, def.RequiresSendCode, enabled, config, args, def.RequiredTools)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n");
        }

        /// <summary>Full SKILL.md content (frontmatter + body).</summary>
        internal static string BuildSkillMarkdown(
            WorkflowDefinition def,
            HashSet<string> enabled,
            RvtMcpConfig config)
        {
            var body = RenderBody(def, enabled, config);
            // JsonConvert.ToString gives a double-quoted, escaped string, which YAML reads as one
            // scalar. Text such as "Revit: current target" in a description would not be split at
            // its colon.
            var desc = JsonConvert.ToString(def.Description);
            // SkillName is written unquoted, so it relies on the catalog's plain hyphenated names.
            return "---\nname: " + def.SkillName + "\ndescription: " + desc + "\n---\n\n" + body;
        }

        internal static bool IsAvailable(
            WorkflowDefinition def,
            HashSet<string> enabled,
            RvtMcpConfig config,
            out string unavailableNotice)
        {
            // The result is the inverse of the notice check. A workflow is available exactly when
            // PromptBody reports no unavailable notice, and the notice itself is passed straight
            // back to the caller.
            return !PromptBody.TryGetUnavailableNotice(
                def.RequiredToolsets,
                def.RequiresSendCode,
                def.RequiredTools,
                enabled,
                config,
                out unavailableNotice);
        }

        /// <summary>
        /// Builds the placeholder values for rendering. The "mode" key is present only when the
        /// definition has a mode text. The ArgName key is present only when the definition has an
        /// ArgName.
        /// </summary>
        private static Dictionary<string, string> BuildArgs(
            WorkflowDefinition def,
            string suppliedArg,
            string fallbackArg,
            RvtMcpConfig config)
        {
            // Returns null rather than an empty dictionary when the definition has no argument and
            // no mode text.
            if (def.ArgName == null && def.ModeReadOnly == null && def.ModeWritable == null)
            {
                return null;
            }

            var args = new Dictionary<string, string>();
            if (def.ModeReadOnly != null || def.ModeWritable != null)
            {
                // A null config, or ReadOnlyOrDefault not equal to true, selects the writable
                // text. If the selected text is missing, the key is still added with an empty
                // string.
                args["mode"] = (config?.ReadOnlyOrDefault == true)
                    ? (def.ModeReadOnly ?? string.Empty)
                    : (def.ModeWritable ?? string.Empty);
            }

            if (def.ArgName != null)
            {
                // A null, empty or whitespace argument falls back to the default. For example,
                // RenderForPrompt("model_audit", " ") gives scope "all". A non-blank argument is
                // used as given, without trimming.
                args[def.ArgName] = !string.IsNullOrWhiteSpace(suppliedArg)
                    ? suppliedArg
                    : (fallbackArg ?? string.Empty);
            }

            return args;
        }
    }
}
