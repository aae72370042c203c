/*
 * Appends redacted, single-line diagnostic records to per-day files through one background thread,
 * and builds a bounded text report from those files. Append formats a record and, under gate, adds
 * it to an in-memory recent queue and to a bounded pending queue, then signals the worker.
 * WriteLoop drains pending and calls WriteEntry under ioGate. WriteEntry prunes old days when the
 * day changes, appends to the day file, and copies matching events, with up to two lines of
 * context on each side, into a separate key-event file. Capture waits briefly for the queue to
 * drain, reads both files under ioGate, and adds the in-memory records when reading fails or
 * writes have failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// Owns the one daily core diagnostic file used by support upload.
    /// Cheap callers only enqueue a copied record; one worker owns file writes,
    /// daily rotation, same-day trimming, and retention.
    /// </summary>
    internal sealed class DailyDiagnosticLog : IDisposable
    {
        /// <summary>
        /// The daily budget is split: three quarters for the main day file and one quarter for the
        /// key-event file.
        /// </summary>
        internal const int DefaultDailyBytes = 4 * 1024 * 1024;
        /// <summary>
        /// LimitReport caps a whole report at this size; Capture's default budget is 65536 bytes
        /// below it, which is 458752.
        /// </summary>
        internal const int ReportBytes = 512 * 1024;
        /// <summary>
        /// When pending holds this many entries, the oldest one is dropped and counted in
        /// pendingDropped.
        /// </summary>
        private const int PendingLimit = 1024;
        /// <summary>
        /// Caps the bytes held in recent, but at least one entry is always kept, even if it alone
        /// is larger.
        /// </summary>
        private const int MemoryBytes = 512 * 1024;
        /// <summary>
        /// The real per-line limit is the smaller of this and dailyBytes / 16.
        /// </summary>
        private const int LineBytes = 8 * 1024;
        /// <summary>
        /// AppendBounded puts this at the start of every rewritten file, and Capture detects it by
        /// searching the first 1024 bytes for its leading text.
        /// </summary>
        private const string TrimMarker = "daily_log_truncated: true (older entries removed at daily capacity)\r\n";
        /// <summary>
        /// No byte-order mark is written, so byte counts match the bytes written and appended
        /// chunks never add a preamble.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Text is the full formatted line ending in CRLF and Bytes is its UTF-8 length. Key is the
        /// tag and message with embedded UTC timestamps removed, used for keyword matching and
        /// duplicate suppression.
        /// </summary>
        private sealed class Entry { internal DateTime At; internal string Text; internal int Bytes; internal string Key; }

        private readonly Func<string> directory;
        private readonly Func<string> buildMetadata;
        private readonly int dailyBytes;
        private readonly int retainedDays;
        /// <summary>
        /// gate guards the queues, stopping and lastError; ioGate makes file writes and Capture's
        /// reads take turns.
        /// </summary>
        private readonly object gate = new object();
        private readonly object ioGate = new object();
        private readonly Queue<Entry> pending = new Queue<Entry>();
        private readonly Queue<Entry> recent = new Queue<Entry>();
        /// <summary>
        /// The worker waits on wake; idle is set only while pending is empty, and Flush waits on
        /// it.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly ManualResetEvent idle = new ManualResetEvent(true);
        private readonly Thread worker;
        private readonly string processSession = Guid.NewGuid().ToString("N");
        private readonly string processStarted = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);
        /// <summary>
        /// These fields are touched only by the worker inside WriteEntry. openedDays records the
        /// days this process has already written, so the session banner goes into each day's files
        /// once.
        /// </summary>
        private readonly HashSet<DateTime> openedDays = new HashSet<DateTime>();
        /// <summary>
        /// Holds the last two written lines as context before a key event; followingContext counts
        /// the lines still to copy after one.
        /// </summary>
        private readonly Queue<string> previousContext = new Queue<string>();
        private DateTime maintainedDay;
        private string sessionBanner;
        private int recentBytes;
        private long pendingDropped, writeFailures, retentionFailures;
        private int followingContext;
        private string lastCriticalText;
        private DateTime lastCriticalAt;
        private string lastError = "none";
        private bool stopping;

        internal DailyDiagnosticLog(
            Func<string> directory,
            Func<string> buildMetadata,
            int dailyBytes = DefaultDailyBytes,
            int retainedDays = 7)
        {
            // The 4096 minimum keeps dailyBytes / 16 at 256 or more, so the line limit minus 96
            // stays positive.
            if (dailyBytes < 4096 || retainedDays < 1) throw new ArgumentOutOfRangeException();
            this.directory = directory;
            this.buildMetadata = buildMetadata;
            this.dailyBytes = dailyBytes;
            this.retainedDays = retainedDays;
            // A background thread does not keep the process alive on exit.
            worker = new Thread(WriteLoop) { IsBackground = true, Name = "fastcat-daily-diag" };
            worker.Start();
        }

        internal void Append(DateTime at, string tag, string message)
        {
            // A null message is ignored; a null tag becomes an empty tag.
            if (message == null) return;
            // The size check uses the character count before any redaction regex runs on the text.
            bool oversized = message.Length > 16 * 1024;
            if (oversized) message = "[oversized diagnostic line omitted]";
            if (tag != null && tag.Length > 256) tag = "oversized-tag";
            // Redact runs before SingleLine, so the header patterns that use multiline mode still
            // see the original line breaks.
            string safe = "[" + SingleLine(Redact(tag ?? "")) + "] " + SingleLine(Redact(message));
            // Small custom capacities remain bounded, including under the existing per-copy memory cap.
            int lineLimit = Math.Min(LineBytes, dailyBytes / 16);
            // 96 bytes are reserved for the timestamp, the truncation suffix and CRLF. With the
            // default budget, lineLimit is 8192 and the text is capped at 8096 bytes.
            bool lineTruncated = oversized || Utf8.GetByteCount(safe) > lineLimit - 96;
            safe = LimitHead(safe, lineLimit - 96);
            string line = at.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " " + safe
                          + (lineTruncated ? " [line_truncated:true]" : "") + "\r\n";
            // Strips bracketed UTC timestamp prefixes but keeps the bracket, so messages that
            // differ only in such a timestamp produce the same Key.
            string key = Regex.Replace(safe, @"\[\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d+)?Z\s+", "[");
            Entry entry = new Entry { At = at, Text = line, Bytes = Utf8.GetByteCount(line), Key = key };
            lock (gate)
            {
                // After Dispose begins, new records are discarded.
                if (stopping) return;
                recent.Enqueue(entry); recentBytes += entry.Bytes;
                while (recentBytes > MemoryBytes && recent.Count > 1) recentBytes -= recent.Dequeue().Bytes;
                if (pending.Count >= PendingLimit)
                {
                    pending.Dequeue();
                    Interlocked.Increment(ref pendingDropped);
                }
                pending.Enqueue(entry);
                // idle is reset inside the lock, so Flush cannot see it set between the enqueue
                // and the worker picking the entry up.
                idle.Reset();
            }
            // The auto-reset event merges repeated signals; nothing is lost because the worker
            // keeps dequeuing until pending is empty.
            wake.Set();
        }

        /// <summary>
        /// Escapes CR and LF and removes NUL, so each record stays on one physical line.
        /// </summary>
        private static string SingleLine(string value) { return value.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\0", ""); }

        /// <summary>
        /// Replaces secrets in a fixed order: header values, Bearer tokens, key=value pairs, query
        /// parameters, email addresses, phone-like numbers, then three-part tokens that start with
        /// eyJ.
        /// </summary>
        internal static string Redact(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            value = Regex.Replace(value, @"(?im)(\b(?:authorization|cookie)\s*:\s*)[^\r\n]+", "$1[redacted]");
            value = Regex.Replace(value, @"(?i)\bBearer\s+[^\s,;]+", "Bearer [redacted]");
            value = Regex.Replace(value, @"(?i)(\b(?:authorization|cookie|token|id_token|secret|password|passwd|verification_code|access_token|refresh_token)\b[\s""']*[:=]\s*[""']?)[^\r\n,;\s""']+", "$1[redacted]");
            value = Regex.Replace(value, @"(?i)([?&](?:code|token|id_token|access_token|refresh_token|password|secret)=)[^&#\s]+", "$1[redacted]");
            value = Regex.Replace(value, @"(?i)\b[a-z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-z0-9-]+(?:\.[a-z0-9-]+)+\b", "[redacted-email]");
            // Matches 11 digits starting with 1 and then 3 to 9, with an optional country prefix,
            // and only when no other digit sits on either side.
            value = Regex.Replace(value, @"(?<!\d)(?:\+?86[- ]?)?1[3-9]\d{9}(?!\d)", "[redacted-phone]");
            value = Regex.Replace(value, @"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+", "[redacted-jwt]");
            return value;
        }

        /// <summary>
        /// The loop exits only when stopping is set and pending is empty, so the records queued
        /// before Dispose are still written. A failed entry is not retried; it then exists only in
        /// recent, and only the exception type name is kept.
        /// </summary>
        private void WriteLoop()
        {
            while (true)
            {
                Entry entry;
                lock (gate)
                {
                    entry = pending.Count == 0 ? null : pending.Dequeue();
                    if (entry == null) { idle.Set(); if (stopping) break; }
                }
                if (entry == null) { wake.WaitOne(); continue; }
                try { lock (ioGate) WriteEntry(entry); }
                catch (Exception ex) { Interlocked.Increment(ref writeFailures); lock (gate) lastError = ex.GetType().Name; }
            }
        }

        private void WriteEntry(Entry entry)
        {
            // The directory delegate is called on every write, so its result may change between
            // entries.
            string root = directory(); Directory.CreateDirectory(root);
            DateTime day = entry.At.Date;
            // The day comes from the record's timestamp, not the clock. Context is reset so that
            // key-event context never spans two days.
            if (maintainedDay != day) { Prune(root, day); maintainedDay = day; previousContext.Clear(); followingContext = 0; lastCriticalText = null; }
            string file = DayFile(root, day);
            // The banner is built once and reused; buildMetadata output is inserted as-is before
            // the events marker.
            if (sessionBanner == null) sessionBanner = "---- PROCESS SESSION ----\r\nprocess_session: " + processSession + "\r\nprocess_started_local: " + processStarted + "\r\nprocess_id: " + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "\r\n" + buildMetadata() + "---- CORE EVENTS ----\r\n";
            bool newDay = !openedDays.Contains(day);
            // One banner per process/day writer; later days from a long session are split and stamped.
            string addition = (newDay ? sessionBanner : "") + entry.Text;
            // The main file keeps the newest lines when it reaches its three-quarter share.
            AppendBounded(file, addition, dailyBytes * 3 / 4, false);
            string criticalFile = DayFile(root, day, true);
            // The keyword test runs on Key, so the tag text can also mark an event as key.
            bool critical = Regex.IsMatch(entry.Key, @"(?i)\b(warn(?:ing)?|error|fail(?:ed|ure)?|disconnect(?:ed)?|connected|accepted|closed|start(?:ed|ing)?|stop(?:ped|ping)?|panic|timeout|timed out)\b|失败|断开|异常|超时|已连接|启动|停止");
            // A repeat of the same Key within 10 seconds is not treated as a new key event. It can
            // still be copied as following context. The >= check means an earlier timestamp is
            // never suppressed.
            if (critical && entry.Key == lastCriticalText && entry.At >= lastCriticalAt && entry.At - lastCriticalAt < TimeSpan.FromSeconds(10)) critical = false;
            // On a process's first write for a day, the key file also gets the banner, even if the
            // entry is not a key event.
            StringBuilder dedicated = new StringBuilder(newDay ? sessionBanner : "");
            if (critical)
            {
                dedicated.Append("---- KEY EVENT CONTEXT ----\r\n");
                foreach (string before in previousContext) dedicated.Append(before);
                dedicated.Append(entry.Text);
                followingContext = 2; lastCriticalText = entry.Key; lastCriticalAt = entry.At;
            }
            else if (followingContext > 0) { dedicated.Append(entry.Text); followingContext--; }
            if (dedicated.Length > 0) AppendBounded(criticalFile, dedicated.ToString(), dailyBytes / 4, true);
            // The entry joins the before-context only after its own handling, so it never appears
            // as its own preceding context.
            previousContext.Enqueue(entry.Text);
            while (previousContext.Count > 2) previousContext.Dequeue();
            // Marked only after both writes succeed; if a write throws, the banner is tried again
            // with the next entry.
            openedDays.Add(day);
        }

        private static void AppendBounded(string file, string addition, int capacity, bool preserveEarly)
        {
            // Fast path: a plain append while the file plus the new text stays within capacity.
            if ((File.Exists(file) ? new FileInfo(file).Length : 0L) + Utf8.GetByteCount(addition) <= capacity) { File.AppendAllText(file, addition, Utf8); return; }
            string head = "";
            // The key file keeps its earliest third so the start of the day survives; the old
            // marker is removed so it appears only once.
            if (preserveEarly && File.Exists(file)) head = ReadHead(file, capacity / 3).Replace(TrimMarker, "") ;
            bool ignored;
            string tail = File.Exists(file) ? ReadTail(file, capacity / (preserveEarly ? 3 : 2), out ignored) : "";
            string result = TrimMarker + head + tail + addition;
            // If the result is still too big, only tail plus addition is cut from the front. For
            // example, the default key file has capacity 1048576, with at most 349525 bytes each
            // for head and tail.
            if (Utf8.GetByteCount(result) > capacity) result = TrimMarker + head + TailUtf8(tail + addition, capacity - Utf8.GetByteCount(head + TrimMarker));
            string temp = file + ".tmp";
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                { byte[] written = Utf8.GetBytes(result); output.Write(written, 0, written.Length); output.Flush(true); }
                // The full content is written and flushed to a temp file and then swapped in. A
                // leftover temp file is deleted in finally, and Prune removes stale ones from
                // earlier days.
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        private static string ReadHead(string file, int bytes)
        {
            using (FileStream raw = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A single Read call is made, then the text is cut back to the last LF; with no LF
                // the result is empty.
                byte[] data = new byte[(int)Math.Min(bytes, raw.Length)]; int count = raw.Read(data, 0, data.Length);
                while (count > 0 && data[count - 1] != 10) count--;
                return Utf8.GetString(data, 0, count);
            }
        }

        /// <summary>
        /// Example with retainedDays 7 and today the 10th: files dated before the 4th are deleted,
        /// along with temp files from before today. Names must have exactly the prefix, a
        /// 10-character date and .log or .log.tmp.
        /// </summary>
        private void Prune(string root, DateTime today)
        {
            SortedDictionary<DateTime, List<string>> files = new SortedDictionary<DateTime, List<string>>();
            string[] candidates; try { candidates = Directory.GetFiles(root, "core-*"); } catch { Interlocked.Increment(ref retentionFailures); return; }
            foreach (string path in candidates)
            {
                string name = Path.GetFileName(path); DateTime parsedDay;
                int prefix = name.StartsWith("core-key-", StringComparison.Ordinal) ? 9 : 5;
                bool temp = name.EndsWith(".log.tmp", StringComparison.Ordinal);
                if ((temp || name.EndsWith(".log", StringComparison.Ordinal)) && name.Length == prefix + (temp ? 18 : 14) && DateTime.TryParseExact(name.Substring(prefix, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDay))
                {
                    if (parsedDay < today.AddDays(1 - retainedDays) || (temp && parsedDay < today))
                    { try { File.Delete(path); } catch { Interlocked.Increment(ref retentionFailures); } continue; }
                    if (!temp) { List<string> dayPaths; if (!files.TryGetValue(parsedDay, out dayPaths)) files[parsedDay] = dayPaths = new List<string>(); dayPaths.Add(path); }
                }
            }
            // Today counts as one of the retained days; if today has no file yet, a slot is held
            // back for it, and the oldest extra days are deleted first.
            int excess = files.Count - (files.ContainsKey(today) ? retainedDays : retainedDays - 1);
            foreach (KeyValuePair<DateTime, List<string>> item in files)
            {
                if (excess <= 0) break;
                if (item.Key == today) continue;
                foreach (string path in item.Value) { try { File.Delete(path); } catch { Interlocked.Increment(ref retentionFailures); } }
                excess--;
            }
        }

        private static string DayFile(string root, DateTime day, bool critical = false)
        {
            return Path.Combine(root, (critical ? "core-key-" : "core-") + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
        }

        /// <summary>
        /// Returns true once pending has drained, meaning the last queued entry's write attempt has
        /// finished.
        /// </summary>
        internal bool Flush(int timeoutMilliseconds) { return idle.WaitOne(timeoutMilliseconds); }

        /// <summary>
        /// With the default budget of 458752, the recent section gets a third (152917 bytes) and
        /// the key context gets a half, split into a head quarter and a tail quarter.
        /// </summary>
        internal string Capture(DateTime at, int maximumBytes = ReportBytes - 65536)
        {
            bool complete = Flush(2000);
            string activeDayText = ""; string source = "daily_file"; bool tailShortened = false, criticalShortened = false;
            string criticalContext = "", error; bool truncated, capacityTruncated = false;
            lock (gate) error = lastError;
            try
            {
                // Bound the wait below a maintenance write if the caller uses the UI thread.
                if (!Monitor.TryEnter(ioGate, 2000)) throw new TimeoutException();
                try
                {
                    // Keep the newest part of the day within the report cap.
                    string file = DayFile(directory(), at.Date); if (File.Exists(file)) activeDayText = ReadTail(file, Math.Max(1024, maximumBytes / 3), out tailShortened); else source = "memory_fallback";
                    // Capacity trimming is detected by the marker that AppendBounded puts first in
                    // the file.
                    if (File.Exists(file)) capacityTruncated = ReadHead(file, 1024).Contains("daily_log_truncated: true");
                    string criticalFile = DayFile(directory(), at.Date, true);
                    if (File.Exists(criticalFile))
                    {
                        int criticalBudget = maximumBytes / 2;
                        criticalShortened = new FileInfo(criticalFile).Length > criticalBudget;
                        // When the key file is over budget, its head and tail are kept and the
                        // middle is replaced by a note; ReadTail then sets criticalShortened
                        // again.
                        criticalContext = criticalShortened ? ReadHead(criticalFile, criticalBudget / 2) + "\r\ncritical_context_upload_truncated: true (middle omitted)\r\n" + ReadTail(criticalFile, criticalBudget / 2, out criticalShortened) : File.ReadAllText(criticalFile, Utf8);
                        capacityTruncated |= ReadHead(criticalFile, 1024).Contains("daily_log_truncated: true");
                    }
                }
                finally { Monitor.Exit(ioGate); }
            }
            catch (Exception ex) { source = "memory_fallback"; error = ex.GetType().Name; }
            // A full disk can keep existing files; the exact in-memory tail covers records not yet persisted.
            if (source == "memory_fallback" || Interlocked.Read(ref writeFailures) > 0)
            {
                // Only in-memory records dated on the selected day are included.
                StringBuilder evidence = new StringBuilder(); lock (gate) foreach (Entry item in recent) if (item.At.Date == at.Date) evidence.Append(item.Text);
                if (source != "memory_fallback") activeDayText += "\r\n---- MEMORY FALLBACK (may overlap persisted events after write failure) ----\r\n";
                activeDayText += evidence.ToString();
            }
            // A final cap keeps the newest bytes of the recent section.
            truncated = Utf8.GetByteCount(activeDayText) > maximumBytes / 3; if (truncated) activeDayText = TailUtf8(activeDayText, maximumBytes / 3);
            // Booleans are written in lower case; the counters cover only this process.
            return "daily_log_date: " + at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\r\ndaily_log_timezone: local " + at.ToString("zzz", CultureInfo.InvariantCulture)
                 + "\r\ndaily_log_scope: " + source + " (retained events for selected date; all process sessions)"
                 + "\r\ndaily_log_collection_at: " + at.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)
                 + "\r\ndaily_log_flush_complete: " + complete.ToString().ToLowerInvariant() + "\r\ndaily_log_recent_section_truncated: " + (tailShortened || truncated).ToString().ToLowerInvariant()
                 + "\r\ndaily_log_key_context_truncated: " + criticalShortened.ToString().ToLowerInvariant()
                 + "\r\ndaily_log_capacity_truncated: " + capacityTruncated.ToString().ToLowerInvariant()
                 + "\r\ndaily_log_pending_dropped_this_process: " + Interlocked.Read(ref pendingDropped) + "\r\ndaily_log_write_failures_this_process: " + Interlocked.Read(ref writeFailures)
                 + "\r\ndaily_log_retention_failures_this_process: " + Interlocked.Read(ref retentionFailures) + "\r\ndaily_log_last_error: " + error
                 + "\r\n---- KEY EVENTS WITH NEIGHBORING CONTEXT (may overlap recent log) ----\r\n" + criticalContext
                 + "\r\n---- RECENT DAILY EVENTS ----\r\n" + activeDayText;
        }

        private static string ReadTail(string file, int bytes, out bool shortened)
        {
            using (FileStream raw = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // When the file is larger than the budget, reading starts that many bytes from the
                // end.
                shortened = raw.Length > bytes; long start = Math.Max(0, raw.Length - bytes); raw.Position = start;
                byte[] data = new byte[(int)(raw.Length - start)]; int total = 0, count;
                while (total < data.Length && (count = raw.Read(data, total, data.Length - total)) > 0) total += count;
                // When shortened, the partial first line is skipped; if no LF is found, the result
                // is empty.
                int offset = 0; if (shortened) { while (offset < total && data[offset] != '\n') offset++; if (offset < total) offset++; }
                return Utf8.GetString(data, offset, total - offset);
            }
        }

        internal static string LimitReport(string report)
        {
            // A null report becomes empty.
            if (Utf8.GetBytes(report ?? "").Length <= ReportBytes) return report ?? "";
            const string gap = "\r\n\r\nupload_truncated: true (middle omitted; metadata and newest daily events retained)\r\n\r\n";
            // Keeps the first 96 KiB and then the newest bytes that fit within ReportBytes after
            // the gap note.
            string head = LimitHead(report, 96 * 1024); return head + gap + TailUtf8(report, ReportBytes - Utf8.GetByteCount(head + gap));
        }

        /// <summary>
        /// Moves the cut point back past UTF-8 continuation bytes so that no multibyte character is
        /// split.
        /// </summary>
        private static string LimitHead(string value, int maxBytes)
        { byte[] data = Utf8.GetBytes(value); if (data.Length <= maxBytes) return value; int end = maxBytes; while (end > 0 && (data[end] & 0xC0) == 0x80) end--; return Utf8.GetString(data, 0, end); }

        /// <summary>
        /// Moves the start forward past continuation bytes so that the tail begins on a whole
        /// character.
        /// </summary>
        private static string TailUtf8(string value, int maxBytes)
        { byte[] data = Utf8.GetBytes(value); if (data.Length <= maxBytes) return value; int start = data.Length - maxBytes; while (start < data.Length && (data[start] & 0xC0) == 0x80) start++; return Utf8.GetString(data, start, data.Length - start); }

        /// <summary>
        /// The worker drains pending before it exits; Join waits for it for up to two seconds.
        /// </summary>
        public void Dispose() { lock (gate) stopping = true; wake.Set(); worker.Join(2000); }
    }
}
