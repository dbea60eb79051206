/*
 * Deletes response spill files once they are older than the 36 hours that
 * revit_send_code_to_revit's description promises, and counts what was deleted, what stays and
 * what could not be deleted. Spill files live in the "spills" folder under the data folder.
 */
using System;
using System.IO;

namespace RvtMcp.Plugin
{
    public sealed class SpillCleanupResult
    {
        public SpillCleanupResult(int deletedCount, int remainingCount, int failedCount)
        {
            DeletedCount = deletedCount;
            RemainingCount = remainingCount;
            FailedCount = failedCount;
        }

        public int DeletedCount { get; }
        public int RemainingCount { get; }
        public int FailedCount { get; }
    }

    public static class ResponseSpillCleanup
    {
        public static readonly TimeSpan MaxAge = TimeSpan.FromHours(36);

        public static string Folder(string dataDir) => Path.Combine(dataDir, "spills");

        /// <summary>
        /// Looks at the files directly in the folder, judged by their last write time; a missing
        /// folder gives all zeros. A file that cannot be deleted counts as failed and not as
        /// remaining.
        /// </summary>
        public static SpillCleanupResult Run(string folder, DateTime utcNow)
        {
            if (!Directory.Exists(folder)) return new SpillCleanupResult(0, 0, 0);
            int deleted = 0, remaining = 0, failed = 0;
            foreach (var file in new DirectoryInfo(folder).GetFiles())
            {
                if (utcNow - file.LastWriteTimeUtc <= MaxAge) { remaining++; continue; }
                try { file.Delete(); deleted++; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { failed++; }
            }
            return new SpillCleanupResult(deleted, remaining, failed);
        }
    }
}
