/*
 * Shows a modal dialog that asks for one line of macro input, optionally masked, and returns the
 * text or null. Ask builds the dialog, checks a caller-supplied cancellation function every 50 ms
 * while the dialog is open, and closes the dialog as cancelled once that function returns true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FoxTerm;

sealed class MacroPrompt : Form
{
    internal readonly TextBox Input;

    internal MacroPrompt(string label, bool secret, string initial)
    {
        Text = "Macro input";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(430, 135);
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        var prompt = new Label { Text = label, Left = 12, Top = 12, Width = 406, Height = 35 };
        // For secret prompts the initial value is discarded, so the box starts empty. Input is
        // capped at 65536 characters.
        Input = new TextBox { Left = 12, Top = 50, Width = 406, UseSystemPasswordChar = secret, Text = secret ? "" : initial, MaxLength = 65536 };
        var ok = new Button { Text = "OK", Left = 250, Top = 94, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 338, Top = 94, DialogResult = DialogResult.Cancel };
        Controls.AddRange([prompt, Input, ok, cancel]);
        // With these set, Enter returns OK from ShowDialog and Escape returns Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    internal static string? Ask(IWin32Window owner, string label, bool secret, string initial, Func<bool> cancelled)
    {
        using var dialog = new MacroPrompt(label, secret, initial);
        using var poll = new Timer { Interval = 50 };
        // The timer ticks on the UI thread inside ShowDialog's message loop. Closing the dialog
        // there ends that loop with a Cancel result.
        poll.Tick += (_, _) => { if (cancelled()) { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); } };
        // If cancellation is already requested, no dialog is shown and the result is the same null
        // as a cancel.
        if (cancelled()) return null;
        poll.Start();
        var result = dialog.ShowDialog(owner);
        poll.Stop();
        string? value = result == DialogResult.OK ? dialog.Input.Text : null;
        // The text is copied into value before the box is cleared, so clearing does not affect the
        // returned string.
        dialog.Input.Clear();
        return value;
    }
}
