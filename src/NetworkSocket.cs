using System.Net.Sockets;
using FoxTerm.Services;

namespace FoxTerm;

/// <summary>Blocking TCP connection wrapper usable from its receive thread.</summary>
internal sealed class NetworkSocket : INetworkSocket
{
    readonly Socket socket = new(SocketType.Stream, ProtocolType.Tcp);

    public void Connect(string host, int port, int timeout)
    {
        socket.NoDelay = true;
        // Bounds a blocking Send to 5 s.
        socket.SendTimeout = 5000;
        // Close returns without waiting for unsent data.
        socket.LingerState = new LingerOption(false, 0);
        // Connect with a finite timeout — a blackholed host with no
        // RST/ICMP otherwise parks in the native connect stack.
        IAsyncResult pending = socket.BeginConnect(host, port, null, null);
        using (WaitHandle wait = pending.AsyncWaitHandle)
        {
            if (!wait.WaitOne(timeout, false))
            {
                // Closing aborts the pending connect, which leaves this instance unusable
                // afterwards.
                socket.Close();
                throw new TimeoutException("Connection attempt timed out.");
            }
            // Throws connection errors such as a refused connection.
            socket.EndConnect(pending);
        }
    }

    /// <summary>
    /// Returns 0 when the peer shuts down the connection.
    /// </summary>
    public int Receive(byte[] buffer) => socket.Receive(buffer);
    public int Send(byte[] bytes, int offset, int count) => socket.Send(bytes, offset, count, SocketFlags.None);
    public void Close() => socket.Close();
}
