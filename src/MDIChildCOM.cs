/*
 * Serial-port terminal window that opens a SerialConnection from COMData, passes received text to
 * the base window and sends text and bytes to the port. Each received chunk carries the id of the
 * connection it came from, and it is accepted only while that id equals m_serial.CurrentId. Faults
 * reported by the connection are moved onto the UI thread with BeginInvoke and acted on only if
 * they still belong to the current connection. Writes use WriteAsync on the UI thread and Write
 * elsewhere. Closing logs every problem in the close result, and disposing the window closes the
 * port and then disposes it.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Timers;
using System.Windows.Forms;
using System.Threading;

namespace FoxTerm {
	internal class MDIChildCOM : MDIChild {
		private readonly SerialConnection m_serial;

		public MDIChildCOM(Form parentForm)
			: this(parentForm, new SerialConnection()) {
		}

		COMData m_comData = new COMData();

		internal MDIChildCOM(Form parentForm, SerialConnection serial)
			: base(parentForm) {
			m_serial = serial;
			// The predicate is evaluated against CurrentId, so text that arrives late from a
			// connection that has since been replaced is dropped.
			m_serial.SessionTextReceived += (id, text) => DataReceivedForSession(text, () => m_serial.CurrentId == id);
			m_serial.Faulted += SerialFaulted;
		}

		protected override bool OpenSessionImpl(ConnectionData cd) {
			// The data is stored before the try block, so alias, logging and timestamp lookups use
			// the new settings even when opening fails.
			m_comData = (COMData)cd;
			try {
				m_serial.Open(SerialPortSettings.From(m_comData));
				// The port's actual state is returned rather than true, so an Open that returns
				// without throwing but leaves the port closed still counts as a failure.
				return m_serial.IsOpen;
			}
			catch (Exception ex) {
				Trace(ex);
				LogError(OpenFailureMessage(m_comData.getElement(COMData.ELEM_NAME_PORT), ex), "016");
				return false;
			}
		}

		/// <summary>
		/// The exception type selects the wording. Not-found errors mean the port is absent,
		/// UnauthorizedAccessException means the port is busy or access was denied, and anything
		/// else appends the exception's own message. For example, "COM3" with an
		/// UnauthorizedAccessException yields "Cannot open serial port COM3. It may be in use...".
		/// </summary>
		internal static string OpenFailureMessage(string port, Exception error) {
			if (error is FileNotFoundException || error is DirectoryNotFoundException) {
				return "Serial port " + port + " is not available. Connect the device, check its port in Properties, then choose Connect to retry.";
			}
			if (error is UnauthorizedAccessException) {
				return "Cannot open serial port " + port + ". It may be in use by another application, or access was denied. Close other connections using this port and try again.";
			}
			return "Cannot open serial port " + port + ": " + error.Message;
		}

		protected override bool CloseSessionImpl() {
			// The title is refreshed only when a connection was actually closed, and the return
			// value reports the same fact.
			SerialCloseResult result = CloseSerial();
			if (result.HadConnection) {
				UpdateWindowTitle();
			}
			return result.HadConnection;
		}

		/// <summary>
		/// Each flag in the result is checked on its own, so a single close can log several errors,
		/// for example cancelled sends and also a drain timeout. The result is returned unchanged.
		/// </summary>
		private SerialCloseResult CloseSerial() {
			SerialCloseResult result = m_serial.Close();
			if (result.PendingSendsCancelled > 0) {
				LogError(result.PendingSendsCancelled + " pending sends were cancelled while closing. Delivery of an in-flight send is uncertain.", "Serial Send Cancelled");
			}
			if (result.DrainTimedOut) {
				LogError("Serial output did not drain within one second. The connection was closed; queued bytes may not have been sent.", "Serial Close Timeout");
			}
			if (result.Error != null) {
				LogError(result.Error.Message, "Serial Close Error");
			}
			if (result.CleanupPending) {
				LogError("The serial driver is still closing in the background. Delivery of pending output is uncertain. Reopening is disabled until cleanup completes.", "Serial Driver Busy");
			}
			return result;
		}

		/// <summary>
		/// Checked before marshalling because BeginInvoke needs a live window handle.
		/// </summary>
		private void SerialFaulted(SerialFault fault) {
			if (IsDisposed || Disposing || !IsHandleCreated) {
				return;
			}
			// BeginInvoke can still throw InvalidOperationException if the handle is destroyed
			// after the check above, and that case is ignored.
			try {
				BeginInvoke((MethodInvoker)delegate() {
					// Rechecked on the UI thread because the window may have closed, or a newer
					// connection opened, between the fault and this delegate running. A fault
					// whose id is no longer current is ignored.
					if (!m_serial.IsCurrentFault(fault.ConnectionId) || IsDisposed || Disposing) {
						return;
					}
					// The session is closed first, then the menus are set to not-connected, and
					// then the error is shown with its diagnostic id.
					CloseSession();
					NotConnectedMenuOptionsThreadSafe();
					LogError(fault.Error.Message + "\nDiagnostic connection ID: " + fault.DiagnosticId.ToString("N"), "Serial Connection Error");
				});
			}
			catch (InvalidOperationException) {
			}
		}

		/// <summary>
		/// An empty format gives an empty timestamp. Otherwise the current local time is formatted
		/// with the stored format, so "HH:mm:ss" gives something like "14:05:09".
		/// </summary>
		protected override string getTimestamp() {
			string value = "";

			if (m_comData.getElement(ConnectionData.ATTR_NAME_TIMESTAMP_FORMAT) != "") {
				value = DateTime.Now.ToString(m_comData.getElement(ConnectionData.ATTR_NAME_TIMESTAMP_FORMAT));
			}

			return value;
		}

		/// <summary>
		/// On OK the parent is told the session changed, the old port is closed, and the port is
		/// reopened with the dialog's data. Cancel leaves the connection as it was.
		/// </summary>
		protected override void ConnectionSetup() {
			using ConnectionDlg dlg = new ConnectionDlg(MdiParent.Location.X, MdiParent.Location.Y);
			dlg.Init(m_comData);
			if (dlg.ShowDialog() == DialogResult.OK) {
				((Form1)MdiParent).SessionInvalidated(alias() + " connection properties were changed");
				CloseSession();
				// Load the new connection data and re-open the connection.
				OpenSession(dlg.comData());
			}
		}

		public override string alias() {
			return m_comData.getAlias(ConnectionData.ATTR_NAME_ALIAS);
		}

		/// <summary>
		/// The finally block disposes the port even if CloseSerial or its logging throws.
		/// </summary>
		protected override void ConnectionClose() {
			try {
				CloseSerial();
			} finally {
				m_serial.Dispose();
			}
		}

		/// <summary>
		/// The local echo is written only after ConnectionWrite returns, so a send that throws is
		/// not displayed as sent.
		/// </summary>
		public override void ProbeDevice(string s) {
			try {
				ConnectionWrite(s);
				if (isEcho()) {
					Write(s, WriteContext.eSEND);
				}
			}
			catch (Exception x) {
				Trace(x);
				LogError(x.Message, "017");
			}
		}

		public override void ProbeDevice(byte[] buffer) {
			try {
				ConnectionWrite(buffer);
				if (isEcho()) {
					string text = "";
					// Each byte becomes the char with the same code (0–255), the same mapping as
					// Latin1, so byte 0xE9 shows as 'é'.
					for (int i = 0; i < buffer.Length; i++) {
						text += (char)buffer[i];
					}
					Write(text, WriteContext.eSEND);
				}
			}
			catch (Exception x) {
				Trace(x);
				LogError(x.Message, "017b");
			}
		}

		protected override void RawWrite(string sData) {
			WriteSerialText(sData, true);
		}

		public override void ConnectionWrite(string sText) {
			WriteSerialText(sText, false);
		}

		/// <summary>
		/// Both paths apply the current line-ending flags through SerialTextFormatter. When raw is
		/// true the text is encoded as Latin1, one byte per char; otherwise it goes through the
		/// base class's EncodeOutput.
		/// </summary>
		private void WriteSerialText(string sText, bool raw) {
			CheckInteractiveSend();
			string text = SerialTextFormatter.Format(sText, m_isCRLF, m_isCR, raw);
			if (isRawModeOutput()) {
				ProcessRaw(text, false);
			}
			var bytes = raw ? System.Text.Encoding.Latin1.GetBytes(text) : EncodeOutput(text);
			// On the UI thread with a created handle the bytes go to WriteAsync. Any other thread,
			// or a window without a handle yet, uses Write.
			if (IsHandleCreated && !InvokeRequired) {
				m_serial.WriteAsync(bytes);
			} else {
				m_serial.Write(bytes);
			}
		}

		public override void ConnectionWrite (byte[] buffer) {
			CheckInteractiveSend();
			// The null check comes after CheckInteractiveSend, so that check still runs when the
			// buffer is null.
			if (buffer == null) {
				throw new ArgumentNullException("buffer");
			}
			if (isRawModeOutput()) {
				// Latin1 (ISO-8859-1) maps each byte to exactly one char.
				ProcessRaw(System.Text.Encoding.Latin1.GetString(buffer), false);
			}
			if (IsHandleCreated && !InvokeRequired) {
				m_serial.WriteAsync(buffer);
			} else {
				m_serial.Write(buffer);
			}
		}

		protected override string startupMacro() {
			return m_comData.getElement(ConnectionData.ATTR_NAME_START_UP_MACRO_FILENAME);
		}

		internal override Action<byte[]> CreateTransferWriter() {
			return m_serial.CaptureWriter();
		}

		public override bool startLogging() {
			return startLoggingThreadSafe(m_comData.getElement(ConnectionData.ATTR_NAME_LOG_FILENAME), m_comData.getAlias(ConnectionData.ATTR_NAME_ALIAS));
		}
		public override bool stopLogging() {
			return stopLoggingThreadSafe(m_comData.getAlias(ConnectionData.ATTR_NAME_ALIAS));
		}

		public override void setLogFile(string sFilename) {
			m_comData.SetLog(ConnectionData.ATTR_NAME_LOG_FILENAME, sFilename);
		}

		public override bool isConnectionOpen() {
			// The null guard lets the method answer false instead of throwing.
			return m_serial != null && m_serial.IsOpen;
		}

		public override ConnectionData connectionData() {
			return m_comData;
		}
	}
}
