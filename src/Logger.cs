/*
 * Writes terminal text to a log file, putting a caller-supplied timestamp at the start of each
 * line and turning line endings into CRLF. In daily mode the filename carries a formatted
 * timestamp, and a one-shot timer closes the file and opens a new one at a configured h:mm AM/PM
 * time. All state is guarded by one lock. An I/O failure stops logging, is kept in LastError and
 * is raised through Failed after the lock is released. A generation counter rises on every stop,
 * so a timer callback from an earlier session finds its ticket stale and does nothing.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FoxTerm
{
    sealed class LogSchedule : ILogSchedule, IDisposable
    {
        private System.Threading.Timer timer;

        /// <summary>
        /// Replaces any pending timer. The infinite period makes the new timer fire the callback
        /// once.
        /// </summary>
        public void Arm(TimeSpan delay, Action callback)
        {
            Cancel();
            timer = new System.Threading.Timer(state => callback(), null, delay,
                System.Threading.Timeout.InfiniteTimeSpan);
        }

        public void Cancel()
        {
            // The field is cleared before disposal, so a later Cancel never disposes the same
            // timer twice.
            var previous = timer;
            timer = null;
            if (previous != null)
            {
                previous.Dispose();
            }
        }

        public void Dispose()
        {
            Cancel();
        }
    }

	class Logger : IDisposable
	{
        private readonly Func<DateTime> now;
        private readonly Func<string, System.IO.TextWriter> open;
        private readonly ILogSchedule schedule;
        private readonly object gate = new object();
        private System.IO.TextWriter writer;
        private string current = "", filenameFormat, rolloverTime, baseFilename;
        private ConnectionData data;
        /// <summary>
        /// atLineStart persists between writes, so a line split across several WriteToLog calls
        /// gets only one timestamp.
        /// </summary>
        private bool atLineStart = true, postfix, daily, active, disposed;
        /// <summary>
        /// Captured as a ticket when the timer is armed. Rotate ignores callbacks whose ticket no
        /// longer matches.
        /// </summary>
        private long generation;

        internal Exception LastError { get; private set; }

        internal event Action<Exception> Failed;

        public Logger()
            : this(() => DateTime.Now, OpenLogWriter, new LogSchedule())
        {
        }

        /// <summary>
        /// Takes the clock, file opener and timer as parameters, so time and file access can be
        /// replaced.
        /// </summary>
        internal Logger(Func<DateTime> now, Func<string, System.IO.TextWriter> open,
            ILogSchedule schedule)
        {
            this.now = now;
            this.open = open;
            this.schedule = schedule;
        }

        /// <summary>
        /// Creates a missing directory, then opens the file for appending, so restarting on the
        /// same name keeps the earlier content.
        /// </summary>
        private static System.IO.TextWriter OpenLogWriter(string path)
        {
            var fullPath = System.IO.Path.GetFullPath(path);
            var directory = System.IO.Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
                System.IO.Directory.CreateDirectory(directory);
            return new System.IO.StreamWriter(fullPath, true);
        }

        /// <summary>
        /// Stops any running session first, which closes its file and invalidates its timer. Unlike
        /// the other entry points, a failure here is rethrown to the caller instead of raised
        /// through Failed, and logging stays stopped.
        /// </summary>
        public void StartLogging(ConnectionData connData)
        {
            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("Logger");
                }
                StopLocked();
                data = connData;
                LastError = null;
                baseFilename = connData.getElement(ConnectionData.ATTR_NAME_LOG_FILENAME);
                filenameFormat = connData.getElement(
                    ConnectionData.ATTR_NAME_LOG_PREFIX_TIMESTAMP_FORMAT);
                rolloverTime = connData.getElement(
                    ConnectionData.ATTR_NAME_LOG_NEW_LOG_TIME);
                // Only the exact lowercase string "true" enables these flags.
                daily = connData.getElement(
                    ConnectionData.ATTR_NAME_LOG_DAILY) == "true";
                postfix = connData.getElement(
                    ConnectionData.ATTR_NAME_LOG_USE_POSTFIX) == "true";
                try
                {
                    OpenLocked();
                    active = true;
                    atLineStart = true;
                    ScheduleLocked();
                }
                catch (Exception error)
                {
                    LastError = error;
                    try
                    {
                        StopLocked();
                    }
                    catch (Exception)
                    {
                    }
                    throw;
                }
            }
        }

        private void OpenLocked()
        {
            var filename = baseFilename;
            if (daily && filenameFormat.Length > 0)
            {
                // Any '/' or ':' left in the formatted time is replaced with '_', so the timestamp
                // cannot add path separators or colons to the filename.
                var timestamp = now().ToString(filenameFormat)
                    .Replace('/', '_').Replace(':', '_');
                filename = DailyLogFilename(filename, timestamp, postfix);
            }
            var opened = open(filename);
            current = filename;
            // writer and current change only after the open succeeds.
            writer = opened;
        }

        private void ScheduleLocked()
        {
            if (!daily || !active) return;
            var match = Regex.Match(rolloverTime,
                "^(\\d{1,2}):(\\d{2})\\s*(AM|PM)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new FormatException("Daily log time must use h:mm AM/PM.");
            }
            var hour = int.Parse(match.Groups[1].Value);
            var minute = int.Parse(match.Groups[2].Value);
            if (hour < 1 || hour > 12 || minute > 59)
            {
                throw new FormatException("Invalid daily log time.");
            }
            // Converts to 24-hour time: "9:30 PM" gives 9 % 12 + 12 = 21, "12:15 AM" gives 0, and
            // "12:00 PM" gives 12.
            hour = (hour % 12)
                   + (match.Groups[3].Value.ToUpperInvariant() == "PM" ? 12 : 0);
            var local = now();
            var next = NextDailyLogTime(local, hour, minute);
            // The delay is measured in UTC, so a change of clock offset between now and the target
            // is counted.
            var dueIn = next.ToUniversalTime() - local.ToUniversalTime();
            // A delay that is not positive becomes one second, so the timer is never armed with
            // zero or a negative span.
            if (dueIn <= TimeSpan.Zero) dueIn = TimeSpan.FromSeconds(1);
            var ticket = generation;
            schedule.Arm(dueIn, () => Rotate(ticket));
        }

        /// <summary>
        /// Runs on the timer thread. Close, reopen and re-arm happen under the lock, so writes
        /// never see a half-rotated writer.
        /// </summary>
        private void Rotate(long ticket)
        {
            Exception failure = null;
            lock (gate)
            {
                if (!active || ticket != generation || disposed) return;
                try
                {
                    var previous = writer;
                    writer = null;
                    previous.Dispose();
                    OpenLocked();
                    ScheduleLocked();
                }
                catch (Exception error)
                {
                    failure = FailLocked(error);
                }
            }
            Notify(failure);
        }

        private void StopLocked()
        {
            active = false;
            // Bumping the generation makes any callback already armed for this session find a
            // stale ticket.
            generation++;
            schedule.Cancel();
            var previous = writer;
            // The writer is detached before disposal, so a Dispose that throws does not leave a
            // disposed writer in place.
            writer = null;
            if (previous != null)
            {
                previous.Dispose();
            }
        }

        /// <summary>
        /// Stores the error and stops logging. Any second exception thrown while stopping is
        /// swallowed, and the first error is returned for Notify.
        /// </summary>
        private Exception FailLocked(Exception error)
        {
            LastError = error;
            try
            {
                StopLocked();
            }
            catch (Exception)
            {
            }
            return error;
        }

        private void Notify(Exception error)
        {
            if (error == null) return;
            new StackTrace(error, true);
            // Called only after the lock is released, so Failed handlers run without holding the
            // logger's lock.
            Failed?.Invoke(error);
        }

        public void StopLogging()
        {
            Exception failure = null;
            lock (gate)
            {
                try
                {
                    StopLocked();
                }
                catch (Exception error)
                {
                    failure = FailLocked(error);
                }
            }
            Notify(failure);
        }

        public void LogFlush()
        {
            Exception failure = null;
            lock (gate)
            {
                if (!active) return;
                try
                {
                    writer.Flush();
                }
                catch (Exception error)
                {
                    failure = FailLocked(error);
                }
            }
            Notify(failure);
        }

        public void WriteToLog(string text, string timestamp)
        {
            Exception failure;
            lock (gate)
            {
                failure = WriteLocked(text, timestamp);
            }
            Notify(failure);
        }

        /// <summary>
        /// In this loop current is each character, not the filename field. Carriage returns are
        /// dropped and each '\n' becomes "\r\n". For example, with timestamp "[t] " and atLineStart
        /// true, "ab\r\ncd" is written as "[t] ab\r\n[t] cd" and leaves atLineStart false. An empty
        /// line still gets its timestamp.
        /// </summary>
        private Exception WriteLocked(string text, string timestamp)
        {
            if (!active || string.IsNullOrEmpty(text))
            {
                return null;
            }
            try
            {
                var output = new StringBuilder();
                foreach (var current in text)
                {
                    if (current == '\r')
                    {
                        continue;
                    }
                    if (atLineStart)
                    {
                        output.Append(timestamp);
                    }
                    if (current == '\n')
                    {
                        output.Append("\r\n");
                        atLineStart = true;
                        continue;
                    }
                    output.Append(current);
                    atLineStart = false;
                }
                writer.Write(output.ToString());
            }
            catch (Exception error)
            {
                return FailLocked(error);
            }
            return null;
        }

        internal void WriteStatus(string text, string timestamp)
        {
            Exception failure;
            lock (gate)
            {
                if (!active) return;
                // A newline is prepended when the log is mid-line, so the status text always
                // starts and ends its own line.
                failure = WriteLocked((atLineStart ? "" : "\n") + text + "\n", timestamp);
            }
            Notify(failure);
        }

        /// <summary>
        /// Returns today at hour:minute if that is still ahead of start, otherwise the same time
        /// tomorrow. From 22:00 with hour 21 the result is 21:00 the next day, and an exact match
        /// also moves to the next day.
        /// </summary>
        internal static DateTime NextDailyLogTime(DateTime start, int hour, int minute)
        {
            var candidate = new DateTime(start.Year, start.Month, start.Day,
                hour, minute, 0, start.Kind);
            return candidate <= start ? candidate.AddDays(1) : candidate;
        }

        /// <summary>
        /// With timestamp "_A", "logs/s.txt" becomes "logs/s_A.txt" when postfix is set and
        /// "logs/_As.txt" when it is not.
        /// </summary>
        internal static string DailyLogFilename(string filename, string timestamp, bool postfix)
        {
            var name = postfix
                ? System.IO.Path.GetFileNameWithoutExtension(filename)
                  + timestamp
                  + System.IO.Path.GetExtension(filename)
                : timestamp + System.IO.Path.GetFileName(filename);
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filename), name);
        }

        public bool isLogging()
        {
            lock (gate)
            {
                return active;
            }
        }

        public string logFilename()
        {
            lock (gate)
            {
                return current;
            }
        }

        public ConnectionData connData()
        {
            lock (gate)
            {
                return data;
            }
        }

        /// <summary>
        /// Stores the edited settings only when the dialog returns OK. A running session keeps its
        /// file until StartLogging is called again.
        /// </summary>
        public bool advancedSettings(ConnectionData connData)
        {
			using (var setupDlg = new LoggingSetupDlg(connData))
			{
				if (setupDlg.ShowDialog() != DialogResult.OK)
				{
					return false;
				}
				lock (gate)
				{
					data = setupDlg.connData();
				}
				return true;
			}
        }

        public void OpenLog()
        {
            var filename = logFilename();
            if (System.IO.File.Exists(filename))
            {
                // Opens the file with its shell-associated program.
                Process.Start(new ProcessStartInfo(filename)
                    { UseShellExecute = true });
				return;
            }
            MessageBox.Show("Choose an existing log file first.", "File Not Found");
        }

        public void Dispose()
        {
            lock (gate)
            {
                // The flag is set under the lock so StartLogging rejects new sessions and pending
                // Rotate callbacks return early. Later calls to Dispose do nothing.
                if (disposed) return;
                disposed = true;
            }
            StopLogging();
            schedule.Dispose();
        }
    }
}
