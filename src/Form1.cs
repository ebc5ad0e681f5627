using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace FoxTerm
{
	/// <summary>
	/// The main window: one MDI child for each serial, Telnet or SSH session, the session file they
	/// are kept in, and the window layout kept for that file.
	/// </summary>
	public class Form1 : Form
	{
		/// <summary>Previews a value while a dialog is open (Options' opacity).</summary>
		public delegate void DoubleCallback(double value);

		private const string SessionFilter = "FoxTerm Session Files (*.fts)|*.fts|XML Files (*.xml)|*.xml|All Files (*.*)|*.*";
		/// <summary>
		/// Only the writer uses this name; ReadSessions reads the children of any root element.
		/// </summary>
		private const string SessionRoot = "FoxTermSession";

		private readonly SaveData m_saveData;
		private readonly WindowPlacementStore m_placements;
		private readonly string m_startupFile;
		private string m_sessionFile = "";
		private bool m_sessionChanged;
		private string m_changeReason = "";
		/// <summary>Set while Form1 itself closes or replaces its children, which changes no session.</summary>
		private bool m_replacing;
		/// <summary>
		/// Set while Form1 itself moves or resizes children, so ChildMoved does not mark the layout
		/// custom.
		/// </summary>
		private bool m_arranging;
		/// <summary>
		/// True once the user moves or resizes a child; SaveLayout then keeps each child's bounds
		/// and RestoreLayout puts them back instead of arranging.
		/// </summary>
		private bool m_customLayout;
		private MdiLayout m_arrangement = MdiLayout.Cascade;
		private readonly TabControl m_tabs = new TabControl { Dock = DockStyle.Top, Height = 24, Visible = false };
		private readonly ToolStripMenuItem m_borderlessItem = new ToolStripMenuItem("Borderless Windows");
		private readonly ToolStripMenuItem m_tabbedItem = new ToolStripMenuItem("Tabbed Windows");

		public Form1(string sessionFile = null)
			: this(sessionFile, null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FoxTerm", "Layouts"))
		{
		}

		/// <summary>
		/// A null saveData gets a SaveData of its own; the layout folder is given by the caller.
		/// </summary>
		internal Form1(string sessionFile, SaveData saveData, string layoutFolder)
		{
			m_startupFile = sessionFile;
			m_saveData = saveData ?? new SaveData(this);
			m_placements = new WindowPlacementStore(layoutFolder);
			Text = "FoxTerm";
			IsMdiContainer = true;
			Size = new Size(1000, 700);
			MainMenuStrip = BuildMenu();
			Controls.Add(m_tabs);
			Controls.Add(MainMenuStrip);
			m_tabs.SelectedIndexChanged += (_, __) =>
			{
				// The ActiveMdiChild check stops the loop of activation calling SelectTab, which
				// sets SelectedTab again.
				if (m_tabs.SelectedTab != null && m_tabs.SelectedTab.Tag is Form child && ActiveMdiChild != child) child.Activate();
			};
			MdiChildActivate += (_, __) => SelectTab();
			RestoreMainWindow();
			// The startup file opens only once the window is shown, because opening can show
			// message boxes owned by this form.
			Shown += (_, __) => OpenStartupFile();
		}

		private MenuStrip BuildMenu()
		{
			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem("&File");
			file.DropDownItems.Add(Item("New &Serial Session...", NewSerialSession, Keys.Control | Keys.N));
			file.DropDownItems.Add(Item("New &Telnet Session...", NewTelnetSession, Keys.Control | Keys.T));
			file.DropDownItems.Add(Item("New SS&H Session...", NewSshSession, Keys.None));
			file.DropDownItems.Add(new ToolStripSeparator());
			file.DropDownItems.Add(Item("&Open Session File...", OpenSessionFileFromMenu, Keys.Control | Keys.O));
			file.DropDownItems.Add(Item("&Save Session File", () => SaveSession(false), Keys.Control | Keys.S));
			file.DropDownItems.Add(Item("Save Session File &As...", () => SaveSession(true), Keys.None));
			file.DropDownItems.Add(new ToolStripSeparator());
			file.DropDownItems.Add(Item("E&xit", Close, Keys.None));

			ToolStripMenuItem tools = new ToolStripMenuItem("&Tools");
			tools.DropDownItems.Add(Item("&Options...", ShowOptions, Keys.None));
			tools.DropDownItems.Add(new ToolStripSeparator());
			// Each broadcast dialog gets the children open at the moment the menu item is clicked.
			tools.DropDownItems.Add(Item("Broadcast &Logging...", () => Broadcast(new BroadcastLoggingDlg(Path.GetFileName(m_sessionFile), MdiChildren, Location.X, Location.Y)), Keys.None));
			tools.DropDownItems.Add(Item("Broadcast &Reconnect...", () => Broadcast(new BroadcastReconnectDlg(Path.GetFileName(m_sessionFile), MdiChildren, Location.X, Location.Y)), Keys.None));
			tools.DropDownItems.Add(Item("Broadcast &Trigger...", () => Broadcast(new BroadcastTrigger(Path.GetFileName(m_sessionFile), MdiChildren, Location.X, Location.Y)), Keys.None));

			ToolStripMenuItem window = new ToolStripMenuItem("&Window");
			window.DropDownItems.Add(Item("Tile &Horizontally", () => Arrange(MdiLayout.TileHorizontal), Keys.None));
			window.DropDownItems.Add(Item("Tile &Vertically", () => Arrange(MdiLayout.TileVertical), Keys.None));
			window.DropDownItems.Add(Item("&Cascade", () => Arrange(MdiLayout.Cascade), Keys.None));
			window.DropDownItems.Add(new ToolStripSeparator());
			m_borderlessItem.Click += (_, __) => SetBorderless(!m_borderlessItem.Checked);
			m_tabbedItem.Click += (_, __) => SetTabbed(!m_tabbedItem.Checked);
			window.DropDownItems.Add(m_borderlessItem);
			window.DropDownItems.Add(m_tabbedItem);
			menu.MdiWindowListItem = window;

			ToolStripMenuItem help = new ToolStripMenuItem("&Help");
			help.DropDownItems.Add(Item("FoxTerm &Help", () => { using (HelpGuideDialog dialog = new HelpGuideDialog()) dialog.ShowDialog(this); }, Keys.F1));
			help.DropDownItems.Add(Item("&Export Diagnostics...", ExportDiagnostics, Keys.None));

			menu.Items.AddRange(new ToolStripItem[] { file, tools, window, help });
			return menu;
		}

		private static ToolStripMenuItem Item(string text, Action action, Keys keys)
		{
			ToolStripMenuItem item = new ToolStripMenuItem(text);
			if (keys != Keys.None) item.ShortcutKeys = keys;
			item.Click += (_, __) => action();
			return item;
		}

		// ---- The session file ----

		internal bool SessionChanged { get { return m_sessionChanged; } }

		/// <summary>Marks the session file changed: the title shows it and leaving asks to save.</summary>
		public void SessionInvalidated(string reason)
		{
			// Children that Form1 closes or opens itself, while m_replacing is set, leave the file
			// unchanged.
			if (m_replacing) return;
			m_sessionChanged = true;
			m_changeReason = reason;
			UpdateTitle();
		}

		private void UpdateTitle()
		{
			// For example "FoxTerm - lab.fts *" once a change is pending, "FoxTerm" with no file
			// open.
			Text = "FoxTerm" + (m_sessionFile != "" ? " - " + Path.GetFileName(m_sessionFile) : "") + (m_sessionChanged ? " *" : "");
		}

		internal MDIChild[] Sessions()
		{
			// Window order: saving and the stored layout both index children by this position.
			return MdiChildren.OfType<MDIChild>().ToArray();
		}

		private void OpenStartupFile()
		{
			string file = m_startupFile;
			if (string.IsNullOrEmpty(file))
			{
				file = m_saveData.getValue(SaveData.Key.PD_SESSION_FILE);
				// The last file is reopened only when no file was given and it still exists;
				// otherwise nothing happens.
				if (file == "" || !File.Exists(file)) return;
			}
			OpenSessionFile(file);
		}

		private void OpenSessionFileFromMenu()
		{
			using (OpenFileDialog dialog = new OpenFileDialog { Filter = SessionFilter })
			{
				if (dialog.ShowDialog(this) == DialogResult.OK) OpenSessionFile(dialog.FileName);
			}
		}

		/// <summary>
		/// Replaces the open sessions with those of the file (after asking to save changed ones).
		/// Automatic actions the file holds are reviewed once; the answer holds for every session.
		/// </summary>
		internal bool OpenSessionFile(string path)
		{
			List<ConnectionData> sessions;
			string details;
			bool trusted = true;
			try
			{
				// DtdProcessing.Prohibit makes a file with a DOCTYPE fail to load, and the null
				// resolvers fetch no external resources.
				XmlDocument document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
				using (XmlReader reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				{
					document.Load(reader);
				}
				// Reading happens before asking to save, so a file that fails to parse leaves the
				// open sessions as they are.
				sessions = ReadSessions(document);
				details = SessionAutomation.Describe(document.CreateNavigator());
			}
			catch (Exception error)
			{
				new StackTrace(error, true);
				MessageBox.Show(this, "Could not open the session file: " + error.Message, "Open Session File", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			// Cancel in the save prompt leaves the current sessions and file untouched.
			if (!AskToSave()) return false;
			// Only when the file holds automatic actions is the user asked; otherwise every
			// session stays trusted.
			if (details.Length > 0) trusted = SessionAutomation.Review(this, details);
			CloseSessions();
			foreach (ConnectionData data in sessions)
			{
				data.AutomaticActionsTrusted = trusted;
			}
			// The file becomes current and unchanged before its sessions open.
			m_sessionFile = Path.GetFullPath(path);
			m_sessionChanged = false;
			m_saveData.SetValue(SaveData.Key.PD_SESSION_FILE, m_sessionFile);
			UpdateTitle();
			// Opening the sessions neither marks the file changed nor, through ChildMoved, the
			// layout custom.
			m_replacing = true;
			try
			{
				foreach (ConnectionData data in sessions) OpenConnection(data);
			}
			finally
			{
				m_replacing = false;
			}
			// The layout is restored after every child exists, since it addresses them by
			// position.
			RestoreLayout();
			return true;
		}

		/// <summary>
		/// Reads each COMPort, TelnetConnection and SSH root element back through the setters of a
		/// new COMData, TelnetData or SshData; the root's attributes (the alias) through SetAlias.
		/// </summary>
		internal static List<ConnectionData> ReadSessions(XmlDocument document)
		{
			if (document.DocumentElement == null) throw new FormatException("The file holds no sessions.");
			List<ConnectionData> sessions = new List<ConnectionData>();
			foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>())
			{
				// Elements of any other name are skipped, as are categories not listed below.
				ConnectionData data = element.Name == COMData.ELEM_NAME_ROOT ? new COMData()
					: element.Name == TelnetData.ELEM_NAME_ROOT ? new TelnetData()
					: element.Name == SshData.ELEM_NAME_ROOT ? (ConnectionData)new SshData() : null;
				if (data == null) continue;
				foreach (XmlAttribute attribute in element.Attributes)
				{
					// Every root attribute goes to SetAlias under its own name.
					data.SetAlias(attribute.Name, attribute.Value);
				}
				foreach (XmlElement category in element.ChildNodes.OfType<XmlElement>())
				{
					string name = category.Name;
					Action<string, string> set =
						name == ConnectionData.ATTR_NAME_SUB_CATEGORY_CONNECTION ? data.SetConn
						: name == ConnectionData.ATTR_NAME_SUB_CATEGORY_FORMATTING ? data.SetFormat
						: name == ConnectionData.ATTR_NAME_SUB_CATEGORY_LOGGING ? data.SetLog
						: name == ConnectionData.ATTR_NAME_SUB_CATEGORY_WINDOW ? data.SetWindow
						: name == ConnectionData.ATTR_NAME_SUB_CATEGORY_TRIGGER_GROUP ? data.SetTrigger
						: (Action<string, string>)null;
					if (set == null) continue;
					// Trigger values sit one level deeper, in a TriggerInstance.
					IEnumerable<XmlElement> values = name == ConnectionData.ATTR_NAME_SUB_CATEGORY_TRIGGER_GROUP
						? category.ChildNodes.OfType<XmlElement>().SelectMany(instance => instance.ChildNodes.OfType<XmlElement>())
						: category.ChildNodes.OfType<XmlElement>();
					// Values are applied in document order; a repeated name is passed to the
					// setter each time.
					foreach (XmlElement value in values)
					{
						set(value.Name, value.InnerText);
					}
				}
				sessions.Add(data);
			}
			return sessions;
		}

		/// <summary>Saves to the current file, or asks for one; false when nothing was saved.</summary>
		internal bool SaveSession(bool askForName)
		{
			string path = m_sessionFile;
			// Save As, or saving with no file yet, asks for a name, prefilled with the current
			// path.
			if (askForName || path == "")
			{
				using (SaveFileDialog dialog = new SaveFileDialog { Filter = SessionFilter, DefaultExt = "fts" })
				{
					if (path != "") dialog.FileName = path;
					if (dialog.ShowDialog(this) != DialogResult.OK) return false;
					path = dialog.FileName;
				}
			}
			try
			{
				SaveSessionFile(path);
				return true;
			}
			catch (Exception error)
			{
				new StackTrace(error, true);
				MessageBox.Show(this, "Could not save the session file: " + error.Message, "Save Session File", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
		}

		/// <summary>Writes every session's ConnectionData.xmlElement, in window order.</summary>
		internal void SaveSessionFile(string path)
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement(SessionRoot);
			document.AppendChild(root);
			// Sessions are written in window order, the same order the stored layout uses.
			foreach (MDIChild child in Sessions())
			{
				root.AppendChild(child.connectionData().xmlElement(document));
			}
			// The state below is updated only when the write does not throw; SaveSession catches
			// the failure.
			AtomicFile.Write(path, temporary => document.Save(temporary));
			m_sessionFile = Path.GetFullPath(path);
			m_sessionChanged = false;
			m_saveData.SetValue(SaveData.Key.PD_SESSION_FILE, m_sessionFile);
			// The remembered file is saved now, not only at exit.
			m_saveData.Save();
			// The layout is stored after m_sessionFile is updated, so Save As files it under the
			// new path.
			SaveLayout();
			UpdateTitle();
		}

		/// <summary>Asks to save a changed session; false when the user cancels.</summary>
		private bool AskToSave()
		{
			if (!m_sessionChanged) return true;
			DialogResult answer = MessageBox.Show(this, "The sessions have changed (" + m_changeReason + "). Save them to the session file?",
				"FoxTerm", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			if (answer == DialogResult.Cancel) return false;
			// No goes on without saving; Yes goes on only when the save succeeds, so a cancelled
			// or failed save also stops.
			return answer == DialogResult.No || SaveSession(false);
		}

		private void CloseSessions()
		{
			m_replacing = true;
			try
			{
				// MdiChildren is a copy, so closing children while looping is allowed.
				foreach (Form child in MdiChildren) child.Close();
			}
			finally
			{
				m_replacing = false;
			}
		}

		// ---- New sessions ----

		/// <summary>Opens a window for the session and connects it.</summary>
		internal MDIChild OpenConnection(ConnectionData data)
		{
			// Data that is neither COMData nor TelnetData opens as SSH.
			MDIChild child = data is COMData ? new MDIChildCOM(this)
				: data is TelnetData ? new MDIChildTelnet(this)
				: (MDIChild)new MDIChildSsh(this);
			// The border style is set before Show; tabbed mode maximizes only after it.
			if (m_borderlessItem.Checked) child.FormBorderStyle = FormBorderStyle.None;
			child.Move += (_, __) => ChildMoved();
			child.Resize += (_, __) => ChildMoved();
			child.TextChanged += (_, __) => UpdateTab(child);
			child.FormClosed += (_, __) => RemoveTab(child);
			child.Show();
			if (m_tabbedItem.Checked) child.WindowState = FormWindowState.Maximized;
			// The tab is added before connecting; TextChanged keeps its caption in step with the
			// window title.
			AddTab(child);
			child.OpenSession(data);
			return child;
		}

		private void NewSerialSession()
		{
			using (ConnectionDlg dialog = new ConnectionDlg(Location.X, Location.Y))
			{
				dialog.Init(new COMData());
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				// The file is marked changed only after OK.
				SessionInvalidated("a serial session was added");
				OpenConnection(dialog.comData());
			}
		}

		private void NewTelnetSession()
		{
			using (TelnetDlg dialog = new TelnetDlg(Location.X, Location.Y))
			{
				TelnetData data = new TelnetData();
				// The last address used is the default.
				data.SetConn(TelnetData.ELEM_NAME_IP_ADDRESS, m_saveData.getValue(SaveData.Key.PD_TELNET_LAST_IP_ADDRESS));
				dialog.Init(data);
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				// The address is remembered only when the dialog was accepted.
				m_saveData.SetValue(SaveData.Key.PD_TELNET_LAST_IP_ADDRESS, dialog.telnetData().getElement(TelnetData.ELEM_NAME_IP_ADDRESS));
				SessionInvalidated("a Telnet session was added");
				OpenConnection(dialog.telnetData());
			}
		}

		private void NewSshSession()
		{
			SshData data = new SshData();
			// SshDialog edits data in place; on Cancel it is dropped unused.
			using (SshDialog dialog = new SshDialog(data))
			{
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
			}
			SessionInvalidated("an SSH session was added");
			OpenConnection(data);
		}

		// ---- Tools ----

		private void Broadcast(BroadcastDlg dialog)
		{
			// The dialog passed in is disposed here.
			using (dialog)
			{
				dialog.ShowDialog(this);
			}
		}

		/// <summary>
		/// Transparency previews while the dialog is open and is kept on OK; the diagnostic level
		/// applies at once; the minimum buffer size goes to every session.
		/// </summary>
		private void ShowOptions()
		{
			MDIChild active = ActiveMdiChild as MDIChild;
			int buffer;
			// With no active session, or a value that is not a number, the dialog starts at 30000.
			if (active == null || !int.TryParse(active.connectionData().getElement(ConnectionData.ATT_NAME_WIN_BUFFER), out buffer)) buffer = 30000;
			// The callback previews opacity live; Cancel puts back the opacity the dialog started
			// with.
			using (Options options = new Options(Opacity, Diagnostics.Level, buffer, value => Opacity = value))
			{
				if (options.ShowDialog(this) != DialogResult.OK)
				{
					Opacity = options.originalOpacity();
					return;
				}
				Opacity = options.selectedOpacity();
				m_saveData.SetValue(SaveData.Key.PD_OPACITY, Opacity.ToString(CultureInfo.InvariantCulture));
				// Trace logging is stored as "False" only for level Off.
				m_saveData.SetValue(SaveData.Key.PD_TRACE_LOGGING, options.SelectedDiagnosticLevel == DiagnosticLevel.Off ? "False" : "True");
				string problem = Diagnostics.SetLevel(options.SelectedDiagnosticLevel);
				// SetLevel gives "" when the level applied, otherwise a message to show.
				if (problem != "") MessageBox.Show(this, problem, "Options");
				string size = options.minBufferSize().ToString(CultureInfo.InvariantCulture);
				// Only sessions whose buffer differs are changed, and each one marks the file
				// changed.
				foreach (MDIChild child in Sessions().Where(child => child.connectionData().getElement(ConnectionData.ATT_NAME_WIN_BUFFER) != size))
				{
					child.connectionData().SetWindow(ConnectionData.ATT_NAME_WIN_BUFFER, size);
					SessionInvalidated("the minimum buffer size was changed");
				}
			}
		}

		// ---- Help ----

		private void ExportDiagnostics()
		{
			DiagnosticLog log = Diagnostics.Current;
			if (log == null)
			{
				MessageBox.Show(this, "Diagnostics are not initialized.", "Export Diagnostics");
				return;
			}
			using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Zip Files (*.zip)|*.zip", DefaultExt = "zip", FileName = "FoxTerm-diagnostics.zip" })
			{
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				try
				{
					log.Export(dialog.FileName);
					Diagnostics.Record(DiagnosticEvent.DiagnosticsExported, Guid.Empty);
					MessageBox.Show(this, "Diagnostics were exported to " + dialog.FileName + ".", "Export Diagnostics");
				}
				catch (Exception error)
				{
					MessageBox.Show(this, "Could not export diagnostics: " + error.Message, "Export Diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		/// <summary>Whether diagnostic records are collected.</summary>
		public bool traceLoggingEnabled()
		{
			return Diagnostics.Level != DiagnosticLevel.Off;
		}

		// ---- Window arrangement ----

		private void Arrange(MdiLayout layout)
		{
			m_arrangement = layout;
			// A chosen arrangement replaces any custom placement.
			m_customLayout = false;
			m_saveData.SetValue(SaveData.Key.PD_TILE_FORMAT, ((int)layout).ToString(CultureInfo.InvariantCulture));
			// Tabbed mode maximizes children, so it is turned off before they are tiled.
			if (m_tabbedItem.Checked) SetTabbed(false);
			m_arranging = true;
			try
			{
				LayoutMdi(layout);
			}
			finally
			{
				m_arranging = false;
			}
		}

		private void ChildMoved()
		{
			if (!m_arranging && !m_replacing) m_customLayout = true;
		}

		private void SetBorderless(bool borderless)
		{
			m_borderlessItem.Checked = borderless;
			m_saveData.SetValue(SaveData.Key.PD_BORDERLESS_WINDOWS, borderless ? "True" : "False");
			// Changing borders resizes the children; m_arranging keeps that from marking the
			// layout custom.
			m_arranging = true;
			foreach (Form child in MdiChildren)
			{
				child.FormBorderStyle = borderless ? FormBorderStyle.None : FormBorderStyle.Sizable;
			}
			m_arranging = false;
		}

		/// <summary>Tabbed: the active child maximized, which carries to each child activated next, with a tab for each above them.</summary>
		private void SetTabbed(bool tabbed)
		{
			m_tabbedItem.Checked = tabbed;
			m_tabs.Visible = tabbed;
			m_arranging = true;
			if (!tabbed)
			{
				foreach (Form child in MdiChildren) child.WindowState = FormWindowState.Normal;
			}
			else if (ActiveMdiChild != null) ActiveMdiChild.WindowState = FormWindowState.Maximized;
			m_arranging = false;
			SelectTab();
		}

		private void AddTab(Form child)
		{
			m_tabs.TabPages.Add(new TabPage(child.Text) { Tag = child });
			SelectTab();
		}

		private void UpdateTab(Form child)
		{
			foreach (TabPage page in m_tabs.TabPages)
			{
				if (page.Tag == child) page.Text = child.Text;
			}
		}

		private void RemoveTab(Form child)
		{
			// The pages are copied first because removing from TabPages while looping over it is
			// not allowed.
			foreach (TabPage page in m_tabs.TabPages.Cast<TabPage>().ToArray())
			{
				if (page.Tag == child) m_tabs.TabPages.Remove(page);
			}
		}

		private void SelectTab()
		{
			foreach (TabPage page in m_tabs.TabPages)
			{
				// SelectedTab is set only when it differs, so SelectedIndexChanged does not fire
				// again.
				if (page.Tag == ActiveMdiChild && m_tabs.SelectedTab != page) m_tabs.SelectedTab = page;
			}
		}

		// ---- Main window settings and the layout kept per session file ----

		private Rectangle[] ScreenAreas()
		{
			return Screen.AllScreens.Select(screen => screen.WorkingArea).ToArray();
		}

		private void RestoreMainWindow()
		{
			int x, y, width, height;
			// All four values must parse and form valid bounds; KeepVisible then moves them onto a
			// screen.
			if (int.TryParse(m_saveData.getValue(SaveData.Key.PD_FORM_LOCATION_X), out x) && int.TryParse(m_saveData.getValue(SaveData.Key.PD_FORM_LOCATION_Y), out y)
				&& int.TryParse(m_saveData.getValue(SaveData.Key.PD_FORM_SIZE_X), out width) && int.TryParse(m_saveData.getValue(SaveData.Key.PD_FORM_SIZE_Y), out height)
				&& SavedWindowBounds.From(new Rectangle(x, y, width, height)).Valid)
			{
				StartPosition = FormStartPosition.Manual;
				Bounds = WindowPlacementStore.KeepVisible(new Rectangle(x, y, width, height), ScreenAreas());
			}
			if (m_saveData.getValue(SaveData.Key.PD_FORM_IS_MAXIMIZED) == "True") WindowState = FormWindowState.Maximized;
			double opacity;
			// Opacity is read with the invariant culture it is written with and is accepted only
			// from 0.1 to 1, e.g. "0.85".
			if (double.TryParse(m_saveData.getValue(SaveData.Key.PD_OPACITY), NumberStyles.Float, CultureInfo.InvariantCulture, out opacity) && opacity >= 0.1 && opacity <= 1)
			{
				Opacity = opacity;
			}
			int tile;
			// Numbers that are not MdiLayout values keep the Cascade default.
			if (int.TryParse(m_saveData.getValue(SaveData.Key.PD_TILE_FORMAT), out tile) && Enum.IsDefined(typeof(MdiLayout), tile))
			{
				m_arrangement = (MdiLayout)tile;
			}
			m_borderlessItem.Checked = m_saveData.getValue(SaveData.Key.PD_BORDERLESS_WINDOWS) == "True";
		}

		private void SaveMainWindow()
		{
			// While maximized or minimized, RestoreBounds holds the normal bounds, so those are
			// what is kept.
			Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
			m_saveData.SetValue(SaveData.Key.PD_FORM_LOCATION_X, bounds.X.ToString(CultureInfo.InvariantCulture));
			m_saveData.SetValue(SaveData.Key.PD_FORM_LOCATION_Y, bounds.Y.ToString(CultureInfo.InvariantCulture));
			m_saveData.SetValue(SaveData.Key.PD_FORM_SIZE_X, bounds.Width.ToString(CultureInfo.InvariantCulture));
			m_saveData.SetValue(SaveData.Key.PD_FORM_SIZE_Y, bounds.Height.ToString(CultureInfo.InvariantCulture));
			m_saveData.SetValue(SaveData.Key.PD_FORM_IS_MAXIMIZED, WindowState == FormWindowState.Maximized ? "True" : "False");
			m_saveData.SetValue(SaveData.Key.PD_OPACITY, Opacity.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>Keeps the main window and its children's places for the current session file.</summary>
		private void SaveLayout()
		{
			// Layouts are stored under the session file's path, so there is none without a file.
			if (m_sessionFile == "") return;
			SavedWindowLayout layout = new SavedWindowLayout
			{
				Main = SavedWindowBounds.From(WindowState == FormWindowState.Normal ? Bounds : RestoreBounds),
				Maximized = WindowState == FormWindowState.Maximized,
				Custom = m_customLayout,
				Tabbed = m_tabbedItem.Checked,
				Borderless = m_borderlessItem.Checked,
				Arrangement = (int)m_arrangement
			};
			MDIChild[] children = Sessions();
			for (int i = 0; i < children.Length; i++)
			{
				Rectangle bounds = children[i].WindowState == FormWindowState.Normal ? children[i].Bounds : children[i].RestoreBounds;
				SavedWindowBounds saved = SavedWindowBounds.From(bounds);
				// Children are keyed by position, "0", "1" and so on; invalid bounds are left out
				// and that child is not moved on restore.
				if (saved.Valid) layout.Children[i.ToString(CultureInfo.InvariantCulture)] = saved;
			}
			m_placements.Save(m_sessionFile, layout);
		}

		private void RestoreLayout()
		{
			SavedWindowLayout layout = m_placements.Load(m_sessionFile);
			if (layout == null)
			{
				// With no stored layout only two or more children are arranged.
				if (MdiChildren.Length > 1) Arrange(m_arrangement);
				return;
			}
			Bounds = WindowPlacementStore.KeepVisible(layout.Main.Rectangle, ScreenAreas());
			if (layout.Maximized) WindowState = FormWindowState.Maximized;
			// SetBorderless also writes the preference to SaveData.
			SetBorderless(layout.Borderless);
			m_arrangement = Enum.IsDefined(typeof(MdiLayout), layout.Arrangement) ? (MdiLayout)layout.Arrangement : MdiLayout.Cascade;
			if (layout.Custom)
			{
				MDIChild[] children = Sessions();
				m_arranging = true;
				for (int i = 0; i < children.Length; i++)
				{
					SavedWindowBounds saved;
					if (layout.Children.TryGetValue(i.ToString(CultureInfo.InvariantCulture), out saved) && saved.Valid) children[i].Bounds = saved.Rectangle;
				}
				m_arranging = false;
				m_customLayout = true;
			}
			else
			{
				Arrange(m_arrangement);
			}
			// Tabbed is applied last, after the bounds, and maximizes the active child.
			SetTabbed(layout.Tabbed);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The base runs first so a handler can cancel before the save prompt appears.
			base.OnFormClosing(e);
			if (e.Cancel) return;
			if (!AskToSave())
			{
				e.Cancel = true;
				return;
			}
			// Set and never cleared: the children closing with the window must not mark the file
			// changed.
			m_replacing = true;
			SaveLayout();
			SaveMainWindow();
			m_saveData.Save();
		}
	}
}
