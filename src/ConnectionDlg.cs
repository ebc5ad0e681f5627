using System;
using System.Drawing;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;
using System.Xml;

namespace FoxTerm
{
	/// <summary>
	/// Serial session settings: port, baud, parity, data bits, stop bits, handshake, alias and the
	/// format settings. OK checks the fields and writes them into the COMData given to Init.
	/// </summary>
	public class ConnectionDlg : Form
	{
		/// <summary>
		/// Init replaces this with the caller's COMData, so Accept edits that object in place and
		/// comData() returns the same instance.
		/// </summary>
		private COMData m_comData = new COMData();
		private readonly ComboBox port = new ComboBox { Left = 125, Top = 12, Width = 200 };
		private readonly ComboBox baud = new ComboBox { Left = 125, Top = 40, Width = 200 };
		/// <summary>
		/// List makes a DropDownList with the first item selected, so these rows only ever hold one
		/// of the listed strings.
		/// </summary>
		private readonly ComboBox parity = SessionFormatFields.List(125, 68, "none", "odd", "even", "mark", "space");
		private readonly ComboBox dataBits = SessionFormatFields.List(125, 96, "5", "6", "7", "8");
		private readonly ComboBox stopBits = SessionFormatFields.List(125, 124, "1", "1.5", "2");
		private readonly ComboBox handshake = SessionFormatFields.List(125, 152, "none", "XOnXOff", "RequestToSend", "RequestToSendXOnXOff");
		private readonly TextBox aliasBox = new TextBox { Left = 125, Top = 180, Width = 200 };
		private readonly SessionFormatFields format;

		public ConnectionDlg(int x, int y)
		{
			SessionFormatFields.Dialog(this, "Serial Session", x, y, 370,
				"Port:", "Baud:", "Parity:", "Data bits:", "Stop bits:", "Handshake:", "Alias:");
			// Port and baud keep the editable style, so a port not in the list or an unlisted rate
			// can be typed.
			port.Items.AddRange(SerialPort.GetPortNames());
			baud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200", "230400" });
			Controls.AddRange(new Control[] { port, baud, parity, dataBits, stopBits, handshake, aliasBox });
			// The format rows start at 208, one 28 px step below the alias row at 180.
			format = new SessionFormatFields(this, 208, new[] { "LF", "CR", "CRLF" });
			SessionFormatFields.Buttons(this, 330, Accept);
		}

		public void Init(COMData data)
		{
			m_comData = data;
			port.Text = data.getElement(COMData.ELEM_NAME_PORT);
			baud.Text = data.getElement(COMData.ELEM_NAME_BAUD);
			// Select matches without regard to case; a stored value matching no item leaves the
			// first item selected.
			SessionFormatFields.Select(parity, data.getElement(COMData.ELEM_NAME_PARITY));
			SessionFormatFields.Select(dataBits, data.getElement(COMData.ELEM_NAME_DATA_BITS));
			SessionFormatFields.Select(stopBits, data.getElement(COMData.ELEM_NAME_STOP_BITS));
			SessionFormatFields.Select(handshake, data.getElement(COMData.ELEM_NAME_HANDSHAKE));
			// StoredAlias reads the alias attribute as stored, so a session without one shows an
			// empty box.
			aliasBox.Text = SessionFormatFields.StoredAlias(data);
			format.Load(data);
		}

		public COMData comData()
		{
			return m_comData;
		}

		private string Accept()
		{
			// A returned message keeps the dialog open; nothing is written to m_comData until both
			// checks pass.
			if (port.Text.Trim().Length == 0) return "Choose or enter a serial port.";
			// NumberStyles.None rejects signs, spaces and separators: "9600" passes, " 9600",
			// "+9600" and "9,600" fail. A rate above int.MaxValue fails TryParse, and "0" fails
			// the rate check.
			if (!int.TryParse(baud.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int rate) || rate <= 0)
				return "Enter the baud rate as a whole number greater than 0.";
			m_comData.SetConn(COMData.ELEM_NAME_PORT, port.Text.Trim());
			// The rate is written back from the parsed number, so "009600" is stored as "9600".
			m_comData.SetConn(COMData.ELEM_NAME_BAUD, rate.ToString(CultureInfo.InvariantCulture));
			m_comData.SetConn(COMData.ELEM_NAME_PARITY, parity.Text);
			m_comData.SetConn(COMData.ELEM_NAME_DATA_BITS, dataBits.Text);
			m_comData.SetConn(COMData.ELEM_NAME_STOP_BITS, stopBits.Text);
			m_comData.SetConn(COMData.ELEM_NAME_HANDSHAKE, handshake.Text);
			m_comData.SetAlias(ConnectionData.ATTR_NAME_ALIAS, aliasBox.Text.Trim());
			format.Store(m_comData);
			return null;
		}
	}

	/// <summary>
	/// The format settings both session dialogs share: newline, echo, output format, encoding.
	/// </summary>
	internal sealed class SessionFormatFields
	{
		/// <summary>
		/// OutputValues and OutputLabels pair by index: the list shows the label and Store writes
		/// the value at the same index, so both arrays must keep the same length and order.
		/// </summary>
		private static readonly string[] OutputValues = { "textFormat", "terminalFormat", "rawFormat", "rawInOutFormat" };
		private static readonly string[] OutputLabels = { "Text", "Terminal (VT)", "Raw received bytes", "Raw received and sent bytes" };
		private static readonly string[] Encodings = { "Latin-1", "UTF-8", "ASCII" };
		private readonly string[] newlines;
		private readonly ComboBox newline, output, encoding;
		private readonly CheckBox echo;

