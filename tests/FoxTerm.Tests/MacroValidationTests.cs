/*
 * Tests macro checking and running. Report writes a macro into a fresh folder and checks it,
 * either in process through MacroValidation.Report or by starting the program with the macro and
 * report file names, and returns the report text and exit code. Valid macros in either syntax give
 * code 0 and a fixed message; faulty ones give code 1 and the failing line. Two more tests run
 * parsed macros on MacroRuntime2 and record what they send.
 */
using Xunit;

namespace FoxTerm.Tests;

public class MacroValidationTests
{
    /// <summary>
    /// Old syntax with unquoted and double-quoted arguments, // comments and a blank line. The
    /// runtime test expects exactly three sends from it.
    /// </summary>
    const string OldSyntax = "// log in\nSendLine(\"root\");  // user\n\nWaitChar($, 50)\nSendLine(echo $HOME)\nSendHex(0D 0A)\n";

    /// <summary>Checks the macro through MacroValidation, or through the program's command line.</summary>
    static (string Report, int Code) Report(string macro, bool commandLine = false)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllText(Path.Combine(folder, "m.ftm"), macro);
            int code;
            if (commandLine)
            {
                string program = typeof(MacroValidation).Assembly.Location;
                // Under Mono the program is started through the mono command with the assembly
                // path first; otherwise the assembly file is started itself.
                bool mono = Type.GetType("Mono.Runtime") != null;
                var start = new System.Diagnostics.ProcessStartInfo(mono ? "mono" : program, (mono ? $"\"{program}\" " : "") + "m.ftm report.txt")
                    { UseShellExecute = false, WorkingDirectory = folder };
                // Without a display any window would fail; per-user files would land in the folder.
                start.EnvironmentVariables.Remove("DISPLAY");
                start.EnvironmentVariables["HOME"] = folder;
                using var process = System.Diagnostics.Process.Start(start);
                Assert.True(process.WaitForExit(60000));
                code = process.ExitCode;
            }
            else
            {
                MacroValidation.Report(Path.Combine(folder, "m.ftm"), Path.Combine(folder, "report.txt"));
                // In process, the result code is read from Environment.ExitCode. The finally block
                // resets it to 0 so later tests start clean.
                code = Environment.ExitCode;
            }
            return (File.ReadAllText(Path.Combine(folder, "report.txt")), code);
        }
        finally { Directory.Delete(folder, true); Environment.ExitCode = 0; }
    }

    [Theory]
    [InlineData("Set(count, 0)\nrepeat(2)\n{\n  SendLine('x') // c\n  if($count, ==, 0)\n  {\n    break\n  }\n}\n")]
    [InlineData(OldSyntax)]
    public void ValidMacroReportsValid(string macro)
    {
        Assert.Equal(("Valid macro. No commands executed.", 0), Report(macro));
    }

    [Theory]
    [InlineData("SendLine(a)\n\nSleep(soon)\n", "Line 3 - Numeric value is outside the allowed range.")]
    [InlineData("SendLine(a)\nSendLine(\"a // b)\n", "Line 2 - Unterminated argument.")]
    [InlineData("SendLine(a)\nFetch(a)\n", "Line 2 - Unknown command.")]
    public void FaultyMacroReportsLine(string macro, string report)
    {
        Assert.Equal((report, 1), Report(macro));
    }

    [Theory]
    [InlineData("SendLine(a)\n", "Valid macro. No commands executed.", 0)]
    [InlineData("Fetch(a)\n", "Line 1 - Unknown command.", 1)]
    public void CommandLineChecksTheMacroWithoutAWindow(string macro, string report, int code)
    {
        Assert.Equal((report, code), Report(macro, commandLine: true));
    }

    [Fact]
    public void OldSyntaxRunsOnTheRuntime()
    {
        var program = MacroParser.Parse(new StringReader(OldSyntax));
        var sent = new List<string>();
        var runtime = new MacroRuntime2(program, null, new MacroClock(), new ManualResetEvent(false), () => { }, () => true,
            (name, args) => sent.Add(name + ":" + string.Join("|", args)), (_, _, _) => null, (_, _) => { });
        // The input ends with "$ ", so WaitChar($, 50) is met and the sends after it still go out.
        runtime.Input.Add("login ok\r\n$ ");
        runtime.Run();
        Assert.Equal(new[] { "SendLine:root", "SendLine:echo $HOME", "SendHex:0D 0A" }, sent);
    }

    /// <summary>A clock that moves 20 ms at each reading.</summary>
    sealed class SteppingClock : IMacroClock
    {
        long now;
        /// <summary>
        /// Each reading adds 20 ms, so a deadline is passed between readings rather than met
        /// exactly. For example, a 30 ms wait starting at 20 ends at 50, while the readings go 40
        /// then 60.
        /// </summary>
        public long Milliseconds => now += 20;
        public void Wait(WaitHandle signal, int milliseconds) => signal.WaitOne(milliseconds);
    }

    [Fact]
    public void WaitWhoseDeadlinePassesBetweenReadingsTimesOut()
    {
        var program = MacroProgram2.Parse("WaitAny(30, 'never')\nSendLine('after')\n");
        var sent = new List<string>();
        var runtime = new MacroRuntime2(program, null, new SteppingClock(), new ManualResetEvent(false), () => { }, () => true,
            (name, args) => sent.Add(name + ":" + string.Join("|", args)), (_, _, _) => null, (_, _) => { });
        runtime.Run();
        // 'never' never arrives, so WaitAny times out, and the macro carries on to send 'after'
        // instead of stopping.
        Assert.Equal(new[] { "SendLine:after" }, sent);
    }
}
