// Stands in for FoxTerm's terminal page (src/Terminal, xterm.js) running in the WebView2 runtime,
// which does not exist off Windows. It runs no script: it takes the page's part of the JSON protocol
// of terminalview.cs in the plainest way, over a read-only text view. Every reply is computed from
// what was written and typed.
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class StandInPage
    {
        private const int Scrollback = 10000, SearchLimit = 8000000;
        private readonly CoreWebView2 core;
        /// <summary>
        /// A plain text box takes the place of the xterm.js terminal, so it shows no colours and
        /// never wraps a long line at the column count, which xterm.js does.
        /// </summary>
        private readonly TextBox view = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
            AcceptsReturn = true, AcceptsTab = true, HideSelection = false, Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 10f), ContextMenu = new ContextMenu()
        };
        private readonly List<StringBuilder> lines = new List<StringBuilder> { new StringBuilder() };
        private int column, dropped, escape, version, searchId, searchVersion = -1, zeroAt = -1;
        private bool loaded;
        private Size size;
        private (int, int) selection = (-1, 0);
        private int[] marked = new int[0];

        internal StandInPage(CoreWebView2 core, Control control)
        {
            this.core = core;
            control.Controls.Add(view);
            view.KeyDown += (_, e) =>
            {
                if (e.KeyData != (Keys.Control | Keys.F)) { return; }
                e.Handled = e.SuppressKeyPress = true;
                core.Post(new { type = "findRequested" });
            };
            view.KeyPress += (_, e) =>
            {
                e.Handled = true;
                // Only characters that raise KeyPress reach the session here, so arrow and
                // function keys send nothing, whereas xterm.js sends escape sequences for them.
                if (loaded) { core.Post(new { type = "input", data = e.KeyChar == '\b' ? "\x7f" : e.KeyChar.ToString() }); }
            };
            view.KeyUp += (_, __) => SelectionChanged();
            view.MouseUp += (_, e) =>
            {
                SelectionChanged();
                if (e.Button == MouseButtons.Right) { core.RequestContextMenu(control.PointToClient(view.PointToScreen(e.Location))); }
            };
            view.SizeChanged += (_, __) => Resized();
        }

        internal void Load()
        {
            loaded = true;
            core.Post(new { type = "ready" });
            size = Size.Empty;
            Resized();
        }

        internal void Receive(JsonElement message)
        {
            switch (message.GetProperty("type").GetString())
            {
                case "write":
                    Write(message.GetProperty("data").GetString());
                    core.Post(new { type = "written", id = message.GetProperty("id").GetInt32() });
                    break;
                case "clear":
                    lines.RemoveRange(0, lines.Count - 1);
                    dropped = 0;
                    version++;
                    Show();
                    break;
                case "copy":
                    core.Post(new { type = "selection", id = message.GetProperty("id").GetInt32(),
                        data = message.GetProperty("lines").GetBoolean() ? CopyLines() : view.SelectedText });
                    break;
                case "searchSnapshot": Snapshot(message.GetProperty("id").GetInt32()); break;
                case "applySearch": ApplySearch(message); break;
                case "searchError": FindState(false, 0, 0, message.GetProperty("message").GetString()); break;
                case "marks":
                    if (message.GetProperty("action").GetString() != "clear") { MoveToMark(message.GetProperty("action").GetString() == "previous"); break; }
                    marked = new int[0];
                    SelectionChanged(true);
                    FindState(false, 0, 0, "", false);
                    break;
            }
        }

        // Escape sequences are dropped; CR, LF and backspace move the position; other text
        // overwrites the line from there.
        private void Write(string text)
        {
            foreach (char c in text)
            {
                switch (escape)
                {
                    case 1: escape = c == '[' ? 2 : c == ']' || c == 'P' || c == '_' || c == '^' || c == 'X' ? 3 : "()*+#%".IndexOf(c) >= 0 ? 4 : 0; continue;
                    case 2: if (c >= '@' && c <= '~') { escape = 0; } continue;
                    case 3: escape = c == '\a' ? 0 : c == '\x1b' ? 4 : 3; continue;
                    case 4: escape = 0; continue;
                }
                StringBuilder line = lines[lines.Count - 1];
                if (c == '\x1b') { escape = 1; }
                else if (c == '\r') { column = 0; }
                else if (c == '\b') { column = Math.Max(0, column - 1); }
                else if (c == '\n')
                {
                    lines.Add(new StringBuilder());
                    column = 0;
                    if (lines.Count > Scrollback) { lines.RemoveAt(0); dropped++; }
                }
                else if (c >= ' ' && c != '\x7f' || c == '\t')
                {
                    if (column < line.Length) { line[column] = c; } else { line.Append(c); }
                    column++;
                }
            }
            version++;
            Show();
        }

        private void Show()
        {
            int start = view.SelectionStart, length = view.SelectedText.Length;
            view.Text = string.Join("\r\n", lines);
            if (length > 0 && start + length <= view.TextLength) { view.Select(start, length); }
            else { view.Select(view.TextLength, 0); view.ScrollToCaret(); }
            SelectionChanged();
        }

        private void SelectionChanged(bool marksChanged = false)
        {
            // Moving the caret alone changes no selection.
            // Mono's TextBox counts a line break in SelectionLength two too many, so the text measures it.
            int length = view.SelectedText.Length;
            var now = length == 0 ? (-1, 0) : (view.SelectionStart, length);
            if (!loaded || selection == now && !marksChanged) { return; }
            selection = now;
            core.Post(new { type = "copyAvailability", text = length > 0, lines = length > 0 || marked.Length > 0 });
        }

        private void Resized()
        {
            Size cell = TextRenderer.MeasureText("0000000000", view.Font);
            var cells = new Size(Math.Max(1, view.ClientSize.Width * 10 / cell.Width), Math.Max(1, view.ClientSize.Height / view.Font.Height));
            if (!loaded || cells == size) { return; }
            size = cells;
            core.Post(new { type = "resize", cols = cells.Width, rows = cells.Height });
        }

        // Text offsets in the view and (row, character) positions, rows counted from the first line
        // ever written.
        private int Offset(int row, int character)
        {
            int index = Math.Max(0, Math.Min(lines.Count - 1, row - dropped)), offset = 0;
            for (int i = 0; i < index; i++) { offset += lines[i].Length + 2; }
            return offset + Math.Min(lines[index].Length, Math.Max(0, character));
        }

        private (int row, int character) Position(int offset)
        {
            int row = 0;
            while (row < lines.Count - 1 && offset > lines[row].Length) { offset -= lines[row].Length + 2; row++; }
            return (row + dropped, Math.Max(0, offset));
        }

        private string CopyLines()
        {
            IEnumerable<int> rows = marked.Select(line => line - 1 - dropped);
            if (view.SelectedText.Length > 0)
            {
                int first = Position(view.SelectionStart).row - dropped;
                rows = Enumerable.Range(first, Position(view.SelectionStart + view.SelectedText.Length - 1).row - dropped - first + 1);
            }
            return string.Concat(rows.Where(row => row >= 0 && row < lines.Count).Select(row => lines[row] + "\r\n"));
        }

        private object At(int offset)
        {
            var (row, character) = Position(offset);
            return new { row, character };
        }

        private void Snapshot(int id)
        {
            int first = lines.Count, count = 0;
            while (first > 0 && count + lines[first - 1].Length <= SearchLimit) { count += lines[--first].Length; }
            searchId = id;
            searchVersion = version;
            core.Post(new
            {
                type = "searchSnapshot", id,
                rows = lines.Skip(first).Select(line => new { text = line.ToString(), wrapped = false }),
                firstRow = first + dropped,
                start = At(view.SelectionStart), end = At(view.SelectionStart + view.SelectedText.Length),
                skipZero = view.SelectionLength == 0 && view.SelectionStart == zeroAt,
                limited = first > 0
            });
        }

        private void ApplySearch(JsonElement message)
        {
            int id = message.GetProperty("id").GetInt32();
            if (id != searchId) { return; }
            if (version != searchVersion) { core.Post(new { type = "retrySearch", id }); return; }
            JsonElement hit = message.GetProperty("selection");
            int line = 0;
            zeroAt = -1;
            if (hit.ValueKind == JsonValueKind.Object)
            {
                int start = Offset(hit.GetProperty("startRow").GetInt32(), hit.GetProperty("startColumn").GetInt32());
                view.Select(start, Offset(hit.GetProperty("endRow").GetInt32(), hit.GetProperty("endColumn").GetInt32()) - start);
                view.ScrollToCaret();
                if (hit.GetProperty("zero").GetBoolean()) { zeroAt = start; }
                line = hit.GetProperty("startRow").GetInt32() + 1;
            }
            int[] rows = message.GetProperty("marked").EnumerateArray().Select(row => row.GetInt32() + 1).ToArray();
            if (rows.Length > 0) { marked = rows; }
            SelectionChanged(rows.Length > 0);
            FindState(message.GetProperty("found").GetBoolean(), line, message.GetProperty("count").GetInt32(), message.GetProperty("message").GetString());
        }

        // Selects the next or previous marked line after the selection (or the caret), wrapping around.
        private void MoveToMark(bool previous)
        {
            int[] rows = marked.Where(row => row - 1 - dropped >= 0 && row - 1 - dropped < lines.Count).OrderBy(row => row).ToArray();
            if (rows.Length == 0) { FindState(false, 0, 0, "", false); return; }
            int from = Position(view.SelectionStart).row + 1;
            int target = previous ? rows.LastOrDefault(row => row < from) : rows.FirstOrDefault(row => row > from);
            if (target == 0) { target = previous ? rows[rows.Length - 1] : rows[0]; }
            int start = Offset(target - 1, 0);
            view.Select(start, lines[target - 1 - dropped].Length);
            view.ScrollToCaret();
            SelectionChanged();
            FindState(true, target, rows.Length, "", false);
        }

        private void FindState(bool found, int line, int matches, string error, bool completed = true)
        {
            core.Post(new { type = "findState", found, line, matches, error, markedLines = marked, completed });
        }
    }
}
