/*
 * Shows a help window with a topic list beside read-only topic text and a search box that can run
 * across all topics. LoadTopics reads an embedded user guide, splits it into sections at lines of
 * the form "=== title ===", and adds three embedded script files as further topics. It throws if
 * any resource is missing or any topic is blank. The list box is filled from the same list, so a
 * list index is also a guide index. FindNext searches from the end of the current selection, then
 * through the following topics, and wraps back round to the start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FoxTerm;

sealed class HelpTopic {
	/// <summary>
	/// For guide sections Text begins with the title, so the content box shows it as a heading
	/// line.
	/// </summary>
	internal readonly string Title, Text;
	internal HelpTopic(string title, string text) { Title = title; Text = text; }
	/// <summary>
	/// ListBox calls ToString to get the label for each item.
	/// </summary>
	public override string ToString() => Title;
}

sealed class HelpGuideDialog : Form {
	readonly ListBox topics = new() { Name = "topics", Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "Help topics" };
	readonly RichTextBox content = new() { Name = "content", AccessibleName = "Help topic contents", Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = SystemColors.Window };
	readonly TextBox query = new() { Name = "query", Dock = DockStyle.Fill, AccessibleName = "Search Help" };
	readonly Label result = new() { Name = "result", Dock = DockStyle.Fill, AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
	/// <summary>
	/// Holds topics in the same order as topics.Items, so SelectedIndex can index both.
	/// </summary>
	readonly IReadOnlyList<HelpTopic> guide;

	internal HelpGuideDialog() {
		Text = "FoxTerm Help";
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new(850, 560);
		MinimumSize = new(650, 400);
		// LoadTopics throws InvalidDataException when the help is incomplete, so the dialog is
		// never built with an empty topic list.
		guide = LoadTopics();
		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 2, RowCount = 3 };
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
		layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		layout.RowStyles.Add(new RowStyle());
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		layout.RowStyles.Add(new RowStyle());
		var search = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 3, Margin = new(0, 0, 0, 8) };
		search.ColumnStyles.Add(new ColumnStyle()); search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); search.ColumnStyles.Add(new ColumnStyle());
		var find = new Button { Name = "findNext", Text = "Find next", AutoSize = true, Margin = new(8, 0, 0, 0) };
		search.Controls.Add(new Label { Text = "Search Help:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(0, 0, 8, 0) }, 0, 0);
		search.Controls.Add(query, 1, 0); search.Controls.Add(find, 2, 0);
		layout.Controls.Add(search, 0, 0); layout.SetColumnSpan(search, 2);
		layout.Controls.Add(topics, 0, 1);
		content.Margin = new(12, 3, 0, 3);
		layout.Controls.Add(content, 1, 1);
		var close = new Button { Text = "Close", AutoSize = true, Anchor = AnchorStyles.Right, DialogResult = DialogResult.Cancel };
		layout.Controls.Add(result, 0, 2);
		layout.Controls.Add(close, 1, 2);
		Controls.Add(layout);
		CancelButton = close;
		foreach (var topic in guide) topics.Items.Add(topic);
		topics.SelectedIndexChanged += (_, _) => {
			content.Text = guide[topics.SelectedIndex].Text;
			// Collapses the selection to offset 0, so the next FindNext in a newly chosen topic
			// starts at its beginning.
			content.Select(0, 0);
			result.Text = "";
		};
		// Set after the handler is attached so the first topic's text loads; LoadTopics guarantees
		// at least four topics, so index 0 exists.
		topics.SelectedIndex = 0;
		query.TextChanged += (_, _) => { find.Enabled = query.Text.Length > 0; result.Text = ""; };
		find.Enabled = false;
		find.Click += (_, _) => FindNext();
		query.KeyDown += (_, args) => {
			// SuppressKeyPress keeps the Enter key from also being passed on to the text box as a
			// key press.
			if (args.KeyCode == Keys.Enter) { FindNext(); args.SuppressKeyPress = true; }
		};
		close.Click += (_, _) => Close();
	}

	internal static IReadOnlyList<HelpTopic> LoadTopics() {
		// The capture group makes Split return each title between the bodies; "intro\n=== Keys
		// ===\nbody" gives ["intro\n", "Keys", "\nbody"].
		var pieces = Regex.Split(Resource("FoxTerm.Help.UserGuide.txt").Replace("\r\n", "\n"), @"^=== (.+) ===\s*$", RegexOptions.Multiline);
		var topics = new List<HelpTopic>();
		// Split yields: leading prose, then title/body pairs.
		for (int i = 1; i + 1 < pieces.Length; i += 2) topics.Add(new HelpTopic(pieces[i], pieces[i] + "\n\n" + pieces[i + 1].Trim()));
		foreach (var name in new[] { "automation.ftm", "startup.ftm", "loop.ftm" }) topics.Add(new HelpTopic(name, Resource("FoxTerm.Help." + name)));
		// The three script topics are always added, so a count below four means the guide yielded
		// no section at all.
		if (topics.Count < 4 || topics.Any(topic => string.IsNullOrWhiteSpace(topic.Text))) throw new InvalidDataException("The embedded FoxTerm Help is incomplete.");
		return topics.AsReadOnly();
	}

	static string Resource(string name) {
		// GetManifestResourceStream returns null for an unknown name; the exception names the
		// missing resource.
		using var stream = typeof(HelpGuideDialog).Assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException("Missing embedded Help topic: " + name);
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}

	internal bool FindNext() {
		string needle = query.Text;
		if (needle.Length == 0) return false;
		// Starting just past the current selection keeps a repeated Find next from landing on the
		// same hit again.
		int start = topics.SelectedIndex, first = content.SelectionStart + content.SelectionLength;
		// Runs guide.Count + 1 passes, so the last pass rescans the current topic from offset 0;
		// with 3 topics and topic 1 selected, it visits 1, 2, 0, 1.
		for (int step = 0; step <= guide.Count; step++) {
			int index = (start + step) % guide.Count, offset = step == 0 ? first : 0;
			// Other topics are searched with CRLF replaced by LF, so their hit offsets are taken
			// from LF-only text.
			string text = step == 0 ? content.Text : guide[index].Text.Replace("\r\n", "\n");
			// Math.Min keeps the start offset within the string when the selection end is past its
			// length.
			int found = text.IndexOf(needle, Math.Min(offset, text.Length), StringComparison.OrdinalIgnoreCase);
			if (found < 0) continue;
			// Changing the index fires SelectedIndexChanged, which loads the new text before
			// Select marks the hit.
			if (topics.SelectedIndex != index) topics.SelectedIndex = index;
			content.Select(found, needle.Length); content.ScrollToCaret(); result.Text = "";
			return true;
		}
		result.Text = "Text not found.";
		return false;
	}

	protected override bool ProcessCmdKey(ref Message message, Keys keys) {
		// Ctrl+F moves focus to the search box from anywhere in the dialog; F3 repeats the search.
		if (keys == (Keys.Control | Keys.F)) { query.Focus(); query.SelectAll(); return true; }
		if (keys == Keys.F3) { FindNext(); return true; }
		return base.ProcessCmdKey(ref message, keys);
	}

}
