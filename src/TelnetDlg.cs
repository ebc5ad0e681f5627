/*
 * Edits one Telnet connection. The constructor lays out the labelled boxes, the shared format rows
 * and the button row. Init copies a TelnetData into the boxes and keeps it. Accept, handed to the
 * button row, checks the boxes and writes them back into that object, which telnetData returns.
 * Without Init, Accept writes into the empty TelnetData made with the field.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace FoxTerm
{
	/// <summary>
	/// Telnet session settings: address, port, keep-alive minutes and command, alias and the format
	/// settings. OK checks the fields and writes them into the TelnetData given to Init.
	/// </summary>
	public class TelnetDlg : Form
	{
		private TelnetData m_telnetData = new TelnetData();
		private readonly TextBox address = new TextBox { Left = 125, Top = 12, Width = 200 };
		private readonly TextBox port = new TextBox { Left = 125, Top = 40, Width = 200 };
		private readonly TextBox keepAlive = new TextBox { Left = 125, Top = 68, Width = 200 };
		private readonly TextBox keepAliveCommand = new TextBox { Left = 125, Top = 96, Width = 200 };
		private readonly TextBox aliasBox = new TextBox { Left = 125, Top = 124, Width = 200 };
		private readonly SessionFormatFields format;

		public TelnetDlg(int x, int y)
		{
			SessionFormatFields.Dialog(this, "Telnet Session", x, y, 330,
				"Address:", "Port:", "Keep alive (min):", "Keep alive text:", "Alias:");
			Controls.AddRange(new Control[] { address, port, keepAlive, keepAliveCommand, aliasBox });
			new ToolTip().SetToolTip(keepAliveCommand, "Sent after the given minutes without received text. \\n is LF, \\r is CR, [NOP] is the Telnet no-operation command.");
			// The format rows start at y 152, just under the five boxes, which start at y 12 and
			// are spaced 28 apart so the last sits at 124.
			format = new SessionFormatFields(this, 152, new[] { "telnet", "CRLF", "CR", "LF" });
			SessionFormatFields.Buttons(this, 290, Accept);
		}

		public void Init(TelnetData data)
		{
			m_telnetData = data;
			address.Text = data.getElement(TelnetData.ELEM_NAME_IP_ADDRESS);
			port.Text = data.getElement(TelnetData.ELEM_NAME_PORT);
			keepAlive.Text = data.getElement(TelnetData.ATTR_NAME_KEEP_ALIVE);
			// Line breaks show as the \n and \r the session turns back into them.
			keepAliveCommand.Text = data.getElement(TelnetData.ATTR_NAME_KEEP_ALIVE_CMD).Replace("\n", "\\n").Replace("\r", "\\r");
			aliasBox.Text = SessionFormatFields.StoredAlias(data);
			format.Load(data);
		}

		public TelnetData telnetData()
		{
			return m_telnetData;
		}

		private string Accept()
		{
			string host = address.Text.Trim();
			// Uri.CheckHostName accepts a DNS name or an IPv4 or IPv6 address and gives Unknown
			// for anything else. For example, "my host" with a space is rejected.
			if (host.Length == 0 || Uri.CheckHostName(host) == UriHostNameType.Unknown) return "Enter a valid host name or IP address.";
			// NumberStyles.None rejects signs, spaces and group separators, so "+23" and " 23"
			// fail to parse. "0" and "70000" parse but fail the range check.
			if (!int.TryParse(port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number < 1 || number > 65535)
				return "Enter a port from 1 to 65535.";
			// Zero is allowed and means off, and 10080 minutes (one week) is the cap. Negative
			// numbers never parse, since no sign is accepted.
			if (!int.TryParse(keepAlive.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int minutes) || minutes > 10080)
				return "Enter the keep-alive interval in minutes, 0 (off) to 10080.";
			m_telnetData.SetConn(TelnetData.ELEM_NAME_IP_ADDRESS, host);
			m_telnetData.SetConn(TelnetData.ELEM_NAME_PORT, number.ToString(CultureInfo.InvariantCulture));
			m_telnetData.SetConn(TelnetData.ATTR_NAME_KEEP_ALIVE, minutes.ToString(CultureInfo.InvariantCulture));
			m_telnetData.SetConn(TelnetData.ATTR_NAME_KEEP_ALIVE_CMD, keepAliveCommand.Text);
			m_telnetData.SetAlias(ConnectionData.ATTR_NAME_ALIAS, aliasBox.Text.Trim());
			format.Store(m_telnetData);
			// Null means every field passed. Each failure returns its message before anything is
			// written, so a rejected OK leaves the stored data unchanged.
			return null;
		}
	}
}
