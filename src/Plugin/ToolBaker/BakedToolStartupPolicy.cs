/*
 * Path safety rule for files the server loads or writes under the data folder at startup and on
 * demand: a path is unsafe when it, or any folder above it up to the root, is a symbolic link or
 * another reparse point (junction, mount point), or when that cannot be checked.
 */
using System;
using System.IO;

namespace RvtMcp.Plugin.ToolBaker
{
    internal static class BakedToolStartupPolicy
    {
        /// <summary>
        /// True when the path or an existing ancestor is a reparse point, or when a check fails.
        /// <paramref name="exists"/> tells whether the path itself exists, as a file or a folder.
        /// Parts that do not exist yet are not links, so a path still to be created is safe.
        /// </summary>
        internal static bool HasUnsafeReparsePointOrError(string path, out bool exists)
        {
            exists = false;
            try
            {
                var full = Path.GetFullPath(path);
                exists = File.Exists(full) || Directory.Exists(full);
                for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
                    if (!info.Exists)
                        continue;
                    if (info.LinkTarget != null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("ToolBaker", "reparse_check_failed reason=" + ex.GetType().Name);
                return true;
            }
        }
    }
}
