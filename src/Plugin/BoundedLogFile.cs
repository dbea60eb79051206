/*
 * Writes JSON-lines logs under a named mutex derived from the full path. Before each append, the
 * active file is renamed with a timestamp and GUID when the record would overflow the per-file
 * budget or the file was last written on an earlier UTC day. Older files of the same group are
 * then deleted, oldest first, until they are within both the age cutoff and the group byte budget.
 * Readers cap line length and skip oversized records. Diagnostic files are trimmed to their newest
 * whole lines by replacement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RvtMcp.Plugin
{
    /// <summary>
    /// The single writer for every log file: cross-process lock, bounded append, and
    /// rotation/retention so no log can fill the disk unbounded.
    /// </summary>
    public static class BoundedLogFile
    {
        /// <summary>
        /// Defaults: 5 MiB per file, 100 MiB across a group, and deletion after 30 days.
        /// </summary>
        public const long RecordFileBytes = 5L * 1024 * 1024;
        public const long RecordGroupBytes = 100L * 1024 * 1024;
        public const int RecordRetentionDays = 30;
        // Windows paths compare case-insensitively, so two casings of one path must serialize.
        internal static string MutexName(string path)
        {
            var full = Path.GetFullPath(path);
            var windowsPath = Path.DirectorySeparatorChar == '\\';
            if (windowsPath) full = full.ToUpperInvariant();
            // The path reaches the name only through BakeRedactor.HashBody; the Local\ prefix is
            // used on Windows only.
            return (windowsPath ? "Local\\" : "") + "RvtMcp.Log." + BakeRedactor.HashBody(full);
        }

        public static T WithLock<T>(string path, Func<T> action, int timeoutMilliseconds = 2000)
        {
            using (var gate = new System.Threading.Mutex(false, MutexName(path)))
            {
                var owned = false;
                // The mutex is released only when this thread owns it, since releasing an unowned
                // mutex throws.
                try
                {
                    try { owned = gate.WaitOne(timeoutMilliseconds); }
                    catch (System.Threading.AbandonedMutexException) { owned = true; }
                    if (!owned) throw new TimeoutException("Timed out waiting for the MCP log file lock.");
                    return action();
                }
                finally { if (owned) gate.ReleaseMutex(); }
            }
        }

        public static void Append(string path, string line, string group = null, long fileBytes = RecordFileBytes, long groupBytes = RecordGroupBytes, int retentionDays = RecordRetentionDays, DateTimeOffset? now = null)
        {
            path = Path.GetFullPath(path);
            // The group defaults to the file name, so "server.jsonl" forms group "server".
            group = group ?? Path.GetFileNameWithoutExtension(path);
            var directory = Path.GetDirectoryName(path);
            // For the journal the lock file is a fixed rendezvous per directory, so every
            // journal operation in the directory serializes on it: concurrent rotation and
            // pruning could otherwise steal a file out from under a write.
            var gate = group == "journal" ? Path.Combine(directory, "journal.jsonl") : path;
            WithLock(gate, () => { AppendUnderLock(path, line, group, fileBytes, groupBytes, retentionDays, now); return true; });
        }

        public static void AppendUnderLock(string path, string line, string group, long fileBytes = RecordFileBytes, long groupBytes = RecordGroupBytes, int retentionDays = RecordRetentionDays, DateTimeOffset? now = null)
        {
            // The record is UTF-8 without BOM plus "\n". A record larger than fileBytes could not
            // fit even in an empty file, so it is refused.
            var bytes = Utf8.GetBytes(line + "\n");
            if (bytes.Length > fileBytes) throw new InvalidDataException("Log record exceeds the file budget.");
            var utc = (now ?? DateTimeOffset.UtcNow).UtcDateTime;
            var directory = Path.GetDirectoryName(path);
            RefuseLink(path);
            Directory.CreateDirectory(directory);
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                // Example: a 4.9 MiB file receiving a 0.2 MiB record exceeds 5 MiB and is rotated.
                // So is a file last written on an earlier UTC day.
                if (info.Length + bytes.Length > fileBytes || File.GetLastWriteTimeUtc(path).Date < utc.Date) Rotate(path, utc);
            }
            // The budget is reduced by the incoming record, so the group stays within groupBytes
            // after the write.
            Prune(directory, group, path, groupBytes - bytes.Length, utc.AddDays(-retentionDays));
            // FileShare.Read lets readers scan while the append runs.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                stream.Write(bytes, 0, bytes.Length);
        }

        // Unique even within one millisecond; the functional timestamp parser accepts this
        // optional collision suffix while retaining the base format.
        internal static void Rotate(string path, DateTime utc)
        {
            // The rotated name has the form stem-yyyyMMdd-HHmmss plus seven fraction digits, then
            // a 32-hex GUID and the extension. This is the suffix GroupFiles matches.
            var destination = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "-" + utc.ToString("yyyyMMdd-HHmmssfffffff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            File.Move(path, destination);
        }

        public static void MaintainGroup(string directory, string group)
        {
            if (!Directory.Exists(directory)) return;
            var utc = DateTime.UtcNow;
            // The journal's active file is named by the current UTC date; other groups use
            // group.jsonl.
            var active = Path.Combine(directory, group == "journal" ? utc.ToString("yyyy-MM-dd") + ".jsonl" : group + ".jsonl");
            var gate = group == "journal" ? Path.Combine(directory, "journal.jsonl") : active;
            WithLock(gate, () =>
            {
                RefuseLink(active);
                // Rotates when the active file is over the file budget or older than the retention
                // window. The 250 ms timeout throws TimeoutException rather than waiting long.
                if (File.Exists(active) && (new FileInfo(active).Length > RecordFileBytes || File.GetLastWriteTimeUtc(active) < utc.AddDays(-RecordRetentionDays))) Rotate(active, utc);
                Prune(directory, group, active, RecordGroupBytes, utc.AddDays(-RecordRetentionDays));
                return true;
            }, 250);
        }

        public static string[] Files(string directory, string group)
        {
            return GroupFiles(directory, group).Select(f => f.Path).ToArray();
        }

        static (string Path, long Length, DateTime Time)[] GroupFiles(string directory, string group)
        {
            if (!Directory.Exists(directory)) return new (string, long, DateTime)[0];
            // The base is a yyyy-MM-dd date for the journal and the escaped group name otherwise.
            // The optional rotation suffix holds 8 date digits, 6 time digits, optional 7 fraction
            // digits and an optional GUID.
            var pattern = group == "journal" ? @"^\d{4}-\d{2}-\d{2}(?:-\d{8}-\d{6}(?:\d{7})?(?:-[0-9a-f]{32})?)?\.jsonl$"
                : "^" + Regex.Escape(group) + @"(?:-\d{8}-\d{6}(?:\d{7})?(?:-[0-9a-f]{32})?)?\.jsonl$";
            return new DirectoryInfo(directory).GetFiles("*.jsonl")
                .Where(f => Regex.IsMatch(f.Name, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0)
                .Select(f => (Path.Combine(directory, f.Name), f.Length, f.LastWriteTimeUtc))
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Item1, StringComparer.Ordinal).ToArray();
        }

        static void Prune(string directory, string group, string active, long budget, DateTime cutoff)
        {
            if (LogRetentionPolicy.KeepAll) return; // user chose no retention: nothing is deleted
            var files = GroupFiles(directory, group);
            var total = files.Sum(f => f.Length);
            foreach (var file in files)
            {
                // The active file is never deleted, whatever its age or size.
                if (string.Equals(file.Path, active, StringComparison.OrdinalIgnoreCase)) continue;
                // A file survives only while it is within the age cutoff and the running total is
                // already within budget. Example: 110 MiB total against a 100 MiB budget deletes a
                // 15 MiB oldest file, leaving 95 MiB, and newer in-date files stay.
                if (file.Time >= cutoff && total <= budget) continue;
                var length = file.Length;
                File.Delete(file.Path);
                total -= length;
            }
            // Reached when the active file alone exceeds the budget; the exception stops Append
            // before it writes.
            if (total > budget) throw new IOException("Log group budget is unavailable.");
        }

        internal sealed class UnsafeLogPathException : IOException
        {
            public UnsafeLogPathException(string message) : base(message) { }
        }

        public static void RefuseLink(string path)
        {
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new UnsafeLogPathException("Log maintenance refuses linked files.");
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // Checks every ancestor up to the root, where GetDirectoryName returns null and the
            // loop ends.
            while (!string.IsNullOrEmpty(directory))
            {
                if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    throw new UnsafeLogPathException("Log maintenance refuses linked directories.");
                directory = Path.GetDirectoryName(directory);
            }
        }

        static readonly Encoding Utf8 = new System.Text.UTF8Encoding(false);

        // The store's one safe reader. An unbounded ReadLine lets a single giant,
        // newline-free record exhaust memory; this reader holds at most maxLineCharacters
        // characters and skips records beyond that size, so a corrupt or oversized
        // file can never become a memory hazard during replay or scan.
        public static IEnumerable<string> ReadLines(string path, int maxLineCharacters = 5242880)
        {
            // Sharing ReadWrite and Delete lets appends, rotation and pruning continue while this
            // reader is open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Utf8))
            {
                var line = new StringBuilder();
                var overflow = false;
                int value;
                // Reads one character at a time, so memory never holds more than one capped line.
                while ((value = reader.Read()) != -1)
                {
                    if (value == '\n')
                    {
                        // Trailing \r is trimmed, so CRLF and LF lines come out the same.
                        if (!overflow) yield return line.ToString().TrimEnd('\r');
                        line.Clear();
                        overflow = false;
                    }
                    else if (!overflow)
                    {
                        // When the limit is reached, the partial line is dropped and the rest is
                        // ignored up to the next newline. With a limit of 3, "abcd\nxy" yields
                        // only "xy".
                        if (line.Length >= maxLineCharacters) { line.Clear(); overflow = true; }
                        else line.Append((char)value);
                    }
                }
                // A last line with no trailing newline is still yielded.
                if (!overflow && line.Length > 0) yield return line.ToString();
            }
        }

        // Bounded tail: only the last count lines are held in memory.
        public static string[] ReadTail(string path, int count)
        {
            var tail = new Queue<string>();
            foreach (var line in ReadLines(path))
            {
                tail.Enqueue(line);
                // Keeps only the newest count lines; a count of zero or less returns an empty
                // array.
                if (tail.Count > count) tail.Dequeue();
            }
            return tail.ToArray();
        }

        // Drains a store the caller scans without a lock: logs and the journal rotate and
        // replace atomically, and vanish alongside their retention window; any mid-read
        // casualty ends that store's enumeration with whatever arrived untorn.
        public static IEnumerable<string> ReadLinesSafe(string path)
        {
            using (var reader = ReadLines(path).GetEnumerator())
            {
                while (true)
                {
                    bool more;
                    // C# forbids yield return inside a try with a catch, so only MoveNext is
                    // guarded. Failures while opening or reading end the enumeration quietly.
                    try { more = reader.MoveNext(); }
                    catch (IOException) { break; }
                    catch (UnauthorizedAccessException) { break; }
                    if (!more) break;
                    yield return reader.Current;
                }
            }
        }

        /// <summary>
        /// Trims an oversized diagnostic file to its most recent records by immediate
        /// replacement.
        /// </summary>
        public static void CompactDiagnostics(string path, long budget)
        {
            RefuseLink(path);
            if (LogRetentionPolicy.KeepAll) return; // user chose no retention: nothing is trimmed
            // Only an existing file larger than the budget is compacted.
            if (!File.Exists(path) || new FileInfo(path).Length <= budget) return;
            var compact = path + ".compact-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Example: a 12 MB file with a 5 MB budget starts reading at 7 MB.
                    source.Seek(Math.Max(0, source.Length - budget), SeekOrigin.Begin);
                    if (source.Position > 0)
                    {
                        int value;
                        // Skips past the next newline so the first kept record is whole rather
                        // than a torn fragment.
                        do { value = source.ReadByte(); } while (value != -1 && value != '\n');
                    }
                    using (var replacement = new FileStream(compact, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        source.CopyTo(replacement);
                }
                if (new FileInfo(compact).Length > budget) throw new IOException("Diagnostic compaction exceeded its budget.");
                // The file is swapped in place. The finally removes the temporary file whenever
                // the replace did not happen.
                File.Replace(compact, path, null);
            }
            finally { if (File.Exists(compact)) File.Delete(compact); }
        }
    }
}
