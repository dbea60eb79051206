/*
 * Writes diagnostics lines from any thread without blocking. Write masks and trims a message and
 * offers it to a bounded queue. One background thread drains that queue: it folds identical
 * messages, appends to a size-capped log file and runs legacy cleanup passes. Flush and
 * MaintainLegacyLogs put marker entries on the same queue, so they are handled in order after
 * earlier writes. Entries that cannot be queued and writes that fail raise the Dropped counter;
 * repeat tracking, cleanup state and every file append stay on the worker thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RvtMcp.Plugin
{
    /// <summary>A single never-blocking diagnostics funnel at 10 MiB.</summary>
    public static class DiagnosticLog
    {
        /// <summary>
        /// Capacity 256; TryAdd on a full queue fails at once instead of waiting, so callers never
        /// stall behind the worker.
        /// </summary>
        private static readonly BlockingCollection<Entry> Queue = new BlockingCollection<Entry>(256);
        private static readonly Thread Worker;
        private static long _dropped;
        private const int CleanupAttempts = 3;
        /// <summary>
        /// Roots that already had a cleanup queued in this process, compared ignoring case so one
        /// folder spelled two ways is cleaned once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> CleanupRoots = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private static readonly int Pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        public const long FileBytes = 10485760L;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        internal static string LocalAppDataOverride { get; set; }
        /// <summary>The data folder the log writes into: Dalnorix/rvt-mcp under LocalAppDataOverride or the local application data folder.</summary>
        internal static string DataRoot => Path.Combine(LocalAppDataOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnorix", "rvt-mcp");
        /// <summary>
        /// Clock for cleanup retry scheduling in Stopwatch ticks, replaceable so retry timing can
        /// be driven without real waiting.
        /// </summary>
        internal static Func<long> LegacyCleanupTimestamp { get; set; } = System.Diagnostics.Stopwatch.GetTimestamp;

        public static long Dropped { get { return Interlocked.Read(ref _dropped); } }

        static DiagnosticLog()
        {
            // A background thread does not keep the process alive; Run never returns.
            Worker = new Thread(Run) { IsBackground = true, Name = "RvtMcp.Diagnostics" };
            Worker.Start();
        }

        public static void Write(string component, string message, string year = null)
        {
            // Escaping CR and LF keeps each entry on one log line, and the 2048-character cut
            // bounds what 256 queued entries can hold.
            string masked = SecretMasker.Mask(message ?? "").Replace("\r", "\\r").Replace("\n", "\\n");
            if (masked.Length > 2048) masked = masked.Substring(0, 2048) + " [truncated]";
            string root = DataRoot;
            // Root, component, year and message together form the repeat key, so identical text
            // under another root or year is logged separately.
            if (!Queue.TryAdd(new Entry { Component = component, Message = masked, Year = year ?? "unknown", Root = root }))
                Interlocked.Increment(ref _dropped);
        }

        public static bool Flush(int milliseconds = 1000)
        {
            var marker = new TaskCompletionSource<bool>();
            // The marker sits behind everything queued before it, so completion means those
            // entries were handled and open repeat counts written; false means a full queue or the
            // worker not reaching it in time.
            if (!Queue.TryAdd(new Entry { Flush = marker })) return false;
            return marker.Task.Wait(milliseconds);
        }


        /// <summary>Queues the legacy log cleanup once per root.</summary>
        public static void MaintainLegacyLogs()
        {
            string root = DataRoot;
            // A second call for the same root returns without queuing anything.
            if (!CleanupRoots.TryAdd(root, 0)) return;
            if (LogRetentionPolicy.KeepAll)
                Write("LogRetention", LogRetentionPolicy.EnvKeepAllLogs + " is on: automatic deletion of logs, journals and reports is skipped.");
            // On a full queue the root is released so a later call can queue the cleanup again.
            if (!Queue.TryAdd(new Entry { Cleanup = true, Root = root }))
            {
                CleanupRoots.TryRemove(root, out _);
                Interlocked.Increment(ref _dropped);
            }
        }

        private sealed class Entry
        {
            public string Component;
            public string Message;
            public string Year;
            public string Root;
            public TaskCompletionSource<bool> Flush;
            public bool Cleanup;
        }

        private static void Run()
        {
            var repeated = new Dictionary<string, Repeat>();
            var cleanups = new List<CleanupState>();
            while (true)
            {
                // The one-second wait lets cleanup retries and the 30-second repeat aging advance
                // even when nothing is logged; entry stays null on timeout.
                Queue.TryTake(out Entry entry, 1000);
                if (cleanups.Count > 0)
                {
                    // Iterates a copy because states are removed mid-loop; Cleanup returns false
                    // once nothing is left pending.
                    foreach (CleanupState state in new List<CleanupState>(cleanups))
                        if (LegacyCleanupTimestamp() >= state.RetryAfter && !Cleanup(state)) cleanups.Remove(state);
                }
                if (entry != null && entry.Cleanup)
                {
                    CleanupState state = CreateCleanup(entry.Root);
                    // Only a first pass that leaves retryable items pending keeps its state for
                    // later retries.
                    if (Cleanup(state)) cleanups.Add(state);
                    continue;
                }
                if (entry != null && entry.Flush != null)
                {
                    // Writes every open repeat count before signalling, so the log is complete
                    // when Flush returns true.
                    foreach (Repeat open in repeated.Values) Summary(open);
                    repeated.Clear(); entry.Flush.TrySetResult(true); continue;
                }
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // A tracked message older than 30 seconds is summarized and forgotten; a new copy
                // after that is written in full again.
                foreach (string oldKey in new List<string>(repeated.Keys))
                    if ((now - repeated[oldKey].Started) / (double)System.Diagnostics.Stopwatch.Frequency >= 30)
                    { Summary(repeated[oldKey]); repeated.Remove(oldKey); }
                if (entry == null) continue;
                string key = entry.Root + "|" + entry.Component + "|" + entry.Year + "|" + entry.Message;
                // Example: four identical writes within 30 seconds give one full line now and
                // later one line ending in [repeated=3].
                if (repeated.TryGetValue(key, out Repeat pending)) pending.Count++;
                else
                {
                    // Caps tracked messages at 64 by summarizing and dropping one existing key
                    // before adding the new one.
                    if (repeated.Count >= 64)
                    {
                        string evicted = new List<string>(repeated.Keys)[0];
                        Summary(repeated[evicted]); repeated.Remove(evicted);
                    }
                    repeated[key] = new Repeat { Entry = entry, Started = now };
                    Append(entry, entry.Message);
                }
            }
        }
        private sealed class Repeat { public Entry Entry; public int Count; public long Started; }
        private static void Summary(Repeat repeat)
        { if (repeat.Count > 0) Append(repeat.Entry, repeat.Entry.Message + " [repeated=" + repeat.Count + "]"); }
        private static void Append(Entry entry, string message)
        {
            try
            {
                message = SecretMasker.Mask(message ?? "").Replace("\r", "\\r").Replace("\n", "\\n");
                // A queued message is at most 2060 characters, so the 2300 cap leaves room for the
                // repeated suffix.
                if (message.Length > 2300) message = message.Substring(0, 2300) + " [truncated]";
                string root = entry.Root;
                Directory.CreateDirectory(root);
                string path = Path.Combine(root, "rvt-mcp.log");
                string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " pid=" + Pid + " revit=" + entry.Year + " [" + entry.Component + "] " + message + "\n";
                byte[] bytes = Utf8.GetBytes(line);
                // Link checks, compaction, rotation and the append all run under the lock, so no
                // other writer can interleave between the size check and the write.
                BoundedLogFile.WithLock(path, delegate
                {
                    BoundedLogFile.RefuseLink(path); string previous = path + ".1";
                    BoundedLogFile.RefuseLink(previous);
                    BoundedLogFile.CompactDiagnostics(path, FileBytes);
                    BoundedLogFile.CompactDiagnostics(previous, FileBytes);
                    // Example: a 10,485,700-byte file and a 100-byte line total 10,485,800, above
                    // 10,485,760, so the file is moved aside before writing.
                    if (File.Exists(path) && new FileInfo(path).Length + bytes.Length > FileBytes)
                    {
                        // With deletion switched off the file is rotated to a timestamped name;
                        // otherwise a single .1 generation is kept and the older one is deleted.
                        if (LogRetentionPolicy.KeepAll) BoundedLogFile.Rotate(path, DateTime.UtcNow);
                        else
                        {
                            if (File.Exists(previous)) File.Delete(previous);
                            File.Move(path, previous);
                        }
                    }
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) stream.Write(bytes, 0, bytes.Length);
                    return true;
                }, 250);
            }
            catch { Interlocked.Increment(ref _dropped); }
        }

        private sealed class CleanupItem { public string Path; public string Name; public string Group; }
        private sealed class CleanupState
        {
            public string Root;
            public List<CleanupItem> Items;
            public int Attempt;
            public int Completed;
            public int Skipped;
            public int Exhausted;
            public long RetryAfter;
        }

        /// <summary>
        /// Builds 14 items: three log files under each of three roots, plus five grouped folders
        /// under the current root.
        /// </summary>
        private static CleanupState CreateCleanup(string current)
        {
            var state = new CleanupState { Root = current, Items = new List<CleanupItem>() };
            // Two levels above the current root, so the sibling RvtMcp and Dalnorix folders are
            // checked too.
            string account = Path.GetDirectoryName(Path.GetDirectoryName(current));
            foreach (string root in new[] { current, Path.Combine(account, "RvtMcp"), Path.Combine(account, "Dalnorix") })
                foreach (string file in new[] { "revit-mcp.log", "debug.log", Path.Combine("baked", "compile-refs.log") })
                    state.Items.Add(new CleanupItem { Path = Path.Combine(root, file), Name = (root == current ? "current" : Path.GetFileName(root)) + "/" + file.Replace('\\', '/') });
            foreach (string group in new[] { "mcp-calls", "send-code-journal", "usage", "bake-audit", "journal" })
                state.Items.Add(new CleanupItem { Path = group == "journal" ? Path.Combine(current, "journal") : current, Name = "current/" + group, Group = group });
            return state;
        }

        private static bool Cleanup(CleanupState state)
        {
            // All lines of one attempt are logged under the current root with the
            // LegacyDiagnostics component.
            state.Attempt++; var pending = new List<CleanupItem>(); Entry attemptEntry = CleanupEntry(state.Root);
            foreach (CleanupItem item in state.Items)
            {
                try
                {
                    // Groups always go to MaintainGroup; single files are touched only when
                    // deletion is allowed, yet still count as completed when skipped.
                    if (item.Group != null) BoundedLogFile.MaintainGroup(item.Path, item.Group);
                    else if (!LogRetentionPolicy.KeepAll)
                    {
                        BoundedLogFile.RefuseLink(item.Path);
                        if (File.Exists(item.Path))
                        {
                            BoundedLogFile.WithLock(item.Path, delegate
                            {
                                // Shrinks the file to 65536 bytes, then logs its last 8 lines,
                                // masked, so their content survives in the main log.
                                BoundedLogFile.CompactDiagnostics(item.Path, 65536L);
                                string tailText = string.Join(" | ", BoundedLogFile.ReadTail(item.Path, 8));
                                Append(attemptEntry, "Retained tail from " + item.Name + ": " + SecretMasker.Mask(tailText));
                                return true;
                            }, 250);
                        }
                    }
                    state.Completed++;
                }
                catch (BoundedLogFile.UnsafeLogPathException) { CleanupFailure(state, item, "unsafe_link", false, pending); }
                catch (UnauthorizedAccessException) { CleanupFailure(state, item, "access_denied", false, pending); }
                catch (System.Security.SecurityException) { CleanupFailure(state, item, "access_denied", false, pending); }
                catch (TimeoutException) { CleanupFailure(state, item, "lock_timeout", true, pending); }
                catch (IOException) { CleanupFailure(state, item, "io_busy_or_unavailable", true, pending); }
                catch { CleanupFailure(state, item, "maintenance_failed", false, pending); }
            }
            // Only items that failed with a retryable error and still have attempts left stay for
            // the next pass.
            state.Items = pending;
            // Pending outranks exhausted, which outranks skipped; "complete" needs none of them.
            string result = pending.Count > 0 ? "pending" : state.Exhausted > 0 ? "exhausted" : state.Skipped > 0 ? "completed_with_skips" : "complete";
            Append(attemptEntry, "Legacy cleanup status=" + result + " attempt=" + state.Attempt + "/" + CleanupAttempts + " completed=" + state.Completed + " pending=" + pending.Count + " skipped=" + state.Skipped + " exhausted=" + state.Exhausted);
            if (pending.Count == 0) return false;
            // Waits 5 seconds after the first attempt and 30 after the second; with three
            // attempts, the third ends every item.
            state.RetryAfter = LegacyCleanupTimestamp() + (state.Attempt == 1 ? 5L : 30L) * System.Diagnostics.Stopwatch.Frequency;
            return true;
        }

        private static Entry CleanupEntry(string root)
        {
            return new Entry { Component = "LegacyDiagnostics", Year = "unknown", Root = root };
        }

        private static void CleanupFailure(CleanupState state, CleanupItem item, string reason, bool retry, List<CleanupItem> pending)
        {
            // Every failed item also counts toward Dropped.
            Interlocked.Increment(ref _dropped);
            string action;
            // Lock timeouts and IO errors are retried until attempt 3, then counted as exhausted;
            // other failures are skipped at once.
            if (retry && state.Attempt < CleanupAttempts) { pending.Add(item); action = "pending"; }
            else if (retry) { state.Exhausted++; action = "exhausted"; }
            else { state.Skipped++; action = "skipped"; }
            Append(CleanupEntry(state.Root), "Legacy cleanup item=" + item.Name + " status=" + action + " attempt=" + state.Attempt + "/" + CleanupAttempts + " reason=" + reason + (action == "pending" ? " retry_in_seconds=" + (state.Attempt == 1 ? 5 : 30) : ""));
        }
    }
}
