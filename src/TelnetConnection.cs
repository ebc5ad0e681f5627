using System.Text;

namespace FoxTerm;

/// <summary>
/// Owns one Telnet (or raw TCP) socket at a time. Every Open gets a new id, so events of a
/// replaced or closed connection are recognisable and dropped by the window.
/// </summary>
internal sealed class TelnetConnection : IDisposable
{
    const int ConnectTimeout = 10000;
    // Longer than the socket's own 5 s send timeout, so the socket's error is usually the one
    // reported.
    const int SendDeadline = 10000;
    /// <summary>
    /// Lock order is always operationGate then stateGate. operationGate serializes Open, Close
    /// and Dispose; stateGate guards current, latestId and each connection's flags.
    /// </summary>
    readonly object operationGate = new();
    readonly object stateGate = new();
    Connection? current;
    long latestId;
    bool disposed;
    string terminalName = "UNKNOWN";
    int columns = 80, rows = 24;

    /// <summary>Received text, one char per byte (ISO-8859-1), in receive order.</summary>
    internal event Action<long, string>? SessionTextReceived;
    internal event Action<long>? Connected;
    /// <summary>
    /// Raised once when the peer closes (null error) or the link fails. Never raised for a
    /// connection closed or replaced locally.
    /// </summary>
    internal event Action<long, Exception?>? Disconnected;

    /// <summary>When set before Open, the next connection bypasses Telnet negotiation.</summary>
    internal bool RawSocket { get; set; }

    /// <summary>The id of the connection not yet closed locally; 0 when there is none.</summary>
    internal long CurrentId { get { lock (stateGate) return current?.Id ?? 0; } }

    /// <summary>The id handed out by the latest Open.</summary>
    internal long LatestId { get { lock (stateGate) return latestId; } }

    internal bool IsOpen { get { lock (stateGate) return current is { Established: true, Faulted: false }; } }

    internal void SetTerminal(string name, int columns, int rows)
    {
        Connection? connection;
        lock (stateGate)
        {
            terminalName = name;
            this.columns = columns;
            this.rows = rows;
            connection = current is { Faulted: false } ? current : null;
        }
        // The parser sends the new size only once WILL NAWS is agreed.
        connection?.Parser.SetTerminal(name, columns, rows, reply => Enqueue(connection, reply, false));
    }

    /// <summary>
    /// Replaces any earlier connection and connects on a background thread. The result arrives as
    /// Connected(id) or Disconnected(id, error).
    /// </summary>
    internal void Open(string host, int port)
    {
        lock (operationGate)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(TelnetConnection));
            Close();
            Connection connection = new() { Socket = new NetworkSocket(), Raw = RawSocket };
            // The callback captures this connection, so a late queue failure of a replaced
            // connection is dropped by Fail.
            connection.Sends = new OutboundQueue(error => Fail(connection, error), 1024 * 1024, 256);
            lock (stateGate)
            {
                connection.Id = ++latestId;
                connection.Parser.SetTerminal(terminalName, columns, rows, _ => { });
                current = connection;
            }
            new Thread(() => Run(connection, host, port)) { IsBackground = true, Name = "FoxTerm Telnet receive" }.Start();
        }
    }

    void Run(Connection connection, string host, int port)
    {
        try
        {
            connection.Socket.Connect(host, port, ConnectTimeout);
            lock (stateGate)
            {
                // Closed or replaced while connecting: the socket is already closed.
                if (!ReferenceEquals(current, connection) || connection.Faulted)
                    return;
                connection.Established = true;
            }
            Connected?.Invoke(connection.Id);
            byte[] buffer = new byte[8192];
            while (true)
            {
                int count = connection.Socket.Receive(buffer);
                if (count == 0)
                {
                    Fail(connection, null);
                    return;
                }
                byte[] data = connection.Raw ? buffer.Take(count).ToArray()
                    : connection.Parser.Feed(buffer, count, reply => Enqueue(connection, reply, false));
                if (data.Length > 0 && IsActive(connection))
                    SessionTextReceived?.Invoke(connection.Id, Encoding.Latin1.GetString(data));
            }
        }
        catch (Exception error)
        {
            Fail(connection, error);
        }
    }

    /// <summary>Sends text bytes; in Telnet mode each 255 byte is doubled.</summary>
    internal void Write(byte[] bytes, bool wait)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        Connection connection = Active();
        Enqueue(connection, connection.Raw ? (byte[])bytes.Clone() : TelnetParser.Escape(bytes), wait);
    }

    /// <summary>Sends bytes unescaped, such as the keep-alive IAC NOP.</summary>
    internal void SendControl(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        Enqueue(Active(), (byte[])bytes.Clone(), true);
    }

    /// <summary>
    /// Ordered synchronous writes for file transfers, bound to the current connection: after a
    /// reconnect its writes fail instead of reaching the new socket.
    /// </summary>
    internal Action<byte[]> CaptureWriter()
    {
        Connection connection = Active();
        return bytes => Enqueue(connection, connection.Raw ? (byte[])bytes.Clone() : TelnetParser.Escape(bytes), true);
    }

    void Enqueue(Connection connection, byte[] bytes, bool wait)
    {
        var send = connection.Sends.Enqueue(() =>
        {
            // Re-checked so a send queued before a close or fault never reaches the socket.
            if (!IsActive(connection))
                throw new InvalidOperationException("Not connected.");
            for (int offset = 0; offset < bytes.Length;)
                offset += connection.Socket.Send(bytes, offset, bytes.Length - offset);
        }, bytes.Length, SendDeadline);
        if (wait)
            connection.Sends.Wait(send);
    }

    /// <summary>Closes the current connection without raising Disconnected.</summary>
    internal void Close()
    {
        lock (operationGate)
        {
            Connection? connection;
            lock (stateGate)
            {
                connection = current;
                current = null;
            }
            if (connection is null)
                return;
            connection.Sends.Stop(null);
            // Ends a pending connect or receive; the receive thread then sees it is no longer current.
            connection.Socket.Close();
        }
    }

    public void Dispose()
    {
        lock (operationGate)
        {
            try { Close(); }
            finally { disposed = true; }
        }
    }

    Connection Active()
    {
        lock (stateGate)
            return current is { Established: true, Faulted: false } ? current : throw new InvalidOperationException("Not connected.");
    }

    bool IsActive(Connection connection) { lock (stateGate) return ReferenceEquals(current, connection) && !connection.Faulted; }

    void Fail(Connection connection, Exception? error)
    {
        lock (stateGate)
        {
            // Only the first failure of the current connection is reported.
            if (!ReferenceEquals(current, connection) || connection.Faulted)
                return;
            connection.Faulted = true;
        }
        connection.Sends.Stop(error ?? new IOException("Remote host closed the connection."));
        try { connection.Socket.Close(); }
        catch (Exception) { }
        Disconnected?.Invoke(connection.Id, error);
    }

    sealed class Connection
    {
        internal long Id;
        internal INetworkSocket Socket = null!;
        internal OutboundQueue Sends = null!;
        internal readonly TelnetParser Parser = new();
        internal bool Raw;
        /// <summary>Read and written only under stateGate.</summary>
        internal bool Established, Faulted;
    }
}
