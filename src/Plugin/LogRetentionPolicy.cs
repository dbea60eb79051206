/*
 * Decides whether automatic deletion is switched off, from an in-process override or else the
 * environment variable, accepting 1, true, yes or on after trimming whitespace.
 */
using System;

namespace RvtMcp.Plugin
{
    /// <summary>Single source for the user retention opt-out.</summary>
    public static class LogRetentionPolicy
    {
        public const string EnvKeepAllLogs = "DALNORIX_KEEP_ALL_LOGS";

        /// <summary>
        /// A non-null value replaces the environment lookup; null falls back to it.
        /// </summary>
        internal static bool? KeepAllOverride { get; set; }
        public static bool KeepAll
        {
            get { return KeepAllOverride ?? IsTruthy(Environment.GetEnvironmentVariable(EnvKeepAllLogs)); }
        }

        public static bool IsTruthy(string value)
        {
            string trimmed = value?.Trim();
            return string.Equals(trimmed, "1", StringComparison.Ordinal) ||
                   string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, "on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