		internal SessionFormatFields(Form form, int top, string[] newlines)
		{
			this.newlines = newlines;
			// Load and Store index into this same array, so the list and the stored values always
			// agree.
			newline = List(125, top, newlines);
			output = List(125, top + 28, OutputLabels);
			encoding = List(125, top + 56, Encodings);
			echo = new CheckBox { Text = "Echo typed characters", Left = 125, Top = top + 84, AutoSize = true };
			string[] labels = { "Newline:", "Output:", "Encoding:" };
			for (int i = 0; i < labels.Length; i++)
			{
				// Labels sit 3 px lower than their row so they line up with the lists at top + 28
				// * i.
				form.Controls.Add(new Label { Text = labels[i], Left = 12, Top = top + 3 + 28 * i, AutoSize = true });
			}
			form.Controls.AddRange(new Control[] { newline, output, encoding, echo });
		}

		/// <summary>A fixed dialog 60 px from the main window at (x, y), with one label a row.</summary>
		internal static void Dialog(Form form, string title, int x, int y, int height, params string[] labels)
		{
			form.Text = title;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MinimizeBox = form.MaximizeBox = false;
			form.ShowInTaskbar = false;
			form.StartPosition = FormStartPosition.Manual;
			form.Location = new Point(x + 60, y + 60);
			form.ClientSize = new Size(345, height);
			for (int i = 0; i < labels.Length; i++)
			{
				form.Controls.Add(new Label { Text = labels[i], Left = 12, Top = 15 + 28 * i, AutoSize = true });
			}
		}

		internal static ComboBox List(int left, int top, params string[] items)
		{
			ComboBox box = new ComboBox { Left = left, Top = top, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
			box.Items.AddRange(items);
			// With no items the selection stays at -1.
			if (items.Length > 0) box.SelectedIndex = 0;
			return box;
		}

		internal static void Select(ComboBox box, string value)
		{
			for (int i = 0; i < box.Items.Count; i++)
			{
				// Items are assumed to be strings; no match leaves the current selection
				// unchanged.
				if (string.Equals((string)box.Items[i], value, StringComparison.OrdinalIgnoreCase)) { box.SelectedIndex = i; return; }
			}
		}

		/// <summary>OK and Cancel; OK keeps the dialog open while accept returns a message.</summary>
		internal static void Buttons(Form form, int top, Func<string> accept)
		{
			Button ok = new Button { Text = "OK", Left = form.ClientSize.Width - 170, Top = top };
			Button cancel = new Button { Text = "Cancel", Left = form.ClientSize.Width - 87, Top = top, DialogResult = DialogResult.Cancel };
			ok.Click += (_, __) =>
			{
				string problem = accept();
				// On a message the DialogResult is not set, so the form stays open for correction.
				if (problem != null) MessageBox.Show(form, problem, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				else form.DialogResult = DialogResult.OK;
			};
			form.Controls.AddRange(new Control[] { ok, cancel });
			// Enter runs the same check as clicking OK; Esc closes with Cancel.
			form.AcceptButton = ok;
			form.CancelButton = cancel;
		}

		/// <summary>The alias as stored, "" when the session shows its address instead.</summary>
		internal static string StoredAlias(ConnectionData data)
		{
			// The element is built in a scratch document only to read one attribute; GetAttribute
			// gives "" when the attribute is absent.
			return data.xmlElement(new XmlDocument()).GetAttribute(ConnectionData.ATTR_NAME_ALIAS);
		}

		internal void Load(ConnectionData data)
		{
			// IndexOf is case-sensitive and gives -1 for a missing or unknown value, which
			// Math.Max turns into the first entry: "CRLF" selects 2, "crlf" selects 0.
			newline.SelectedIndex = Math.Max(0, Array.IndexOf(newlines, data.getElement(ConnectionData.ATTR_NAME_NEWLINE)));
			output.SelectedIndex = Math.Max(0, Array.IndexOf(OutputValues, data.getElement(ConnectionData.ATTR_NAME_OUTPUT_FORMAT)));
			encoding.SelectedIndex = Math.Max(0, Array.IndexOf(Encodings, data.getElement(ConnectionData.ATTR_NAME_ENCODING)));
			// Any value other than exactly "true" leaves echo off.
			echo.Checked = data.getElement(ConnectionData.ATTR_NAME_ECHO) == "true";
		}

		internal void Store(ConnectionData data)
		{
			// The lists are DropDownLists with an item always selected, so SelectedIndex is a
			// valid index here.
			data.SetFormat(ConnectionData.ATTR_NAME_NEWLINE, newlines[newline.SelectedIndex]);
			data.SetFormat(ConnectionData.ATTR_NAME_OUTPUT_FORMAT, OutputValues[output.SelectedIndex]);
			data.SetFormat(ConnectionData.ATTR_NAME_ENCODING, Encodings[encoding.SelectedIndex]);
			data.SetFormat(ConnectionData.ATTR_NAME_ECHO, echo.Checked ? "true" : "false");
		}
	}
}
