/*
 * A modal settings form for one SshData. The constructor lays out fixed-position fields and fills
 * them from the data's stored elements. SessionFormatFields adds the format rows and the OK and
 * Cancel buttons, and it calls Accept on OK. Accept validates a copy of the fields, then writes
 * the login, alias and format back to the same object. The password never becomes a stored
 * element: it is left in PendingSecret, which TakeSecret hands out once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FoxTerm;

/// <summary>
/// Edits an SshData in place: alias, host, port, user, password or private-key login and the
/// session's format settings. The password field is never saved; OK puts it in PendingSecret for
/// the next open only.
/// </summary>
sealed class SshDialog : Form
{
    readonly SshData data;
    readonly TextBox alias, host, port, user, keyFile, secret;
    readonly RadioButton password, privateKey;
    readonly SessionFormatFields format;

    internal SshDialog(SshData data)
    {
        this.data = data ?? throw new ArgumentNullException(nameof(data));
        Text = "SSH settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 390);
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        alias = Field("Alias", 12);
        host = Field("Host", 40);
        port = Field("Port", 68);
        user = Field("User", 96);
        password = new RadioButton { Text = "Password", Left = 110, Top = 124, Width = 100 };
        privateKey = new RadioButton { Text = "Private key", Left = 210, Top = 124, Width = 120 };
        keyFile = Field("Key file", 152);
        // Narrowed from 298 so the Browse button fits beside it: 110 + 210 leaves a 6-pixel gap
        // before 326, and 326 + 82 ends at 408, the right edge of every other field.
        keyFile.Width = 210;
        var browse = new Button { Text = "Browse...", Left = 326, Top = 150, Width = 82 };
        browse.Click += (_, _) =>
        {
            // Starting from the current path lets the dialog open where the key already is.
            using var open = new OpenFileDialog { Title = "SSH private key", FileName = keyFile.Text };
            if (open.ShowDialog(this) == DialogResult.OK) keyFile.Text = open.FileName;
        };
        secret = Field("Password", 180);
        secret.UseSystemPasswordChar = true;
        var note = new Label { Text = "Or the key's passphrase. Used once, never saved.", Left = 110, Top = 204, Width = 298 };
        format = new SessionFormatFields(this, 232, ["LF", "CR", "CRLF"]);
        Controls.AddRange([new Label { Text = "Login", Left = 12, Top = 126, Width = 95 }, password, privateKey, browse, note]);

        alias.Text = SessionFormatFields.StoredAlias(data);
        host.Text = data.getElement(SshData.ELEM_NAME_HOST);
        port.Text = data.getElement(SshData.ELEM_NAME_PORT);
        user.Text = data.getElement(SshData.ELEM_NAME_USER);
        // Any stored value other than "PrivateKey" shows as Password, the same rule SshSettings
        // applies.
        privateKey.Checked = data.getElement(SshData.ELEM_NAME_AUTHENTICATION) == "PrivateKey";
        password.Checked = !privateKey.Checked;
        keyFile.Text = data.getElement(SshData.ELEM_NAME_KEY_FILE);
        format.Load(data);

        SessionFormatFields.Buttons(this, 358, Accept);
    }

    TextBox Field(string label, int top)
    {
        var box = new TextBox { Left = 110, Top = top, Width = 298 };
        // The label sits 2 pixels lower than its box so its text lines up with the box's text.
        Controls.AddRange([new Label { Text = label, Left = 12, Top = top + 2, Width = 95 }, box]);
        return box;
    }

    /// <summary>
    /// Checks the login fields through SshSettings on a scratch copy; the data changes only when
    /// they pass, and a failure keeps the dialog open with SshSettings' message.
    /// </summary>
    string Accept()
    {
        SshData check = new();
        // Filling a fresh SshData keeps the edited object unchanged when validation throws.
        Login(check);
        try { _ = new SshSettings(check); }
        catch (ArgumentException error) { return error.Message; }
        Login(data);
        data.SetAlias(ConnectionData.ATTR_NAME_ALIAS, alias.Text.Trim());
        format.Store(data);
        // An empty field becomes null, so TakeSecret gives null rather than an empty string.
        data.PendingSecret = secret.Text.Length > 0 ? secret.Text : null;
        // Clearing the box drops the typed secret from the form once it has been handed over.
        secret.Clear();
        return null;
    }

    void Login(SshData target)
    {
        target.SetConn(SshData.ELEM_NAME_HOST, host.Text.Trim());
        target.SetConn(SshData.ELEM_NAME_PORT, port.Text.Trim());
        target.SetConn(SshData.ELEM_NAME_USER, user.Text.Trim());
        target.SetConn(SshData.ELEM_NAME_AUTHENTICATION, privateKey.Checked ? "PrivateKey" : "Password");
        // Values are trimmed before they are stored, so the stored key path has no surrounding
        // spaces.
        target.SetConn(SshData.ELEM_NAME_KEY_FILE, keyFile.Text.Trim());
    }
}
