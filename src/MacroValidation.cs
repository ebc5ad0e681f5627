/*
 * Checks a macro file for parse errors without running it, then records the outcome in a report
 * file and in the process exit code. Report calls Validate, which loads the text through Read and
 * sends it to one of two parsers.
 */
using System;
using System.IO;

namespace FoxTerm;

// Validation has its own parser/type dispatch and never opens serial/SSH or shell APIs.
static class MacroValidation
{
    internal static string Read(string path)
    {
        using var stream = File.OpenRead(path);
        // The size is checked on the open stream before anything is read. A file over 1 MiB throws
        // IOException, which Report turns into the generic message.
        if (stream.Length > 1024 * 1024) throw new IOException("Macro files are limited to 1 MiB.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal static int Validate(string path)
    {
        string source = Read(path);
        // Returns 2 when UsesNewSyntax matches and that parse succeeds, and 1 otherwise. A parse
        // failure throws instead of returning.
        if (MacroProgram2.UsesNewSyntax(source)) { MacroProgram2.Parse(source); return 2; }
        using var reader = new StringReader(source);
        MacroParser.Parse(reader);
        return 1;
    }

    internal static void Report(string path, string report)
    {
        // Only FormatException messages are copied into the report; any other exception produces
        // the fixed generic text. The exit code is 0 on success and 1 on failure.
        try { Validate(path); File.WriteAllText(report, "Valid macro. No commands executed."); Environment.ExitCode = 0; }
        catch (Exception ex) { File.WriteAllText(report, ex is FormatException ? ex.Message : "Macro could not be read. No commands executed."); Environment.ExitCode = 1; }
    }
}
