/*
 * Connects an MDI terminal child to an SSH shell through an SshConnection, turning its events into
 * menu and log updates and sending terminal writes as bytes on the session. Opening builds
 * SshSettings from the current SshData and gives the connection two callbacks. One supplies a
 * secret, trying in turn the secret handed in with the data, the credential store, an unencrypted
 * key file, and finally a prompt. The other checks the server key against SshKnownHosts and asks
 * the user on the UI thread. Connection events are queued onto the UI thread with Post and dropped
 * when their session id no longer matches, so a replaced session cannot change the menus or logs.
 */
namespace FoxTerm
{
    using System;
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Text;
    using System.Windows.Forms;

    // Protocol adapter for SSH shell sessions.
    internal sealed class MDIChildSsh : MDIChild
    {
        /// <summary>
        /// Replaced on every open by the ConnectionData passed in; starts as an empty SshData so
        /// alias, logging and dialog accessors work before the first open.
        /// </summary>
        private SshData data = new SshData();
        /// <summary>
        /// Shared by every event handler below and disposed only in ConnectionClose; it is never
        /// recreated.
        /// </summary>
        private readonly SshConnection connection;
        private readonly SshKnownHosts hosts;
        internal MDIChildSsh(Form parent, SshConnection connection = null,
            SshKnownHosts hosts = null)
            : base(parent)
        {
            // Callers may inject the connection and known-hosts store; otherwise defaults are
            // built here.
            this.connection = connection ?? new SshConnection(null, 15000);
            this.hosts = hosts ?? new SshKnownHosts(null);
            // The predicate is evaluated later by DataReceivedForSession, so text from a session
            // that is no longer current can be dropped at that point rather than when it is
            // raised.
            this.connection.SessionTextReceived += (id, text) =>
                DataReceivedForSession(text, () => this.connection.CurrentId == id);
            this.connection.Connected += id => Post(() =>
            {
                // A late Connected event from an older attempt is ignored, so it cannot enable the
                // connected menu options for a newer session.
                if (this.connection.CurrentId != id) { return; }
                ConnectedMenuOptionsThreadSafe();
                LogInfo("SSH connected.");
            });
            this.connection.Disconnected += (id, error) => Post(() =>
            {
                // Compared with LatestId, not CurrentId, so only the end of the most recently
                // started session resets the menus; errors are traced and logged under the SSH
                // category, and a clean close is logged as info.
                if (id != this.connection.LatestId) { return; }
                NotConnectedMenuOptionsThreadSafe();
                if (error != null)
                {
                    Trace(error);
                    LogError(error.Message, "SSH");
                }
                else { LogInfo("SSH connection closed."); }
            });
            // The XMODEM item is disabled and removed from the context menu, together with the
            // separator and cancelXmodemTransferToolStripMenuItem.
            xmodem128ByteCRC16ToolStripMenuItem.Enabled = false;
            contextMenuStrip1.Items.Remove(xmodem128ByteCRC16ToolStripMenuItem);
            contextMenuStrip1.Items.Remove(xmodemToolStripSeparator);
            contextMenuStrip1.Items.Remove(cancelXmodemTransferToolStripMenuItem);
            // Added at the end of the context menu after the XMODEM entries have been removed.
            ToolStripMenuItem forget = new ToolStripMenuItem("Forget saved SSH host key...");
            forget.Click += (_, __) =>
            {
                // Button2, the No button, is the default, so pressing Enter does not forget the
                // key.
                if (MessageBox.Show(this,
                    "Forget this server's saved SSH host key? Verify its fingerprint before accepting a replacement.",
                    "SSH host key", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    try
                    {
                        // The session is closed before the entry is removed; the entry to remove
                        // is identified by settings built from the current data.
                        CloseSession();
                        this.hosts.Forget(new SshSettings(data));
                    }
                    catch (Exception)
                    {
                        // Any failure, including one from CloseSession, produces this fixed
                        // message; the exception itself is not logged.
                        LogError("Could not remove the saved SSH host key.", "SSH");
                    }
                }
            };
            contextMenuStrip1.Items.Add(forget);
        }
        /// <summary>
        /// Queues the action on the UI thread without waiting. The check is repeated inside the
        /// queued delegate because the form can be disposed between queueing and running. An
        /// InvalidOperationException from BeginInvoke is swallowed, which drops the action.
        /// </summary>
        private void Post(MethodInvoker action)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        if (!IsDisposed && !Disposing) { action(); }
                    }));
                }
            }
            catch (InvalidOperationException) { }
        }
        private T OnUi<T>(Func<T> action)
        {
            // Returns default(T) when there is no usable window: null for the secret prompts and
            // false for the host-key prompt, which counts as not accepted.
            if (IsDisposed || !IsHandleCreated) { return default(T); }
            // Invoke blocks the calling thread until the UI thread has produced the prompt's
            // answer.
            return InvokeRequired ? (T)Invoke(action) : action();
        }
        /// <summary>
        /// Returns false on every path, including success; menu changes come from the Connected and
        /// Disconnected handlers.
        /// </summary>
        protected override bool OpenSessionImpl(ConnectionData cd)
        {
            // The cast sits outside the try, so a ConnectionData that is not SshData throws to the
            // caller instead of being logged.
            data = (SshData)cd;
            try
            {
                SshSettings settings = new SshSettings(data);
                // Captured by the secret callback below, which hands it out at most once.
                string supplied = data.TakeSecret();
                // Example of the callback order: on the first request a supplied password is
                // returned. On a second request the stored credential is tried, then, for
                // PrivateKey authentication, a key file that loads without a passphrase, and last
                // a prompt.
                connection.Open(settings, cancelled =>
                {
                    if (cancelled.IsCancellationRequested) { return null; }
                    string secret = supplied;
                    // Cleared before use, so any later request in the same open falls through to
                    // the store or the prompt.
                    supplied = null;
                    if (secret != null) { return secret; }
                    try { secret = SshCredentialStore.Read(SshCredentialStore.Target(settings)); }
                    catch (Win32Exception) { }
                    if (secret != null) { return secret; }
                    // Any other exception from loading the key file, such as one for a missing
                    // file, leaves the callback.
                    if (settings.Authentication == "PrivateKey")
                    {
                        // A key that loads without a passphrase is used with an empty one.
                        try { using (new Renci.SshNet.PrivateKeyFile(settings.KeyFile)) { return ""; } }
                        catch (Renci.SshNet.Common.SshPassPhraseNullOrEmptyException) { }
                        // The prompt gets a delegate that reports cancellation, so it can close
                        // when the connection attempt is cancelled.
                        return OnUi(() => MacroPrompt.Ask(this,
                            "SSH private-key passphrase (leave empty for an unencrypted key)",
                            true, "", () => cancelled.IsCancellationRequested));
                    }
                    return OnUi(() => MacroPrompt.Ask(this,
                        "SSH password for " + settings.Username + "@" + settings.Host,
                        true, "", () => cancelled.IsCancellationRequested));
                }, (key, cancelled) => hosts.Verify(settings, key, unknown =>
                {
                    // The unknown flag is passed to the prompt, which returns whether the user
                    // accepts the presented key.
                    bool accepted = OnUi(() => SshHostPrompt.Ask(this, settings.Endpoint,
                        unknown, cancelled));
                    // An answer given after cancellation throws instead of being returned as an
                    // acceptance.
                    cancelled.ThrowIfCancellationRequested();
                    return accepted;
                }));
            }
            catch (Exception error)
            {
                // ArgumentException messages are shown as they are, while every other error is
                // logged only through SafeError.
                Trace(SshConnection.SafeError(error)); LogError(error is ArgumentException ? error.Message
                    : SshConnection.SafeError(error).Message, "SSH settings"); }
            return false;
        }

        protected override bool CloseSessionImpl()
        {
            connection.Close();
            return true;
        }

        /// <summary>
        /// Runs the final teardown, also clearing any secret still pending on the data object.
        /// </summary>
        protected override void ConnectionClose()
        {
            connection.Dispose();
            data.PendingSecret = null;
        }

        public override bool isConnectionOpen() { return connection.IsOpen; }

        internal bool IsOpening
        {
            // True while an attempt is underway: for example, CurrentId 3 with IsOpen false.
            get { return connection.CurrentId != 0 && !connection.IsOpen; }
        }

        public override ConnectionData connectionData() { return data; }
        public override string alias() { return data.getAlias(ConnectionData.ATTR_NAME_ALIAS); }
        protected override string startupMacro()
        { return data.getElement(ConnectionData.ATTR_NAME_START_UP_MACRO_FILENAME); }
        public override void setLogFile(string filename)
        { data.SetLog(ConnectionData.ATTR_NAME_LOG_FILENAME, filename); }
        public override bool startLogging()
        { return startLoggingThreadSafe(data.getElement(ConnectionData.ATTR_NAME_LOG_FILENAME), alias()); }
        public override bool stopLogging() { return stopLoggingThreadSafe(alias()); }
        protected override string getTimestamp()
        {
            string format = data.getElement(ConnectionData.ATTR_NAME_TIMESTAMP_FORMAT);
            // An empty format means no timestamp; any other value is passed to DateTime.ToString
            // and can throw FormatException if it is invalid.
            return format.Length > 0 ? System.DateTime.Now.ToString(format) : "";
        }

        public override void ConnectionWrite(string text)
        {
            // CRLF is checked first and wins if both modes are set: "ls\n" becomes "ls\r\n" or
            // "ls\r".
            if (m_isCRLF) { text = text.Replace("\n", "\r\n"); }
            else if (m_isCR) { text = text.Replace("\n", "\r"); }
            ConnectionWrite(EncodeOutput(text));
        }
        public override void ConnectionWrite(byte[] bytes)
        {
            // Raw-mode output is shown as Latin-1, one character per byte, before the bytes go to
            // the connection.
            CheckInteractiveSend();
            if (isRawModeOutput()) { ProcessRaw(Encoding.Latin1.GetString(bytes), false); }
            // The second argument is true whenever the call is not made on the form's UI thread or
            // the handle does not exist yet.
            connection.Write(bytes, !IsHandleCreated || InvokeRequired);
        }
        protected override void RawWrite(string text)
        { ConnectionWrite(Encoding.Latin1.GetBytes(text)); }
        internal override Action<byte[]> CreateTransferWriter()
        { return connection.CaptureWriter(true); }
        protected override void TerminalSizeChanged(int columns, int rows)
        { try { connection.Resize(columns, rows); } catch (ArgumentOutOfRangeException) { } }
        public override void ProbeDevice(string text)
        {
            try
            {
                // Local echo happens only after the send returns without throwing.
                ConnectionWrite(text);
                if (isEcho()) { Write(text, WriteContext.eSEND); }
            }
            catch (Exception error) { LogError(SshConnection.SafeError(error).Message, "SSH send"); }
        }
        public override void ProbeDevice(byte[] bytes)
        {
            try
            {
                ConnectionWrite(bytes);
                if (isEcho()) { Write(Encoding.Latin1.GetString(bytes), WriteContext.eSEND); }
            }
            catch (Exception error) { LogError(SshConnection.SafeError(error).Message, "SSH send"); }
        }
        protected override void ConnectionSetup()
        {
            // The dialog edits the same data object; on OK the parent is notified and the session
            // is closed and reopened with the edited data.
            using (SshDialog dialog = new SshDialog(data))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ((Form1)MdiParent).SessionInvalidated(alias() + " SSH settings changed"); CloseSession();
                    OpenSession(data);
                }
            }
        }
    }
}
