/*
 * Hosts a terminal emulator page in WebView2 and talks to it through JSON web messages. Page
 * assets are served from embedded resources under a local https origin, and navigation elsewhere,
 * popups, downloads, permissions and dev tools are blocked. Output is split into chunks and sent
 * one write at a time; the next chunk goes only after the page acknowledges the previous one by
 * id. For search, the host asks the page for a snapshot of its rows, matches it in C# with
 * FindDocument, and sends back the selection or the marked lines. One counter supplies ids for
 * writes, copies and searches, so replies to older requests are ignored.
 */
namespace FoxTerm
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Windows.Forms;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.WinForms;

    internal sealed class TerminalView : UserControl
    {
        private readonly WebView2 browser = new WebView2 { Dock = DockStyle.Fill };
        private readonly Label status = new Label
        {
            Dock = DockStyle.Bottom, Height = 22,
            Text = "Starting terminal...", AutoEllipsis = true
        };
        private readonly string profileDirectory;
        private System.Threading.Tasks.Task initialize;
        /// <summary>
        /// Total characters held in pending, limited to 1,048,576 by Append.
        /// </summary>
        private int queuedCharacters;
        /// <summary>
        /// One sequence for write, copy and search ids, so ids are never reused within a view.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Id of the write awaiting its "written" acknowledgement, or 0 when none is outstanding.
        /// </summary>
        private int inFlight;
        /// <summary>
        /// Set by the page's "ready" message; until then Send drops messages and queued output
        /// waits.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Id of the copy awaiting its "selection" reply, or 0 when none is pending.
        /// </summary>
        private int copyRequest;
        private int searchRequest;
        /// <summary>
        /// Reset for each search; at most two snapshot resends are made before an error is shown.
        /// </summary>
        private int searchRetries;
        private FindOptions findOptions;
        private bool markAll;
        private readonly Action<string> writeClipboard;
        /// <summary>
        /// A high surrogate held back from the end of the previous Append, so the pair is sent
        /// together; '\0' means none is held.
        /// </summary>
        private char highSurrogate;
        private readonly Queue<string> pending = new Queue<string>();
        /// <summary>
        /// Text restored to the status bar on ready and whenever no lines are marked.
        /// </summary>
        private string baseStatus = "VT terminal • scrollback: 10,000 lines";

        internal event Action<string> Input;
        internal event Action<Exception> Failed;
        internal event Action<Point> ViewMenuRequested;
        internal event Action FindRequested;
        internal event Action<bool> SearchCompleted;
        internal event Action<FindState> FindStateChanged;
        internal event Action CopyAvailabilityChanged;
        internal bool CanCopy { get; private set; }
        internal bool CanCopyLines { get; private set; }
        internal event Action<int, int> TerminalResized;
        internal bool Ready { get { return ready; } }
        /// <summary>
        /// True only once ready, with nothing queued and no write awaiting acknowledgement.
        /// </summary>
        internal bool Idle { get { return ready && pending.Count == 0 && inFlight == 0; } }
        internal WebView2 Browser { get { return browser; } }
        internal TerminalView(string profileDirectory = null,
            Action<string> writeClipboard = null)
        {
            this.writeClipboard = writeClipboard ?? Clipboard.SetText;
            this.profileDirectory = profileDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FoxTerm", "WebView2");
            Dock = DockStyle.Fill;
            Controls.Add(browser);
            Controls.Add(status);
            // Initialization starts when the control loads, and any failure goes to Report.
            Load += async (_, __) =>
            {
                try { await InitializeAsync(); }
                catch (Exception error) { Report(error); }
            };
        }

        internal System.Threading.Tasks.Task InitializeAsync()
        {
            // Memoized, so the Load handler and other callers share one initialization; a faulted
            // task stays cached.
            return initialize ?? (initialize = InitializeCore());
        }

        private async System.Threading.Tasks.Task InitializeCore()
        {
            var options = new CoreWebView2EnvironmentOptions
            {
                IsCustomCrashReportingEnabled = true
            };
            CoreWebView2Environment environment = await CoreWebView2Environment
                .CreateAsync(null, profileDirectory, options);
            await browser.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            // The browser's context menu is replaced by the native View menu.
            core.Settings.AreDefaultContextMenusEnabled = true;
            // Every browser menu request is marked handled and forwarded as a screen point for the
            // native menu.
            core.ContextMenuRequested += (sender, args) =>
            {
                args.Handled = true;
                if (ViewMenuRequested != null)
                { ViewMenuRequested(browser.PointToScreen(args.Location)); }
            };
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.PermissionRequested += (sender, args) =>
                args.State = CoreWebView2PermissionState.Deny;
            core.NewWindowRequested += (sender, args) => args.Handled = true;
            core.DownloadStarting += (sender, args) => args.Cancel = true;
            // Only this exact address may load; every other navigation, including reloads with
            // another query, is cancelled.
            core.NavigationStarting += (sender, args) =>
            {
                if (args.Uri != "https://foxterm.local/index.html")
                { args.Cancel = true; }
            };
            core.WebMessageReceived += OnMessage;
            core.ProcessFailed += (_, __) =>
                Report(new IOException("The terminal renderer stopped. Reopen the terminal view to retry."));
            // All requests to the local origin are answered from embedded assets.
            core.AddWebResourceRequestedFilter(
                "https://foxterm.local/*",
                CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (sender, args) =>
            {
                string contentType;
                Stream asset = EmbeddedDistribution.OpenTerminalAsset(
                    args.Request.Uri, out contentType);
                // A missing asset gets an empty 404 body, and every response forbids sniffing and
                // caching.
                args.Response = environment.CreateWebResourceResponse(
                    asset ?? new MemoryStream(), asset == null ? 404 : 200,
                    asset == null ? "Not Found" : "OK",
                    "Content-Type: " + contentType + "\r\n" +
                    "X-Content-Type-Options: nosniff\r\n" +
                    "Cache-Control: no-store");
            };
            core.Navigate("https://foxterm.local/index.html");
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (IsDisposed || Disposing) { return; }
            // Messages from any other source document are ignored; unknown types fall through the
            // switch, and parse or property errors go to Report.
            if (args.Source != "https://foxterm.local/index.html") { return; }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(args.WebMessageAsJson))
                {
                    JsonElement root = document.RootElement;
                    string type = root.GetProperty("type").GetString();
                    switch (type)
                    {
                        case "ready":
                            ready = true;
                            status.Text = baseStatus;
                            // Output queued before the page was ready starts flowing now.
                            Pump();
                            break;
                        case "input":
                            string data = root.GetProperty("data").GetString();
                            // Over 65,536 characters the whole input is dropped and reported, not
                            // truncated.
                            if (data != null && data.Length > 65536)
                            {
                                Report(new IOException("Input exceeds 64 KiB and was not sent. Send a file or use a smaller paste."));
                                break;
                            }
                            if (data != null && Input != null) { Input(data); }
                            break;
                        case "selection":
                            // Only the reply to the current copy request is used; text is written
                            // to the clipboard only if it is non-empty and at most 8,388,608
                            // characters.
                            if (copyRequest != 0 && root.GetProperty("id").GetInt32() == copyRequest)
                            {
                                copyRequest = 0;
                                string selection = root.GetProperty("data").GetString();
                                if (!string.IsNullOrEmpty(selection) && selection.Length <= 8388608)
                                { writeClipboard(selection); }
                            }
                            break;
                        case "written":
                            // An acknowledgement for any other id is ignored, so only the current
                            // write releases the next chunk.
                            if (root.GetProperty("id").GetInt32() == inFlight) { inFlight = 0; Pump(); }
                            break;
                        case "resize":
                            if (TerminalResized != null)
                            { TerminalResized(root.GetProperty("cols").GetInt32(), root.GetProperty("rows").GetInt32()); }
                            break;
                        case "findRequested":
                            if (FindRequested != null) { FindRequested(); }
                            break;
                        case "copyAvailability":
                            CanCopy = root.GetProperty("text").GetBoolean();
                            CanCopyLines = root.GetProperty("lines").GetBoolean();
                            if (CopyAvailabilityChanged != null) { CopyAvailabilityChanged(); }
                            break;
                        case "searchSnapshot": SearchSnapshot(root); break;
                        case "retrySearch":
                            if (root.GetProperty("id").GetInt32() == searchRequest)
                            {
                                // Example: the first and second retries request a new snapshot;
                                // the third sends an error to the page instead.
                                if (++searchRetries <= 2) { Send(new { type = "searchSnapshot", id = searchRequest }); }
                                else { Send(new { type = "searchError", message = "Output changed during search. Try again." }); }
                            }
                            break;
                        case "findState":
                            // Marked lines are capped at 100,000 entries.
                            var state = new FindState
                            {
                                Found = root.GetProperty("found").GetBoolean(),
                                Line = root.GetProperty("line").GetInt32(),
                                Matches = root.GetProperty("matches").GetInt32(),
                                Error = root.GetProperty("error").GetString(),
                                MarkedLines = root.GetProperty("markedLines").EnumerateArray()
                                    .Take(100000).Select(value => value.GetInt32()).ToArray()
                            };
                            status.Text = state.MarkedLines.Length == 0 ? baseStatus :
                                "Marked lines (" + state.MarkedLines.Length + "): " + FindState.LineList(state.MarkedLines);
                            if (FindStateChanged != null) { FindStateChanged(state); }
                            if (root.GetProperty("completed").GetBoolean() && SearchCompleted != null)
                            { SearchCompleted(state.Found); }
                            break;
                    }
                }
            }
            catch (Exception error) { Report(error); }
        }

        internal void Append(string text)
        {
            if (text.Length == 0) { return; }
            if (highSurrogate != '\0') { text = highSurrogate + text; highSurrogate = '\0'; }
            if (char.IsHighSurrogate(text[text.Length - 1]))
            {
                highSurrogate = text[text.Length - 1]; text = text.Substring(0, text.Length - 1);
            }
            if (text.Length == 0) { return; }
            // Text that does not fit the remaining capacity is dropped entirely and reported, not
            // partly queued.
            if (text.Length > 1048576 - queuedCharacters)
            {
                Report(new IOException("Terminal display queue is full; some display data could not be shown."));
                return;
            }
            // Example: 70,000 characters become chunks of 32,768, 32,768 and 4,464.
            for (int offset = 0; offset < text.Length; )
            {
                int length = Math.Min(32768, text.Length - offset);
                if (offset + length < text.Length &&
                    char.IsHighSurrogate(text[offset + length - 1])) { length--; }
                string chunk = text.Substring(offset, length);
                pending.Enqueue(chunk);
                queuedCharacters += chunk.Length;
                offset += length;
            }
            Pump();
        }

        private void Pump()
        {
            // Sends at most one chunk at a time; the "written" handler calls back here for the
            // next.
            if (!ready || inFlight != 0 || pending.Count == 0 || IsDisposed) { return; }
            string chunk = pending.Dequeue();
            queuedCharacters -= chunk.Length;
            inFlight = ++nextId;
            Send(new { type = "write", data = chunk, id = inFlight });
        }

        private void Send(object message)
        {
            if (!ready || IsDisposed) { return; }
            // Messages are dropped silently when the page is not ready or the control is disposed.
            browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }

        /// <summary>
        /// Line breaks become spaces so the status stays on one line.
        /// </summary>
        internal void Status(string text) { baseStatus = text.Replace('\r', ' ').Replace('\n', ' '); status.Text = baseStatus; }
        internal void ClearTerminal() { Send(new { type = "clear" }); }
        internal void CopySelection(bool lines = false)
        { if (ready) { copyRequest = ++nextId; Send(new { type = "copy", id = copyRequest, lines }); } }
        internal void FindText(string text, bool backwards, bool matchCase)
        { FindText(new FindOptions { Text = text, Backwards = backwards, MatchCase = matchCase }, false); }
        internal void FindText(FindOptions options, bool markAll)
        {
            if (!ready) { return; }
            // Options are stored until the snapshot arrives, and the new id makes replies to
            // earlier searches stale.
            findOptions = options;
            this.markAll = markAll;
            searchRetries = 0;
            searchRequest = ++nextId;
            Send(new { type = "searchSnapshot", id = searchRequest });
        }
        internal void Marks(string action) { Send(new { type = "marks", action }); }
        /// <summary>
        /// Builds a FindDocument from the snapshot rows and turns the page's selection start and
        /// end into offsets. It then picks either the next single hit from that position or, when
        /// marking all, every match.
        /// </summary>
        private void SearchSnapshot(JsonElement root)
        {
            int id = root.GetProperty("id").GetInt32();
            if (id != searchRequest || findOptions == null) { return; }
            try
            {
                JsonElement rows = root.GetProperty("rows");
                FindDocument doc = new FindDocument(
                    rows.EnumerateArray().Select(row => row.GetProperty("text").GetString()).ToArray(),
                    rows.EnumerateArray().Select(row => row.GetProperty("wrapped").GetBoolean()).ToArray(),
                    root.GetProperty("firstRow").GetInt32());
                JsonElement start = root.GetProperty("start"), end = root.GetProperty("end");
                int position = doc.Offset(start.GetProperty("row").GetInt32(), start.GetProperty("character").GetInt32());
                int selectionEnd = doc.Offset(end.GetProperty("row").GetInt32(), end.GetProperty("character").GetInt32());
                var matches = doc.Matches(findOptions);
                var hit = markAll ? null : FindDocument.Select(matches, position,
                    Math.Max(0, selectionEnd - position), root.GetProperty("skipZero").GetBoolean(), findOptions);
                object selection = null;
                if (hit != null)
                {
                    // Document offsets are mapped back to the page's buffer rows and columns, with
                    // zero-length hits flagged.
                    int startLine = doc.RowAt(hit.Index), endLine = doc.RowAt(hit.Index + hit.Length);
                    selection = new { startRow = doc.BufferRows[startLine], startColumn = hit.Index - doc.RowStarts[startLine],
                        endRow = doc.BufferRows[endLine], endColumn = hit.Index + hit.Length - doc.RowStarts[endLine], zero = hit.Length == 0 };
                }
                // Each match marks every line from its first to its last character; a zero-length
                // match marks just its start line. Duplicates are removed, and lines are reported
                // as buffer rows.
                int[] marked = markAll ? matches.SelectMany(match => Enumerable.Range(doc.LineAt(match.Index),
                        doc.LineAt(match.Index + Math.Max(0, match.Length - 1)) - doc.LineAt(match.Index) + 1))
                    .Distinct().Select(line => doc.BufferRows[doc.RowAt(doc.LineStarts[line])]).ToArray() : new int[0];
                bool found = markAll ? matches.Count > 0 : hit != null;
                string message = found ? "" : "Text not found.";
                if (root.GetProperty("limited").GetBoolean())
                { message += " Search covers the most recent 8 million characters."; }
                Send(new { type = "applySearch", id, selection, marked, count = matches.Count, found, message = message.Trim() });
            }
            catch (Exception error)
            {
                // Any failure still answers the request, with an empty result and an error message
                // from FindDocument.
                Send(new { type = "applySearch", id, selection = (object)null, marked = new int[0], count = 0, found = false, message = FindDocument.Error(error) });
            }
        }
        private void Report(Exception error)
        {
            // Later Status calls change the text but leave this red colour in place.
            status.Text = error.Message;
            status.ForeColor = Color.DarkRed;
            if (Failed != null) { Failed(error); }
        }
    }
}
