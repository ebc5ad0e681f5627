/*
 * Drives macros, triggers, logging, Telnet option replies and the broadcast reconnect dialog
 * through the TelnetSession helper. The helper's Send, Expect and Quiet let a test write to the
 * peer and read what the peer receives. Each test acts through the session window or the macro
 * engine, then checks either the peer's traffic or the log file.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace FoxTerm.Tests;

/// <summary>Triggers, macros, logging and the broadcast dialogs on Telnet sessions to a local peer.</summary>
public class SessionToolsTests
{
    /// <summary>
    /// Both inline macros, one quoting its arguments and one not, run the same steps. The last wait
    /// never matches, so the macro is still running when Stop is called.
    /// </summary>
    [Theory]
    [InlineData("SendLine('hello')\nWaitFor('ready', 10000)\nSend('done')\nWaitFor('never', 60000)\n")]
    [InlineData("SendLine(hello)\nWaitChar(ready)\nSendLine(done)\nWaitChar(never)\n")]
    public void MacroSendsWaitsForTheReplyPausesAndStops(string macro)
    {
        using var session = new TelnetSession();
        var engine = session.Macro;
        engine.Play(session.MacroFile(macro), false);
        session.Expect("hello");
        engine.Pause();
        // The reply arrives in two pieces while the macro is paused, and "done" must not go out
        // until Resume. After Resume, the split reply still satisfies the wait.
        Assert.DoesNotContain("done", session.Quiet(300));
        session.Send("rea");
        session.Send("dy");
        Assert.DoesNotContain("done", session.Quiet(300));
        engine.Resume();
        session.Expect("done");
        Assert.True(engine.IsRunning);
        engine.Stop(true);
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public void TriggerRunsItsMacroOnReceivedTextOnlyWhenTrusted()
    {
        using var session = new TelnetSession();
        using var dialog = new TriggerDlg(session.Child, new Trigger());
        dialog.Controls["textBoxTrigger"].Text = "login:";
        dialog.Controls["textBoxFTM"].Text = session.MacroFile("SendLine(root)\n");
        dialog.Show();
        ((System.Windows.Forms.Button)dialog.Controls["button1"]).PerformClick();
        session.Child.Trigger(dialog.trigger());
        // While automatic actions are untrusted, the trigger text arrives but the macro must not
        // run. After they are trusted, the prompt is sent split across two chunks and must still
        // fire the macro.
        session.Data.AutomaticActionsTrusted = false;
        session.Send("login: ");
        Assert.DoesNotContain("root", session.Quiet(500));
        session.Data.AutomaticActionsTrusted = true;
        session.Send("\r\nlog");
        session.Send("in: ");
        session.Expect("root");
    }

    [Fact]
    public void LoggingWritesReceivedLinesWithTimestamps()
    {
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
        using var session = new TelnetSession(log: log);
        Assert.True(session.Child.startLogging());
        session.Send("first\r\nsecond\r\n");
        session.Quiet(500);
        // Read while logging runs: each received chunk is in the file once it has arrived.
        string[] lines;
        using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            lines = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        session.Child.stopLogging();
        File.Delete(log);
        // Each line starts with a bracketed timestamp. Only the last two lines are checked, so
        // anything logged before them does not matter.
        Assert.Matches(new Regex(@"^\[\d+/\d+ \d\d:\d\d:\d\d\.\d\]first$"), lines[lines.Length - 2]);
        Assert.Matches(new Regex(@"^\[\d+/\d+ \d\d:\d\d:\d\d\.\d\]second$"), lines[lines.Length - 1]);
    }

    [Fact]
    public void TelnetWindowTellsItsSizeAgainAfterAReconnect()
    {
        using var session = new TelnetSession();
        // The windows are resized before any negotiation, so a size report sent later could differ
        // from the default.
        session.Parent.Size = new System.Drawing.Size(1200, 900);
        session.Child.Size = new System.Drawing.Size(1000, 700);
        session.Quiet(500);
        // A text-format session names no terminal and tells no size, also after a resize.
        session.Send("\xff\xfd\x18\xff\xfd\x1f");   // DO TTYPE, DO NAWS
        session.Expect("\xff\xfc\x18\xff\xfc\x1f");
        // The format change is made before Hangup, Reconnect and Accept, which give the session a
        // new peer connection under the terminal format.
        session.Data.SetFormat(ConnectionData.ATTR_NAME_OUTPUT_FORMAT, "terminalFormat");
        session.Hangup();
        session.Child.Reconnect();
        session.Accept();
        session.Send("\xff\xfd\x1f");
        string after = session.Quiet(1000);
        // Takes the last NAWS subnegotiation carrying four size bytes, so an earlier report cannot
        // stand in for the one sent after the reconnect.
        string naws = Regex.Matches(after, "\xff\xfa\x1f.{4}\xff\xf0", RegexOptions.Singleline).Cast<Match>().Last().Value;
        Assert.NotEqual("\xff\xfa\x1f\0\x50\0\x18\xff\xf0", naws);   // 80x24
    }

    [Fact]
    public void BroadcastReconnectReachesOnlyTheCheckedSessions()
    {
        using var up = new TelnetSession("up");
        using var down = new TelnetSession("down");
        down.Hangup();
        using var dialog = new BroadcastReconnectDlg("test", new System.Windows.Forms.Form[] { up.Child, down.Child }, 0, 0);
        dialog.Show();
        dialog.AcceptButton.PerformClick();
        // Pending on each listener shows whether a new connection attempt arrived. The dialog is
        // accepted as shown, and only the session that was hung up dials its listener again.
        Assert.True(down.Listener.Pending());
        Assert.False(up.Listener.Pending());
    }
}
