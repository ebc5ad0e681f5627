/*
 * Opens one serial port at a time and gives each opening its own Connection. Writes go through
 * that connection's OutboundQueue, incoming text is read under its receive lock, and port errors
 * become a single Faulted report. Every callback and queued write checks that its own Connection
 * is still current and unfaulted. Once Close swaps current to null or a fault is marked, the old
 * port's data is dropped and its writes fail. A faulted connection stays current until Close,
 * which must run before Open accepts another. Close drains and disposes the driver on a separate
 * thread with a bounded join.
 */
using System.Diagnostics;
using System.IO.Ports;
using FoxTerm.Services;

namespace FoxTerm;

/// <summary>
/// Owns exactly one serial port and guarantees that stale callbacks from an
/// already replaced connection cannot reach the current session.
/// </summary>
internal sealed class SerialConnection(Func<ISerialPort> createPort, ISerialWait wait, int drainTimeout) : IDisposable
{
    readonly Func<ISerialPort> createPort = createPort ?? throw new ArgumentNullException(nameof(createPort));
    readonly ISerialWait wait = wait ?? throw new ArgumentNullException(nameof(wait));
    /// <summary>
    /// Zero is allowed; the drain loop then stops at its first check if bytes are still waiting.
    /// </summary>
    readonly int drainTimeout = drainTimeout >= 0 ? drainTimeout : throw new ArgumentOutOfRangeException(nameof(drainTimeout));
    /// <summary>
    /// operationGate serializes Open, Close and Dispose. stateGate guards only current and the
    /// Faulted flags and is held briefly, so receive and write paths can check state while Close is
    /// still joining its cleanup thread.
    /// </summary>
    readonly object operationGate = new();
    readonly object stateGate = new();
    Connection? current;
    /// <summary>
    /// Ids start at 1, so CurrentId returning 0 means no connection.
    /// </summary>
    long nextId;
    bool disposed;
    /// <summary>
    /// Volatile because the cleanup thread clears it while Open reads it.
    /// </summary>
    volatile bool cleanupPending;

    internal event Action<string>? TextReceived;

    // SessionTextReceived is dispatched synchronously, in the same order as
    // the receive thread.
    internal event Action<long, string>? SessionTextReceived;

    internal long CurrentId { get { lock (stateGate) return current?.Id ?? 0; } }

    /// <summary>
    /// Raised at most once per connection, outside stateGate, before that connection's pending
    /// sends are stopped.
    /// </summary>
    internal event Action<SerialFault>? Faulted;

    internal SerialConnection()
        : this(() => new SystemSerialPort(), new SerialWait(), 1000)
    {
    }

    internal bool IsOpen
    {
        get
        {
            Connection? connection = Active();
            if (connection is null)
                return false;
            try
            {
                // A replaced or faulted connection reports false, and a port error while querying
                // marks the fault.
                return connection.Port.IsOpen && IsActive(connection);
            }
            catch (Exception error) when (IsPortError(error))
            {
                ReportFault(connection, error);
                return false;
            }
        }
    }

    internal void Open(SerialPortSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (operationGate)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(SerialConnection));
            if (cleanupPending)
                throw new InvalidOperationException("The previous serial driver is still closing. Try again after cleanup completes.");
            lock (stateGate)
            {
                if (current is not null)
                    throw new InvalidOperationException("Close the previous serial connection before opening another.");
            }

