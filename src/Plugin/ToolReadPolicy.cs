/*
 * Which commands only read, and which commands the session's settings refuse. A command only reads
 * when its tool (revit_<command>) is marked ReadOnly = true. Rejection gives the refusal text for
 * a command under the given settings, or null when it may be sent.
 */
using System.Reflection;
using ModelContextProtocol.Server;

namespace RvtMcp.Plugin
{
    internal static class ToolReadPolicy
    {
        private static readonly HashSet<string> ReadOnlyCommands = RvtMcp.Server.ToolsetFilter.ToolTypes
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            .Select(m => m.GetCustomAttribute<McpServerToolAttribute>())
            .Where(a => a is { ReadOnly: true, Name: not null } && a.Name.StartsWith("revit_", StringComparison.Ordinal))
            .Select(a => a!.Name!.Substring("revit_".Length))
            .ToHashSet(StringComparer.Ordinal);

        internal static bool IsReadOnly(string command) => command != null && ReadOnlyCommands.Contains(command);

        /// <summary>
        /// Checked in this order: a corrupt config refuses every write, read-only refuses every
        /// write, then send_code_to_revit needs sending code enabled and run_baked_tool needs
        /// ToolBaker. No command of this build is an adaptive-bake command, so adaptiveBake refuses
        /// nothing here.
        /// </summary>
        internal static string Rejection(string command, bool readOnly, bool sendCode, bool toolbaker,
            bool adaptiveBake, bool configCorrupt)
        {
            if (configCorrupt && !IsReadOnly(command))
                return "CONFIG_CORRUPT: rvtmcp.config.json is unreadable or invalid JSON. Writes, send_code, ToolBaker, and skill edits are disabled until the configuration file is repaired or removed.";
            if (readOnly && !IsReadOnly(command))
                return $"READ_ONLY: '{command}' is disabled because the server runs with --read-only.";
            if (command == "send_code_to_revit" && !sendCode)
                return "SEND_CODE_DISABLED: send_code_to_revit is disabled for this session (--disable-send-code or enableSendCode=false).";
            if (command == "run_baked_tool" && !toolbaker)
                return "TOOLBAKER_DISABLED: run_baked_tool is disabled for this session (enableToolbaker=false).";
            return null;
        }
    }
}
