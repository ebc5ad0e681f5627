/*
 * Telnet terminal window built on TelnetConnection. It opens a host and port from TelnetData,
 * passes received text to the base window, sends text and bytes, and keeps the link alive with a
 * one-shot timer. Connection events carry an id and are moved to the UI thread through Post.
 * Connected acts only when its id is both the latest and the current one, and Disconnected acts
 * only when its id is the latest. Every received chunk restarts the keep-alive countdown, and
 * every keep-alive send re-arms it, so the keep-alive command goes out after each full interval
 * with no incoming data. OpenSessionImpl itself returns false, and the Connected handler is what
 * turns the connected menus on.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using FoxTerm.Services;

namespace FoxTerm {
	internal class MDIChildTelnet : MDIChild {
		private readonly TelnetConnection connection;
		/// <summary>
		/// AutoReset is set to false below, so each Start fires at most once, and StartKeepAlive
		/// re-arms the timer.
		/// </summary>
		private readonly System.Timers.Timer keepAlive = new System.Timers.Timer();

		public MDIChildTelnet(Form parent)
			: this(parent, new TelnetConnection()) {
		}

		TelnetData data = new TelnetData();
		/// <summary>
		/// Keep-alive period in milliseconds, where 0 disables the timer.
		/// </summary>
		private int interval;
		/// <summary>
		/// Keep-alive text after the [NOP], \n and \r substitutions.
		/// </summary>
		private string keepAliveCommand = "";

		internal MDIChildTelnet(Form parent, TelnetConnection connection)
			: base(parent) {
			this.connection = connection;
			// Incoming data restarts the keep-alive countdown before the text is checked against
			// CurrentId.
			connection.SessionTextReceived += (id, text) => {
				StartKeepAlive();
				DataReceivedForSession(text, () => connection.CurrentId == id);
			};
			// A late Connected event from an attempt that has since been superseded fails the id
			// checks and does nothing.
			connection.Connected += id => Post(() => {
				if (id == connection.LatestId && connection.CurrentId == id) {
					ConnectedMenuOptionsThreadSafe();
					StartKeepAlive();
				}
			});
			// A null error means the remote side closed the connection without a fault, and it is
			// logged as information rather than as an error.
			connection.Disconnected += (id, error) => Post(() => {
				if (id != connection.LatestId) {
					return;
				}
				keepAlive.Stop();
				NotConnectedMenuOptionsThreadSafe();
				if (error != null) {
					Trace(error);
					LogError(error.Message, "Telnet Connection Error");
				} else {
					LogInfo("Remote host closed the connection.");
				}
			});
			keepAlive.AutoReset = false;
			keepAlive.Elapsed += delegate { SendKeepAlive(); };
			// The XMODEM item, its separator and its cancel item are disabled or taken off this
			// window's context menu.
			xmodem128ByteCRC16ToolStripMenuItem.Enabled = false;
			contextMenuStrip1.Items.Remove(xmodem128ByteCRC16ToolStripMenuItem);
			contextMenuStrip1.Items.Remove(xmodemToolStripSeparator);
			contextMenuStrip1.Items.Remove(cancelXmodemTransferToolStripMenuItem);
		}

		/// <summary>
		/// Queues the action on the UI thread. It is skipped when the window is disposed or has no
		/// handle, and an InvalidOperationException from a handle destroyed in between is
		/// swallowed.
		/// </summary>
		private void Post(MethodInvoker action) {
			try {
				if (!IsDisposed && IsHandleCreated) {
					BeginInvoke(action);
				}
			} catch (InvalidOperationException) {
			}
		}

		protected override bool OpenSessionImpl(ConnectionData cd) {
			// The data is stored before the try block, so alias and logging lookups see the new
			// settings even if parsing below fails.
			data = (TelnetData)cd;		// Copy the data across, so we can construct the connection.
			try {
				// A bad number or an out-of-range value ends up in the catch block and nothing is
				// opened. The maximum, 10080 × 60000, is 604,800,000 ms, which still fits in an
				// int, while 5 minutes becomes 300000 ms.
				int minutes = int.Parse(data.getElement(TelnetData.ATTR_NAME_KEEP_ALIVE));
				if (minutes < 0 || minutes > 10080) throw new ArgumentOutOfRangeException("KeepAlive", "Keep alive must be 0 to 10080 minutes.");
				interval = minutes * 60000;
				// "[NOP]" becomes the two chars 255 and 241, then a literal backslash-n becomes LF
				// and a literal backslash-r becomes CR. For example, the typed text "ping\r\n"
				// yields "ping" followed by CR and LF.
				keepAliveCommand = Regex.Replace(data.getElement(TelnetData.ATTR_NAME_KEEP_ALIVE_CMD), "\\[NOP\\]", "\u00ff\u00f1");//IAC (255) NOP(241)
				keepAliveCommand = Regex.Replace(keepAliveCommand, "[\\\\]n", "\n");					//Convert \n to Line Feed
				keepAliveCommand = Regex.Replace(keepAliveCommand, "[\\\\]r", "\r");					//Convert \r to Carriage Return
				connection.RawSocket = isRawMode();
				// The terminal starts at 80×24, and TerminalSizeChanged later sends the real size.
				connection.SetTerminal(TerminalName, 80, 24);
				connection.Open(data.getElement(TelnetData.ELEM_NAME_IP_ADDRESS), int.Parse(data.getElement(TelnetData.ELEM_NAME_PORT)));
			}
			catch (Exception ex) {
				Trace(ex);
				LogError(ex.Message, "Telnet Open Error");
			}
			// This is reached whether or not Open succeeded, and the Connected handler updates the
			// menus for a successful connection.
			return false;
		}

		protected override bool CloseSessionImpl() {
			// The timer is stopped first, and true is returned whether or not a connection was
			// open.
			keepAlive.Stop();
			connection.Close();
			return true;
		}

		protected override void ConnectionClose() {
			keepAlive.Dispose();
			connection.Dispose();
		}

		public override bool isConnectionOpen() {
			return connection != null && connection.IsOpen;
		}

		public override string alias() {
			return data.getAlias(ConnectionData.ATTR_NAME_ALIAS);
		}

		public override ConnectionData connectionData() {
			return data;
		}

		public override void setLogFile(string filename) {
			data.SetLog(ConnectionData.ATTR_NAME_LOG_FILENAME, filename);
		}

		public override bool startLogging() {
			return startLoggingThreadSafe(data.getElement(ConnectionData.ATTR_NAME_LOG_FILENAME), alias());
		}
		public override bool stopLogging() {
			return stopLoggingThreadSafe(alias());
		}

		protected override string startupMacro() {
			return data.getElement(ConnectionData.ATTR_NAME_START_UP_MACRO_FILENAME);
		}

		protected override string getTimestamp() {
			string timestampFormat = data.getElement(ConnectionData.ATTR_NAME_TIMESTAMP_FORMAT);
			return timestampFormat.Length > 0 ? DateTime.Now.ToString(timestampFormat) : "";
		}

		public override void ConnectionWrite(string text) {
			// The first set flag wins: CRLF, then CR, then CR NUL. With none set, LF is left as
			// is. For example, "ls\n" with only m_isTelnet set becomes "ls\r\0".
			if (m_isCRLF) {
				text = text.Replace("\n", "\r\n");
			} else if (m_isCR) {
				text = text.Replace("\n", "\r");
			} else if (m_isTelnet) {
				text = text.Replace("\n", "\r\0");
			}
			ConnectionWrite(EncodeOutput(text));
		}

		public override void ConnectionWrite(byte[] bytes) {
			CheckInteractiveSend();
			if (isRawModeOutput()) {
				ProcessRaw(System.Text.Encoding.Latin1.GetString(bytes), false);
			}
			// The flag passed is true when the call comes from outside the UI thread or before the
			// window handle exists.
			connection.Write(bytes, !IsHandleCreated || InvokeRequired);
		}

		protected override void RawWrite(string text) {
			ConnectionWrite(System.Text.Encoding.Latin1.GetBytes(text));
		}

		internal override Action<byte[]> CreateTransferWriter() {
			return connection.CaptureWriter();
		}

		/// <summary>The terminal type told to the host: none ("UNKNOWN") unless the output format is terminal.</summary>
		private string TerminalName => data.getElement(ConnectionData.ATTR_NAME_OUTPUT_FORMAT) == "terminalFormat" ? "xterm-256color" : "UNKNOWN";

		/// <summary>
		/// An InvalidOperationException from SetTerminal is ignored, and the new size then does not
		/// reach the host.
		/// </summary>
		protected override void TerminalSizeChanged(int columns, int rows) {
			try {
				connection.SetTerminal(TerminalName, columns, rows);
			} catch (System.InvalidOperationException) {
			}
		}

		public override void ProbeDevice(string text) {
			try {
				ConnectionWrite(text);
				// The echo is shown only after the send returns without throwing.
				if (isEcho()) {
					Write(text, WriteContext.eSEND);
				}
			} catch (Exception exception) {
				Trace(exception);
				LogError(exception.Message, "Telnet Send Error");
			}
		}

		public override void ProbeDevice(byte[] bytes) {
			try {
				ConnectionWrite(bytes);
				if (isEcho()) {
					Write(System.Text.Encoding.Latin1.GetString(bytes), WriteContext.eSEND);
				}
			} catch (Exception exception) {
				Trace(exception);
				LogError(exception.Message, "Telnet Send Error");
			}
		}

		protected override void ConnectionSetup() {
			using (TelnetDlg telnetDlg = new TelnetDlg(MdiParent.Location.X, MdiParent.Location.Y)) {
				telnetDlg.Init(data);
				if (telnetDlg.ShowDialog() == DialogResult.OK) {
					((Form1)MdiParent).SessionInvalidated(alias() + " connection properties were changed");
					CloseSession();
					OpenSession(telnetDlg.telnetData());
				}
			}
		}

		// Start/Restart the keep alive timer.
		private void StartKeepAlive() {
			// Stop, set Interval, then Start restarts a full countdown. Nothing happens when the
			// interval is 0 or the connection is closed.
			try {
				if (interval > 0 && connection.IsOpen) {
					keepAlive.Stop();
					keepAlive.Interval = interval;
					keepAlive.Start();
				}
			}
			catch (ObjectDisposedException) {
				// Can occur while the form is disposing.
			}
		}

		/// <summary>
		/// The keep alive timer timed out, so we'll do our stuff.
		/// </summary>
		private void SendKeepAlive() {
			// The timer runs this on a worker thread, not the UI thread.
			try {
				if (!connection.IsOpen) {
					return;
				}
				// Only a command that was exactly "[NOP]" matches here, and it is sent as protocol
				// control bytes instead of going through ConnectionWrite's newline translation and
				// encoding. Any other command is sent as ordinary text.
				if (keepAliveCommand == "\u00ff\u00f1") {
					connection.SendControl(new byte[] {(byte)Tc.IAC, (byte)Tc.NOP});
				} else {
					ConnectionWrite(keepAliveCommand);
				}
				// Re-arming here makes the keep-alive repeat every interval while the connection
				// stays idle.
				StartKeepAlive();
			} catch (Exception error) {
				Trace(error);
				// Errors are logged through Post because this code is off the UI thread.
				Post(delegate { LogError(error.Message, "Telnet Keep Alive"); });
			}
		}
	}
}
