using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FoxTerm
{
	/// <summary>
	/// Where text written to a session window came from: received from the peer or sent from here.
	/// </summary>
	public enum WriteContext { eRECEIVE, eSEND }

	/// <summary>
	/// The right to send a file on one session. Only one lease exists at a time; while it is held
	/// typed input and macro sends are refused. Disposing releases it.
	/// </summary>
	internal sealed class TransferLease : IDisposable
	{
		private readonly Action<byte[]> writer;
		private Action release;

		internal TransferLease(Action<byte[]> writer, Action release)
		{
			this.writer = writer;
			this.release = release;
		}

		internal void Write(byte[] bytes)
		{
			if (Volatile.Read(ref release) == null) throw new ObjectDisposedException("TransferLease");
			writer(bytes);
		}

		public void Dispose()
		{
			Action action = Interlocked.Exchange(ref release, null);
			if (action != null) action();
		}
	}

	/// <summary>
	/// The window of one session: a terminal view, its context menu, logging, the trigger, macros
	/// and file transfers. The subclasses join it to their serial, Telnet or SSH connection.
	/// </summary>
	public abstract class MDIChild : Form
	{
		private readonly TerminalView terminal = new TerminalView();
		private readonly Logger logger = new Logger();
		private readonly MacroEngine macro;
		private readonly XModem xmodem;
		private Trigger m_trigger;
		private TerminalFindDialog findDialog;
		private Decoder decoder = Encoding.Latin1.GetDecoder();
		private Encoding encoding = Encoding.Latin1;
		private string outputFormat = "textFormat";
		private bool echo;
		private int transferActive;
		private Size viewSize;   // the size the terminal view last reported, in cells
		private volatile bool rawSendCancelled;

		protected bool m_isCRLF;
		protected bool m_isCR;
		protected bool m_isTelnet;
		/// <summary>Set while a protocol transfer reads the replies, so they are not shown.</summary>
		internal volatile bool m_haultRemoteHostPrinting;
		internal TransferInbox ProtocolReplies { get; } = new TransferInbox();

		protected ContextMenuStrip contextMenuStrip1 = new ContextMenuStrip();
		private readonly ToolStripMenuItem connectItem = new ToolStripMenuItem("Connect");
		private readonly ToolStripMenuItem disconnectItem = new ToolStripMenuItem("Disconnect");
		private readonly ToolStripMenuItem startLogItem = new ToolStripMenuItem("Start Logging");
		private readonly ToolStripMenuItem stopLogItem = new ToolStripMenuItem("Stop Logging");
		private readonly ToolStripMenuItem sendFileItem = new ToolStripMenuItem("Send Raw File...");
		private readonly ToolStripMenuItem cancelSendItem = new ToolStripMenuItem("Cancel Raw File Send");
		private readonly ToolStripMenuItem pauseMacroItem = new ToolStripMenuItem("Pause Macro");
		private readonly ToolStripMenuItem stopMacroItem = new ToolStripMenuItem("Stop Macro");
		protected ToolStripSeparator xmodemToolStripSeparator = new ToolStripSeparator();
		protected ToolStripMenuItem xmodem128ByteCRC16ToolStripMenuItem = new ToolStripMenuItem("Send File by XMODEM (128-byte, CRC16)...");
		protected ToolStripMenuItem cancelXmodemTransferToolStripMenuItem = new ToolStripMenuItem("Cancel XMODEM Transfer");

		protected MDIChild(Form parent)
		{
			MdiParent = parent;
			macro = new MacroEngine(this);
			xmodem = new XModem(this);
			m_trigger = NewTrigger();
			Size = new Size(640, 420);
			terminal.Input += TerminalInput;
			terminal.TerminalResized += (columns, rows) => { viewSize = new Size(columns, rows); TerminalSizeChanged(columns, rows); };
			terminal.ViewMenuRequested += point => contextMenuStrip1.Show(point);
			terminal.FindRequested += ShowFind;
			terminal.FindStateChanged += state => { if (findDialog != null) findDialog.ShowState(state); };
			terminal.SearchCompleted += found => { if (findDialog != null) findDialog.ShowResult(found); };
			terminal.CopyAvailabilityChanged += () => { if (findDialog != null) findDialog.SetCopyAvailability(terminal.CanCopy, terminal.CanCopyLines); };
			terminal.Failed += error => Trace(error);
			Controls.Add(terminal);
			ContextMenuStrip = contextMenuStrip1;
			logger.Failed += error => Post(() => { LogError("Logging stopped: " + error.Message, "Logging"); UpdateMenus(); });

			connectItem.Click += (_, __) => Reconnect();
			disconnectItem.Click += (_, __) => CloseSession();
			startLogItem.Click += (_, __) => StartLoggingFromMenu();
			stopLogItem.Click += (_, __) => stopLogging();
			ToolStripMenuItem logSettings = new ToolStripMenuItem("Logging Settings...");
			logSettings.Click += (_, __) => LoggingSettings();
			ToolStripMenuItem openLog = new ToolStripMenuItem("Open Log");
			openLog.Click += (_, __) =>
			{
				try { logger.OpenLog(); }
				catch (Exception error) { Trace(error); LogError("Could not open the log: " + error.Message, "Logging"); }
			};
			ToolStripMenuItem properties = new ToolStripMenuItem("Properties...");
			properties.Click += (_, __) => ConnectionSetup();
			ToolStripMenuItem copy = new ToolStripMenuItem("Copy");
			copy.Click += (_, __) => terminal.CopySelection();
			ToolStripMenuItem copyLines = new ToolStripMenuItem("Copy Line(s)");
			copyLines.Click += (_, __) => terminal.CopySelection(true);
			ToolStripMenuItem clear = new ToolStripMenuItem("Clear");
			clear.Click += (_, __) => terminal.ClearTerminal();
			ToolStripMenuItem find = new ToolStripMenuItem("Find...");
			find.Click += (_, __) => ShowFind();
			sendFileItem.Click += (_, __) => SendRawFileFromMenu();
			cancelSendItem.Click += (_, __) => rawSendCancelled = true;
			ToolStripMenuItem trigger = new ToolStripMenuItem("Trigger...");
			trigger.Click += (_, __) => TriggerSetup();
			ToolStripMenuItem runMacro = new ToolStripMenuItem("Run Macro...");
			runMacro.Click += (_, __) => RunMacroFromMenu();
			pauseMacroItem.Click += (_, __) => { if (macro.IsPaused) macro.Resume(); else macro.Pause(); };
			stopMacroItem.Click += (_, __) => macro.Stop(false);
			xmodem128ByteCRC16ToolStripMenuItem.Click += (_, __) => SendXModemFromMenu();
			cancelXmodemTransferToolStripMenuItem.Click += (_, __) => xmodem.CancelTransfer();
			contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
				connectItem, disconnectItem, properties, new ToolStripSeparator(),
				copy, copyLines, clear, find, new ToolStripSeparator(),
				startLogItem, stopLogItem, logSettings, openLog, new ToolStripSeparator(),
				trigger, runMacro, pauseMacroItem, stopMacroItem, new ToolStripSeparator(),
				sendFileItem, cancelSendItem, xmodemToolStripSeparator, xmodem128ByteCRC16ToolStripMenuItem, cancelXmodemTransferToolStripMenuItem });
			// Menus are brought up to date when they open; the connection of a subclass does not
			// exist yet while this constructor runs.
			contextMenuStrip1.Opening += (_, __) => UpdateMenus();
		}

		// ---- What each kind of session supplies ----
		protected abstract bool OpenSessionImpl(ConnectionData cd);
		protected abstract bool CloseSessionImpl();
		protected abstract void ConnectionClose();
		public abstract bool isConnectionOpen();
		public abstract string alias();
		public abstract ConnectionData connectionData();
		public abstract void setLogFile(string sFilename);
		public abstract bool startLogging();
		public abstract bool stopLogging();
		protected abstract string startupMacro();
		protected abstract string getTimestamp();
		public abstract void ConnectionWrite(string sText);
		public abstract void ConnectionWrite(byte[] buffer);
		protected abstract void RawWrite(string sData);
		internal abstract Action<byte[]> CreateTransferWriter();
		public abstract void ProbeDevice(string s);
		public abstract void ProbeDevice(byte[] buffer);
		protected abstract void ConnectionSetup();
		protected virtual void TerminalSizeChanged(int columns, int rows) { }

		// ---- Opening and closing ----

		/// <summary>
		/// Takes the session's format settings, then opens the connection. A connection that opens
		/// later reports itself through ConnectedMenuOptionsThreadSafe.
		/// </summary>
		internal void OpenSession(ConnectionData cd)
		{
			ApplyFormat(cd);
			UpdateWindowTitle();
			m_trigger.init(this, cd.getElement(ConnectionData.ATT_NAME_TRIGGER_SEQ), cd.getElement(ConnectionData.ATT_NAME_MACRO), cd.getElement(ConnectionData.ATT_NAME_EXTERNAL_SCRIPT));
			// The subclass takes cd in OpenSessionImpl; logging and the startup macro read it there.
			bool opened = OpenSessionImpl(cd);
			if (cd.getElement(ConnectionData.ATTR_NAME_LOG_AT_STARTUP) == "true" && !logger.isLogging())
			{
				SessionAutomation.Run(cd.AutomaticActionsTrusted, () => startLogging());
			}
			// The macro waits until the session has connected.
			string startup = startupMacro();
			if (startup != "" && !macro.IsRunning)
			{
				SessionAutomation.Run(cd.AutomaticActionsTrusted, () => macro.Play(startup, true));
			}
			if (opened)
			{
				ConnectedMenuOptionsThreadSafe();
			}
			else
			{
				NotConnectedMenuOptionsThreadSafe();
			}
		}

		internal void CloseSession()
		{
			try
			{
				CloseSessionImpl();
			}
			catch (Exception error)
			{
				Trace(error);
				LogError(error.Message, "Close");
			}
			NotConnectedMenuOptionsThreadSafe();
		}

		/// <summary>Closes the connection and opens it again with the same settings.</summary>
		public void Reconnect()
		{
			CloseSession();
			OpenSession(connectionData());
		}

		private void ApplyFormat(ConnectionData cd)
		{
			string newline = cd.getElement(ConnectionData.ATTR_NAME_NEWLINE);
			m_isCRLF = newline == "CRLF";
			m_isCR = newline == "CR";
			m_isTelnet = newline == "telnet";
			echo = cd.getElement(ConnectionData.ATTR_NAME_ECHO) == "true";
			outputFormat = cd.getElement(ConnectionData.ATTR_NAME_OUTPUT_FORMAT);
			encoding = SessionEncoding(cd.getElement(ConnectionData.ATTR_NAME_ENCODING));
			decoder = encoding.GetDecoder();
		}

		/// <summary>The Encoding setting: Latin-1 (the default), UTF-8 or ASCII.</summary>
		internal static Encoding SessionEncoding(string name)
		{
			switch (name)
			{
				case "UTF-8": return new UTF8Encoding(false);
				case "ASCII": return Encoding.ASCII;
				default: return Encoding.Latin1;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (!e.Cancel && e.CloseReason == CloseReason.UserClosing && MdiParent is Form1)
			{
				((Form1)MdiParent).SessionInvalidated(alias() + " was closed");
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			rawSendCancelled = true;
			xmodem.CancelTransfer();
			m_trigger.Stop();
			macro.Stop(false);
			try
			{
				ConnectionClose();
			}
			catch (Exception error)
			{
				Trace(error);
			}
			logger.Dispose();
			if (findDialog != null) findDialog.Dispose();
			base.OnFormClosed(e);
		}

		// ---- Menus and title ----

		public void UpdateWindowTitle()
		{
			if (InvokeRequired) { Post(UpdateWindowTitle); return; }
			string name = alias();
			string state = isConnectionOpen() ? "Connected" : "Not Connected";
			Text = name != "" ? name + ": " + state : state;
		}

		protected void ConnectedMenuOptionsThreadSafe()
		{
			if (InvokeRequired) { Post(ConnectedMenuOptionsThreadSafe); return; }
			UpdateMenus();
			UpdateWindowTitle();
			// The view reports its size only when it changes, so a new connection gets it here.
			if (!viewSize.IsEmpty) TerminalSizeChanged(viewSize.Width, viewSize.Height);
		}

		protected void NotConnectedMenuOptionsThreadSafe()
		{
			if (InvokeRequired) { Post(NotConnectedMenuOptionsThreadSafe); return; }
			UpdateMenus();
			UpdateWindowTitle();
		}

		private void UpdateMenus()
		{
			bool open = isConnectionOpen();
			bool transfer = Volatile.Read(ref transferActive) != 0;
			connectItem.Text = open ? "Reconnect" : "Connect";
			disconnectItem.Enabled = open;
			bool logging = logger.isLogging();
			startLogItem.Enabled = !logging;
			stopLogItem.Enabled = logging;
			sendFileItem.Enabled = xmodem128ByteCRC16ToolStripMenuItem.Enabled = open && !transfer;
			cancelSendItem.Enabled = cancelXmodemTransferToolStripMenuItem.Enabled = transfer;
			pauseMacroItem.Text = macro.IsPaused ? "Resume Macro" : "Pause Macro";
			pauseMacroItem.Enabled = stopMacroItem.Enabled = macro.IsRunning;
		}

		/// <summary>
		/// Runs the action on the UI thread. It is dropped when the window is gone or has no handle.
		/// </summary>
		private void Post(MethodInvoker action)
		{
			try
			{
				if (!IsDisposed && IsHandleCreated)
				{
					BeginInvoke(new MethodInvoker(() => { if (!IsDisposed && !Disposing) action(); }));
				}
			}
			catch (InvalidOperationException)
			{
			}
		}

		// ---- Text both ways ----

		/// <summary>
		/// Text from a connection thread, one char per byte. It is dropped unless isCurrent holds,
		/// so text from a replaced connection never reaches the window.
		/// </summary>
		protected void DataReceivedForSession(string text, Func<bool> isCurrent)
		{
			if (!isCurrent()) return;
			ProtocolReplies.Add(text);
			macro.Received(text);
			Post(() =>
			{
				if (!isCurrent()) return;
				try
				{
					m_trigger.checkTrigger(text);
				}
				catch (Exception error)
				{
					Trace(error);
					LogError("The trigger's action could not be started: " + error.Message, "Trigger");
				}
				if (m_haultRemoteHostPrinting) return;
				if (isRawMode())
				{
					ProcessRaw(text, true);
					return;
				}
				byte[] bytes = Encoding.Latin1.GetBytes(text);
				char[] chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length, false)];
				int count = decoder.GetChars(bytes, 0, bytes.Length, chars, 0, false);
				Write(new string(chars, 0, count), WriteContext.eRECEIVE);
			});
		}

		private void TerminalInput(string data)
		{
			// Enter arrives as CR. In the text format it becomes "\n", so the session's newline
			// setting decides what is sent; the terminal format passes keys on unchanged.
			if (outputFormat != "terminalFormat")
			{
				data = data.Replace("\r", "\n");
			}
			ProbeDevice(data);
		}

		/// <summary>Shows text in the terminal and writes it to the log.</summary>
		internal void Write(string text, WriteContext context)
		{
			if (InvokeRequired) { Post(() => Write(text, context)); return; }
			ShowText(outputFormat == "terminalFormat" ? text : DisplayNewlines(text));
			logger.WriteToLog(text, getTimestamp());
			logger.LogFlush();
		}

		/// <summary>A lone LF starts a new line at the left edge, as a text device means it.</summary>
		private string DisplayNewlines(string text)
		{
			StringBuilder output = new StringBuilder(text.Length + 16);
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\n' && (i == 0 || text[i - 1] != '\r')) output.Append('\r');
				output.Append(text[i]);
			}
			return output.ToString();
		}

		private void ShowText(string text)
		{
			if (!IsDisposed) terminal.Append(text);
		}

		/// <summary>
		/// Shows bytes as they are: printable ASCII as itself, every other byte as [XX] hex, with a
		/// line break after each LF. Sent bytes are shown in cyan.
		/// </summary>
		internal void ProcessRaw(string text, bool received)
		{
			if (InvokeRequired) { Post(() => ProcessRaw(text, received)); return; }
			StringBuilder visible = new StringBuilder();
			foreach (char c in text)
			{
				if (c >= ' ' && c < '\u007f') visible.Append(c);
				else visible.Append('[').Append(((int)c).ToString("X2")).Append(']');
				if (c == '\n') visible.Append("\r\n");
			}
			string shown = visible.ToString();
			ShowText(received ? shown : "\u001b[36m" + shown + "\u001b[0m");
			logger.WriteToLog(shown, getTimestamp());
			logger.LogFlush();
		}

		protected byte[] EncodeOutput(string text)
		{
			return encoding.GetBytes(text);
		}

		protected bool isEcho() { return echo; }
		protected bool isRawMode() { return outputFormat == "rawFormat" || outputFormat == "rawInOutFormat"; }
		protected bool isRawModeOutput() { return outputFormat == "rawInOutFormat"; }

		/// <summary>Typed input and macro sends wait while a file transfer holds the session.</summary>
		protected void CheckInteractiveSend()
		{
			if (Volatile.Read(ref transferActive) != 0)
			{
				throw new InvalidOperationException("A file transfer is running. Wait for it to finish or cancel it first.");
			}
		}

		// ---- Messages ----

		/// <summary>Shows an error in the terminal in red, and notes it in the log.</summary>
		internal void LogError(string message, string code)
		{
			if (InvokeRequired) { Post(() => LogError(message, code)); return; }
			ShowText("\r\n\u001b[31m" + message.Replace("\n", "\r\n") + " (" + code + ")\u001b[0m\r\n");
			logger.WriteStatus(message + " (" + code + ")", getTimestamp());
			logger.LogFlush();
		}

		/// <summary>Shows a message in the terminal's status line, and notes it in the log.</summary>
		internal void LogInfo(string message)
		{
			if (InvokeRequired) { Post(() => LogInfo(message)); return; }
			if (!IsDisposed) terminal.Status(message);
			logger.WriteStatus(message, getTimestamp());
			logger.LogFlush();
		}

		/// <summary>Records an error through Diagnostics (its kind only, never its text).</summary>
		internal void Trace(Exception error)
		{
			Diagnostics.Record(DiagnosticEvent.LegacyFailure, Guid.Empty, error: error);
		}

		// ---- Logging ----

		/// <summary>The file being logged to, or "" when not logging.</summary>
		public string logging()
		{
			return logger.isLogging() ? logger.logFilename() : "";
		}

		protected bool startLoggingThreadSafe(string file, string sAlias)
		{
			if (InvokeRequired) { return (bool)Invoke(new Func<bool>(() => startLoggingThreadSafe(file, sAlias))); }
			if (string.IsNullOrEmpty(file))
			{
				LogError("Choose a log file for " + sAlias + " in Logging Settings first.", "Logging");
				return false;
			}
			try
			{
				logger.StartLogging(connectionData());
				LogInfo("Logging to " + logger.logFilename());
				return true;
			}
			catch (Exception error)
			{
				Trace(error);
				LogError("Could not start logging " + sAlias + ": " + error.Message, "Logging");
				return false;
			}
			finally
			{
				UpdateMenus();
			}
		}

		protected bool stopLoggingThreadSafe(string sAlias)
		{
			if (InvokeRequired) { return (bool)Invoke(new Func<bool>(() => stopLoggingThreadSafe(sAlias))); }
			bool was = logger.isLogging();
			logger.StopLogging();
			if (was) LogInfo("Logging stopped.");
			UpdateMenus();
			return was;
		}

		private void StartLoggingFromMenu()
		{
			if (connectionData().getElement(ConnectionData.ATTR_NAME_LOG_FILENAME) == "")
			{
				using (SaveFileDialog dialog = new SaveFileDialog())
				{
					dialog.Filter = "FoxTerm Log Files (*.log)|*.log|All Files (*.*)|*.*";
					if (dialog.ShowDialog(this) != DialogResult.OK) return;
					setLogFile(dialog.FileName);
					SessionChanged(alias() + " log file was chosen");
				}
			}
			startLogging();
		}

		private void LoggingSettings()
		{
			if (logger.advancedSettings(connectionData()))
			{
				SessionChanged(alias() + " logging settings were changed");
			}
		}

		private void SessionChanged(string reason)
		{
			if (MdiParent is Form1) ((Form1)MdiParent).SessionInvalidated(reason);
		}

		// ---- Find ----

		private void ShowFind()
		{
			if (findDialog == null)
			{
				findDialog = new TerminalFindDialog(alias(),
					(options, markAll) =>
					{
						if (!terminal.Ready) { findDialog.ShowStarting(); return; }
						findDialog.SetBusy(true);
						terminal.FindText(options, markAll);
					},
					() => terminal.CopySelection(),
					() => terminal.CopySelection(true),
					() => terminal.Marks("clear"),
					backwards => terminal.Marks(backwards ? "previous" : "next"));
			}
			findDialog.SetCopyAvailability(terminal.CanCopy, terminal.CanCopyLines);
			if (!findDialog.Visible) findDialog.Show(this);
			findDialog.Activate();
		}

		// ---- Trigger and macros ----

		/// <summary>
		/// The session's trigger runs its macro on this window's macro engine, which is fed the
		/// received text; a macro still running is not started again.
		/// </summary>
		private Trigger NewTrigger()
		{
			return new Trigger(null, file => { if (!macro.IsRunning) macro.Play(file, false); }, null);
		}

		/// <summary>The trigger sequence, "" when none is set.</summary>
		public string triggerSequence()
		{
			return m_trigger.triggerSequence();
		}

		/// <summary>Takes the sequence, macro and program of the given trigger (broadcast dialogs).</summary>
		public void Trigger(Trigger trigger)
		{
			m_trigger.init(this, trigger.triggerSequence(), trigger.foxtermMacro(), trigger.externalScript());
			StoreTrigger();
		}

		private void TriggerSetup()
		{
			using (TriggerDlg dialog = new TriggerDlg(this, m_trigger))
			{
				if (dialog.ShowDialog(this) == DialogResult.OK) StoreTrigger();
			}
		}

		private void StoreTrigger()
		{
			ConnectionData data = connectionData();
			data.SetTrigger(ConnectionData.ATT_NAME_TRIGGER_SEQ, m_trigger.triggerSequence());
			data.SetTrigger(ConnectionData.ATT_NAME_MACRO, m_trigger.foxtermMacro());
			data.SetTrigger(ConnectionData.ATT_NAME_EXTERNAL_SCRIPT, m_trigger.externalScript());
			SessionChanged(alias() + " trigger was changed");
		}

		private void RunMacroFromMenu()
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "FoxTerm Macro Files (*.ftm)|*.ftm|All Files (*.*)|*.*";
				if (dialog.ShowDialog(this) == DialogResult.OK) macro.Play(dialog.FileName, false);
			}
		}

		// ---- File transfers ----

		/// <summary>
		/// Takes the session for one file transfer. Throws when a transfer already runs or the
		/// session is not connected.
		/// </summary>
		internal TransferLease AcquireTransfer()
		{
			if (Interlocked.CompareExchange(ref transferActive, 1, 0) != 0)
			{
				throw new InvalidOperationException("A file transfer is already running.");
			}
			try
			{
				TransferLease lease = new TransferLease(CreateTransferWriter(), () =>
				{
					Volatile.Write(ref transferActive, 0);
					Post(UpdateMenus);
				});
				Post(UpdateMenus);
				return lease;
			}
			catch
			{
				Volatile.Write(ref transferActive, 0);
				throw;
			}
		}

		/// <summary>Progress of a file transfer, shown in the status line; any thread.</summary>
		internal void FileTransferUpdate(long sent, long total, int errors)
		{
			LogInfo("File transfer: " + sent + " of " + total + " bytes sent" + (errors > 0 ? ", " + errors + " retries" : "") + ".");
		}

		private void SendXModemFromMenu()
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "All Files (*.*)|*.*";
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				try
				{
					xmodem.sendFile(dialog.FileName);
				}
				catch (Exception error)
				{
					LogError(error.Message, "XMODEM");
				}
			}
		}

		private void SendRawFileFromMenu()
		{
			string file;
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = "All Files (*.*)|*.*";
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				file = dialog.FileName;
			}
			TransferLease lease;
			try
			{
				lease = AcquireTransfer();
			}
			catch (Exception error)
			{
				LogError(error.Message, "File Send");
				return;
			}
			rawSendCancelled = false;
			new Thread(() =>
			{
				try
				{
					using (FileStream stream = File.OpenRead(file))
					{
						long sent = RawFileTransfer.Send(stream, lease.Write, () => rawSendCancelled,
							(done, total) => FileTransferUpdate(done, total, 0));
						LogInfo("File sent: " + sent + " bytes.");
					}
				}
				catch (Exception error)
				{
					Trace(error);
					LogError(error is OperationCanceledException ? error.Message : "File send failed: " + error.Message, "File Send");
				}
				finally
				{
					lease.Dispose();
				}
			}) { IsBackground = true, Name = "FoxTerm raw file send" }.Start();
		}
	}
}
