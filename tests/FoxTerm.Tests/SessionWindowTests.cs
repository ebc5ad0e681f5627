/*
 * Exercises Form1 end to end: opening and saving session files, the windows they create, and
 * dialogs reached through menu clicks. NewForm builds each form over its own save data and layouts
 * folder inside a per-test temporary folder. Dispose closes every form while answering No to save
 * prompts, then deletes that folder. Peers are a loopback TcpListener or a socat pty pair, and the
 * screen is read from the text box inside each session's TerminalView. Answering runs an action
 * while a timer clicks a named button on each modal box, so tests can get past message boxes and
 * dialogs that would otherwise block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace FoxTerm.Tests;

/// <summary>
/// Session files opened and saved through Form1, with their sessions' windows showing what the peer
/// sends (the WebView2 stand-in's text box is the screen).
/// </summary>
public sealed class SessionWindowTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "foxterm-window-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Every form made by NewForm is tracked here so that Dispose can close it.
    /// </summary>
    readonly List<Form1> forms = new();

    Form1 NewForm()
    {
        // Both save data paths and the layouts folder are inside the per-test folder, so forms
        // share no stored state with other tests.
        var form = new Form1(null, new SaveData(Path.Combine(folder, "foxterm.dat"), Path.Combine(folder, "none.dat")), Path.Combine(folder, "layouts"));
        forms.Add(form);
        form.Show();
        return form;
    }

    public void Dispose()
    {
        // A changed session asks whether to save it.
        foreach (var form in forms) { Answering("No", form.Close); form.Dispose(); }
        Directory.Delete(folder, true);
    }

    static void Until(Func<bool> condition) => TelnetSession.Until(condition);

    /// <summary>
    /// Searches only the second level of the main menu and matches the item's Text exactly,
    /// ampersand included. Single throws if no item or more than one item matches.
    /// </summary>
    static void Menu(Form1 form, string item) =>
        form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>()).Single(entry => entry.Text == item).PerformClick();

    /// <summary>
    /// The screen is the first control of the TerminalView's Browser; the cast fails if that
    /// control is not a TextBox.
    /// </summary>
    static TextBox Screen(MDIChild child) => (TextBox)child.Controls.OfType<TerminalView>().Single().Browser.Controls[0];

    /// <summary>Key presses on the screen, as the keyboard gives them (Enter is CR).</summary>
    static void Type(MDIChild child, string keys)
    {
        // OnKeyPress is protected on Control, so reflection calls it directly to deliver each
        // character as a key press.
        var press = typeof(Control).GetMethod("OnKeyPress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        foreach (char key in keys) press.Invoke(Screen(child), new object[] { new KeyPressEventArgs(key) });
    }

    string SessionFile(string sessions)
    {
        string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".fts");
        // Wraps the given session elements in a FoxTermSession root and writes them under a unique
        // .fts name.
        File.WriteAllText(file, "<FoxTermSession>" + sessions + "</FoxTermSession>");
        return file;
    }

    static string ReadUntil(Stream stream, string expected)
    {
        var received = new StringBuilder();
        var buffer = new byte[256];
        // The blocking reads run on a task while Until waits for it. Each chunk is decoded with
        // code page 28591, and reading stops once the text contains expected or a read returns 0
        // bytes. Whatever has arrived is returned in either case.
        var reader = Task.Run(() =>
        {
            while (!received.ToString().Contains(expected))
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0) break;
                received.Append(Encoding.GetEncoding(28591).GetString(buffer, 0, count));
            }
        });
        Until(() => reader.IsCompleted);
        return received.ToString();
    }

    [Fact]
    public void TelnetSessionFileConnectsShowsThePeersTextAndSendsTypedLines()
    {
        // Port 0 lets the system pick a free port, which the session file then names.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var form = NewForm();
            Assert.True(form.OpenSessionFile(SessionFile($"<TelnetConnection alias=\"peer\"><Connection><IPAddress>127.0.0.1</IPAddress><Port>{port}</Port></Connection></TelnetConnection>")));
            // Accepting starts only after OpenSessionFile returns; until then the incoming
            // connection waits in the listener's backlog.
            var accepted = listener.AcceptTcpClientAsync();
            Until(() => accepted.IsCompleted);
            using var client = accepted.Result;
            var stream = client.GetStream();
            byte[] hello = Encoding.ASCII.GetBytes("hello from the peer\n");
            stream.Write(hello, 0, hello.Length);

            MDIChild child = Assert.Single(form.Sessions());
            Until(() => Screen(child).Text.Contains("hello from the peer"));
            // The window title combines the alias with the connection state.
            Assert.Equal("peer: Connected", child.Text);
            // Enter is sent as the session's newline, CR NUL for Telnet.
            Type(child, "ls\r");
            Assert.Contains("ls\r\0", ReadUntil(stream, "ls\r\0"));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void SerialSessionOnAPtyPairExchangesText()
    {
        string device = Path.Combine(folder, "ttyA"), peerPath = Path.Combine(folder, "ttyB");
        // Uses the same socat pty pair as the serial connection tests; the session opens one link
        // and the test plays the peer on the other.
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={device} pty,raw,echo=0,link={peerPath}") { UseShellExecute = false });
        try
        {
            // Waits for both pty links before the session file names one of them.
            Until(() => File.Exists(device) && File.Exists(peerPath));
            var form = NewForm();
            Assert.True(form.OpenSessionFile(SessionFile($"<COMPort alias=\"bench\"><Connection><Port>{device}</Port><Baud>115200</Baud></Connection></COMPort>")));
            MDIChild child = Assert.Single(form.Sessions());
            Assert.Equal("bench: Connected", child.Text);

            using var peer = new FileStream(peerPath, FileMode.Open, FileAccess.ReadWrite);
            byte[] ping = Encoding.ASCII.GetBytes("ping\n");
            peer.Write(ping, 0, ping.Length);
            peer.Flush();
            Until(() => Screen(child).Text.Contains("ping"));
            // Serial sessions send LF for Enter unless set otherwise.
            Type(child, "pong\r");
            // Equal rather than Contains: the peer must receive exactly LF, with no CR before it.
            Assert.Equal("pong\n", ReadUntil(peer, "pong\n"));
        }
        finally
        {
            socat.Kill();
            socat.WaitForExit(2000);
        }
    }

    [Fact]
    public void SavedSessionFileOpensAgainWithEverySessionsSettings()
    {
        // One session of each connection type, with connection, format, logging, trigger and alias
        // settings set. Saving and reopening must carry every one of these sections.
        var com = new COMData();
        com.SetConn(COMData.ELEM_NAME_PORT, Path.Combine(folder, "no-such-port"));
        com.SetConn(COMData.ELEM_NAME_BAUD, "19200");
        com.SetConn(COMData.ELEM_NAME_PARITY, "even");
        com.SetFormat(ConnectionData.ATTR_NAME_NEWLINE, "CRLF");
        com.SetFormat(ConnectionData.ATTR_NAME_ENCODING, "UTF-8");
        com.SetLog(ConnectionData.ATTR_NAME_LOG_FILENAME, Path.Combine(folder, "bench.log"));
        com.SetTrigger(ConnectionData.ATT_NAME_TRIGGER_SEQ, "login:");
        com.SetAlias(ConnectionData.ATTR_NAME_ALIAS, "bench");
        var telnet = new TelnetData();
        telnet.SetConn(TelnetData.ELEM_NAME_IP_ADDRESS, "127.0.0.1");
        telnet.SetConn(TelnetData.ELEM_NAME_PORT, "1");
        telnet.SetConn(TelnetData.ATTR_NAME_KEEP_ALIVE, "5");
        telnet.SetConn(TelnetData.ATTR_NAME_KEEP_ALIVE_CMD, "[NOP]");
        telnet.SetFormat(ConnectionData.ATTR_NAME_OUTPUT_FORMAT, "terminalFormat");
        // The empty alias leaves the Telnet session to be named by its address and port, as the
        // alias check below expects.
        telnet.SetAlias(ConnectionData.ATTR_NAME_ALIAS, "");
        var ssh = new SshData();
        ssh.SetConn(SshData.ELEM_NAME_HOST, "127.0.0.1");
        ssh.SetConn(SshData.ELEM_NAME_PORT, "1");
        ssh.SetConn(SshData.ELEM_NAME_USER, "tester");
        ssh.SetConn(SshData.ELEM_NAME_AUTHENTICATION, "PrivateKey");
        ssh.SetConn(SshData.ELEM_NAME_KEY_FILE, Path.Combine(folder, "id_rsa"));
        ssh.SetAlias(ConnectionData.ATTR_NAME_ALIAS, "shell");

        var first = NewForm();
        foreach (ConnectionData data in new ConnectionData[] { com, telnet, ssh }) first.OpenConnection(data);
        string file = Path.Combine(folder, "saved.fts");
        first.SaveSessionFile(file);
        var second = NewForm();
        Assert.True(second.OpenSessionFile(file));

        var document = new XmlDocument();
        // Each session's data is serialised to XML against one shared document, so the two forms
        // are compared text for text.
        string[] Saved(Form1 form) => form.Sessions().Select(child => child.connectionData().xmlElement(document).OuterXml).ToArray();
        Assert.Equal(Saved(first), Saved(second));
        Assert.Equal(new[] { "bench", "127.0.0.1:1", "shell" }, second.Sessions().Select(child => child.alias()));
        Assert.Equal(new[] { typeof(COMData), typeof(TelnetData), typeof(SshData) }, second.Sessions().Select(child => child.connectionData().GetType()));
        // Reopening a file that was just saved leaves the form marked unchanged.
        Assert.False(second.SessionChanged);
    }

    /// <summary>Answers every message box that opens, the newest first, with the given button (after fill, if given), counting them.</summary>
    static int Answering(string button, Action action, Action<Form> fill = null)
    {
        int asked = 0;
        Form pending = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The newest modal form is the one waiting for an answer. A box that has already been
            // clicked is skipped until its BeginInvoke has run.
            Form box = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal);
            if (box == null || box == pending) return;
            // fill runs on every tick that finds an unanswered box, before the button search. A
            // box without the named button is left open, and fill runs again on the next tick.
            fill?.Invoke(box);
            var answer = box.Controls.OfType<Button>().FirstOrDefault(control => control.Text.Replace("&", "") == button);
            if (answer == null) return;
            // Clicked from the message loop, not from this tick, so a box the click opens is answered too.
            asked++;
            pending = box;
            box.BeginInvoke((Action)(() => { pending = null; answer.PerformClick(); }));
        };
        timer.Start();
        // action runs on the test thread, and the timer only ticks while a modal loop or other
        // message pumping runs. The timer is disposed on return, so boxes that open later are not
        // answered.
        action();
        return asked;
    }

    [Fact]
    public void AutomaticActionsRunOnlyWhenTheReviewIsAnsweredYes()
    {
        string log = Path.Combine(folder, "startup.log");
        // The COM session logs at startup and the Telnet session is a second entry. The test
        // expects one review prompt for the whole file, not one per session.
        string file = SessionFile(
            $"<COMPort><Connection><Port>{Path.Combine(folder, "no-port")}</Port></Connection><Logging><LogFilename>{log}</LogFilename><LogAtStartup>true</LogAtStartup></Logging></COMPort>" +
            "<TelnetConnection><Connection><IPAddress>127.0.0.1</IPAddress><Port>1</Port></Connection></TelnetConnection>");

        var refused = NewForm();
        Assert.Equal(1, Answering("No", () => Assert.True(refused.OpenSessionFile(file))));
        Assert.All(refused.Sessions(), child => Assert.False(child.connectionData().AutomaticActionsTrusted));
        Assert.False(File.Exists(log));

        var trusted = NewForm();
        Assert.Equal(1, Answering("Yes", () => Assert.True(trusted.OpenSessionFile(file))));
        Assert.All(trusted.Sessions(), child => Assert.True(child.connectionData().AutomaticActionsTrusted));
        // After Yes, the COM session logs to the file named in the session file.
        Assert.Equal(log, trusted.Sessions()[0].logging());
    }

    [Fact]
    public void OptionsReachTheMainWindowDiagnosticsAndEverySession()
    {
        var form = NewForm();
        foreach (string port in new[] { "1", "2" })
        {
            var telnet = new TelnetData();
            telnet.SetConn(TelnetData.ELEM_NAME_IP_ADDRESS, "127.0.0.1");
            telnet.SetConn(TelnetData.ELEM_NAME_PORT, port);
            form.OpenConnection(telnet);
        }
        // A diagnostic log writing into the test folder replaces the global one for this test. The
        // finally block puts the previous log back and disposes the test's log, which the exchange
        // returns.
        var store = new RollingDiagnosticStore(Path.Combine(folder, "Logs"), RollingDiagnosticStore.DefaultFileBytes, RollingDiagnosticStore.DefaultFileCount);
        var previous = Diagnostics.ExchangeForTests(new DiagnosticLog(store, DiagnosticLevel.Off, 16, () => DateTime.UtcNow));
        try
        {
            // OK on Options, on its refusal of a too small buffer, on Options again with the buffer
            // corrected, and on the note that the level's preference file is not set up here.
            int refused = 0;
            Answering("OK", () => Menu(form, "&Options..."), box =>
            {
                // refused counts the invalid-buffer box, so the second visit to Options enters the
                // corrected size.
                if (box.Text == "Invalid Minimum Buffer Size") refused++;
                if (!(box is Options)) return;
                ((ComboBox)box.Controls["transparencyDropDown"]).SelectedIndex = 3;
                ((ComboBox)box.Controls["stackTraceLogging"]).SelectedIndex = 1;
                // 12 is refused as too small; 50000 is accepted and must reach every session's
                // window buffer setting.
                box.Controls["m_minBufferSize"].Text = refused == 0 ? "12" : "50000";
            });
            Assert.Equal(1, refused);
            // The test expects opacity 0.7 from transparency entry 3.
            Assert.Equal(0.7, form.Opacity, 2);
            Assert.Equal(DiagnosticLevel.Enabled, Diagnostics.Level);
            Assert.All(form.Sessions(), child => Assert.Equal("50000", child.connectionData().getElement(ConnectionData.ATT_NAME_WIN_BUFFER)));
            Assert.True(form.SessionChanged);
        }
        finally
        {
            Diagnostics.ExchangeForTests(previous)?.Dispose();
        }
    }

    [Fact]
    public void NewSessionDialogStaysOpenWithItsEntriesAfterARefusal()
    {
        var form = NewForm();
        int refused = 0;
        Answering("OK", () => Menu(form, "New &Telnet Session..."), box =>
        {
            // Any box other than TelnetDlg is counted as a refusal and answered OK, after which
            // the dialog reappears with its fields as they were left.
            if (!(box is TelnetDlg)) { refused++; return; }
            TextBox[] fields = box.Controls.OfType<TextBox>().ToArray();   // address, port, keep-alive, its text, alias
            // The first pass sets a bad address together with a port and an alias; the second pass
            // fixes only the address. The alias surviving to the stored session shows that the
            // fields outlived the refusal.
            if (refused == 0) { fields[0].Text = "not a host!"; fields[1].Text = "1"; fields[4].Text = "kept"; }
            else fields[0].Text = "127.0.0.1";
        });
        Assert.Equal(1, refused);
        Assert.Equal("kept", SessionFormatFields.StoredAlias(Assert.Single(form.Sessions()).connectionData()));
    }

    [Fact]
    public void SessionFileReopensWithItsWindowLayout()
    {
        // Two identical Telnet sessions, told apart only by their window positions.
        string file = SessionFile(string.Concat(Enumerable.Repeat("<TelnetConnection><Connection><IPAddress>127.0.0.1</IPAddress><Port>1</Port></Connection></TelnetConnection>", 2)));
        var first = NewForm();
        Assert.True(first.OpenSessionFile(file));
        Menu(first, "Tile &Vertically");
        // One window is moved away from the tiled layout, so the test cannot pass through retiling
        // alone.
        first.Sessions()[1].Bounds = new System.Drawing.Rectangle(40, 30, 300, 200);
        var layout = first.Sessions().Select(child => child.Bounds).ToArray();
        // The first form is closed before the file is opened again, and the bounds recorded just
        // before closing must come back exactly.
        first.Close();

        var second = NewForm();
        Assert.True(second.OpenSessionFile(file));
        Assert.Equal(layout, second.Sessions().Select(child => child.Bounds));
    }

    [Fact]
    public void TabbedWindowsShowEachSessionFillingTheMainWindowAndReopenTabbed()
    {
        string file = SessionFile(string.Concat(Enumerable.Repeat("<TelnetConnection><Connection><IPAddress>127.0.0.1</IPAddress><Port>1</Port></Connection></TelnetConnection>", 3)));
        var first = NewForm();
        Assert.True(first.OpenSessionFile(file));
        Menu(first, "Tabbed Windows");
        // In tabbed mode the active child must cover the whole MDI client area, and selecting the
        // first tab must both activate and fill its session.
        AssertActiveFills(first);
        first.Controls.OfType<TabControl>().Single().SelectedIndex = 0;
        Assert.Same(first.Sessions()[0], first.ActiveMdiChild);
        AssertActiveFills(first);
        // No declines the save prompt on close, yet the file still reopens tabbed, as the next
        // fill check shows.
        Answering("No", first.Close);

        var second = NewForm();
        Assert.True(second.OpenSessionFile(file));
        AssertActiveFills(second);
        // A second click on Tabbed Windows turns tabs off and restores normal windows narrower
        // than the client area.
        Menu(second, "Tabbed Windows");
        Assert.All(second.Sessions(), child => Assert.Equal(FormWindowState.Normal, child.WindowState));
        Assert.True(second.ActiveMdiChild.Width < second.Controls.OfType<MdiClient>().Single().ClientSize.Width);
    }

    static void AssertActiveFills(Form1 form)
    {
        // DoEvents lets pending layout messages run before sizes are read; on failure the message
        // shows both sizes.
        Application.DoEvents();
        var area = form.Controls.OfType<MdiClient>().Single().ClientSize;
        Assert.True(form.ActiveMdiChild.Width >= area.Width && form.ActiveMdiChild.Height >= area.Height, form.ActiveMdiChild.Size + " in " + area);
    }

    [Fact]
    public void FindFromTheSessionMenuSelectsWrittenText()
    {
        using var session = new TelnetSession();
        session.Send("alpha\r\nthe needle here\r\n");
        Until(() => Screen(session.Child).Text.Contains("needle"));
        // Find is reached from the session window's context menu, and the dialog is then looked up
        // among the open forms.
        session.Child.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Find...").PerformClick();
        var find = Application.OpenForms.OfType<TerminalFindDialog>().Single();
        // The query is upper case while the screen text is lower case, so the search must ignore
        // case.
        find.Controls["query"].Text = "NEEDLE";
        ((Button)find.Controls["findNext"]).PerformClick();
        Until(() => Screen(session.Child).SelectedText == "needle");
        find.Controls["query"].Text = "haystack";
        ((Button)find.Controls["findNext"]).PerformClick();
        // A term that is not found is reported in the result label.
        Until(() => find.Controls["result"].Visible && find.Controls["result"].Text == "Text not found.");
    }
}
