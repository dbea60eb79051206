/*
 * The rules batch_execute holds its subcommands to before anything runs: at most 20 commands, and
 * none of the commands that must be called directly (send_code_to_revit, run_baked_tool).
 * revit_batch_execute checks them on the gateway side so a batch that breaks them is never sent.
 */
using System;

namespace RvtMcp.Plugin.Handlers
{
    internal static class BatchExecutor
    {
        internal const int MaxCommands = 20;

        /// <summary>Commands that run their own code and must be called directly, outside a batch.</summary>
        private static readonly string[] DirectOnly = { "send_code_to_revit", "run_baked_tool" };

        internal static string TooManyCommandsMessage(int count) =>
            $"batch_execute accepts at most {MaxCommands} commands; {count} were given. Split the job into batches of {MaxCommands} or fewer. Nothing was run.";

        /// <summary>Why the command may not run inside a batch, or null when it may.</summary>
        internal static string? GetDisallowedSubcommandError(string command) =>
            Array.Exists(DirectOnly, c => string.Equals(c, command, StringComparison.OrdinalIgnoreCase))
                ? $"'{command}' cannot run inside batch_execute; call revit_{command.ToLowerInvariant()} directly."
                : null;
    }
}
