using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace FoxTerm
{
    /// <summary>
    /// Plays one macro file at a time on a session: the file is read and parsed in its own syntax,
    /// then MacroRuntime2 runs it on a background thread. Received text reaches the run through
    /// Received, prompts are asked on the UI thread, and the commands the run hands back are
    /// carried out on the session. Progress shows in the session's status line.
    /// </summary>
    internal sealed class MacroEngine
    {
        /// <summary>How long a startup macro, or a macro after Reconnect, waits for the session to connect.</summary>
        internal const int ConnectTimeout = 30000;

        private sealed class Run
        {
            internal readonly Guid Id = Guid.NewGuid();
            internal readonly MacroPauseClock Clock = new MacroPauseClock(new MacroClock());
            internal readonly AutoResetEvent Signal = new AutoResetEvent(false);
            internal string Name;
            internal MacroRuntime2 Runtime;
            internal Thread Thread;
            internal volatile bool Stopped;
            internal volatile bool Paused;
            internal int Line;
            internal string State = "";
        }

        private readonly MDIChild child;
        private readonly object gate = new object();
        private Run current;

        internal MacroEngine(MDIChild child)
        {
            this.child = child;
        }

        internal bool IsRunning
        {
            get { Run run = current; return run != null && run.Thread.IsAlive; }
        }

        internal bool IsPaused
        {
            get { Run run = current; return run != null && run.Thread.IsAlive && run.Paused; }
        }

        /// <summary>
        /// Starts the macro in file. A startup macro (startup true) first waits for the session to
        /// connect, since Telnet and SSH sessions connect after they are opened. A file that cannot
        /// be read or parsed is reported on the session and nothing runs.
        /// </summary>
        internal void Play(string file, bool startup)
        {
            lock (gate)
            {
                Run run = new Run { Name = Path.GetFileName(file) };
                if (IsRunning)
                {
                    child.LogError("Macro " + run.Name + " was not started: another macro is running.", "Macro");
                    return;
                }
                MacroProgram2 program;
                try
                {
                    string source = MacroValidation.Read(file);
                    if (MacroProgram2.UsesNewSyntax(source)) program = MacroProgram2.Parse(source);
                    else using (StringReader reader = new StringReader(source)) program = MacroParser.Parse(reader);
                }
                catch (Exception error)
                {
                    Diagnostics.Record(DiagnosticEvent.MacroFailed, run.Id, error: error);
                    child.LogError("Macro " + run.Name + " could not be started: " + error.Message, "Macro");
                    return;
                }
                run.Runtime = new MacroRuntime2(program, null, run.Clock, run.Signal, () => Check(run),
                    () => child.isConnectionOpen(), (name, args) => Command(run, name, args),
                    (label, secret, initial) => Prompt(run, label, secret, initial),
                    (line, state) => Progress(run, line, state));
                run.Thread = new Thread(() => Execute(run, startup)) { IsBackground = true, Name = "FoxTerm macro" };
                current = run;
                Diagnostics.Record(DiagnosticEvent.MacroStarted, run.Id, program.Code.Count);
                run.Thread.Start();
            }
        }

        /// <summary>
        /// Ends the running macro at its next step or wait. With wait true the caller waits up to
        /// two seconds for it to end.
        /// </summary>
        internal void Stop(bool wait)
        {
            Run run = current;
            if (run == null || !run.Thread.IsAlive) return;
            run.Stopped = true;
            run.Signal.Set();
            if (wait && run.Thread != Thread.CurrentThread) run.Thread.Join(2000);
        }

        /// <summary>Holds the macro; time spent paused does not count toward its waits and sleeps.</summary>
        internal void Pause()
        {
            Run run = current;
            if (run == null || !run.Thread.IsAlive || run.Paused) return;
            run.Clock.Pause();
            run.Paused = true;
            Diagnostics.Record(DiagnosticEvent.MacroPaused, run.Id, run.Line);
            child.LogInfo("Macro " + run.Name + ": paused at line " + run.Line + ".");
        }

        internal void Resume()
        {
            Run run = current;
            if (run == null || !run.Paused) return;
            run.Paused = false;
            run.Clock.Resume();
            run.Signal.Set();
            child.LogInfo("Macro " + run.Name + ": resumed at line " + run.Line + ".");
        }

        /// <summary>Text received on the session, one char per byte; any thread.</summary>
        internal void Received(string text)
        {
            Run run = current;
            if (run == null || !run.Thread.IsAlive) return;
            run.Runtime.Input.Add(text);
            run.Signal.Set();
        }

        private void Execute(Run run, bool startup)
        {
            long started = run.Clock.Milliseconds;
            try
            {
                if (startup) WaitConnected(run);
                run.Runtime.Run();
                Diagnostics.Record(DiagnosticEvent.MacroCompleted, run.Id, run.Line);
                child.LogInfo("Macro " + run.Name + " completed.");
            }
            catch (Exception error) when (run.Stopped || error is OperationCanceledException)
            {
                Diagnostics.Record(DiagnosticEvent.MacroStopped, run.Id, run.Line);
                child.LogInfo("Macro " + run.Name + " stopped at line " + run.Line + ".");
            }
            catch (MacroAbortedException)
            {
                Diagnostics.Record(DiagnosticEvent.MacroAborted, run.Id, run.Line);
                child.LogInfo("Macro " + run.Name + " aborted at line " + run.Line + ".");
            }
            catch (Exception error)
            {
                Diagnostics.Record(DiagnosticEvent.MacroFailed, run.Id, run.Line, error: error);
                child.LogError("Macro " + run.Name + " failed at line " + run.Line + ": " + error.Message, "Macro");
                child.LogInfo("Macro " + run.Name + " failed at line " + run.Line + ".");
            }
            finally
            {
                Diagnostics.Record(DiagnosticEvent.MacroFinished, run.Id, run.Line, run.Clock.Milliseconds - started);
            }
        }

        /// <summary>Called by the run at every step and wait slice: holds while paused, throws once stopped.</summary>
        private static void Check(Run run)
        {
            while (run.Paused && !run.Stopped) run.Signal.WaitOne(50);
            if (run.Stopped) throw new OperationCanceledException();
        }

        private void WaitConnected(Run run)
        {
            long due = run.Clock.Milliseconds + ConnectTimeout;
            while (!child.isConnectionOpen())
            {
                Check(run);
                if (run.Clock.Milliseconds >= due) throw new IOException("The session did not connect.");
                run.Clock.Wait(run.Signal, 25);
            }
        }

        /// <summary>Shows a change of line state in the status line; steps within one state are not shown.</summary>
        private void Progress(Run run, int line, string state)
        {
            bool changed = state != run.State;
            run.Line = line;
            run.State = state;
            if (!changed || state == "Completed") return;
            Diagnostics.Record(state == "Waiting" ? DiagnosticEvent.MacroWaiting : DiagnosticEvent.MacroStep, run.Id, line);
            child.LogInfo("Macro " + run.Name + ": line " + line + ", " + state.ToLowerInvariant() + ".");
        }

        private void Command(Run run, string name, string[] args)
        {
            switch (name)
            {
                case "Send": child.ProbeDevice(args[0]); break;
                case "SendLine": child.ProbeDevice(args[0] + "\n"); break;
                case "SendHex": child.ProbeDevice(new HexStringProcessor().ProcessHex(args[0])); break;
                case "BackgroundColor":
                    // The terminal's default background, set with the xterm OSC 11 sequence.
                    System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(args[0]);
                    child.Write("\x1b]11;#" + color.R.ToString("x2") + color.G.ToString("x2") + color.B.ToString("x2") + "\x1b\\", WriteContext.eSEND);
                    break;
                case "ClearScreen": child.Write("\x1b[2J\x1b[3J\x1b[H", WriteContext.eSEND); break;
                case "OpenLog":
                    OnUi(() =>
                    {
                        if (args.Length == 1 && args[0] != "") child.setLogFile(args[0]);
                        if (!child.startLogging()) throw new IOException("Logging could not be started.");
                    });
                    break;
                case "CloseLog": OnUi(() => child.stopLogging()); break;
                case "Reconnect":
                    OnUi(child.Reconnect);
                    WaitConnected(run);
                    break;
                case "CloseApplication": child.BeginInvoke(new MethodInvoker(() => (child.MdiParent ?? child).Close())); break;
                default: throw new InvalidOperationException("Unknown command.");
            }
        }

        private void OnUi(MethodInvoker action)
        {
            if (child.InvokeRequired) child.Invoke(action); else action();
        }

        /// <summary>
        /// Asks on the UI thread and waits for the answer here, so a stop still ends the run while
        /// the prompt is open (the prompt then closes itself).
        /// </summary>
        private string Prompt(Run run, string label, bool secret, string initial)
        {
            string answer = null;
            // Not disposed: after a stop the prompt still sets it when it closes.
            ManualResetEvent done = new ManualResetEvent(false);
            child.BeginInvoke(new MethodInvoker(() =>
            {
                try { answer = MacroPrompt.Ask(child, label, secret, initial, () => run.Stopped); }
                finally { done.Set(); }
            }));
            while (!done.WaitOne(25)) Check(run);
            return answer;
        }
    }
}
