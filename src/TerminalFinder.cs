/*
 * Searches terminal text and maps hits back to lines and buffer rows. FindDocument joins rows into
 * one string, with soft-wrapped rows merged into one logical line. It keeps sorted start-offset
 * tables that map a string offset to a line or row. Matches builds a regex, using the escaped
 * literal unless regex mode is on, and collects hits within size, time and count limits. Select
 * picks the hit after or before the current selection. Error turns the exceptions these methods
 * throw into messages, which FindState carries along with the marked lines for its Summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FoxTerm;

sealed class FindOptions {
	internal string Text = "";
	/// <summary>
	/// Wrap defaults to true and the other flags to false.
	/// </summary>
	internal bool Backwards, MatchCase, WholeWord, RegularExpression, Wrap = true;
}

sealed class FindHit { internal int Index, Length; }

sealed class FindState {
	internal bool Found;
	internal int Line, Matches;
	/// <summary>
	/// When Error is set it takes the place of the position text; the marked-lines part is always
	/// appended.
	/// </summary>
	internal string Summary {
		get {
			var position = Line > 0 ? "Buffer line " + Line + ". " : "";
			var marked = MarkedLines.Length == 0 ? "No marked lines." : "Marked lines (" + MarkedLines.Length + "): " + LineList(MarkedLines);
			return (Error.Length > 0 ? Error + " " : position) + marked;
		}
	}
	/// <summary>
	/// Joins runs of consecutive numbers into ranges, so [3, 4, 5, 9] becomes "3–5, 9"; the input
	/// must be in ascending order.
	/// </summary>
	internal static string LineList(int[] lines) {
		var result = new StringBuilder();
		for (int i = 0; i < lines.Length; i++) {
			int first = lines[i], last = first;
			while (i + 1 < lines.Length && lines[i + 1] == last + 1) last = lines[++i];
			if (result.Length > 0) result.Append(", ");
			result.Append(first);
			if (last != first) result.Append("–" + last);
			// Keep screen-reader announcements short when thousands of rows are marked.
			if (result.Length > 220) { result.Append(" …"); break; }
		}
		return result.ToString();
	}
	internal int[] MarkedLines = Array.Empty<int>();
	internal string Error = "";
}

sealed class FindDocument {
	internal readonly string Text;
	internal readonly int[] LineStarts, RowStarts, BufferRows;
	/// <summary>
	/// In plain text every newline starts both a line and a row; "ab\ncd" gives starts [0, 3].
	/// </summary>
	internal FindDocument(string text) {
		Text = text;
		var starts = new List<int> { 0 };
		for (int index = 0; index < text.Length; index++) if (text[index] == '\n') starts.Add(index + 1);
		LineStarts = RowStarts = starts.ToArray();
		// A plain string has no buffer rows; identity rows keep all line-based
		// search behavior independent of the visible window.
		BufferRows = Enumerable.Range(0, starts.Count).ToArray();
	}
	internal FindDocument(string[] rows, bool[] wrapped, int firstRow) {
		var builder = new StringBuilder();
		var starts = new List<int>();
		RowStarts = new int[rows.Length];
		BufferRows = new int[rows.Length];
		for (int row = 0; row < rows.Length; row++) {
			// Soft-wrapped text is one logical line.
			if (row == 0 || !wrapped[row]) {
				// A newline is added only between logical lines; rows "abc" and "de" with
				// wrapped[1] true give "abcde", LineStarts [0] and RowStarts [0, 3].
				if (row > 0) builder.Append('\n');
				starts.Add(builder.Length);
			}
			RowStarts[row] = builder.Length;
			BufferRows[row] = firstRow + row;
			builder.Append(rows[row]);
		}
		Text = builder.ToString();
		LineStarts = starts.ToArray();
	}
	/// <summary>
	/// Returns the index of the last start at or before index. On a miss BinarySearch gives the
	/// complement of the insertion point, so with starts [0, 3] and index 4 it returns 1. A
	/// negative index is clamped to 0.
	/// </summary>
	internal static int At(int[] starts, int index) {
		int result = Array.BinarySearch(starts, Math.Max(0, index));
		return result < 0 ? Math.Max(0, ~result - 1) : result;
	}
	internal int LineAt(int index) => At(LineStarts, index);
	internal int RowAt(int index) => At(RowStarts, index);
	internal int Offset(int row, int character) {
		// Match and line starts are global buffer rows, not viewport rows.
		int index = Array.IndexOf(BufferRows, row);
		if (index >= 0) return Math.Min(Text.Length, RowStarts[index] + Math.Max(0, character));
		// Rows above the document map to offset 0, and rows below it map to the end of the text.
		return row < BufferRows[0] ? 0 : Text.Length;
	}
	internal string CopyLines(IEnumerable<int> lines) {
		var result = new StringBuilder();
		foreach (var line in lines.Distinct().OrderBy(value => value)) {
			if (line < 0 || line >= LineStarts.Length) continue;
			// end stops before the '\n' that comes ahead of the next line start.
			int start = LineStarts[line], end = line + 1 < LineStarts.Length ? LineStarts[line + 1] - 1 : Text.Length;
			// In unwrapped text the copied line should not carry its old CRLF.
			if (end > start && Text[end - 1] == '\r') end--;
			result.Append(Text, start, end - start);
			// Every copied line ends with CRLF, including the last one.
			result.Append("\r\n");
		}
		return result.ToString();
	}
	internal List<FindHit> Matches(FindOptions options) {
		if (string.IsNullOrEmpty(options.Text)) return new List<FindHit>();
		const int MaximumExpression = 8192, MaximumMatches = 100000;
		if (options.Text.Length > MaximumExpression) throw new ArgumentException("The search expression is too long.");
		string expression = options.RegularExpression ? options.Text : Regex.Escape(options.Text);
		// Lookarounds check only that no word character touches the match, so a term that starts
		// or ends with punctuation can still match whole.
		if (options.WholeWord) expression = @"(?<!\w)(?:" + expression + @")(?!\w)";
		var regex_options = RegexOptions.Multiline | RegexOptions.CultureInvariant;
		if (!options.MatchCase) regex_options |= RegexOptions.IgnoreCase;
		Regex regex;
		// Each match attempt is limited to 150 ms, and going over throws
		// RegexMatchTimeoutException.
		try { regex = new Regex(expression, regex_options, TimeSpan.FromMilliseconds(150)); }
		catch (ArgumentException) { throw new ArgumentException("Invalid regular expression."); }
		var result = new List<FindHit>();
		var clock = Stopwatch.StartNew();
		// In literal mode the next search starts one character after each match start, so
		// overlapping hits count: "aa" in "aaa" is found at 0 and 1.
		for (var match = regex.Match(Text); match.Success; match = options.RegularExpression ? match.NextMatch() : regex.Match(Text, match.Index + 1)) {
			// This limits the whole loop to 250 ms, and going over is reported like a single regex
			// timeout.
			if (clock.ElapsedMilliseconds > 250) throw new RegexMatchTimeoutException();
			if (result.Count == MaximumMatches) throw new ArgumentException("Too many matches. Use a more specific search.");
			result.Add(new FindHit { Index = match.Index, Length = match.Length });
		}
		return result;
	}
	internal static FindHit Select(List<FindHit> matches, int start, int length, bool skipZero, FindOptions options) {
		if (options.Backwards) {
			for (int i = matches.Count - 1; i >= 0; i--) {
				// Skips hits that begin at or after start or that run past it, so only hits ending
				// at or before start qualify.
				if (matches[i].Index >= start || matches[i].Index + matches[i].Length > start) continue;
				// Do not return the current match while continuing Find Next backwards.
				return matches[i];
			}
			return options.Wrap && matches.Count > 0 ? matches[^1] : null;
		}
		// With skipZero and an empty selection, the search moves one character on; start 5 and
		// length 0 give after = 6, so an empty match at the caret is not returned again.
		int after = start + length + (skipZero && length == 0 ? 1 : 0);
		foreach (var match in matches) if (match.Index >= after) return match;
		return options.Wrap && matches.Count > 0 ? matches[0] : null;
	}
	/// <summary>
	/// Argument errors show their own message, which includes the ones Matches throws; any other
	/// exception gets the generic text.
	/// </summary>
	internal static string Error(Exception error) => error switch {
		RegexMatchTimeoutException => "Search took too long. Use a more specific expression.",
		ArgumentException => error.Message,
		_ => "The search could not be completed."
	};
}
