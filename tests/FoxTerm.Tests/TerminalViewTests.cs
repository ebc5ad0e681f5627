/*
 * Tests TerminalView on a form with no real page: the first child control of view.Browser is a
 * TextBox whose text and selection show what the view displays. Start shows the form, appends text
 * and pumps messages until Idle. The tests cover appending and acknowledging text, find and its
 * events, copying through the clipboard callback, resize events, and the embedded asset lookup.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace FoxTerm.Tests;

/// <summary>
/// TerminalView on a form, with the WebView2 stand-in (stubs/WebView2) taking the page's part.
/// </summary>
public sealed class TerminalViewTests : IDisposable
{
    readonly Form form = new() { Width = 640, Height = 400 };
    readonly TerminalView view;
    string copied;

    public TerminalViewTests()
    {
        // The second argument receives copied text; the test keeps it in copied to check
        // CopySelection.
        view = new TerminalView(Path.Combine(Path.GetTempPath(), "foxterm-webview"), text => copied = text);
        form.Controls.Add(view);
    }

    public void Dispose() => form.Dispose();

    static void Until(Func<bool> condition) => TelnetSession.Until(condition, 5000);

    TextBox Screen => (TextBox)view.Browser.Controls[0];

    void Start(string text)
    {
        form.Show();
        view.Append(text);
        Until(() => view.Idle);
    }

    [Fact]
    public void AppendedTextIsShownAndEveryChunkAcknowledged()
    {
        // 70,000 characters: three chunks.
        string lines = string.Concat(Enumerable.Repeat(new string('x', 68) + "\r\n", 1000));
        // Escape sequences do not appear in the shown text, and "ab\bc" shows as "ac" because the
        // backspace lets c overwrite b.
        view.Append("hello \x1b[1;32mworld\x1b[0m\r\nab\bc\r\n" + lines);
        // Right after Append, before the form is shown, the view is not yet Idle.
        Assert.False(view.Idle);
        form.Show();
        Until(() => view.Idle);
        Assert.Equal("hello world\r\nac\r\n" + lines, Screen.Text);
    }

    [Fact]
    public void FindTextSelectsWrittenTextOrReportsNotFound()
    {
        var completed = new List<bool>();
        FindState state = null;
        view.SearchCompleted += completed.Add;
        view.FindStateChanged += found => state = found;
        Start("alpha\r\nthe needle here\r\n");
        view.FindText("NEEDLE", false, false);
        Until(() => completed.Count == 1);
        Assert.True(completed[0]);
        Assert.Equal(2, state.Line);
        Assert.Equal("needle", Screen.SelectedText);
        // With the third argument true, the same search completes with false and sets the error
        // text.
        view.FindText("NEEDLE", false, true);
        Until(() => completed.Count == 2);
        Assert.False(completed[1]);
        Assert.Equal("Text not found.", state.Error);
    }

    [Fact]
    public void CopySelectionHandsTheSelectionToTheClipboardWriter()
    {
        Start("alpha\r\nthe needle here\r\n");
        view.FindText("needle", false, false);
        // CanCopy turns true once the find has selected text.
        Until(() => view.CanCopy);
        view.CopySelection();
        Until(() => copied == "needle");
        // With lines set, the whole selected line is copied, ending in its CRLF.
        view.CopySelection(lines: true);
        Until(() => copied == "the needle here\r\n");
    }

    [Fact]
    public void ResizeRaisesTerminalResized()
    {
        var sizes = new List<(int, int)>();
        view.TerminalResized += (columns, rows) => sizes.Add((columns, rows));
        Start("");
        // Starting the page raises one resize; widening the form by 200 pixels raises another with
        // more columns and the same rows.
        Until(() => sizes.Count == 1);
        form.Width += 200;
        Until(() => sizes.Count == 2);
        Assert.True(sizes[1].Item1 > sizes[0].Item1 && sizes[1].Item2 == sizes[0].Item2);
    }

    [Fact]
    public void EveryFileThePageLoadsIsServedAndNothingElse()
    {
        using (var page = new StreamReader(EmbeddedDistribution.OpenTerminalAsset("https://foxterm.local/index.html", out var type)))
        {
            Assert.Equal("text/html; charset=utf-8", type);
            // Every src or href in index.html must be served with a text/ content type, even with
            // a query string added.
            foreach (Match file in Regex.Matches(page.ReadToEnd(), "(?:src|href)=\"([^\"]+)\""))
                using (var asset = EmbeddedDistribution.OpenTerminalAsset("https://foxterm.local/" + file.Groups[1].Value + "?v=1", out type))
                    Assert.True(asset != null && asset.Length > 0 && type.StartsWith("text/"), file.Value);
        }
        // An unknown file and a different host both return null.
        Assert.Null(EmbeddedDistribution.OpenTerminalAsset("https://foxterm.local/missing.js", out _));
        Assert.Null(EmbeddedDistribution.OpenTerminalAsset("https://example.invalid/index.html", out _));
    }
}
