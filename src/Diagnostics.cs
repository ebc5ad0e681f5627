/*
 * Declares diagnostic levels, numbered diagnostic event codes, and the interfaces through which
 * the program reaches record storage, serial ports, sockets, timing, SSH sessions and scheduled
 * callbacks. The event enum groups codes for application, serial, macro and SSH activity. The
 * interfaces only describe members, so the types that implement them decide the actual behaviour.
 */
using System;
using System.Threading;

namespace FoxTerm
{
    enum DiagnosticLevel
    {
        Off = 0,
        Enabled = 1
    }

    /// <summary>
    /// Every member has an explicit value, so reordering or inserting members does not renumber the
    /// existing ones.
    /// </summary>
    enum DiagnosticEvent
    {
        ApplicationStarted = 0,
        ApplicationStopped = 1,
        ApplicationFailure = 2,
        LegacyFailure = 3,
        LegacyTrace = 4,
        SerialOpening = 5,
        SerialOpened = 6,
        SerialOpenFailed = 7,
        SerialClosed = 8,
        SerialFault = 9,
        SerialDrainTimeout = 10,
        SerialReceived = 11,
        SerialWritten = 12,
        EventsDropped = 13,
        DiagnosticsExported = 14,
        MacroStarted = 15,
        MacroStep = 16,
        MacroFailed = 17,
        MacroFinished = 18,
        MacroWaiting = 19,
        MacroPaused = 20,
        MacroCompleted = 21,
        MacroStopped = 22,
        MacroAborted = 23,
        SshOpening = 24,
        SshOpened = 25,
        SshClosed = 26,
        SshFault = 27,
        SshHostKeyRejected = 28,
        SshReceived = 29,
        SshWritten = 30
    }

    interface IDiagnosticStore
    {
        string DirectoryPath { get; }
        /// <summary>
        /// A record is passed as raw bytes, and its encoding is left to the caller.
        /// </summary>
        void Append(byte[] record);
        /// <summary>
        /// Returns stored contents as name and byte-array pairs.
        /// </summary>
        System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, byte[]>> Snapshot();
    }

    interface IDiagnosticBatchStore : IDiagnosticStore
    {
        /// <summary>
        /// Lets a caller hand over several records in one call instead of one `Append` per record.
        /// </summary>
        void AppendBatch(System.Collections.Generic.IList<byte[]> records);
    }

    interface ISerialPort : IDisposable
    {
        bool IsOpen { get; }
        int BytesToWrite { get; }
        /// <summary>
        /// Raised when incoming data can be read with `ReadExisting`, which returns it as a string.
        /// </summary>
        event EventHandler DataAvailable;
        void Configure(SerialPortSettings settings);
        void Open();
        void Close();
        string ReadExisting();
        void Write(string text);
        void Write(byte[] bytes);
    }

    interface INetworkSocket
    {
        void Connect(string host, int port, int timeout);
        int Receive(byte[] buffer);
        /// <summary>
        /// The return value is the count actually sent, which may be smaller than `count`.
        /// </summary>
        int Send(byte[] bytes, int offset, int count);
        void Close();
    }

    interface IMacroClock
    {
        long Milliseconds { get; }
        /// <summary>
        /// Waits up to the given milliseconds or until the handle is signalled.
        /// </summary>
        void Wait(WaitHandle signal, int milliseconds);
    }

    interface ISerialWait
    {
        long Milliseconds { get; }
        void Pause(int milliseconds);
    }

    interface ISshSession : IDisposable
    {
        event Action<byte[]> Received;
        event Action<Exception> Closed;
        /// <summary>
        /// The `verify` callback accepts or rejects the server host key, and the token lets a
        /// caller abandon the connection attempt.
        /// </summary>
        void Connect(SshSettings settings, string secret,
            Func<SshHostKey, bool> verify, System.Threading.CancellationToken cancelled);
        void Write(byte[] bytes);
        void Resize(int columns, int rows);
    }

    interface ILogSchedule : IDisposable
    {
        /// <summary>
        /// Schedules `callback` to run after `delay`; `Cancel` withdraws it.
        /// </summary>
        void Arm(TimeSpan delay, Action callback);
        void Cancel();
    }
}