            // The id is taken before the port exists, so a failed open still uses one up.
            Connection connection = new() { Id = ++nextId };
            connection.Port = createPort();
            connection.BaudRate = settings.BaudRate;
            // Allows 1 MiB and 256 queued sends. Any queue failure, whether a write throwing or a
            // deadline passing, faults this connection.
            connection.Sends = new OutboundQueue(error => ReportFault(connection, error), 1024 * 1024, 256);
            // The handler captures this connection rather than reading current, so callbacks from
            // a replaced port are recognised and discarded by IsActive.
            connection.Handler = (_, _) => Receive(connection);
            Stopwatch openTiming = Stopwatch.StartNew();
            Diagnostics.Record(DiagnosticEvent.SerialOpening, connection.DiagnosticId, 0, 0, settings);
            try
            {
                connection.Port.Configure(settings);
                connection.Port.DataAvailable += connection.Handler;
                lock (stateGate)
                    current = connection;
                // current is published before Open so data or faults raised during opening are
                // handled. If a fault was reported meanwhile, IsActive is false and the open is
                // rejected.
                connection.Port.Open();
                if (!IsActive(connection))
                    throw new IOException("Serial connection failed while opening.");
                Diagnostics.Record(DiagnosticEvent.SerialOpened, connection.DiagnosticId, 0, openTiming.ElapsedMilliseconds,
                    settings);
            }
            catch (Exception error)
            {
                Diagnostics.Record(DiagnosticEvent.SerialOpenFailed, connection.DiagnosticId, 0, openTiming.ElapsedMilliseconds,
                    settings, error);
                // Clearing current lets a later Open proceed. Cleanup errors are attached to the
                // open failure's Data instead of replacing it.
                lock (stateGate)
                    current = null;
                try
                {
                    connection.Port.DataAvailable -= connection.Handler;
                    connection.Port.Dispose();
                }
                catch (Exception cleanup)
                {
                    // Preserve the original open failure while retaining the cleanup detail.
                    error.Data["SerialCleanupError"] = cleanup;
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Lets a fault handler ignore a SerialFault whose id belongs to a closed or replaced
    /// connection, or to one not marked faulted.
    /// </summary>
    internal bool IsCurrentFault(long id)
    {
        lock (stateGate)
            return current is not null && current.Id == id && current.Faulted;
    }

    internal void Write(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The character count serves as both the byte reservation and the input to the deadline.
        Send(port => port.Write(text), text.Length, wait: true);
    }

    internal void Write(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Copied so the caller may reuse its array after return; this matters most for WriteAsync,
        // where the port write happens later.
        byte[] snapshot = (byte[])bytes.Clone();
        Send(port => port.Write(snapshot), snapshot.Length, wait: true);
    }

    /// <summary>
    /// Returns once queued. A later write failure surfaces through Faulted, not here, though a full
    /// or stopped queue still throws.
    /// </summary>
    internal void WriteAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        Send(port => port.Write(text), text.Length, wait: false);
    }

    internal void WriteAsync(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        byte[] snapshot = (byte[])bytes.Clone();
        Send(port => port.Write(snapshot), snapshot.Length, wait: false);
    }

    void Send(Action<ISerialPort> write, int count, bool wait)
    {
        Connection? connection = Active();
        if (connection is null)
            throw new InvalidOperationException("Not connected.");
        var send = connection.Sends.Enqueue(() => WriteToPort(connection, write, count),
            count, SystemSerialPort.WriteDeadline(count, connection.BaudRate));
        // The queue still enforces a hard deadline even for async callers.
        if (wait)
            connection.Sends.Wait(send);
    }

    void WriteToPort(Connection connection, Action<ISerialPort> write, int count)
    {
        // Checking IsActive under WriteGate means a write queued before Close or a fault is
        // refused instead of reaching the port.
        lock (connection.WriteGate)
        {
            if (!IsActive(connection))
                throw new InvalidOperationException("Not connected.");
            Stopwatch timing = Stopwatch.StartNew();
            try
            {
                write(connection.Port);
                Diagnostics.Record(DiagnosticEvent.SerialWritten, connection.DiagnosticId, count, timing.ElapsedMilliseconds);
            }
            catch (Exception error)
            {
                // A timeout is the same serial-driver failure as immediate IOException.
                if (IsPortError(error))
                    ReportFault(connection, error);
                // Rethrowing lets the queue stop. For port errors ReportFault has already stopped
                // the queue, so its Fail returns without a second report. Other errors reach
                // ReportFault through the queue's failure callback instead.
                throw;
            }
        }
    }

    // Close makes teardown non-reentrant: drain, stop callbacks, then discard.
    internal SerialCloseResult Close()
    {
        Connection? connection;
        lock (operationGate)
        {
            lock (stateGate)
            {
                // After this swap IsActive is false for the old connection, so its Receive,
                // WriteToPort and ReportFault do nothing.
                connection = current;
                current = null;
            }
            SerialCloseResult result = new();
            if (connection is null)
                return result;

            result.HadConnection = true;

            // Cancel queued sends before the capped driver buffer fills; close still drains bytes already accepted.
            result.PendingSendsCancelled = connection.Sends.Stop(null);
            // A timed-out driver close can keep its native serial handle busy. Keep that detail observable
            // so disposal can wait briefly without blocking the UI thread if the driver does not finish.
            cleanupPending = true;
            // Driver teardown runs on its own thread so a hanging Close or Dispose holds Close for
            // at most drainTimeout + 500 ms; with the default 1000 that is 1.5 s.
            Thread worker = new(() =>
            {
                try { CloseDriver(connection, result); }
                catch (Exception error) { result.Error = error; }
                finally { cleanupPending = false; }
            }) { IsBackground = true, Name = "FoxTerm serial cleanup" };
            worker.Start();
            // On timeout a new result is returned because the worker is still writing to the
            // shared one. cleanupPending stays true until it finishes, and Open refuses until
            // then.
            if (!worker.Join(drainTimeout + 500))
                return new SerialCloseResult { HadConnection = true, CleanupPending = true, PendingSendsCancelled = result.PendingSendsCancelled };
            return result;
        }
    }

    /// <summary>
    /// Unsubscribes first so no new receive callbacks start, then waits for the output buffer to
    /// empty, closes, and always attempts Dispose. result.Error keeps the first port error. Errors
    /// of other types still propagate after the finally block.
    /// </summary>
    void CloseDriver(Connection connection, SerialCloseResult result)
    {
        Stopwatch timing = Stopwatch.StartNew();
        try
        {
            connection.Port.DataAvailable -= connection.Handler;
            try
            {
                // Bound teardown so one uncooperative USB/native driver cannot
                // hold the desktop process open forever during exit.
                long start = wait.Milliseconds;
                // Polls every 10 ms through wait; with drainTimeout 1000 that is about 100 polls
                // before DrainTimedOut is set.
                while (connection.Port.IsOpen && connection.Port.BytesToWrite > 0)
                {
                    if (wait.Milliseconds - start >= drainTimeout)
                    {
                        result.DrainTimedOut = true;
                        break;
                    }
                    wait.Pause(10);
                }
            }
            catch (Exception error) when (IsPortError(error))
            {
                result.Error = error;
            }
            try { connection.Port.Close(); }
            catch (Exception error) when (IsPortError(error)) { result.Error ??= error; }
        }
        finally
        {
            try { connection.Port.Dispose(); }
            catch (Exception error) when (IsPortError(error)) { result.Error ??= error; }
            if (result.DrainTimedOut)
                Diagnostics.Record(DiagnosticEvent.SerialDrainTimeout, connection.DiagnosticId, 0, timing.ElapsedMilliseconds);
            // Report only after the IDisposable boundary has completed.
            Diagnostics.Record(DiagnosticEvent.SerialClosed, connection.DiagnosticId, 0, timing.ElapsedMilliseconds, error: result.Error);
        }
    }

    /// <summary>
    /// A faulted connection stays current but is not returned here, so new writes throw "Not
    /// connected." until Close.
    /// </summary>
    Connection? Active() { lock (stateGate) return current is { Faulted: false } ? current : null; }
    bool IsActive(Connection connection) { lock (stateGate) return ReferenceEquals(current, connection) && !connection.Faulted; }
    /// <summary>
    /// The per-connection lock keeps chunks in order. The second IsActive check drops text read
    /// while Close or a fault happened. Handlers run with the lock held, so a slow handler delays
    /// the next chunk.
    /// </summary>
    void Receive(Connection connection)
    {
        lock (connection.ReceiveGate)
        {
            if (!IsActive(connection))
                return; // Discard data that arrived after close or after this connection faulted.
            string text;
            try { text = connection.Port.ReadExisting(); }
            catch (Exception error) when (IsPortError(error))
            {
                ReportFault(connection, error);
                return;
            }
            if (!IsActive(connection) || text.Length == 0)
                return;
            Diagnostics.Record(DiagnosticEvent.SerialReceived, connection.DiagnosticId, text.Length);
            SessionTextReceived?.Invoke(connection.Id, text);
            TextReceived?.Invoke(text);
        }
    }

    /// <summary>
    /// The check-and-set under stateGate gives one report per connection and none after it is
    /// replaced. Stopping the queue last fails its waiting writes with this same error.
    /// </summary>
    void ReportFault(Connection connection, Exception error)
    {
        lock (stateGate)
        {
            if (!ReferenceEquals(current, connection) || connection.Faulted)
                return;
            connection.Faulted = true;
        }

        Action<SerialFault>? faulted = Faulted;
        Diagnostics.Record(DiagnosticEvent.SerialFault, connection.DiagnosticId, error: error);
        faulted?.Invoke(new SerialFault(connection.Id, error, connection.DiagnosticId));
        connection.Sends.Stop(error);
    }

    /// <summary>
    /// Only these exception types are treated as port faults; others propagate to the caller.
    /// </summary>
    static bool IsPortError(Exception error) =>
        error is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException;

    // Transfer protocols need ordered bytes without UI thread render/echo work.
    internal Action<byte[]> CaptureWriter()
    {
        // Binds to the connection current now. After Close or a reopen, this writer's queue is
        // stopped, so calls throw instead of writing to a newer port.
        Connection? connection = Active();
        if (connection is null)
            throw new InvalidOperationException("Not connected.");
        return bytes =>
        {
            byte[] copy = (byte[])bytes.Clone();
            var send = connection.Sends.Enqueue(() => WriteToPort(connection,
                port => port.Write(copy), copy.Length), copy.Length,
                SystemSerialPort.WriteDeadline(copy.Length, connection.BaudRate));
            // Protocol timing needs ordered, synchronous writes.
            connection.Sends.Wait(send);
        };
    }

    /// <summary>
    /// Locking operationGate, which Close re-enters, means an Open on another thread sees disposed
    /// once Close finishes, even if Close throws.
    /// </summary>
    public void Dispose()
    {
        lock (operationGate)
        {
            try { Close(); }
            finally { disposed = true; }
        }
    }

    /// <summary>
    /// Fields are set in Open before the port opens. Faulted is read and written under stateGate.
    /// </summary>
    sealed class Connection
    {
        internal long Id;
        internal ISerialPort Port = null!;
        internal EventHandler Handler = null!;
        internal bool Faulted;
        internal OutboundQueue Sends = null!;
        internal int BaudRate;
        internal readonly Guid DiagnosticId = Guid.NewGuid();
        internal readonly object WriteGate = new();
        internal readonly object ReceiveGate = new();
    }

    /// <summary>
    /// Uses a real clock and sleep; ISerialWait lets the drain timing be replaced.
    /// </summary>
    sealed class SerialWait : ISerialWait
    {
        readonly Stopwatch watch = Stopwatch.StartNew();
        public long Milliseconds => watch.ElapsedMilliseconds;
        public void Pause(int milliseconds) =>
            Thread.Sleep(milliseconds);
    }
}
