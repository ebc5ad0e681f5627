/*
 * Turns a line-per-command macro script into a flat instruction list, then runs that list against
 * a terminal session. MacroProgram2.Parse strips comments, checks each command's arguments and
 * compiles if, else, repeat and while blocks into jump targets. MacroRuntime2.Run walks the list,
 * resolving $variable references at run time, handing commands such as Send to a host callback and
 * polling MacroInput2 for awaited text. MacroInput2 receives data through Add and keeps a raw copy
 * and an escape-free copy; each successful Match consumes input up to the end of the match. Time
 * is read through IMacroClock, and MacroPauseClock lets a host freeze it so sleeps and wait
 * timeouts do not count paused time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FoxTerm
{
    /// <summary>
    /// Holds the compiled instruction list. lines and position are parser state used only while
    /// Parse runs, and position indexes lines, not Code.
    /// </summary>
    internal sealed class MacroProgram2
    {
        /// <summary>
        /// Flat instruction list. if, jump, break, repeat and while use Jump as an index into this
        /// list, and break and loopEnd use LoopStart, the index of their repeat or while
        /// instruction.
        /// </summary>
        internal readonly List<MacroInstruction2> Code = new List<MacroInstruction2>();
        /// <summary>
        /// Non-empty source lines after comment stripping, each with its original 1-based line
        /// number for error messages.
        /// </summary>
        private readonly List<SourceLine> lines = new List<SourceLine>();
        private int position;
        /// <summary>
        /// Returns true at the first line that is exactly break or starts with one of the listed
        /// names followed by (, and false otherwise. Only those names count, so a file made only of
        /// SendLine and Sleep calls gives false. Lines are cleaned the same way Parse cleans them,
        /// and the 10000-line cap applies only to lines read before a match is found.
        /// </summary>
        internal static bool UsesNewSyntax(string source)
        {
            using (StringReader reader = new StringReader(source))
            {
                string raw;
                int number = 0;
                while ((raw = reader.ReadLine()) != null)
                {
                    if (++number > 10000) throw Error(number, "Macro files are limited to 10000 lines.");
                    try { raw = MacroParser.StripComment(raw).Trim().TrimEnd(';').TrimEnd(); } catch (FormatException) { throw Error(number, "Unterminated argument."); }
                    if (raw == "break") return true;
                    // The pattern needs only the name and an opening parenthesis, so the rest of
                    // the line is not checked here; a line that does not match yields an empty
                    // name and falls through.
                    switch (Regex.Match(raw, @"^([A-Za-z][A-Za-z0-9]*)\s*\(").Groups[1].Value)
                    {
                        case "Send": case "SendKey": case "WaitFor": case "WaitAny": case "CaptureUntil":
                        case "CaptureRegex": case "ClearReceive": case "Set": case "Concat": case "Secret":
                        case "repeat": case "Assert": case "Parameter": case "MatchMode": case "if": case "Abort": return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Reads all lines, keeping the non-empty ones with their numbers, then compiles them with
        /// Block at depth 0, outside any loop and with no closing brace expected. Syntax and
        /// validation problems surface as FormatException, mostly worded as Line N - message.
        /// </summary>
        internal static MacroProgram2 Parse(string source)
        {
            MacroProgram2 program = new MacroProgram2();
            using (StringReader reader = new StringReader(source))
            {
                string raw;
                int number = 0;
                while ((raw = reader.ReadLine()) != null)
                {
                    if (++number > 10000) throw new FormatException("Macro files are limited to 10000 lines.");
                    // Comments are removed first, then whitespace, then trailing semicolons and
                    // any space before them, so Send('a') ; and Send('a') compile alike.
                    try { raw = MacroParser.StripComment(raw).Trim().TrimEnd(';').TrimEnd(); }
                    catch (FormatException) { throw Error(number, "Unterminated argument."); }
                    if (raw.Length > 0) program.lines.Add(new SourceLine { Text = raw, Number = number });
                }
            }
            program.position = 0;
            program.Block(0, -1, false);
            return program;
        }
        /// <summary>
        /// Consumes a line that must be exactly {. When the lines have run out, the error reports
        /// the last line's number.
        /// </summary>
        private void Brace()
        {
            if (position >= lines.Count || lines[position].Text != "{") throw Error(position < lines.Count ? lines[position].Number : lines[lines.Count - 1].Number, "Expected { on its own line.");
            position++;
        }
        /// <summary>
        /// Compiles lines from position until a } when closing is true, or until the end of input
        /// when it is false. Instructions are appended to Code, and each nested body is compiled by
        /// a recursive call with depth + 1. loop is the Code index of the innermost enclosing
        /// repeat or while, or -1 at top level; if bodies pass it through, so a break inside an if
        /// still belongs to the enclosing loop.
        /// </summary>
        private void Block(int depth, int loop, bool closing)
        {
            // depth counts nested bodies, so eight levels of nesting are accepted and a ninth body
            // throws. At depth above zero a { line has just been consumed, so position - 1 is
            // valid.
            if (depth > 8) throw Error(lines[position - 1].Number, "Blocks are limited to eight levels.");
            while (position < lines.Count)
            {
                SourceLine source = lines[position++];
                if (source.Text == "}")
                {
                    if (!closing) throw Error(source.Number, "Unexpected }.");
                    return;
                }
                if (source.Text == "break")
                {
                    if (loop < 0) throw Error(source.Number, "break requires a loop.");
                    // Jump is left unset here and filled in when the enclosing loop finishes
                    // compiling.
                    Code.Add(new MacroInstruction2 { Name = "break", Line = source.Number, LoopStart = loop });
                    continue;
                }
                // The whole line must be Name(...). The greedy (.*) takes everything up to the
                // last ), and Arguments then rejects stray parentheses in unquoted text.
                Match match = Regex.Match(source.Text, @"^([A-Za-z][A-Za-z0-9]*)\s*\((.*)\)$");
                if (!match.Success) throw Error(source.Number, "Expected one command per line.");
                MacroInstruction2 instruction = new MacroInstruction2 { Name = match.Groups[1].Value, Args = Arguments(match.Groups[2].Value, source.Number), Line = source.Number };
                Validate(instruction);
                // start is this instruction's index, later used as LoopStart by the loop's loopEnd
                // and break instructions.
                int start = Code.Count;
                Code.Add(instruction);
                // For an if at index 3 with a two-instruction then body, Jump becomes 6. With
                // else, a jump goes at 6 and the if's Jump becomes 7, so a false condition lands
                // on the else body. After a two-instruction else body, the jump's target is 9,
                // past the else.
                if (instruction.Name == "if")
                {
                    Brace();
                    Block(depth + 1, loop, true);
                    instruction.Jump = Code.Count;
                    // else must be on its own line directly after the then body's closing }.
                    if (position < lines.Count && lines[position].Text == "else")
                    {
                        position++;
                        MacroInstruction2 jump = new MacroInstruction2 { Name = "jump", Line = source.Number };
                        Code.Add(jump);
                        instruction.Jump = Code.Count;
                        Brace();
                        Block(depth + 1, loop, true);
                        jump.Jump = Code.Count;
                    }
                }
                else if (instruction.Name == "repeat" || instruction.Name == "while")
                {
                    Brace();
                    int bodyStart = Code.Count;
                    Block(depth + 1, start, true);
                    // Bodies that compile to nothing are refused, so every loop has at least one
                    // body instruction before loopEnd.
                    if (Code.Count == bodyStart) throw Error(source.Number, "Empty loops are not supported.");
                    Code.Add(new MacroInstruction2 { Name = "loopEnd", Line = source.Number, LoopStart = start });
                    instruction.Jump = Code.Count;
                    // Every break compiled with this loop's start, including ones nested inside if
                    // bodies, is patched to land past loopEnd. Breaks of inner loops carry their
                    // own start index and are untouched.
                    foreach (MacroInstruction2 candidate in Code)
                        if (candidate.Name == "break" && candidate.LoopStart == start) candidate.Jump = Code.Count;
                }
            }
            // Reaching the end of the lines while a } is still expected is an error.
            if (closing) throw Error(lines[lines.Count - 1].Number, "Missing } at end of macro.");
        }
        /// <summary>
        /// Splits the text inside the parentheses on commas. A quoted argument runs from ' or " to
        /// the next identical quote with no escapes, so it may contain commas and may be empty. An
        /// unquoted one is trimmed, cannot be empty and cannot contain quotes, parentheses,
        /// semicolons or braces. Only an unquoted value starting with $ is a variable reference, so
        /// '$x' is literal text. For a, 'b,c' the result is a and b,c.
        /// </summary>
        private static MacroArgument2[] Arguments(string text, int line)
        {
            List<MacroArgument2> arguments = new List<MacroArgument2>();
            int position = 0;
            while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
            // Empty or all-blank text means a call with no arguments.
            if (position == text.Length) return arguments.ToArray();
            while (position < text.Length)
            {
                while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
                // A comma at the start, or two commas in a row, leaves an empty slot, which is
                // refused.
                if (position == text.Length || text[position] == ',') throw Error(line, "Missing argument.");
                bool quoted = text[position] == '\'' || text[position] == '"';
                string value;
                if (quoted)
                {
                    char quote = text[position++];
                    int start = position;
                    while (position < text.Length && text[position] != quote) position++;
                    if (position == text.Length) throw Error(line, "Unterminated argument.");
                    value = text.Substring(start, position++ - start);
                    while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
                    // After the closing quote only spaces may come before the next comma, so 'a'b
                    // is rejected.
                    if (position < text.Length && text[position] != ',') throw Error(line, "Unexpected text after argument.");
                }
                else
                {
                    int start = position;
                    while (position < text.Length && text[position] != ',') position++;
                    value = text.Substring(start, position - start).Trim();
                    if (value.IndexOfAny(new[] { '"', '\'', '(', ')', ';', '{', '}' }) >= 0) throw Error(line, "Malformed argument.");
                }
                bool reference = !quoted && value.StartsWith("$", StringComparison.Ordinal);
                if (reference && !Identifier(value.Substring(1))) throw Error(line, "Invalid variable reference.");
                arguments.Add(new MacroArgument2 { Text = value, Reference = reference });
                // A 65th argument is refused.
                if (arguments.Count > 64) throw Error(line, "Too many arguments.");
                if (position == text.Length) break;
                // position sits on the comma here; stepping past it to the end of the text means a
                // trailing comma.
                if (++position == text.Length) throw Error(line, "Missing argument after comma.");
            }
            return arguments.ToArray();
        }
        /// <summary>
        /// A name is a letter or underscore followed by up to 63 letters, digits or underscores, so
        /// at most 64 characters.
        /// </summary>
        private static bool Identifier(string name)
        {
            return Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]{0,63}$");
        }

        /// <summary>
        /// result, status and input are written by the runtime after waits, so scripts may read
        /// them but not assign them.
        /// </summary>
        internal static bool Writable(string name)
        {
            return Identifier(name) && name != "result" && name != "status" && name != "input";
        }
        /// <summary>
        /// Checks the argument count for the command name and, where an argument is literal, its
        /// form; an unknown name is an error. Arguments given as $references are skipped here, and
        /// the runtime checks them where it parses them.
        /// </summary>
        private static void Validate(MacroInstruction2 instruction)
        {
            string name = instruction.Name;
            MacroArgument2[] args = instruction.Args;
            int minimum;
            int maximum;
            switch (name)
            {
                case "Send": case "SendLine": case "SendHex": case "SendKey": case "BackgroundColor": case "Sleep": case "while": case "GlobalSleep": case "MatchMode": case "repeat":
                    minimum = maximum = 1; break;
                case "WaitChar": minimum = 1; maximum = 2; break;
                case "SendLineEx": minimum = 2; maximum = 3; break;
                case "WaitFor": case "Secret": case "Set": minimum = maximum = 2; break;
                // WaitAny takes a timeout followed by one to sixteen patterns.
                case "WaitAny": minimum = 2; maximum = 17; break;
                case "Parameter": case "Assert": case "CaptureUntil": case "CaptureRegex": case "if": minimum = maximum = 3; break;
                // Concat takes a destination and one to 63 values, the most the argument parser
                // allows after it.
                case "Concat": minimum = 2; maximum = 64; break;
                case "OpenLog": minimum = 0; maximum = 1; break;
                case "CloseLog": case "Abort": case "ClearScreen": case "Reconnect": case "ClearReceive": case "CloseApplication":
                    minimum = maximum = 0; break;
                default: throw Error(instruction.Line, "Unknown command.");
            }
            if (args.Length < minimum || args.Length > maximum) throw Error(instruction.Line, "Wrong number of arguments for " + name + ".");
            // These commands write to the variable named by their first argument, which must be a
            // bare writable name, not $name.
            if (name == "Set" || name == "Secret" || name == "Parameter" || name == "Concat" || name == "CaptureUntil" || name == "CaptureRegex")
            {
                if (args[0].Reference || !Writable(args[0].Text)) throw Error(instruction.Line, "Expected a writable variable name.");
            }
            if (name == "Parameter" || name == "Secret")
            {
                if (args[1].Reference) throw Error(instruction.Line, "Prompt labels must be literal text.");
            }
            if (name == "if" || name == "Assert")
            {
                if (args[1].Reference || !ValidOperator(args[1].Text)) throw Error(instruction.Line, "Expected ==, !=, <, <=, > or >=.");
            }
            if (name == "while")
            {
                // Only the literal 1 is accepted, so while always loops until a break, an error or
                // the instruction limit.
                if (args[0].Reference || args[0].Text != "1") throw Error(instruction.Line, "Only while(1) is supported; use repeat for a counted loop.");
            }
            // Picks which argument is a count or duration. It is the first for Sleep, GlobalSleep,
            // repeat and WaitAny, the second for WaitFor and the third for the capture commands;
            // other commands have none.
            int numericIndex = name == "Sleep" || name == "GlobalSleep" || name == "repeat" ? 0 : name == "WaitFor" ? 1 : name == "WaitAny" ? 0 : name == "CaptureUntil" || name == "CaptureRegex" ? 2 : -1;
            // repeat counts are capped at 100000; other numbers need only be non-negative ints.
            if (numericIndex >= 0 && !args[numericIndex].Reference) Number(args[numericIndex].Text, name == "repeat" ? 100000 : int.MaxValue, instruction.Line);
            if (name == "SendHex" && !args[0].Reference)
            {
                // The converted bytes are unused; only a FormatException matters here.
                try { new HexStringProcessor().ProcessHex(args[0].Text); }
                catch (FormatException) { throw Error(instruction.Line, "Invalid hex bytes."); }
            }
            if (name == "CaptureRegex" && !args[1].Reference) CompileRegex(args[1].Text, instruction.Line);
            if (name == "MatchMode" && !args[0].Reference && args[0].Text != "text" && args[0].Text != "raw") throw Error(instruction.Line, "MatchMode must be text or raw.");
            if ((name == "WaitFor" && !args[0].Reference && args[0].Text.Length == 0) || (name == "CaptureUntil" && !args[1].Reference && args[1].Text.Length == 0)) throw Error(instruction.Line, "Wait patterns cannot be empty.");
            if (name == "WaitAny") for (int index = 1; index < args.Length; index++) if (!args[index].Reference && args[index].Text.Length == 0) throw Error(instruction.Line, "Wait patterns cannot be empty.");
            if (name == "SendKey" && !args[0].Reference) Key(args[0].Text, instruction.Line);
            // WaitChar and SendLineEx accept an empty optional delay, which means no delay.
            if (name == "WaitChar" && args.Length == 2 && !args[1].Reference && args[1].Text != "") Number(args[1].Text, int.MaxValue, instruction.Line);
            if (name == "SendLineEx" && args.Length == 3 && !args[2].Reference && args[2].Text != "") Number(args[2].Text, int.MaxValue, instruction.Line);
        }
        internal static bool ValidOperator(string op) { return op == "==" || op == "!=" || op == "<" || op == "<=" || op == ">" || op == ">="; }
        /// <summary>
        /// Parses an int with the invariant culture and requires 0 to maximum. NumberStyles.Integer
        /// allows surrounding spaces and a sign, so -0 passes and -1 fails.
        /// </summary>
        internal static int Number(string value, int maximum, int line)
        {
            int result;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) || result < 0 || result > maximum) throw Error(line, "Numeric value is outside the allowed range.");
            return result;
        }
        /// <summary>
        /// Builds a culture-invariant regex of 1 to 1024 characters with a 100 ms match timeout, so
        /// a slow match throws RegexMatchTimeoutException during matching instead of running on.
        /// </summary>
        internal static Regex CompileRegex(string pattern, int line)
        {
            if (pattern.Length == 0 || pattern.Length > 1024) throw Error(line, "Regex length must be 1 to 1024 characters.");
            try
            {
                return new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            }
            catch (ArgumentException)
            {
                throw Error(line, "Invalid regular expression.");
            }
        }
        /// <summary>
        /// Maps a key name to the characters sent: ESC, TAB, ENTER as a carriage return, and CTRL-
        /// plus a capital letter to the control code at the letter's alphabet position. So CTRL-A
        /// gives 1 and CTRL-C gives 3. Names are case-sensitive.
        /// </summary>
        internal static string Key(string name, int line)
        {
            if (name == "ESC") return "\x1b";
            if (name == "TAB") return "\t";
            if (name == "ENTER") return "\r";
            if (name.Length == 6 && name.StartsWith("CTRL-", StringComparison.Ordinal) && name[5] >= 'A' && name[5] <= 'Z') return ((char)(name[5] - 'A' + 1)).ToString();
            throw Error(line, "Unknown key; use ESC, TAB, ENTER or CTRL-A through CTRL-Z.");
        }
        /// <summary>
        /// Builds the Line N - message FormatException used for script errors.
        /// </summary>
        internal static FormatException Error(int line, string message) { return new FormatException("Line " + line + " - " + message); }
        private sealed class SourceLine { internal string Text; internal int Number; }
    }

    /// <summary>
    /// Real-time clock measured from construction. Wait blocks on the signal for up to the given
    /// time and returns early if the signal is set.
    /// </summary>
    internal sealed class MacroClock : IMacroClock
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        public long Milliseconds { get { return clock.ElapsedMilliseconds; } }
        public void Wait(WaitHandle signal, int milliseconds) { signal.WaitOne(milliseconds); }
    }

    /// <summary>
    /// Wraps another clock and subtracts time spent paused. Paused at 1000 and resumed at 1500,
    /// excluded becomes 500, so a source reading of 2000 is reported as 1500; while paused,
    /// readings stay at pausedAt minus excluded. Repeated Pause or Resume calls have no extra
    /// effect, and gate lets another thread call them while the macro reads the clock.
    /// </summary>
    internal sealed class MacroPauseClock : IMacroClock
    {
        private readonly IMacroClock source;
        private readonly object gate = new object();
        private long pausedAt;
        private long excluded;
        private bool paused;

        internal MacroPauseClock(IMacroClock source)
        {
            this.source = source;
        }

        public long Milliseconds
        {
            get
            {
                lock (gate) return (paused ? pausedAt : source.Milliseconds) - excluded;
            }
        }

        internal void Pause()
        {
            lock (gate)
            {
                if (!paused)
                {
                    pausedAt = source.Milliseconds;
                    paused = true;
                }
            }
        }

        internal void Resume()
        {
            lock (gate)
            {
                if (paused)
                {
                    excluded += source.Milliseconds - pausedAt;
                    paused = false;
                }
            }
        }

        /// <summary>
        /// Waiting itself is not paused. Callers such as Sleep keep polling in short slices and see
        /// an unchanged distance to their deadline until Resume.
        /// </summary>
        public void Wait(WaitHandle signal, int milliseconds)
        {
            source.Wait(signal, milliseconds);
        }
    }

    /// <summary>
    /// Runs a compiled MacroProgram2 through Run, keeping named string variables, a counter for
    /// each active loop and the current match mode. Callbacks supply everything outside the script.
    /// check runs before each instruction and each wait slice, connected reports the session state
    /// and command performs host commands. prompt asks for parameter values, and progress reports
    /// the line and phase.
    /// </summary>
    internal sealed class MacroRuntime2
    {
        /// <summary>
        /// Secret is set for captured input and for Secret prompts, and Set and Concat carry it
        /// along; a secret value may not be a Parameter default.
        /// </summary>
        private sealed class Value { internal string Text; internal bool Secret; }
        private readonly Dictionary<string, Value> variables = new Dictionary<string, Value>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> parameters;
        private readonly MacroProgram2 program;
        private readonly IMacroClock clock;
        private readonly WaitHandle signal;
        private readonly Action check;
        private readonly Func<bool> connected;
        private readonly Action<string, string[]> command;
        private readonly Func<string, bool, string, string> prompt;
        private readonly Action<int, string> progress;
        /// <summary>
        /// Received data is added here through Add while Run waits on it.
        /// </summary>
        internal readonly MacroInput2 Input = new MacroInput2();
        /// <summary>
        /// Maps a loop instruction's index to its remaining iterations, with -1 for while. An entry
        /// is added when the loop starts and removed when the loop ends or breaks.
        /// </summary>
        private readonly Dictionary<int, int> loops = new Dictionary<int, int>();
        private int line;
        /// <summary>
        /// Milliseconds to pause after each instruction, set by GlobalSleep; 0 disables it.
        /// </summary>
        private int globalDelay;
        /// <summary>
        /// true matches wait patterns against the escape-free text, false against the raw received
        /// characters; set by MatchMode.
        /// </summary>
        private bool plainText = true;
        /// <summary>
        /// Copies the parameters with ordinal keys, allowing at most 128, and seeds the three
        /// built-in variables.
        /// </summary>
        internal MacroRuntime2(MacroProgram2 program, IDictionary<string, string> parameters, IMacroClock clock, WaitHandle signal, Action check, Func<bool> connected, Action<string, string[]> command, Func<string, bool, string, string> prompt, Action<int, string> progress)
        {
            this.program = program; this.clock = clock; this.signal = signal; this.check = check; this.connected = connected; this.command = command; this.prompt = prompt; this.progress = progress;
            this.parameters = parameters == null ? new Dictionary<string, string>() : new Dictionary<string, string>(parameters, StringComparer.Ordinal);
            if (this.parameters.Count > 128) throw new ArgumentException("Too many parameters.");
            variables["result"] = new Value { Text = "0" }; variables["status"] = new Value { Text = "ready" }; variables["input"] = new Value { Text = "", Secret = true };
        }

        /// <summary>
        /// Interprets Code from index 0 until the index runs off the end. jump, break, loopEnd, if,
        /// repeat and while only move position. Every other instruction resolves its arguments,
        /// acts, may sleep for the global delay and advances by one. Errors from commands or waits,
        /// failed asserts, Abort and a null prompt reply end Run by exception, and the finally
        /// block wipes variables, parameters, received input and loop state in every case.
        /// </summary>
        internal void Run()
        {
            int position = 0; int limit = 1000000;
            try
            {
                while (position < program.Code.Count)
                {
                    check();
                    MacroInstruction2 instruction = program.Code[position];
                    line = instruction.Line;
                    progress(line, "Running");
                    // The one-million cap counts every step, including jumps and loopEnd, so
                    // while(1) without a break stops with an error.
                    if (--limit < 0) throw new InvalidOperationException("Instruction limit exceeded.");
                    string name = instruction.Name;
                    if (name == "jump") { position = instruction.Jump; continue; }
                    // Dropping the counter means a later entry into the same loop starts with a
                    // fresh count.
                    if (name == "break") { loops.Remove(instruction.LoopStart); position = instruction.Jump; continue; }
                    if (name == "loopEnd")
                    {
                        int remaining = loops[instruction.LoopStart];
                        // Going back to LoopStart + 1 skips the repeat instruction, so its count
                        // is not reset. For repeat(3) the entry starts at 3 and loopEnd sees 2,
                        // then 1, then 0, so the body runs three times before falling through. A
                        // while's -1 never changes.
                        if (remaining == -1 || --remaining > 0) { loops[instruction.LoopStart] = remaining; position = instruction.LoopStart + 1; }
                        else { loops.Remove(instruction.LoopStart); position++; }
                        continue;
                    }
                    // References are looked up now, so a variable must be set by an earlier step
                    // or the run fails with Undefined variable.
                    Value[] raw = Resolve(instruction.Args);
                    string[] args = Array.ConvertAll(raw, v => v.Text);
                    if (name == "if") { position = Compare(args) ? position + 1 : instruction.Jump; continue; }
                    if (name == "repeat" || name == "while")
                    {
                        // A repeat count from a $reference is range-checked here, as Validate
                        // checks only literal counts. A count of zero skips the body by jumping
                        // past loopEnd.
                        int count = name == "while" ? -1 : MacroProgram2.Number(args[0], 100000, line);
                        if (count == 0) position = instruction.Jump; else { loops[position] = count; position++; }
                        continue;
                    }
                    if (name == "Set") Store(args[0], args[1], raw[1].Secret);
                    else if (name == "Concat")
                    {
                        string value = ""; bool secret = false;
                        // The combined value may not exceed 65536 characters, and any secret part
                        // makes the whole result secret.
                        for (int i = 1; i < args.Length; i++) { if (args[i].Length > 65536 - value.Length) throw new InvalidOperationException("Variable size limit."); value += args[i]; secret |= raw[i].Secret; }
                        Store(args[0], value, secret);
                    }
                    else if (name == "Secret" || name == "Parameter")
                    {
                        // A parameter passed in by the host is used instead of prompting. It is
                        // removed once used, so a later Parameter or Secret with the same name
                        // prompts.
                        string supplied; if (!parameters.TryGetValue(args[0], out supplied))
                        {
                            // Parameter's third argument is the default shown in a visible prompt,
                            // so a secret value is refused there; Secret prompts get an empty
                            // default.
                            if (name == "Parameter" && raw[2].Secret) throw new InvalidOperationException("Secret default in a visible prompt.");
                            supplied = prompt(args[1], name == "Secret", name == "Secret" ? "" : args[2]);
                        }
                        // A null reply from prompt ends the run as cancelled.
                        if (supplied == null) throw new OperationCanceledException();
                        Store(args[0], supplied, name == "Secret"); parameters.Remove(args[0]);
                    }
                    else if (name == "Assert") { if (!Compare(args)) throw new InvalidOperationException("Assertion failed."); }
                    else if (name == "Abort") throw new MacroAbortedException();
                    else if (name == "MatchMode") { if (args[0] != "raw" && args[0] != "text") throw new ArgumentException("Invalid match mode."); plainText = args[0] == "text"; }
                    else if (name == "ClearReceive") Input.Clear();
                    else if (name == "WaitFor") Wait(new[] { args[0] }, null, Number(args[1]), true, null);
                    else if (name == "WaitAny") { string[] patterns = new string[args.Length - 1]; Array.Copy(args, 1, patterns, 0, patterns.Length); Wait(patterns, null, Number(args[0]), false, null); }
                    else if (name == "CaptureUntil") Wait(new[] { args[1] }, null, Number(args[2]), true, args[0]);
                    else if (name == "CaptureRegex") Wait(null, MacroProgram2.CompileRegex(args[1], line), Number(args[2]), true, args[0]);
                    else if (name == "WaitChar") { Wait(new[] { args[0] }, null, -1, true, null); if (args.Length == 2 && args[1] != "") Sleep(Number(args[1])); }
                    else if (name == "SendLineEx") { Wait(new[] { args[1] }, null, -1, true, null); if (args.Length == 3 && args[2] != "") Sleep(Number(args[2])); command("SendLine", new[] { args[0] }); }
                    else if (name == "Sleep") Sleep(Number(args[0]));
                    else if (name == "GlobalSleep") globalDelay = Number(args[0]);
                    else if (name == "SendKey") command("Send", new[] { MacroProgram2.Key(args[0], line) });
                    else command(name, args);
                    // The global delay follows each command except Sleep and GlobalSleep, and it
                    // is skipped when the next instruction waits for input, so that wait starts at
                    // once. Control instructions never reach this point, so they get no delay
                    // either.
                    bool following = position + 1 < program.Code.Count && IsWait(program.Code[position + 1].Name);
                    if (globalDelay > 0 && name != "Sleep" && name != "GlobalSleep" && !following) Sleep(globalDelay);
                    position++;
                }
                progress(line, "Completed");
            }
            finally { variables.Clear(); parameters.Clear(); Input.Clear(); loops.Clear(); }
        }

        /// <summary>
        /// Instructions that wait on received data; the global delay is skipped before them.
        /// </summary>
        private static bool IsWait(string name)
        {
            return name == "WaitFor" || name == "WaitAny" || name == "WaitChar" || name == "SendLineEx" || name == "CaptureUntil" || name == "CaptureRegex";
        }

        /// <summary>
        /// Range-checks a number given at run time, reporting the current script line.
        /// </summary>
        private int Number(string value)
        {
            return MacroProgram2.Number(value, int.MaxValue, line);
        }
        /// <summary>
        /// Turns arguments into values. Literals become new non-secret values, and references
        /// return the variable's stored Value object with its Secret flag.
        /// </summary>
        private Value[] Resolve(MacroArgument2[] args)
        {
            Value[] values = new Value[args.Length];
            for (int i = 0; i < args.Length; i++)
                if (args[i].Reference) { if (!variables.TryGetValue(args[i].Text.Substring(1), out values[i])) throw new InvalidOperationException("Undefined variable."); }
                else values[i] = new Value { Text = args[i].Text };
            return values;
        }
        /// <summary>
        /// Writes a variable, replacing its Value. Names must be writable and values at most 65536
        /// characters. A new name is refused once 131 variables exist, a count that includes
        /// result, status and input.
        /// </summary>
        private void Store(string name, string value, bool secret)
        {
            if (!MacroProgram2.Writable(name) || value.Length > 65536 || (!variables.ContainsKey(name) && variables.Count >= 131)) throw new InvalidOperationException("Variable limit exceeded.");
            variables[name] = new Value { Text = value, Secret = secret };
        }
        /// <summary>
        /// args is left, operator, right. == and != compare strings ordinally, so 01 and 1 differ.
        /// The ordered operators parse both sides as 64-bit integers and throw if either is not
        /// one, so 10 &gt; 9 is true even though string order would put 10 first.
        /// </summary>
        private static bool Compare(string[] args)
        {
            if (args[1] == "==") return string.Equals(args[0], args[2], StringComparison.Ordinal);
            if (args[1] == "!=") return !string.Equals(args[0], args[2], StringComparison.Ordinal);
            long left, right;
            if (!long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out left) || !long.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out right)) throw new ArgumentException("Ordered comparisons require integers.");
            switch (args[1]) { case "<": return left < right; case "<=": return left <= right; case ">": return left > right; case ">=": return left >= right; default: throw new ArgumentException("Invalid comparison."); }
        }
        /// <summary>
        /// Waits in slices of at most 25 ms, calling check before each, until the clock reaches the
        /// end time. Sleep(60) on a steady clock waits 25, 25 and 10 ms. With a paused
        /// MacroPauseClock the remaining time stays fixed, so the sleep lasts until Resume.
        /// </summary>
        private void Sleep(int milliseconds)
        {
            long end = clock.Milliseconds + milliseconds;
            while (true)
            {
                check(); int remaining = (int)Math.Min(25, Math.Max(0, end - clock.Milliseconds));
                if (remaining == 0) return;
                clock.Wait(signal, remaining);
            }
        }
        /// <summary>
        /// Polls Input until a pattern or the regex matches, the session disconnects or the
        /// deadline passes; milliseconds below zero means no deadline. A match sets result to the
        /// match number, status to matched and input to the captured text, and stores that text as
        /// a secret in destination when one is given. Failure sets result to -1 with status
        /// disconnected, or 0 with status timeout. Required waits then throw, while WaitAny returns
        /// so the script can test result and status.
        /// </summary>
        private void Wait(string[] patterns, Regex regex, int milliseconds, bool required, string destination)
        {
            if (patterns != null) foreach (string pattern in patterns) if (pattern.Length == 0) throw new ArgumentException("Empty wait pattern.");
            long due = milliseconds < 0 ? long.MaxValue : clock.Milliseconds + milliseconds;
            progress(line, "Waiting");
            while (true)
            {
                check();
                int result; string text;
                // Matching is tried before the connection and deadline checks, so data already
                // received still matches after a disconnect or at the deadline.
                if (Input.Match(plainText, patterns, regex, out result, out text))
                {
                    variables["result"] = new Value { Text = result.ToString(CultureInfo.InvariantCulture) };
                    variables["status"] = new Value { Text = "matched" };
                    variables["input"] = new Value { Text = text, Secret = true };
                    if (destination != null) Store(destination, text, true);
                    return;
                }
                if (!connected()) { SetResult("-1", "disconnected"); if (required) throw new IOException("Disconnected while waiting."); return; }
                if (clock.Milliseconds >= due) { SetResult("0", "timeout"); if (required) throw new TimeoutException(); return; }
                // due can pass before this second reading, so the slice is 0 to 25 ms.
                clock.Wait(signal, (int)Math.Min(25, Math.Max(0, due - clock.Milliseconds)));
            }
        }
        /// <summary>
        /// Records a failed wait and resets input to an empty secret value.
        /// </summary>
        private void SetResult(string result, string status)
        {
            variables["result"] = new Value { Text = result };
            variables["status"] = new Value { Text = status };
            variables["input"] = new Value { Text = "", Secret = true };
        }
    }

    /// <summary>
    /// Thrown by the Abort command to end the run.
    /// </summary>
    internal sealed class MacroAbortedException : Exception { }

    /// <summary>
    /// Buffers received characters twice: raw keeps everything, while text drops terminal escape
    /// sequences and non-printing controls and applies backspaces. ends[i] is the raw length just
    /// after text[i] was appended, which maps a match found in text back to how much raw data to
    /// consume. Every member locks gate, so Add may run on a different thread from Match.
    /// </summary>
    internal sealed class MacroInput2
    {
        private readonly object gate = new object();
        private readonly StringBuilder raw = new StringBuilder();
        private readonly StringBuilder text = new StringBuilder();
        private readonly List<int> ends = new List<int>();
        /// <summary>
        /// Escape parser state. 0 is normal text and 1 is just after ESC. 2 is inside a sequence
        /// ended by a character from 64 to 126, and 3 inside a string sequence ended by 7 or 156. 4
        /// means an ESC was seen inside such a string, and 5 means one more character is skipped.
        /// </summary>
        private int state;
        /// <summary>
        /// Set when raw would pass 65536 characters. After that, Add drops data and Match throws
        /// until Clear.
        /// </summary>
        private bool overflow;
        internal void Add(string value)
        {
            lock (gate)
            {
                if (overflow) return;
                // The whole chunk is checked before anything is appended, so a chunk that would
                // overflow is dropped entirely.
                if (value.Length > 65536 - raw.Length) { overflow = true; return; }
                foreach (char character in value)
                {
                    raw.Append(character);
                    if (state == 1) { if (character == 91) state = 2; else if (character == 93 || character == 80 || character == 94 || character == 95) state = 3; else if (character == 40 || character == 41 || character == 42 || character == 43 || character == 37 || character == 35) state = 5; else state = character == 27 ? 1 : 0; continue; }
                    if (state == 2) { if (character >= 64 && character <= 126) state = 0; else if (character == 27) state = 1; continue; }
                    if (state == 3) { if (character == 7 || character == 156) state = 0; else if (character == 27) state = 4; continue; }
                    // In state 4 a following 92 ends the string, a repeated ESC stays in state 4,
                    // and anything else returns to the string body.
                    if (state == 4) { if (character == 92 || character == 7 || character == 156) state = 0; else state = character == 27 ? 4 : 3; continue; }
                    if (state == 5) { state = 0; continue; }
                    // ESC and the single characters 155, 157, 144, 158 and 159 start sequences and
                    // never reach text.
                    if (character == 27) state = 1;
                    else if (character == 155) state = 2;
                    else if (character == 157 || character == 144 || character == 158 || character == 159) state = 3;
                    else if (character == 8 && text.Length > 0)
                    {
                        // A backspace removes one visible character, or both halves of a surrogate
                        // pair, from text and ends. raw keeps everything, and a backspace with
                        // nothing in text is ignored.
                        int removed = text.Length > 1 && char.IsLowSurrogate(text[text.Length - 1]) && char.IsHighSurrogate(text[text.Length - 2]) ? 2 : 1;
                        text.Remove(text.Length - removed, removed); ends.RemoveRange(ends.Count - removed, removed);
                    }
                    else if ((character >= ' ' && (character < 127 || character > 159)) || character == '\r' || character == '\n' || character == '\t')
                    {
                        // Raw input of a, ESC, [, m, b gives text ab with ends 1 and 5.
                        text.Append(character); ends.Add(raw.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Searches text or raw from its start for the regex or the patterns. For patterns, the
        /// earliest start wins and ties go to the lower index. result is then the 1-based pattern
        /// index, and captured is the text before the match. For the regex, result is 1 and
        /// captured is group 1 when the pattern has a group, else the whole match. On success
        /// everything up to the end of the match is consumed from both buffers.
        /// </summary>
        internal bool Match(bool plainText, string[] patterns, Regex regex, out int result, out string captured)
        {
            lock (gate)
            {
                if (overflow) throw new IOException("Receive history limit exceeded.");
                string haystack = plainText ? text.ToString() : raw.ToString();
                int start = -1, length = 0; result = 0; captured = "";
                if (regex != null)
                {
                    Match match = regex.Match(haystack);
                    if (match.Success)
                    {
                        // A zero-length match would consume no input, so it is refused as an
                        // error.
                        if (match.Length == 0) throw new InvalidOperationException("A capture regex must consume text.");
                        start = match.Index;
                        length = match.Length;
                        result = 1;
                        captured = match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                    }
                }
                else
                {
                    for (int i = 0; i < patterns.Length; i++)
                    {
                        if (patterns[i].Length == 0) throw new ArgumentException("Empty wait pattern.");
                        int position = haystack.IndexOf(patterns[i], StringComparison.Ordinal);
                        if (position >= 0 && (start < 0 || position < start)) { start = position; length = patterns[i].Length; result = i + 1; }
                    }
                    if (start >= 0)
                    {
                        captured = haystack.Substring(0, start);
                    }
                }
                if (start < 0) return false;
                // rawEnd is how many raw characters to drop. With text ab and ends 1 and 5, a
                // match of b at text index 1 gives rawEnd 5, so all five raw characters go. Both
                // text characters go too, since their ends are at most 5.
                int rawEnd = plainText ? ends[start + length - 1] : start + length;
                raw.Remove(0, rawEnd);
                int consumed = 0;
                while (consumed < ends.Count && ends[consumed] <= rawEnd) consumed++;
                text.Remove(0, consumed); ends.RemoveRange(0, consumed);
                // Remaining ends are shifted so they stay relative to the shortened raw buffer.
                for (int i = 0; i < ends.Count; i++) ends[i] -= rawEnd;
                return true;
            }
        }
        /// <summary>
        /// Also lifts the overflow state and resets the escape parser, so later data is read as
        /// normal text.
        /// </summary>
        internal void Clear() { lock (gate) { raw.Clear(); text.Clear(); ends.Clear(); overflow = false; state = 0; } }
    }
}
