using System;
using System.Drawing;
using System.Windows.Forms;

namespace FoxTerm;

/// <summary>
/// Asks whether to trust an SSH server's unknown host key, showing its algorithm and SHA-256
/// fingerprint. No is the default button, so Enter does not accept a key.
/// </summary>
sealed class SshHostPrompt : Form
{
    SshHostPrompt(string endpoint, SshHostKey key)
    {
        Text = "SSH host key";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(470, 190);
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        var prompt = new Label
        {
            Text = "The server " + endpoint + " is not known. Compare its host key with the one the server's administrator gives before you trust it.",
            Left = 12, Top = 12, Width = 446, Height = 48
        };
        var algorithm = new Label { Text = "Key type: " + key.Algorithm, Left = 12, Top = 64, Width = 446, Height = 20 };
        // Read-only text so the fingerprint can be selected and copied.
        var fingerprint = new TextBox { Text = key.Fingerprint, Left = 12, Top = 88, Width = 446, ReadOnly = true };
        var question = new Label { Text = "Trust this key and connect?", Left = 12, Top = 120, Width = 446, Height = 20 };
        var yes = new Button { Text = "Yes", Left = 290, Top = 152, DialogResult = DialogResult.Yes };
        var no = new Button { Text = "No", Left = 378, Top = 152, DialogResult = DialogResult.No };
        Controls.AddRange([prompt, algorithm, fingerprint, question, yes, no]);
        AcceptButton = no;
        CancelButton = no;
        ActiveControl = no;
    }

    /// <summary>
    /// True only when the user chooses Yes. A cancelled token never opens the dialog and closes an
    /// open one unaccepted.
    /// </summary>
    internal static bool Ask(IWin32Window owner, string endpoint, SshHostKey key, CancellationToken cancelled)
    {
        using var dialog = new SshHostPrompt(endpoint, key);
        using var poll = new Timer { Interval = 50 };
        poll.Tick += (_, _) => { if (cancelled.IsCancellationRequested) { dialog.DialogResult = DialogResult.No; dialog.Close(); } };
        if (cancelled.IsCancellationRequested) return false;
        poll.Start();
        var result = dialog.ShowDialog(owner);
        poll.Stop();
        return result == DialogResult.Yes && !cancelled.IsCancellationRequested;
    }
}
