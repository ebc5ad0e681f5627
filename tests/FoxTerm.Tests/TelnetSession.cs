using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace FoxTerm.Tests;

/// <summary>
/// A Telnet session window (MDIChildTelnet in an MDI parent) connected to a peer on 127.0.0.1
/// that the test plays. The test thread is the UI thread, so waits pump its messages.
/// </summary>
sealed class TelnetSession : IDisposable
{
    internal readonly Form Parent = new() { IsMdiContainer = true };
    internal readonly MDIChildTelnet Child;
    internal readonly TcpListener Listener = new(IPAddress.Loopback, 0);
    internal readonly TelnetData Data = new();
    TcpClient peer;
    string received = "";

    internal TelnetSession(string alias = "peer", string log = "")
    {
        Listener.Start();
        Data.SetConn(TelnetData.ELEM_NAME_IP_ADDRESS, "127.0.0.1");
        Data.SetConn(TelnetData.ELEM_NAME_PORT, ((IPEndPoint)Listener.LocalEndpoint).Port.ToString());
        Data.SetAlias(ConnectionData.ATTR_NAME_ALIAS, alias);
        Data.SetLog(ConnectionData.ATTR_NAME_LOG_FILENAME, log);
        Parent.Show();
        Child = new MDIChildTelnet(Parent);
        Child.Show();
        Child.OpenSession(Data);
        Accept();
    }

    /// <summary>The window's macro engine, the one its Run Macro menu plays on.</summary>
    internal MacroEngine Macro => (MacroEngine)typeof(MDIChild).GetField("macro", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Child);

    internal void Accept()
    {
        peer = Listener.AcceptTcpClient();
        Until(() => Child.isConnectionOpen());
    }

    internal void Hangup()
    {
        peer.Close();
        Until(() => !Child.isConnectionOpen());
    }

    internal static void Until(Func<bool> condition, int milliseconds = 10000)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(5); }
        Assert.True(condition());
    }

    readonly List<string> files = new();

    internal string MacroFile(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ftm");
        File.WriteAllText(path, text);
        files.Add(path);
        return path;
    }

    internal void Send(string text) => peer.GetStream().Write(Encoding.GetEncoding(28591).GetBytes(text), 0, text.Length);

    /// <summary>Pumps for the given time and returns what the session sent meanwhile (kept for Expect).</summary>
    internal string Quiet(int milliseconds)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < milliseconds) { Read(); Application.DoEvents(); Thread.Sleep(5); }
        return received;
    }

    /// <summary>Waits until the session has sent text, and drops everything up to its end.</summary>
    internal void Expect(string text)
    {
        Until(() => { Read(); return received.Contains(text); });
        received = received.Substring(received.IndexOf(text) + text.Length);
    }

    void Read()
    {
        var stream = peer.GetStream();
        byte[] buffer = new byte[4096];
        while (stream.DataAvailable) received += Encoding.GetEncoding(28591).GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
    }

    public void Dispose()
    {
        Parent.Close();
        Parent.Dispose();
        peer?.Close();
        Listener.Stop();
        files.ForEach(File.Delete);
    }
}
