/*
 * Collects search settings for a terminal and passes them to callbacks given by its owner; the
 * dialog itself never searches. Find next and Mark all both call find with the current options,
 * passing false or true to tell them apart. The other buttons call copy, copy lines, clear marks
 * and next mark. The owner reports back through SetBusy, SetCopyAvailability and the Show methods,
 * which set the message label and which buttons are enabled. A close by the user only hides the
 * form, so the same instance, with its query history, can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FoxTerm;

sealed class TerminalFindDialog : Form {
	readonly ComboBox query;
	readonly CheckBox matchCase, wholeWord, regex, wrap;
	readonly RadioButton up, down;
	readonly Label result;
	readonly Button next, markAll;
	/// <summary>
	/// canCopy and canCopyLines are stored so that UpdateButtons can rebuild button states whenever
	/// busy or the query changes.
	/// </summary>
	bool busy, canCopy, canCopyLines;
	readonly Button copyButton, linesButton;

	/// <summary>
	/// Kept as a field so ProcessCmdKey can reach the same callback that the Next mark button uses.
	/// </summary>
	readonly Action<bool> navigateMarked;

	internal TerminalFindDialog(string title, Action<FindOptions, bool> find, Action copy, Action copyLines, Action clearMarks, Action<bool> nextMark) {
		query = new ComboBox { Name = "query", Left = 76, Top = 10, Width = 240, AccessibleName = "Find what" };
		matchCase = new CheckBox { Name = "matchCase", Text = "Match &case", Left = 10, Top = 38, AutoSize = true };
		// Coordinates are relative to the Conditions group box this check box is placed in.
		wholeWord = new CheckBox { Name = "wholeWord", Text = "Match whole &words", Left = 10, Top = 18, AutoSize = true };
		regex = new CheckBox { Name = "regularExpression", Text = "&Regular expression", Left = 10, Top = 58, AutoSize = true };
		wrap = new CheckBox { Name = "wrap", Text = "Wrap &searches", Left = 10, Top = 78, Checked = true, AutoSize = true };
		up = new RadioButton { Name = "directionUp", Text = "&Up", Left = 10, Top = 18, AutoSize = true };
		down = new RadioButton { Name = "directionDown", Text = "&Down", Left = 10, Top = 38, Checked = true, AutoSize = true };
		// Stays hidden until ShowError is given a non-empty message.
		result = new Label { Name = "result", Left = 10, Top = 154, Width = 306, Height = 26, AutoEllipsis = true, Visible = false };
		next = new Button { Name = "findNext", Text = "Find &next", Left = 326, Top = 10, Width = 84 };
		markAll = new Button { Name = "markAll", Text = "Mark &All", Left = 326, Top = 39, Width = 84 };
		copyButton = new Button { Name = "copy", Text = "&Copy", Left = 326, Top = 97, Width = 84, Enabled = false };
		linesButton = new Button { Name = "copyLines", Text = "Copy &Line(s)", Left = 326, Top = 126, Width = 84, Enabled = false };
		navigateMarked = nextMark;
		Text = "Find - " + title;
		ClientSize = new Size(420, 188);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = MaximizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		var conditions = new GroupBox { Text = "Conditions", Left = 10, Top = 39, Width = 184, Height = 108 };
		conditions.Controls.AddRange(new Control[] { wholeWord, matchCase, regex, wrap });
		var direction = new GroupBox { Text = "Direction", Left = 204, Top = 39, Width = 112, Height = 68 };
		direction.Controls.AddRange(new Control[] { up, down });
		var clear = new Button { Name = "clearMarks", Text = "Clear marks", Left = 326, Top = 68, Width = 84 };
		var close = new Button { Name = "close", Text = "Close", Left = 326, Top = 155, Width = 84, DialogResult = DialogResult.Cancel };
		var marked = new Button { Name = "nextMarked", Text = "Next mark (F2)", Left = 204, Top = 120, Width = 112 };
		Controls.AddRange(new Control[] { new Label { Text = "Find what:", Left = 10, Top = 13, AutoSize = true }, query, conditions, direction, next, markAll, clear, copyButton, linesButton, close, marked, result });
		// Enter clicks Find next and Escape clicks Close.
		AcceptButton = next;
		CancelButton = close;
		query.TextChanged += (_, _) => UpdateButtons();
		// The query is saved to history before the search, so it is kept even when the search
		// fails.
		next.Click += (_, _) => { Remember(); find(Selection(), false); };
		markAll.Click += (_, _) => { Remember(); find(Selection(), true); };
		clear.Click += (_, _) => clearMarks();
		copyButton.Click += (_, _) => copy();
		linesButton.Click += (_, _) => copyLines();
		marked.Click += (_, _) => nextMark(up.Checked);
		close.Click += (_, _) => Close();
		Shown += (_, _) => query.Focus();
		// Buttons start disabled, because the query is empty and neither copy flag has been set
		// yet.
		UpdateButtons();
	}

	FindOptions Selection() => new FindOptions {
		Text = query.Text,
		Backwards = up.Checked,
		MatchCase = matchCase.Checked,
		WholeWord = wholeWord.Checked,
		RegularExpression = regex.Checked,
		Wrap = wrap.Checked
	};

	void Remember() {
		string text = query.Text;
		// Removing the text first and inserting it at the top keeps the history free of
		// duplicates; the oldest entries past 20 are dropped.
		query.Items.Remove(text);
		query.Items.Insert(0, text);
		while (query.Items.Count > 20) query.Items.RemoveAt(20);
		// Set again after the item list changes, so the box still shows the query that was just
		// used.
		query.Text = text;
	}

	void UpdateButtons() {
		next.Enabled = markAll.Enabled = !busy && query.Text.Length > 0;
		copyButton.Enabled = !busy && canCopy;
		linesButton.Enabled = !busy && canCopyLines;
	}
	internal void SetCopyAvailability(bool text, bool lines) {
		canCopy = text;
		canCopyLines = lines;
		UpdateButtons();
	}
	internal void SetBusy(bool value) {
		busy = value;
		UpdateButtons();
	}
	void ShowError(string error) {
		// Any reported outcome ends the busy state and turns the buttons back on.
		SetBusy(false);
		result.Text = error;
		// An empty message hides the label, which clears the text of an earlier failure.
		result.Visible = !string.IsNullOrEmpty(error);
	}
	/// <summary>
	/// FindState.Error is an empty string unless something went wrong, so a normal state hides the
	/// label.
	/// </summary>
	internal void ShowState(FindState state) => ShowError(state.Error);
	internal void ShowResult(bool found) => ShowError(found ? "" : "Text not found.");
	internal void ShowStarting() => ShowError("The terminal is still starting. Try again shortly.");

	protected override bool ProcessCmdKey(ref Message message, Keys keys) {
		// F2 steps forward and Shift+F2 passes true to step backward.
		if (keys == Keys.F2 || keys == (Keys.Shift | Keys.F2)) { navigateMarked(keys == (Keys.Shift | Keys.F2)); return true; }
		return base.ProcessCmdKey(ref message, keys);
	}
	protected override void OnFormClosing(FormClosingEventArgs args) {
		if (args.CloseReason == CloseReason.UserClosing) {
			// Cancels the close and hides the form instead. DialogResult is reset so the Cancel
			// result from the Close button does not stay on the form. Other close reasons, such as
			// the owner closing, go through normally.
			args.Cancel = true;
			DialogResult = DialogResult.None;
			Hide();
		}
		base.OnFormClosing(args);
	}
}
