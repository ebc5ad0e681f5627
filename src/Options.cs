/*
 * Options dialog for window transparency, diagnostic logging on or off, and the minimum window
 * buffer size, plus a diagnostics status line and a link to the log folder. Transparency is
 * applied live through the callback on every selection change, including the initial selection
 * made in the constructor. OK closes the dialog only when the buffer size validates, and the
 * caller then reads the selected values through the accessor methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FoxTerm
{
	public class Options : Form
	{
		private Form1.DoubleCallback m_callback;
		private IContainer components;
		private Button button1;
		private Button button2;
		private Label label1;
		private ComboBox transparencyDropDown;
		private Label label2;
		private ComboBox stackTraceLogging;
		private Label label3;
		private TextBox m_minBufferSize;
		private Label diagnosticDescription;
		private Label diagnosticStatus;
		private LinkLabel logFolder;
		/// <summary>
		/// The opacity passed in, which is kept unchanged for originalOpacity.
		/// </summary>
		private double m_originalOpacity = 1;

		private double m_selectedOpacity = 1;

		internal Options(double opacity, DiagnosticLevel level, int minBufferSize, Form1.DoubleCallback callback)
		{
			m_originalOpacity = opacity;
			// Must be set before InitializeComponent and the SelectedIndex assignment below. That
			// assignment fires transparencyDropDown_SelectedIndexChanged, which calls m_callback and sets
			// m_selectedOpacity.
			m_callback = callback;

			InitializeComponent();

			// Set the initial opacity by choice.
			transparencyDropDown.Items.Add("0%");
			transparencyDropDown.Items.Add("10%");
			transparencyDropDown.Items.Add("20%");
			transparencyDropDown.Items.Add("30%");
			transparencyDropDown.Items.Add("40%");
			transparencyDropDown.Items.Add("50%");
			transparencyDropDown.Items.Add("60%");
			transparencyDropDown.Items.Add("70%");
			transparencyDropDown.Items.Add("80%");
			transparencyDropDown.Items.Add("90%");

			// The index is the transparency in tenths, and the 0.001 absorbs floating-point error
			// before truncation. For opacity 0.9, 1-0.9 is 0.0999…98 and gives index 0 only thanks
			// to the offset. The opacity must lie in 0.1–1 for the index to land in 0–9.
			transparencyDropDown.SelectedIndex = (int)((1 - m_originalOpacity + 0.001) * 10);
			m_minBufferSize.Text = minBufferSize.ToString();

			stackTraceLogging.Items.AddRange(new object[] { "Disabled", "Enabled" });
			// The level's numeric value is used as the index, so only the values 0 and 1 match the
			// two items.
			stackTraceLogging.SelectedIndex = (int)level;

			DiagnosticLog log = Diagnostics.Current;
			diagnosticStatus.Text = log == null ? "Diagnostics are not initialized." : "Current collection: " + (log.Level == DiagnosticLevel.Off ? "Disabled" : "Enabled") + "; storage: " + log.Status + "; dropped events: " + log.Dropped + ".";
			logFolder.LinkClicked += delegate {
				// The opener is passed as a delegate, and here the shell opens the folder path.
				OpenLogFolder(path => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }));
			};
			new ToolTip(components).SetToolTip(logFolder, log == null ? "Diagnostics are not initialized." : log.DirectoryPath);
		}

		/// <summary>
		/// A missing folder or a failed open is reported in the status label instead of being
		/// thrown.
		/// </summary>
		internal void OpenLogFolder(Action<string> open) {
			DiagnosticLog log = Diagnostics.Current;
			if (log == null || !System.IO.Directory.Exists(log.DirectoryPath)) {
				diagnosticStatus.Text = "No diagnostic log folder has been created yet.";
				return;
			}
			try {
				open(log.DirectoryPath);
			} catch (Exception) {
				diagnosticStatus.Text = "The diagnostic log folder could not be opened: " + log.DirectoryPath;
			}
		}

		public double selectedOpacity()
		{
			return m_selectedOpacity;
		}

		public int minBufferSize() {
			// This throws on text that is not an int, so it should be read after the dialog closed
			// with OK.
			return int.Parse(m_minBufferSize.Text);
		}

		public double originalOpacity()
		{
			return m_originalOpacity;
		}

		internal DiagnosticLevel SelectedDiagnosticLevel {
			get { return (DiagnosticLevel)stackTraceLogging.SelectedIndex; }
		}

		private void transparencyDropDown_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Calculate the transparency.
			double selected = transparencyDropDown.SelectedIndex;
			// For example, index 3 ("30%") gives opacity 0.7.
			m_selectedOpacity = 1 - (selected / 10);

			// Transparency is mdi parent only.
			m_callback(m_selectedOpacity);
		}

		private void stackTraceLogging_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		private void button1_Click(object sender, EventArgs e)
		{
			if (!IsValidMinimumBufferSize(m_minBufferSize.Text)) {
				MessageBox.Show("Please enter a whole number greater than 1024 and no greater than 2147483647. The default is 30000.", "Invalid Minimum Buffer Size");
			} else {
				// Only an accepted value closes the dialog with OK; button1 itself has no DialogResult.
				DialogResult = DialogResult.OK;
			}
		}

		/// <summary>
		/// Accepts 1025 up to int.MaxValue. TryParse rejects non-numbers and anything beyond int
		/// range, so "1024" is refused and "30000" is accepted.
		/// </summary>
		internal static bool IsValidMinimumBufferSize(string text) {
			int value;
			return int.TryParse(text, out value) && value > 1024;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Enter triggers button1's validating click, while Escape and Cancel close the dialog
		/// through button2's DialogResult without any checks.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Options));
			this.button1 = new Button();
			this.button2 = new Button();
			this.label1 = new Label();
			this.transparencyDropDown = new ComboBox();
			this.label2 = new Label();
			this.stackTraceLogging = new ComboBox();
			this.label3 = new Label();
			this.m_minBufferSize = new TextBox();
			this.diagnosticDescription = new Label();
			this.diagnosticStatus = new Label();
			this.logFolder = new LinkLabel();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new Point(300, 285);
			this.button1.Name = "button1";
			this.button1.Size = new Size(75, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "OK";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.DialogResult = DialogResult.Cancel;
			this.button2.Location = new Point(385, 285);
			this.button2.Name = "button2";
			this.button2.Size = new Size(75, 23);
			this.button2.TabIndex = 2;
			this.button2.Text = "Cancel";
			this.button2.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(9, 23);
			this.label1.Name = "label1";
			this.label1.Size = new Size(148, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "FoxTerm Transparency Level:";
			// 
			// transparencyDropDown
			// 
			this.transparencyDropDown.DropDownStyle = ComboBoxStyle.DropDownList;
			this.transparencyDropDown.FormattingEnabled = true;
			this.transparencyDropDown.Location = new Point(300, 20);
			this.transparencyDropDown.MaxDropDownItems = 10;
			this.transparencyDropDown.Name = "transparencyDropDown";
			this.transparencyDropDown.Size = new Size(160, 21);
			this.transparencyDropDown.TabIndex = 0;
			this.transparencyDropDown.SelectedIndexChanged += new EventHandler(this.transparencyDropDown_SelectedIndexChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(9, 65);
			this.label2.Name = "label2";
			this.label2.Size = new Size(110, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "Diagnostic Logging:";
			// 
			// stackTraceLogging
			// 
			this.stackTraceLogging.DropDownStyle = ComboBoxStyle.DropDownList;
			this.stackTraceLogging.FormattingEnabled = true;
			this.stackTraceLogging.Location = new Point(300, 62);
			this.stackTraceLogging.MaxDropDownItems = 10;
			this.stackTraceLogging.Name = "stackTraceLogging";
			this.stackTraceLogging.Size = new Size(160, 21);
			this.stackTraceLogging.TabIndex = 4;
			this.stackTraceLogging.SelectedIndexChanged += new EventHandler(this.stackTraceLogging_SelectedIndexChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new Point(9, 107);
			this.label3.Name = "label3";
			this.label3.Size = new Size(181, 13);
			this.label3.TabIndex = 5;
			this.label3.Text = "Minimum Window Buffer Size [bytes]:";
			// 
			// m_minBufferSize
			// 
			this.m_minBufferSize.Location = new Point(300, 104);
			this.m_minBufferSize.Name = "m_minBufferSize";
			this.m_minBufferSize.Size = new Size(160, 20);
			this.m_minBufferSize.TabIndex = 6;
			// 
			// Options
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(480, 320);
			this.CancelButton = this.button2;
			// 
			// diagnosticDescription
			// 
			this.diagnosticDescription.Location = new Point(12, 142);
			this.diagnosticDescription.Size = new Size(448, 60);
			this.diagnosticDescription.Name = "diagnosticDescription";
			this.diagnosticDescription.Text = "Local diagnostics use one file, up to 10 MiB. Oldest entries are removed as it fills. No terminal contents, credentials, or host addresses. Disabled stops collection; existing logs remain. Export from Help > Export Diagnostics.";
			this.Controls.Add(this.diagnosticDescription);
			// 
			// logFolder
			// 
			this.logFolder.Location = new Point(12, 207);
			this.logFolder.Size = new Size(448, 23);
			this.logFolder.Name = "logFolder";
			this.logFolder.Text = "Open diagnostic log folder";
			this.logFolder.TabIndex = 7;
			this.Controls.Add(this.logFolder);
			// 
			// diagnosticStatus
			// 
			this.diagnosticStatus.Location = new Point(12, 237);
			this.diagnosticStatus.Size = new Size(448, 32);
			this.diagnosticStatus.Name = "diagnosticStatus";
			this.Controls.Add(this.diagnosticStatus);
			this.Controls.Add(this.m_minBufferSize);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.stackTraceLogging);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.transparencyDropDown);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Name = "Options";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Options";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

	}
}
