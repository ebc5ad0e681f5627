/*
 * Tests TelnetConnection against a TcpListener on the loopback address that plays the remote host,
 * and tests OutboundQueue alone. Each connection test registers handlers that push into a
 * BlockingCollection, so it can wait for Connected, SessionTextReceived and Disconnected with a
 * timeout instead of hanging. It reads what the connection sends with an exact-count helper.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FoxTerm.Tests;

public class TelnetConnectionTests
{
    /// <summary>
    /// Loops because one NetworkStream.Read may return fewer bytes than asked; a return of 0 means
    /// the peer closed, so it throws rather than looping forever.
    /// </summary>
    static byte[] Read(NetworkStream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            int read = stream.Read(buffer, done, count - done);
            if (read == 0) throw new EndOfStreamException();
            done += read;
        }
        return buffer;
    }

    [Fact]
    public void NegotiatesExchangesTextAndSeesRemoteClose()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var connection = new TelnetConnection();
        var events = new BlockingCollection<string>();
        connection.Connected += id => events.Add("connected " + id);
        connection.SessionTextReceived += (id, text) => events.Add(text);
        connection.Disconnected += (id, error) => events.Add("disconnected " + id + " " + (error == null));
        connection.SetTerminal("xterm-256color", 80, 24);
        connection.Open("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var peer = listener.AcceptTcpClient();
        // Only one client is needed, so the listener stops after the first accept.
        listener.Stop();
        var stream = peer.GetStream();
        // A read that gets nothing fails after 5 seconds instead of blocking the test run.
        stream.ReadTimeout = 5000;
        Assert.True(events.TryTake(out string connected, 5000));
        Assert.Equal("connected " + connection.LatestId, connected);
        Assert.True(connection.IsOpen);

        // DO NAWS, WILL ECHO, then text with a byte above 127.
        stream.Write(new byte[] { 255, 253, 31, 255, 251, 1, (byte)'h', 0xE9 }, 0, 8);
        // The reply is Telnet IAC WILL NAWS, a NAWS subnegotiation carrying the width and height
        // given to SetTerminal as two-byte big-endian values (0,80 and 0,24), and IAC DO ECHO.
        Assert.Equal(new byte[] { 255, 251, 31, 255, 250, 31, 0, 80, 0, 24, 255, 240, 255, 253, 1 }, Read(stream, 15));
        Assert.True(events.TryTake(out string text, 5000));
        // The byte 0xE9 arrives as the single character U+00E9, so each received byte maps to one
        // character.
        Assert.Equal("h\u00e9", text);

        connection.Write(new byte[] { (byte)'A', 255 }, true);
        // With this flag, the data byte 255 goes out doubled, as Telnet escapes IAC.
        Assert.Equal(new byte[] { (byte)'A', 255, 255 }, Read(stream, 3));

        peer.Close();
        Assert.True(events.TryTake(out string closed, 5000));
        // A remote close raises Disconnected with a null error, so the text ends in "True".
        Assert.Equal("disconnected " + connection.LatestId + " True", closed);
        Assert.False(connection.IsOpen);
    }

    [Fact]
    public void RefusedConnectReportsErrorAndLocalCloseStaysSilent()
    {
        // Starting and stopping a listener yields a port that nothing listens on, so the connect
        // is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var connection = new TelnetConnection();
        var errors = new BlockingCollection<Exception>();
        connection.Disconnected += (id, error) => errors.Add(error);
        connection.Open("127.0.0.1", port);
        Assert.True(errors.TryTake(out Exception error, 15000));
        Assert.NotNull(error);
        // After the failed open, Write throws instead of sending.
        Assert.Throws<InvalidOperationException>(() => connection.Write(new byte[] { 1 }, true));

        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        connection.Open("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var peer = listener.AcceptTcpClient();
        listener.Stop();
        // A local Close resets CurrentId to 0 and, unlike the refused connect, raises no
        // Disconnected within 500 ms.
        connection.Close();
        Assert.Equal(0, connection.CurrentId);
        Assert.False(errors.TryTake(out _, 500));
    }

    [Fact]
    public void SendThatFailsAfterItsDeadlineFailsTheQueueOnce()
    {
        int failures = 0;
        var queue = new OutboundQueue(_ => Interlocked.Increment(ref failures), 1024, 4);
        // The send runs for 300 ms and then throws, so Wait gives up with TimeoutException first;
        // the sleep lets the late IOException reach the failure callback, which must run exactly
        // once.
        var send = queue.Enqueue(() => { Thread.Sleep(300); throw new IOException("late"); }, 1, 50);
        Assert.Throws<TimeoutException>(() => queue.Wait(send));
        Thread.Sleep(600);
        Assert.Equal(1, failures);
    }
}
