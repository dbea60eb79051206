/*
 * Builds a display label for a script run from two JSON objects: the script's execution_kind picks
 * the base text and the operation's outcome may add a suffix. Every piece passes through the
 * optional translator, with English text as the fallback.
 */
using Newtonsoft.Json.Linq;
using System;

namespace RvtMcp.Scripting
{
    /// <summary>Script-execution display text. Pure: no Revit state, so it is unit-testable.</summary>
    public static class ScriptPresentation
    {
        /// <summary>
        /// One host-neutral label for a script execution: the run's kind, plus — when a native
        /// SetIntention ended differently than planned — that ending.
        /// </summary>
        /// <param name="translate">
        /// Key-to-text lookup. An identity-returning function defeats the purpose, so a
        /// key that comes back unchanged falls through to <paramref name="fallback"/>.
        /// </param>
        public static string Label(JObject script, JObject operation = null, Func<string, string> translate = null)
        {
            // Falls back when there is no translator, or when it returns null, empty or the key
            // itself. For example, a lookup that echoes "script.label.compile" gives "Compile
            // check".
            string Text(string key, string fallback)
            {
                var translated = translate?.Invoke(key);
                return !string.IsNullOrEmpty(translated) && translated != key ? translated : fallback;
            }

            if (script == null) return null;
            var kind = script.Value<string>("execution_kind");
            // Both compile kinds share one label; a missing or unrecognised kind, including null,
            // falls through to the execute label.
            var what = kind == "compile_only" || kind == "module_compile" ? Text("script.label.compile", "Compile check")
                : kind == "baked_script" ? Text("script.label.baked", "Baked script")
                : Text("script.label.execute", "Script execute");
            var outcome = operation?.Value<string>("outcome");
            // Only a partial, rolled-back or cancelled run gets an annotation; a completed run
            // is labelled by its kind alone.
            var ending = outcome == "partial" || outcome == "rolled_back" || outcome == "cancelled" ? " · " + Text("script.native." + outcome, "native: " + outcome) : "";
            // Example with no translator: kind "baked_script" and outcome "rolled_back" give
            // "Baked script · native: rolled_back"; a null script returned null earlier.
            return what + ending;
        }
    }
}
