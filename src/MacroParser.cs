using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace FoxTerm
{
    /// <summary>
    /// One step of a macro program. Jump is the target of if, loops, break and jump; LoopStart is
    /// the index of the loop a break or loopEnd belongs to.
    /// </summary>
    internal sealed class MacroInstruction2
    {
        internal string Name;
        internal MacroArgument2[] Args;
        internal int Line;
        internal int Jump;
        internal int LoopStart;
    }

    /// <summary>An argument as written. A reference names a variable ("$name") instead of literal text.</summary>
    internal sealed class MacroArgument2
    {
        internal string Text;
        internal bool Reference;
    }

    /// <summary>
    /// The old macro syntax: one Command(arguments) per line, an optional trailing ';', and "//"
    /// comments, as in the new syntax, but only the old commands, no blocks and no variables, so
    /// "$" is plain text. Arguments are comma separated; a quoted argument ('...' or "...") is
    /// taken as written, an unquoted one is trimmed. The result runs on MacroRuntime2.
    /// </summary>
    internal static class MacroParser
    {
        /// <summary>
        /// Removes a "//" comment outside quoted arguments. A quote opens an argument only right
        /// after '(' or ',' (spaces between allowed), so "don't" in an unquoted argument is text.
        /// </summary>
        internal static string StripComment(string line)
        {
            char previous = '\0';
            for (int index = 0; index < line.Length; index++)
            {
                char value = line[index];
                if ((value == '"' || value == '\'') && (previous == '(' || previous == ','))
                {
                    int end = line.IndexOf(value, index + 1);
                    if (end < 0) throw new FormatException("Unterminated argument.");
                    index = end;
                }
                else if (value == '/' && index + 1 < line.Length && line[index + 1] == '/')
                    return line.Substring(0, index);
                if (!char.IsWhiteSpace(value)) previous = value;
            }
            return line;
        }

        internal static MacroProgram2 Parse(TextReader reader)
        {
            MacroProgram2 program = new MacroProgram2();
            string raw;
            int number = 0;
            while ((raw = reader.ReadLine()) != null)
            {
                // Blank lines count, so errors name the file's own line.
                if (++number > 10000) throw new FormatException("Macro files are limited to 10000 lines.");
                try { raw = StripComment(raw).Trim().TrimEnd(';').TrimEnd(); }
                catch (FormatException) { throw MacroProgram2.Error(number, "Unterminated argument."); }
                if (raw.Length == 0) continue;
                Match match = Regex.Match(raw, @"^([A-Za-z][A-Za-z0-9]*)\s*\((.*)\)$");
                if (!match.Success) throw MacroProgram2.Error(number, "Expected one command per line.");
                MacroInstruction2 instruction = new MacroInstruction2 { Name = match.Groups[1].Value, Args = Arguments(match.Groups[2].Value, number), Line = number };
                Validate(instruction);
                program.Code.Add(instruction);
            }
            return program;
        }

        private static MacroArgument2[] Arguments(string text, int line)
        {
            List<MacroArgument2> arguments = new List<MacroArgument2>();
            if (text.Trim().Length == 0) return arguments.ToArray();
            int position = 0;
            while (true)
            {
                while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
                string value;
                if (position < text.Length && (text[position] == '"' || text[position] == '\''))
                {
                    char quote = text[position++];
                    int end = text.IndexOf(quote, position);
                    if (end < 0) throw MacroProgram2.Error(line, "Unterminated argument.");
                    value = text.Substring(position, end - position);
                    position = end + 1;
                    while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
                    if (position < text.Length && text[position] != ',') throw MacroProgram2.Error(line, "Unexpected text after argument.");
                }
                else
                {
                    int end = text.IndexOf(',', position);
                    if (end < 0) end = text.Length;
                    value = text.Substring(position, end - position).Trim();
                    position = end;
                }
                arguments.Add(new MacroArgument2 { Text = value });
                if (arguments.Count > 64) throw MacroProgram2.Error(line, "Too many arguments.");
                if (position >= text.Length) return arguments.ToArray();
                position++;
            }
        }

        /// <summary>The same checks the new syntax makes for these commands.</summary>
        private static void Validate(MacroInstruction2 instruction)
        {
            string name = instruction.Name;
            string[] args = Array.ConvertAll(instruction.Args, argument => argument.Text);
            int minimum, maximum;
            switch (name)
            {
                case "SendLine": case "SendHex": case "Sleep": case "GlobalSleep": case "BackgroundColor": minimum = maximum = 1; break;
                case "WaitChar": minimum = 1; maximum = 2; break;
                case "SendLineEx": minimum = 2; maximum = 3; break;
                case "OpenLog": minimum = 0; maximum = 1; break;
                case "CloseLog": case "ClearScreen": case "Reconnect": case "CloseApplication": minimum = maximum = 0; break;
                default: throw MacroProgram2.Error(instruction.Line, "Unknown command.");
            }
            if (args.Length < minimum || args.Length > maximum) throw MacroProgram2.Error(instruction.Line, "Wrong number of arguments for " + name + ".");
            if (name == "Sleep" || name == "GlobalSleep") MacroProgram2.Number(args[0], int.MaxValue, instruction.Line);
            if (name == "WaitChar" && args.Length == 2 && args[1] != "") MacroProgram2.Number(args[1], int.MaxValue, instruction.Line);
            if (name == "SendLineEx" && args.Length == 3 && args[2] != "") MacroProgram2.Number(args[2], int.MaxValue, instruction.Line);
            if (name == "SendHex")
            {
                try { new HexStringProcessor().ProcessHex(args[0]); }
                catch (FormatException) { throw MacroProgram2.Error(instruction.Line, "Invalid hex bytes."); }
            }
        }
    }
}
