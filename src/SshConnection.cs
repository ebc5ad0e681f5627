using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace FoxTerm;

/// <summary>
/// One SSH shell session at a time. Every event carries the id of its attempt, so a caller can
/// drop what an earlier attempt raises once a newer one has started.
/// </summary>
internal sealed class SshConnection : IDisposable
{
    readonly Func<ISshSession> factory;
    readonly int timeout;
    readonly object gate = new();
    Attempt? current;
    long latestId;
    bool disposed;
    int columns = 80, rows = 24;

    internal event Action<long>? Connected;
    /// <summary>The error, when there is one, has passed through SafeError.</summary>
    internal event Action<long, Exception?>? Disconnected;
    /// <summary>Received bytes as text, one char per byte (ISO-8859-1), in arrival order.</summary>
    internal event Action<long, string>? SessionTextReceived;

    /// <summary>
    /// A null factory gives SSH.NET sessions. timeoutMs bounds each attempt, without the time its
    /// prompts wait for the user, and each send.
    /// </summary>
    internal SshConnection(Func<ISshSession>? factory, int timeoutMs)
    {
        timeout = timeoutMs > 0 ? timeoutMs : throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        this.factory = factory ?? (() => new SshNetSession());
    }

    /// <summary>The attempt or session in progress; 0 when there is none.</summary>
    internal long CurrentId { get { lock (gate) return current?.Id ?? 0; } }
    /// <summary>The most recent attempt, kept after it ends. Ids start at 1.</summary>
    internal long LatestId { get { lock (gate) return latestId; } }
    internal bool IsOpen { get { lock (gate) return current is { Open: true }; } }

