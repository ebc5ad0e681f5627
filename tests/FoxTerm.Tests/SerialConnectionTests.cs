/*
 * Runs SerialConnection against a live pseudo-terminal pair. Each test instance starts socat with
 * links Device and Peer in a fresh temporary folder and waits for both links; Dispose kills socat
 * and deletes the folder. The round-trip test writes bytes into Peer and waits for them to arrive
 * as decoded text from SessionTextReceived. It then writes through the connection and reads the
 * same bytes back from Peer before closing. The other tests cover a missing port and how
 * SerialPortSettings is parsed from COMData.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using Xunit;

namespace FoxTerm.Tests;

/// <summary>
/// SerialConnection over the real SystemSerialPort, on one end of a socat pty pair (the serial shim
/// in stubs/serialshim is preloaded by tests/run).
/// </summary>
public sealed class SerialConnectionTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "foxterm-pty-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly Process socat;
    internal readonly string Device, Peer;

    public SerialConnectionTests()
    {
        Device = Path.Combine(folder, "ttyA");
        Peer = Path.Combine(folder, "ttyB");
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Device} pty,raw,echo=0,link={Peer}") { UseShellExecute = false });
        // Polls up to 100 times at 50 ms, about 5 seconds, for both links; the loop gives up
        // without failing, so the constructor completes even if the links never appear.
        for (int i = 0; i < 100 && !(File.Exists(Device) && File.Exists(Peer)); i++)
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        // An InvalidOperationException from Kill is swallowed so that WaitForExit and the folder
        // removal still run.
        try { socat.Kill(); } catch (InvalidOperationException) { }
        socat.WaitForExit(2000);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TextCrossesBothWaysAndCloseReportsTheConnection()
    {
        COMData data = new();
        data.SetConn(COMData.ELEM_NAME_PORT, Device);
        data.SetConn(COMData.ELEM_NAME_BAUD, "115200");
        using SerialConnection serial = new();
        StringBuilder received = new();
        // The handler and the polling check below both lock the builder, so the check never reads
        // it in the middle of an append.
        serial.SessionTextReceived += (id, text) => { lock (received) received.Append(text); };
        serial.Open(SerialPortSettings.From(data));
        Assert.True(serial.IsOpen);

        using FileStream peer = new(Peer, FileMode.Open, FileAccess.ReadWrite);
        // 0xE9 is not ASCII; the expected text shows it arriving as the single character U+00E9,
        // one character for that byte.
        byte[] toDevice = [(byte)'h', (byte)'i', 0xE9, (byte)'\n'];
        peer.Write(toDevice, 0, toDevice.Length);
        peer.Flush();
        Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.ToString() == "hi\u00e9\n"; }, 5000));

        serial.Write(new byte[] { (byte)'o', (byte)'k', 0xFF });
        byte[] buffer = new byte[3];
        int read = 0;
        // Read may return fewer bytes than asked, so the loop advances the offset until all three
        // have arrived. Running it as a task lets Wait put a time limit on a read that could
        // otherwise block forever.
        Task reader = Task.Run(() => { while (read < 3) read += peer.Read(buffer, read, 3 - read); });
        Assert.True(reader.Wait(5000));
        Assert.Equal(new byte[] { (byte)'o', (byte)'k', 0xFF }, buffer);

        // Close reports whether a port was open and any error raised while closing it; here an
        // open port closes without error, and Write afterwards throws.
        SerialCloseResult result = serial.Close();
        Assert.True(result.HadConnection);
        Assert.Null(result.Error);
        Assert.False(serial.IsOpen);
        Assert.Throws<InvalidOperationException>(() => serial.Write("late"));
    }

    [Fact]
    public void MissingPortFailsToOpenAndLeavesNoConnection()
    {
        COMData data = new();
        data.SetConn(COMData.ELEM_NAME_PORT, Path.Combine(folder, "absent"));
        using SerialConnection serial = new();
        Assert.ThrowsAny<Exception>(() => serial.Open(SerialPortSettings.From(data)));
        // A failed Open leaves CurrentId at 0, so Close has no connection to report.
        Assert.Equal(0, serial.CurrentId);
        Assert.False(serial.Close().HadConnection);
    }

    [Fact]
    public void SettingsAreReadFromTheSessionData()
    {
        COMData data = new();
        data.SetConn(COMData.ELEM_NAME_PARITY, "even");
        data.SetConn(COMData.ELEM_NAME_STOP_BITS, "1.5");
        data.SetConn(COMData.ELEM_NAME_HANDSHAKE, "XOnXOff");
        SerialPortSettings settings = SerialPortSettings.From(data);
        // Only parity, stop bits and handshake were set, so a baud of 9600 and 8 data bits are
        // what From supplies when those values are left unset.
        Assert.Equal((9600, Parity.Even, 8, StopBits.OnePointFive, Handshake.XOnXOff),
            (settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits, settings.Handshake));
        // A non-numeric baud makes From throw ArgumentException rather than fall back to the
        // default.
        data.SetConn(COMData.ELEM_NAME_BAUD, "fast");
        Assert.Throws<ArgumentException>(() => SerialPortSettings.From(data));
    }
}
