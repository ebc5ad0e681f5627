/*
 * Buffers diagnostic events in memory and writes them to size-capped log files on a background
 * thread. Callers format an event and queue it under one lock; a lazily started worker drains the
 * queue to a store, and reports events lost to a full queue or failed writes as an EventsDropped
 * record before later entries. RollingDiagnosticStore holds the files either as one trimmed file
 * or as a numbered rotation, and serialises access between processes with a named mutex.
 * Preferences and exports go through AtomicFile, which writes a temporary file and then swaps it
 * into place. The static Diagnostics class holds the single active log and forwards calls to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FoxTerm
{
    /// <summary>
    /// Producer side (Record, SetLevel, Flush, Dispose) and the single consumer thread share every
    /// mutable field below through the gate lock, and use Monitor pulses to signal queue and
    /// progress changes.
    /// </summary>
    internal sealed class DiagnosticLog : IDisposable
    {
        private readonly IDiagnosticStore store;
        /// <summary>
        /// Maximum number of formatted entries waiting in the queue; Record drops new events once
        /// it is reached.
        /// </summary>
        private readonly int capacity;
        /// <summary>
        /// Clock for wall-time stamps, supplied by the caller so it can be replaced.
        /// </summary>
        private readonly Func<DateTime> utcNow;
        private readonly object gate = new object();
        private readonly Queue<DiagnosticEntry> queue = new Queue<DiagnosticEntry>();
        /// <summary>
        /// Monotonic milliseconds since construction, used for entry timing and for the retry
        /// window after a storage failure.
        /// </summary>
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private readonly Guid runId = Guid.NewGuid();
        private DiagnosticLevel level;
        private Thread worker;
        private bool disposed;
        private bool inFlight;
        /// <summary>
        /// Sequence bookkeeping: accepted is the last sequence number handed out, completed the
        /// highest one written, dropped or discarded, and discardedThrough the highest one cleared
        /// by turning logging off. Flush waits for completed to reach accepted.
        /// </summary>
        private long accepted;
        private long completed;
        private long discardedThrough;
        /// <summary>
        /// totalDropped is the lifetime count shown in exports; pendingDropped is the count not yet
        /// reported to the store as an EventsDropped record.
        /// </summary>
        private long totalDropped;
        private long pendingDropped;
        private long storageFailures;
        /// <summary>
        /// Value of watch in milliseconds before which the consumer skips writes after a real
        /// storage failure.
        /// </summary>
        private long retryAfter;
        private string storageStatus = "Ready";

        internal DiagnosticLog(IDiagnosticStore store, DiagnosticLevel level, int capacity, Func<DateTime> utcNow)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            if (utcNow == null) throw new ArgumentNullException("utcNow");
            if (!Enum.IsDefined(typeof(DiagnosticLevel), level))
                throw new ArgumentOutOfRangeException("level");
            this.store = store;
            this.level = level;
            this.capacity = capacity;
            this.utcNow = utcNow;
        }

        internal DiagnosticLevel Level { get { lock (gate) return level; } }
        internal bool HasWorker { get { lock (gate) return worker != null; } }
        internal long Dropped { get { lock (gate) return totalDropped; } }
        internal string Status { get { lock (gate) return storageStatus; } }
        internal string DirectoryPath { get { return store.DirectoryPath; } }

        internal void Record(
            DiagnosticEvent kind,
            Guid connection,
            int count,
            long duration,
            SerialPortSettings settings,
            Exception error)
        {
            // Unlocked fast exit while off, so disabled logging costs one property read.
            if (Level == DiagnosticLevel.Off) return;
            // Formatting happens outside the lock to keep it short; any exception here, including
            // from formatting or the clock, is counted as one dropped event rather than reaching
            // the caller.
            try
            {
                if (!Enum.IsDefined(typeof(DiagnosticEvent), kind)) return;
                DiagnosticEntry entry = new DiagnosticEntry();
                entry.Bytes = DiagnosticEntry.Format(kind, runId, connection, utcNow(), watch.ElapsedMilliseconds, count, duration, settings, error, true);
                lock (gate)
                {
                    // Rechecked under the lock because the level or disposal may have changed
                    // while formatting.
                    if (disposed || level == DiagnosticLevel.Off) return;
                    if (queue.Count == capacity)
                    {
                        totalDropped++;
                        pendingDropped++;
                        return;
                    }
                    // Sequence numbers start at 1 and rise by one per queued entry, so the queue
                    // is always in ascending sequence order.
                    accepted++;
                    entry.Sequence = accepted;
                    queue.Enqueue(entry);
                    // The worker starts on the first queued entry and clears itself when it exits,
                    // so a later Record starts a new one.
                    if (worker == null)
                    {
                        worker = new Thread(Consume);
                        worker.IsBackground = true;
                        worker.Name = "FoxTerm diagnostics";
                        // If the thread cannot start, everything queued counts as dropped and
                        // completed jumps to accepted so Flush does not wait on entries nobody
                        // will write.
                        try { worker.Start(); }
                        catch (Exception) { worker = null; totalDropped += queue.Count; pendingDropped += queue.Count; queue.Clear(); completed = accepted; Monitor.PulseAll(gate); return; }
                    }
                    Monitor.PulseAll(gate);
                }
            }
            catch (Exception)
            {
                lock (gate) { totalDropped++; pendingDropped++; }
            }
        }

        /// <summary>
        /// Returns true unless logging was turned off and the worker did not exit within the wait,
        /// in which case a write may still be in progress.
        /// </summary>
        internal bool SetLevel(DiagnosticLevel value, int waitMilliseconds)
        {
            if (!Enum.IsDefined(typeof(DiagnosticLevel), value))
                throw new ArgumentOutOfRangeException("value");
            if (waitMilliseconds < 0) throw new ArgumentOutOfRangeException("waitMilliseconds");
            Thread thread;
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("DiagnosticLog");
                level = value;
                // Turning off discards queued entries and marks their sequences as finished; if a
                // write is in flight, the consumer's finally block raises completed to
                // discardedThrough when it finishes.
                if (value == DiagnosticLevel.Off)
                {
                    queue.Clear();
                    discardedThrough = accepted;
                    if (!inFlight) completed = discardedThrough;
                }
                thread = worker;
                // Wakes a waiting consumer so it sees the new level, finds the queue empty and
                // exits.
                Monitor.PulseAll(gate);
            }
            return value != DiagnosticLevel.Off || thread == null || thread.Join(waitMilliseconds);
        }

        /// <summary>
        /// Waits until every entry accepted before the call has been written, dropped or discarded;
        /// entries accepted during the wait are not awaited. Returns false on timeout.
        /// </summary>
        internal bool Flush(int waitMilliseconds)
        {
            if (waitMilliseconds < 0) throw new ArgumentOutOfRangeException("waitMilliseconds");
            Stopwatch timer = Stopwatch.StartNew();
            lock (gate)
            {
                long target = accepted;
                while (completed < target)
                {
                    // Remaining time is recomputed after each wakeup; for example a 2000 ms wait
                    // with 1500 ms elapsed waits at most 500 ms more.
                    int remaining = waitMilliseconds - (int)Math.Min(int.MaxValue, timer.ElapsedMilliseconds);
                    if (remaining <= 0) return false;
                    Monitor.Wait(gate, remaining);
                }
                return true;
            }
        }

        /// <summary>
        /// Worker thread body. Stores that accept batches are drained in groups; otherwise entries
        /// are written one at a time.
        /// </summary>
        private void Consume()
        {
            IDiagnosticBatchStore batchStore = store as IDiagnosticBatchStore;
            if (batchStore != null)
            {
                ConsumeBatches(batchStore);
                return;
            }
            while (true)
            {
                DiagnosticEntry entry;
                long dropped;
                lock (gate)
                {
                    // Sleeps until there is work or the log is off or disposed; both of those
                    // clear the queue, so an empty queue here means the thread should exit.
                    while (queue.Count == 0 && level != DiagnosticLevel.Off && !disposed)
                        Monitor.Wait(gate);
                    if (queue.Count == 0)
                    {
                        worker = null;
                        Monitor.PulseAll(gate);
                        return;
                    }
                    entry = queue.Dequeue();
                    inFlight = true;
                    // Takes ownership of the unreported drop count so it is written once, ahead of
                    // this entry.
                    dropped = pendingDropped;
                    pendingDropped = 0;
                }
                try
                {
                    // The level is read again because it may have been turned off after the entry
                    // was dequeued.
                    if (Level != DiagnosticLevel.Off)
                    {
                        // Within one second of a storage failure the entry is dropped without
                        // touching the store, through the same failure path.
                        if (watch.ElapsedMilliseconds < retryAfter) throw new DiagnosticBackoffException();
                        if (dropped > 0)
                        {
                            store.Append(DiagnosticEntry.Format(DiagnosticEvent.EventsDropped, runId, Guid.Empty, utcNow(), watch.ElapsedMilliseconds, (int)Math.Min(int.MaxValue, dropped), 0, null, null, false));
                            // Cleared once the marker is written, so a failure on the entry itself
                            // does not report those drops twice.
                            dropped = 0;
                        }
                        if (Level != DiagnosticLevel.Off)
                            store.Append(entry.Bytes);
                        lock (gate) { storageStatus = "Ready"; }
                    }
                }
                catch (Exception failure)
                {
                    lock (gate)
                    {
                        totalDropped++;
                        // Puts back any unwritten drop count plus this entry, so the next
                        // successful write reports them.
                        pendingDropped += dropped + 1;
                        // Backoff skips neither count as storage failures nor extend the retry
                        // window.
                        if (!(failure is DiagnosticBackoffException))
                        {
                            storageFailures++;
                            storageStatus = DiagnosticEntry.ErrorCategory(failure);
                            retryAfter = watch.ElapsedMilliseconds + 1000;
                        }
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        // Max keeps completed from moving backwards when a discard passed this
                        // entry's sequence while it was being written.
                        completed = Math.Max(entry.Sequence, discardedThrough);
                        inFlight = false;
                        Monitor.PulseAll(gate);
                    }
                }
            }
        }

        /// <summary>
        /// Same protocol as the single-entry loop, but takes up to 64 entries at a time; with the
        /// optional drop marker a batch holds at most 65 records, the limit AppendBatch accepts.
        /// </summary>
        private void ConsumeBatches(IDiagnosticBatchStore batchStore)
        {
            while (true)
            {
                List<DiagnosticEntry> entries = new List<DiagnosticEntry>(64);
                long dropped;
                lock (gate)
                {
                    while (queue.Count == 0 && level != DiagnosticLevel.Off && !disposed)
                        Monitor.Wait(gate);
                    if (queue.Count == 0)
                    {
                        worker = null;
                        Monitor.PulseAll(gate);
                        return;
                    }
                    while (queue.Count > 0 && entries.Count < 64)
                        entries.Add(queue.Dequeue());
                    inFlight = true;
                    dropped = pendingDropped;
                    pendingDropped = 0;
                }
                try
                {
                    if (Level != DiagnosticLevel.Off)
                    {
                        if (watch.ElapsedMilliseconds < retryAfter) throw new DiagnosticBackoffException();
                        List<byte[]> records = new List<byte[]>(entries.Count + 1);
                        if (dropped > 0)
                            records.Add(DiagnosticEntry.Format(DiagnosticEvent.EventsDropped, runId, Guid.Empty, utcNow(), watch.ElapsedMilliseconds, (int)Math.Min(int.MaxValue, dropped), 0, null, null, false));
                        foreach (DiagnosticEntry entry in entries)
                            records.Add(entry.Bytes);
                        batchStore.AppendBatch(records);
                        // Reset only after the whole batch is stored; on failure the earlier drop
                        // count is carried forward with the lost entries.
                        dropped = 0;
                        lock (gate) { storageStatus = "Ready"; }
                    }
                }
                catch (Exception failure)
                {
                    lock (gate)
                    {
                        // The whole batch is treated as lost; partial writes inside the store are
                        // not distinguished.
                        totalDropped += entries.Count;
                        pendingDropped += dropped + entries.Count;
                        if (!(failure is DiagnosticBackoffException))
                        {
                            storageFailures++;
                            storageStatus = DiagnosticEntry.ErrorCategory(failure);
                            retryAfter = watch.ElapsedMilliseconds + 1000;
                        }
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        // The last entry has the highest sequence in the batch because the queue
                        // is in ascending order.
                        completed = Math.Max(entries[entries.Count - 1].Sequence, discardedThrough);
                        inFlight = false;
                        Monitor.PulseAll(gate);
                    }
                }
            }
        }

        /// <summary>
        /// Flushes first so queued events are in the files before they are copied; fails with an
        /// IOException if the flush takes over two seconds.
        /// </summary>
        internal void Export(string destination)
        {
            if (!Flush(2000)) throw new IOException("Diagnostics are busy. Try exporting again after pending I/O finishes.");
            string summary;
            // Counters are read under the lock so the summary reflects one consistent moment.
            lock (gate)
            {
                summary = "FoxTerm diagnostic bundle\n" +
                    DiagnosticExport.VersionSummary() +
                    "run=" + runId.ToString("N") + "\n" +
                    "level=" + level + "\n" +
                    "dropped_events=" + totalDropped.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "storage_failures=" + storageFailures.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "storage_status=" + storageStatus + "\n" +
                    "Terminal contents, credentials, host addresses, and macro text are not collected.\n";
            }
            DiagnosticExport.Write(store, destination, summary);
        }

        /// <summary>
        /// Clears the queue like turning logging off, marks the log disposed so Record and SetLevel
        /// stop working, and waits up to one second for the worker. Later calls return at once.
        /// </summary>
        public void Dispose()
        {
            Thread thread;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                level = DiagnosticLevel.Off;
                queue.Clear();
                discardedThrough = accepted;
                if (!inFlight) completed = discardedThrough;
                thread = worker;
                Monitor.PulseAll(gate);
            }
            if (thread != null) thread.Join(1000);
        }

        /// <summary>
        /// Marks writes skipped during the retry window so the failure handler can tell them from
        /// real storage errors.
        /// </summary>
        private sealed class DiagnosticBackoffException : Exception
        {
            public DiagnosticBackoffException() { }
        }
    }

    /// <summary>
    /// Keeps diagnostics under a byte cap, either as one file trimmed from the front or as
    /// fileCount numbered files rotated by renaming, with each operation held under a named mutex
    /// shared by processes in the same session.
    /// </summary>
    internal sealed class RollingDiagnosticStore : IDiagnosticBatchStore, IDiagnosticStore
    {
        internal const int DefaultFileBytes = 10 * 1024 * 1024;
        internal const int DefaultFileCount = 1;
        private readonly string directory;
        private readonly int fileBytes;
        private readonly int fileCount;
        private readonly string mutexName;

        internal RollingDiagnosticStore(string directory, int fileBytes, int fileCount)
        {
            // The minimum leaves room for the truncation suffix in Bound; at most 20 files exist
            // because cleanup and migration scan indexes 0 to 19.
            if (fileBytes < 128) throw new ArgumentOutOfRangeException("fileBytes");
            if (fileCount < 1 || fileCount > 20) throw new ArgumentOutOfRangeException("fileCount");
            string full = Path.GetFullPath(directory);
            // Trailing separators are removed so equal directories give equal mutex names, but a
            // root such as C:\ keeps its separator.
            this.directory = full.Length > Path.GetPathRoot(full).Length ?
                full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
            this.fileBytes = fileBytes;
            this.fileCount = fileCount;
            byte[] digest;
            // The name is a hex SHA-256 of the upper-cased path, so differently cased spellings of
            // one directory share a mutex and the name has no path separators.
            using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes(this.directory.ToUpperInvariant()));
            mutexName = "Local\\FoxTerm.Diagnostics." + BitConverter.ToString(digest).Replace("-", "");
        }

        public string DirectoryPath { get { return directory; } }

        /// <summary>
        /// Index 0 is the live file diagnostics.log; older files are diagnostics.1.log,
        /// diagnostics.2.log and so on.
        /// </summary>
        private string Filename(int index) { return Path.Combine(directory, index == 0 ? "diagnostics.log" : "diagnostics." + index.ToString(CultureInfo.InvariantCulture) + ".log"); }

        /// <summary>
        /// Runs the operation while holding the mutex, waiting at most 100 ms before failing with
        /// an IOException.
        /// </summary>
        private void Exclusive(Action operation)
        {
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                bool locked = false;
                try
                {
                    try { locked = mutex.WaitOne(100, false); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("Diagnostic files are busy in another instance.");
                    operation();
                }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
        }

        public void Append(byte[] record)
        {
            if (record == null) throw new ArgumentNullException("record");
            AppendBatch(new byte[][] { record });
        }

        public void AppendBatch(IList<byte[]> records)
        {
            if (records == null) throw new ArgumentNullException("records");
            if (records.Count == 0) return;
            if (records.Count > 65)
                throw new ArgumentOutOfRangeException("records");
            // Records are checked and capped before taking the mutex, so invalid input fails
            // without touching any file.
            List<byte[]> boundedRecords = new List<byte[]>(records.Count);
            foreach (byte[] item in records)
            {
                if (item == null) throw new ArgumentNullException("records");
                boundedRecords.Add(Bound(item));
            }
            Exclusive(delegate
            {
                Directory.CreateDirectory(directory);
                if (fileCount == 1)
                {
                    AppendSingleFile(boundedRecords);
                    return;
                }
                // Removes files beyond the current fileCount and any over the size cap, which can
                // be left over from an earlier configuration.
                for (int i = 0; i < 20; i++)
                {
                    if (File.Exists(Filename(i)) && (i >= fileCount || new FileInfo(Filename(i)).Length > fileBytes))
                        File.Delete(Filename(i));
                }
                string current = Filename(0);
                if (File.Exists(current))
                {
                    // Cuts the live file back to its last newline, removing a partial line. For
                    // example "a\nbc" is cut to "a\n".
                    using (FileStream stream = new FileStream(current, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    {
                        long previousLine = stream.Length;
                        while (previousLine > 0)
                        {
                            stream.Position = previousLine - 1;
                            if (stream.ReadByte() == '\n') break;
                            previousLine--;
                        }
                        if (previousLine != stream.Length) stream.SetLength(previousLine);
                    }
                }
                FileStream writer = null;
                try
                {
                    long size = File.Exists(current) ? new FileInfo(current).Length : 0;
                    foreach (byte[] record in boundedRecords)
                    {
                        // Rotation: delete the oldest file, shift each remaining file up one
                        // index, and start a new live file. With fileCount 3, diagnostics.2.log is
                        // deleted, .1 becomes .2 and the live file becomes .1.
                        if (size + record.Length > fileBytes)
                        {
                            if (writer != null) { writer.Dispose(); writer = null; }
                            if (File.Exists(Filename(fileCount - 1))) File.Delete(Filename(fileCount - 1));
                            for (int i = fileCount - 2; i >= 0; i--)
                                if (File.Exists(Filename(i))) File.Move(Filename(i), Filename(i + 1));
                            // Bound keeps each record within fileBytes, so a record written to an
                            // empty file never triggers another rotation.
                            size = 0;
                        }
                        if (writer == null)
                            writer = new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.Read);
                        writer.Write(record, 0, record.Length);
                        size += record.Length;
                    }
                }
                finally { if (writer != null) writer.Dispose(); }
            });
        }

        /// <summary>
        /// Single-file mode: keeps newest lines in diagnostics.log and trims the oldest from the
        /// front when a record would exceed the cap.
        /// </summary>
        private void AppendSingleFile(IList<byte[]> records)
        {
            string current = Filename(0);
            bool migrated = false;
            // Numbered files mean the directory was last used with rotation; their newest history
            // is merged into the live file before they are deleted.
            for (int index = 1; index < 20; index++) migrated |= File.Exists(Filename(index));
            if (migrated)
            {
                byte[] recent = RecentHistory();
                AtomicFile.Write(current, delegate(string temporary) { File.WriteAllBytes(temporary, recent); });
                for (int index = 1; index < 20; index++) if (File.Exists(Filename(index))) File.Delete(Filename(index));
            }
            if (File.Exists(current))
            {
                using (FileStream stream = new FileStream(current, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    long previousLine = stream.Length;
                    while (previousLine > 0)
                    {
                        stream.Position = previousLine - 1;
                        if (stream.ReadByte() == '\n') break;
                        previousLine--;
                    }
                    if (previousLine != stream.Length) stream.SetLength(previousLine);
                }
            }
            FileStream writer = null;
            try
            {
                long size = File.Exists(current) ? new FileInfo(current).Length : 0;
                foreach (byte[] record in records)
                {
                    if (size + record.Length > fileBytes)
                    {
                        if (writer != null) { writer.Dispose(); writer = null; }
                        // Trims to about three quarters of the cap so rewrites are not needed on
                        // every append. With the 10 MiB default and a 200-byte record, keep is
                        // min(10485560, 7864320) = 7864320 bytes. A record equal to the cap gives
                        // keep 0, an empty file.
                        int keep = Math.Min(fileBytes - record.Length, fileBytes / 4 * 3);
                        AtomicFile.Write(current, delegate(string temporary) { CopyCompleteTail(current, temporary, keep); });
                        // Size is re-read because the kept tail starts at a line boundary and can
                        // be shorter than keep.
                        size = new FileInfo(current).Length;
                    }
                    if (writer == null)
                        writer = new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.Read);
                    writer.Write(record, 0, record.Length);
                    size += record.Length;
                }
            }
            finally { if (writer != null) writer.Dispose(); }
        }

        /// <summary>
        /// Writes the last at most limit bytes of source to a new file, starting at a line
        /// boundary; a limit of zero or less creates an empty file.
        /// </summary>
        private static void CopyCompleteTail(string source, string destination, int limit)
        {
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (limit <= 0) return;
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long start = Math.Max(0, input.Length - limit);
                    if (start > 0)
                    {
                        input.Position = start - 1;
                        // If the cut lands inside a line, reads forward past the next newline so
                        // the copy starts with a whole line.
                        if (input.ReadByte() != '\n') while (input.Position < input.Length && input.ReadByte() != '\n') { }
                    }
                    input.CopyTo(output, 65536);
                }
            }
        }

        /// <summary>
        /// Joins all files from oldest (index 19) to newest (index 0) and keeps the last fileBytes
        /// bytes, dropping any leading partial line, so the result never exceeds the cap.
        /// </summary>
        private byte[] RecentHistory()
        {
            byte[] result = Array.Empty<byte>();
            for (int index = 19; index >= 0; index--)
            {
                if (!File.Exists(Filename(index))) continue;
                byte[] tail = ReadCompleteTail(Filename(index), fileBytes);
                byte[] joined = new byte[result.Length + tail.Length];
                Buffer.BlockCopy(result, 0, joined, 0, result.Length);
                Buffer.BlockCopy(tail, 0, joined, result.Length, tail.Length);
                int start = Math.Max(0, joined.Length - fileBytes);
                if (start > 0 && joined[start - 1] != '\n') while (start < joined.Length && joined[start++] != '\n') { }
                result = new byte[joined.Length - start];
                Buffer.BlockCopy(joined, start, result, 0, result.Length);
            }
            return result;
        }

        /// <summary>
        /// Returns the last at most limit bytes of a file, cut to whole lines at both ends; empty
        /// if no complete line fits.
        /// </summary>
        private static byte[] ReadCompleteTail(string path, int limit)
        {
            if (limit <= 0 || !File.Exists(path)) return Array.Empty<byte>();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long start = Math.Max(0, stream.Length - limit);
                // Starting at offset 0, or just after a newline, means the first line is complete
                // and is kept.
                bool boundary = start == 0;
                if (!boundary)
                {
                    stream.Position = start - 1;
                    boundary = stream.ReadByte() == '\n';
                }
                stream.Position = start;
                byte[] bytes = new byte[(int)(stream.Length - start)];
                stream.ReadExactly(bytes);
                int first = 0;
                if (!boundary) while (first < bytes.Length && bytes[first++] != '\n') { }
                int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                if (end <= first) return Array.Empty<byte>();
                byte[] result = new byte[end - first];
                Buffer.BlockCopy(bytes, first, result, 0, result.Length);
                return result;
            }
        }

        /// <summary>
        /// Records longer than the cap are cut and given a truncation marker so the result is
        /// exactly fileBytes or less. With fileBytes 128 the 13-byte suffix leaves 115 bytes,
        /// reduced further if byte 115 is a UTF-8 continuation byte so no character is split.
        /// </summary>
        private byte[] Bound(byte[] record)
        {
            if (record.Length <= fileBytes) return record;
            byte[] suffix = Encoding.UTF8.GetBytes(" [truncated]\n");
            int keep = fileBytes - suffix.Length;
            while (keep > 0 && (record[keep] & 0xC0) == 0x80) keep--;
            byte[] result = new byte[keep + suffix.Length];
            Buffer.BlockCopy(record, 0, result, 0, keep);
            Buffer.BlockCopy(suffix, 0, result, keep, suffix.Length);
            return result;
        }

        /// <summary>
        /// Reads current log contents for export under the mutex, returning name and bytes pairs
        /// from oldest to newest.
        /// </summary>
        public IList<KeyValuePair<string, byte[]>> Snapshot()
        {
            List<KeyValuePair<string, byte[]>> result = new List<KeyValuePair<string, byte[]>>();
            Exclusive(delegate
            {
                if (fileCount == 1)
                {
                    byte[] bytes = RecentHistory();
                    // An existing but empty log still appears in the export.
                    if (bytes.Length != 0 || File.Exists(Filename(0)))
                        result.Add(new KeyValuePair<string, byte[]>("diagnostics.log", bytes));
                    return;
                }
                for (int index = fileCount - 1; index >= 0; index--)
                {
                    string path = Filename(index);
                    if (!File.Exists(path)) continue;
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Oversized files are skipped; the next append deletes them.
                        if (stream.Length > fileBytes) continue;
                        byte[] bytes = new byte[(int)stream.Length];
                        int offset = 0;
                        while (offset < bytes.Length)
                        {
                            int read = stream.Read(bytes, offset, bytes.Length - offset);
                            if (read == 0) throw new EndOfStreamException();
                            offset += read;
                        }
                        result.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(path), bytes));
                    }
                }
            });
            return result;
        }
    }

    /// <summary>
    /// Stores the on or off choice in a small text file; unreadable, oversized or unknown content
    /// means off.
    /// </summary>
    internal static class DiagnosticPreferences
    {
        internal static DiagnosticLevel Load(string path, string legacyTrace)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length > 1024) return DiagnosticLevel.Off;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        string line = reader.ReadToEnd().Trim();
                        if (line == "Off" || line == "Disabled")
                            return DiagnosticLevel.Off;
                        if (line == "Enabled" || line == "Basic" || line == "Verbose")
                            return DiagnosticLevel.Enabled;
                        return DiagnosticLevel.Off;
                    }
                }
            }
            catch (FileNotFoundException) { return legacyTrace == "False" ? DiagnosticLevel.Off : DiagnosticLevel.Enabled; }
            catch (DirectoryNotFoundException) { return legacyTrace == "False" ? DiagnosticLevel.Off : DiagnosticLevel.Enabled; }
            catch (Exception) { return DiagnosticLevel.Off; }
        }

        internal static void Save(string path, DiagnosticLevel level)
        {
            if (!Enum.IsDefined(typeof(DiagnosticLevel), level))
                throw new ArgumentOutOfRangeException("level");
            AtomicFile.Write(path, delegate(string temporary)
            {
                // Writes only the two canonical words with a trailing newline and no byte order
                // mark, which Load accepts.
                File.WriteAllText(temporary, (level == DiagnosticLevel.Off ? "Off" : "Enabled") + "\n", new UTF8Encoding(false));
            });
        }
    }

    /// <summary>
    /// Replaces a file in one step: the callback creates the given temporary path, which is then
    /// moved or swapped over the destination.
    /// </summary>
    internal static class AtomicFile
    {
        internal static void Write(string destination, Action<string> write)
        {
            destination = Path.GetFullPath(destination);
            string folder = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(folder);
            // The temporary file sits in the destination folder so the final replace or move stays
            // on one volume.
            string temporary = Path.Combine(folder, ".foxterm-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                write(temporary);
                // File.Replace with no backup path swaps content over an existing file; File.Move
                // covers the first write.
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Builds the export bundle: a text summary plus a copy of each log file, packed into a zip
    /// package.
    /// </summary>
    internal static class DiagnosticExport
    {
        internal static string VersionSummary()
        {
            return "application_version=" + typeof(DiagnosticExport).Assembly.GetName().Version + "\n" +
                "runtime_version=" + Environment.Version + "\n" +
                "os_version=" + Environment.OSVersion.Version + "\n" +
                "process_bits=" + (IntPtr.Size * 8).ToString(CultureInfo.InvariantCulture) + "\n";
        }

        internal static void Write(IDiagnosticStore store, string destination, string summary)
        {
            string full = Path.GetFullPath(destination);
            // A trailing separator is added so a sibling folder whose name merely begins with the
            // same text is not mistaken for the log directory.
            string directory = Path.GetFullPath(store.DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Save the export outside the diagnostic log directory.");
            // The snapshot is taken before the package is created, so export errors after this
            // point do not hold the store mutex.
            IList<KeyValuePair<string, byte[]>> files = store.Snapshot();
            AtomicFile.Write(full, delegate(string temporary)
            {
            // System.IO.Packaging writes an OPC package, a zip file that also carries its own
            // content-types entry.
            using (System.IO.Packaging.Package zip = System.IO.Packaging.Package.Open(temporary, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                Add(zip, "summary.txt", Encoding.UTF8.GetBytes(summary));
                foreach (KeyValuePair<string, byte[]> item in files)
                    Add(zip, item.Key, item.Value);
            }
            });
        }

        private static void Add(System.IO.Packaging.Package zip, string name, byte[] bytes)
        {
            // Part names must be absolute package URIs, hence the leading slash; CreatePartUri
            // rejects names that are not valid part names.
            Uri uri = System.IO.Packaging.PackUriHelper.CreatePartUri(new Uri("/" + name, UriKind.Relative));
            using (Stream stream = zip.CreatePart(uri, "text/plain", System.IO.Packaging.CompressionOption.Normal).GetStream(FileMode.Create, FileAccess.Write))
                stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Process-wide access to the single active log; all members are safe to call when it is
    /// missing and then do nothing.
    /// </summary>
    internal static class Diagnostics
    {
        internal const int QueueCapacity = 1024;
        /// <summary>
        /// Volatile so other threads see a newly installed or cleared log; each member copies it to
        /// a local before use so a concurrent Shutdown cannot null it mid-call.
        /// </summary>
        private static volatile DiagnosticLog current;
        private static string preferencesPath;

        internal static DiagnosticLog Current { get { return current; } }
        internal static DiagnosticLevel Level
        {
            get
            {
                DiagnosticLog diagnostics = current;
                return diagnostics == null ? DiagnosticLevel.Off : diagnostics.Level;
            }
        }

        /// <summary>
        /// Any failure during setup leaves current null, which turns later Record calls into no-ops
        /// instead of errors.
        /// </summary>
        internal static void Initialize(string legacyTrace)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FoxTerm");
                preferencesPath = Path.Combine(root, "diagnostics.config");
                RollingDiagnosticStore store = new RollingDiagnosticStore(
                    Path.Combine(root, "Logs"),
                    RollingDiagnosticStore.DefaultFileBytes,
                    RollingDiagnosticStore.DefaultFileCount);
                DiagnosticLevel level = DiagnosticPreferences.Load(preferencesPath, legacyTrace);
                current = new DiagnosticLog(store, level, QueueCapacity, delegate { return DateTime.UtcNow; });
                Record(DiagnosticEvent.ApplicationStarted, Guid.Empty, 0, 0, null, null);
            }
            catch (Exception) { current = null; }
        }

        /// <summary>
        /// Installs the given log and returns the previous one so the caller can restore it.
        /// </summary>
        internal static DiagnosticLog ExchangeForTests(DiagnosticLog replacement)
        {
            DiagnosticLog previous = current;
            current = replacement;
            return previous;
        }

        /// <summary>
        /// Returns an empty string when the level was applied, saved and any in-flight write
        /// finished; otherwise a message for the user. The level applies for the session even if
        /// saving fails.
        /// </summary>
        internal static string SetLevel(DiagnosticLevel level)
        {
            DiagnosticLog diagnostics = current;
            if (diagnostics == null) return "Diagnostics are not initialized.";
            bool flushed = diagnostics.SetLevel(level, 1000);
            try { DiagnosticPreferences.Save(preferencesPath, level); }
            catch (Exception) { return "The selection applies for this session, but the preference could not be saved." + (flushed ? "" : " No new events are accepted; an existing diagnostic write is still finishing."); }
            return flushed ? "" : "No new events are accepted. An existing diagnostic write is still finishing.";
        }

        internal static void Record(DiagnosticEvent kind, Guid connection, int count = 0, long duration = 0, SerialPortSettings settings = null, Exception error = null)
        {
            DiagnosticLog diagnostics = current;
            if (diagnostics != null) diagnostics.Record(kind, connection, count, duration, settings, error);
        }

        /// <summary>
        /// Records the stop event and gives it up to one second to be written before disposing and
        /// clearing the log.
        /// </summary>
        internal static void Shutdown()
        {
            DiagnosticLog diagnostics = current;
            if (diagnostics == null) return;
            Record(DiagnosticEvent.ApplicationStopped, Guid.Empty, 0, 0, null, null);
            diagnostics.Flush(1000);
            diagnostics.Dispose();
            current = null;
        }
    }
}