    /// <summary>
    /// Starts an attempt and returns at once; Connected or Disconnected tells how it ends. An
    /// attempt still running is ended first. Both callbacks run on the attempt's own thread with a
    /// token that Close and Dispose cancel: secret only when the password or the key file's
    /// passphrase is needed (null gives up), verify for the server's key before authentication.
    /// </summary>
    internal void Open(SshSettings settings, Func<CancellationToken, string?> secret, Func<SshHostKey, CancellationToken, bool> verify)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(secret);
        ArgumentNullException.ThrowIfNull(verify);
        Attempt attempt, previous;
        lock (gate)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(SshConnection));
            attempt = new Attempt { Id = ++latestId, Session = factory() };
            attempt.Sends = new OutboundQueue(error => End(attempt, error), 1024 * 1024, 256);
            previous = current;
            current = attempt;
        }
        if (previous is not null)
            End(previous, null);
        Diagnostics.Record(DiagnosticEvent.SshOpening, attempt.DiagnosticId);
        new Thread(() => Connect(attempt, settings, secret, verify)) { IsBackground = true, Name = "FoxTerm SSH connect" }.Start();
    }

    void Connect(Attempt attempt, SshSettings settings, Func<CancellationToken, string?> secret, Func<SshHostKey, CancellationToken, bool> verify)
    {
        CancellationToken cancelled = attempt.Cancel.Token;
        try
        {
            string? given = NeedsSecret(settings) ? secret(cancelled) : "";
            cancelled.ThrowIfCancellationRequested();
            if (given is null)
                throw new OperationCanceledException("No SSH password or passphrase was given.");
            attempt.Session.Received += bytes => Receive(attempt, bytes);
            attempt.Session.Closed += error => End(attempt, error);
            // A session that does not connect in time is given up; it is disposed whenever its
            // Connect returns.
            attempt.Deadline = new System.Threading.Timer(_ => End(attempt, new TimeoutException()), null, timeout, Timeout.Infinite);
            attempt.Session.Connect(settings, given, key =>
            {
                attempt.Deadline.Change(Timeout.Infinite, Timeout.Infinite);
                bool trusted = verify(key, cancelled);
                attempt.Deadline.Change(timeout, Timeout.Infinite);
                if (!trusted)
                {
                    attempt.KeyRejected = true;
                    Diagnostics.Record(DiagnosticEvent.SshHostKeyRejected, attempt.DiagnosticId);
                }
                return trusted;
            }, cancelled);
            int width, height;
            lock (gate)
            {
                if (attempt.Ended)
                    return;
                attempt.Deadline.Dispose();
                attempt.Open = true;
                width = columns;
                height = rows;
            }
            // The size set before the session opened; queued so it never overtakes a write.
            attempt.Sends.Enqueue(() => attempt.Session.Resize(width, height), 0, timeout);
            Diagnostics.Record(DiagnosticEvent.SshOpened, attempt.DiagnosticId, 0, attempt.Timing.ElapsedMilliseconds);
            Connected?.Invoke(attempt.Id);
        }
        catch (Exception error)
        {
            End(attempt, attempt.KeyRejected && error is not OperationCanceledException ? new SafeException(
                "The server's SSH host key was not accepted. If it was changed on purpose, use \"Forget saved SSH host key\" and check the new fingerprint.")
                : error);
        }
    }

    /// <summary>
    /// A password always; a key file only when it does not load without a passphrase.
    /// </summary>
    static bool NeedsSecret(SshSettings settings)
    {
        if (settings.Authentication != "PrivateKey")
            return true;
        try { using (new PrivateKeyFile(settings.KeyFile)) return false; }
        catch (SshPassPhraseNullOrEmptyException) { return true; }
    }

    void Receive(Attempt attempt, byte[] bytes)
    {
        lock (gate)
        {
            if (!ReferenceEquals(current, attempt))
                return;
        }
        Diagnostics.Record(DiagnosticEvent.SshReceived, attempt.DiagnosticId, bytes.Length);
        SessionTextReceived?.Invoke(attempt.Id, Encoding.Latin1.GetString(bytes));
    }

    /// <summary>
    /// Ends an attempt once: from Close, a newer Open, a failed connect, a failed send or the
    /// session's own end.
    /// </summary>
    void End(Attempt attempt, Exception? error)
    {
        lock (gate)
        {
            if (attempt.Ended)
                return;
            attempt.Ended = true;
            if (ReferenceEquals(current, attempt))
                current = null;
        }
        attempt.Deadline?.Dispose();
        // Wakes a prompt that waits on the token.
        attempt.Cancel.Cancel();
        attempt.Sends.Stop(error);
        // Disposed on another thread: SSH.NET waits there for its receive thread, which can be
        // waiting for the caller's thread (a host-key prompt on the UI thread).
        ThreadPool.QueueUserWorkItem(_ => { try { attempt.Session.Dispose(); } catch (Exception) { } });
        if (error is not null)
            Diagnostics.Record(DiagnosticEvent.SshFault, attempt.DiagnosticId, error: error);
        Diagnostics.Record(DiagnosticEvent.SshClosed, attempt.DiagnosticId, 0, attempt.Timing.ElapsedMilliseconds);
        Disconnected?.Invoke(attempt.Id, error is null ? null : SafeError(error));
    }

    Attempt Active()
    {
        lock (gate)
            return current is { Open: true } ? current : throw new InvalidOperationException("Not connected.");
    }

    /// <summary>
    /// Sends in order through the session's queue; wait blocks until the bytes are written.
    /// </summary>
    internal void Write(byte[] bytes, bool wait)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        Send(Active(), (byte[])bytes.Clone(), wait);
    }

    /// <summary>
    /// A writer for file transfers, bound to the session open now: after a reconnect it throws
    /// instead of reaching the new session.
    /// </summary>
    internal Action<byte[]> CaptureWriter(bool wait)
    {
        Attempt attempt = Active();
        return bytes => Send(attempt, (byte[])bytes.Clone(), wait);
    }

    void Send(Attempt attempt, byte[] bytes, bool wait)
    {
        var send = attempt.Sends.Enqueue(() =>
        {
            attempt.Session.Write(bytes);
            Diagnostics.Record(DiagnosticEvent.SshWritten, attempt.DiagnosticId, bytes.Length);
        }, bytes.Length, timeout);
        if (wait)
            attempt.Sends.Wait(send);
    }

    /// <summary>
    /// Sends the window change, or keeps the size for the next session. Sizes run from 1 to
    /// 65535; others are an ArgumentOutOfRangeException.
    /// </summary>
    internal void Resize(int columns, int rows)
    {
        if (columns < 1 || columns > 65535)
            throw new ArgumentOutOfRangeException(nameof(columns));
        if (rows < 1 || rows > 65535)
            throw new ArgumentOutOfRangeException(nameof(rows));
        Attempt? attempt;
        lock (gate)
        {
            this.columns = columns;
            this.rows = rows;
            attempt = current is { Open: true } ? current : null;
        }
        // A session that ends meanwhile has a closed queue: its size no longer matters.
        try { attempt?.Sends.Enqueue(() => attempt.Session.Resize(columns, rows), 0, timeout); }
        catch (InvalidOperationException) { }
    }

    internal void Close()
    {
        Attempt? attempt;
        lock (gate)
            attempt = current;
        if (attempt is not null)
            End(attempt, null);
    }

    public void Dispose()
    {
        lock (gate)
            disposed = true;
        Close();
    }

    /// <summary>
    /// An error fit to show and trace: a fixed message for its kind, never the original message,
    /// which can name the host or carry what the server or a library wrote.
    /// </summary>
    internal static Exception SafeError(Exception error)
    {
        if (error is SafeException)
            return error;
        string message = error switch
        {
            SshAuthenticationException => "SSH authentication failed. Check the user name, password or private key.",
            SshPassPhraseNullOrEmptyException => "The SSH private key needs its passphrase.",
            SshOperationTimeoutException or TimeoutException => "The SSH server did not answer in time.",
            OperationCanceledException => "The SSH connection attempt was cancelled.",
            SocketException socket => "The SSH server could not be reached (" + socket.SocketErrorCode + ").",
            SshConnectionException => "The SSH connection was refused or lost.",
            FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException => "The SSH private key file could not be opened.",
            ArgumentException => "The SSH settings are not valid.",
            InvalidOperationException or ObjectDisposedException => "The SSH session is not open.",
            SshException => "The SSH session failed (" + error.GetType().Name + ").",
            _ => "The SSH connection failed (" + error.GetType().Name + ").",
        };
        return new SafeException(message);
    }

    sealed class SafeException(string message) : IOException(message);

    sealed class Attempt
    {
        internal long Id;
        internal ISshSession Session = null!;
        internal OutboundQueue Sends = null!;
        internal readonly CancellationTokenSource Cancel = new();
        internal readonly Stopwatch Timing = Stopwatch.StartNew();
        internal readonly Guid DiagnosticId = Guid.NewGuid();
        internal System.Threading.Timer? Deadline;
        /// <summary>Read and written under the connection's gate.</summary>
        internal bool Open, Ended;
        internal volatile bool KeyRejected;
    }
}
