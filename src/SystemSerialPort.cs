using System.IO.Ports;
using System.Text;

namespace FoxTerm.Services;

/// <summary>
/// ISerialPort over System.IO.Ports.SerialPort. Text is ISO-8859-1, so one char is one byte.
/// Mono's SerialPort never raises DataReceived, so a reader thread watches BytesToRead while the
/// port is open and raises DataAvailable on every runtime.
/// </summary>
internal sealed class SystemSerialPort : ISerialPort
{
    readonly SerialPort port = new() { Encoding = Encoding.Latin1 };
    Thread? watcher;
    volatile bool closing;

    public event EventHandler? DataAvailable;

    public bool IsOpen => port.IsOpen;
    public int BytesToWrite => port.BytesToWrite;

    public void Configure(SerialPortSettings settings)
    {
        port.PortName = settings.PortName;
        port.BaudRate = settings.BaudRate;
        port.Parity = settings.Parity;
        port.DataBits = settings.DataBits;
        port.StopBits = settings.StopBits;
        port.Handshake = settings.Handshake;
    }

    public void Open()
    {
        port.Open();
        closing = false;
        watcher = new Thread(Watch) { IsBackground = true, Name = "FoxTerm serial reader" };
        watcher.Start();
    }

    void Watch()
    {
        while (!closing)
        {
            bool ready;
            try { ready = port.IsOpen && port.BytesToRead > 0; }
            catch (Exception)
            {
                // The next ReadExisting meets the same error and reports it as a fault.
                if (!closing) DataAvailable?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (ready)
                DataAvailable?.Invoke(this, EventArgs.Empty);
            Thread.Sleep(10);
        }
    }

    public void Close()
    {
        closing = true;
        if (watcher != null && watcher != Thread.CurrentThread)
            watcher.Join(1000);
        port.Close();
    }

    public string ReadExisting() => port.ReadExisting();

    public void Write(string text)
    {
        port.WriteTimeout = WriteDeadline(text.Length, port.BaudRate);
        port.Write(text);
    }

    public void Write(byte[] bytes)
    {
        port.WriteTimeout = WriteDeadline(bytes.Length, port.BaudRate);
        port.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Milliseconds allowed for count bytes at baud: twice the time of 11 bits a byte (start,
    /// eight data, parity, stop), and never under one second.
    /// </summary>
    internal static int WriteDeadline(int count, int baud)
    {
        long milliseconds = 2L * count * 11 * 1000 / Math.Max(1, baud);
        return (int)Math.Min(int.MaxValue, Math.Max(1000, milliseconds));
    }

    public void Dispose()
    {
        closing = true;
        port.Dispose();
    }
}
