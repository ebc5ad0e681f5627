using System.Globalization;
using System.IO.Ports;

namespace FoxTerm;

/// <summary>
/// The line settings of one serial session, read from its COMData.
/// </summary>
internal sealed class SerialPortSettings
{
    internal string PortName = "";
    internal int BaudRate = 9600;
    internal Parity Parity = Parity.None;
    internal int DataBits = 8;
    internal StopBits StopBits = StopBits.One;
    internal Handshake Handshake = Handshake.None;

    /// <summary>
    /// Names are matched without regard to case ("none", "Even", "XOnXOff"); stop bits are "1",
    /// "1.5" or "2". A value that does not parse is an ArgumentException naming the setting.
    /// </summary>
    internal static SerialPortSettings From(COMData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new SerialPortSettings
        {
            PortName = data.getElement(COMData.ELEM_NAME_PORT),
            BaudRate = Number(data, COMData.ELEM_NAME_BAUD),
            Parity = Named<Parity>(data, COMData.ELEM_NAME_PARITY),
            DataBits = Number(data, COMData.ELEM_NAME_DATA_BITS),
            StopBits = data.getElement(COMData.ELEM_NAME_STOP_BITS) switch
            {
                "1" => StopBits.One,
                "1.5" => StopBits.OnePointFive,
                "2" => StopBits.Two,
                _ => Named<StopBits>(data, COMData.ELEM_NAME_STOP_BITS)
            },
            Handshake = Named<Handshake>(data, COMData.ELEM_NAME_HANDSHAKE)
        };
    }

    static int Number(COMData data, string name)
    {
        string text = data.getElement(name);
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value <= 0)
            throw new ArgumentException("Serial setting " + name + " is not valid: \"" + text + "\".");
        return value;
    }

    static T Named<T>(COMData data, string name) where T : struct
    {
        string text = data.getElement(name);
        if (int.TryParse(text, out _) || !Enum.TryParse(text, true, out T value))
            throw new ArgumentException("Serial setting " + name + " is not valid: \"" + text + "\".");
        return value;
    }
}

/// <summary>
/// The first fault of one serial connection, as raised by SerialConnection.Faulted.
/// </summary>
internal sealed class SerialFault(long connectionId, Exception error, Guid diagnosticId)
{
    internal long ConnectionId { get; } = connectionId;
    internal Exception Error { get; } = error;
    internal Guid DiagnosticId { get; } = diagnosticId;
}

/// <summary>
/// What SerialConnection.Close found and did.
/// </summary>
internal sealed class SerialCloseResult
{
    internal bool HadConnection;
    internal int PendingSendsCancelled;
    internal bool DrainTimedOut;
    internal Exception? Error;
    internal bool CleanupPending;
}
