/*
 * Dialog that edits the logging settings held in a ConnectionData object. The constructor copies
 * each setting from getElement into the controls, parses the stored daily log time, and then runs
 * both timestamp radio handlers so the format text matches the prefix or postfix choice. OK checks
 * hour and minute. Only when both pass does it write every value back with SetLog and close the
 * dialog. The caller reads the edited object through connData(), which returns the same instance
 * that was passed in.
 */
using System;

namespace FoxTerm
{
   public class LoggingSetupDlg : System.Windows.Forms.Form
   {
		/// <summary>
		/// Edited in place by okBtn_Click; connData() hands back this same reference.
		/// </summary>
		private ConnectionData m_connData;
		private System.Windows.Forms.Button btnLogFile;
		private System.Windows.Forms.TextBox m_textLogFile;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button cancelBtn;
		private System.Windows.Forms.Button okBtn;
		private System.Windows.Forms.TextBox m_textBoxMin;
		private System.Windows.Forms.TextBox m_textBoxHr;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox m_dropAMPM;
		private System.Windows.Forms.ComboBox m_comboBoxLogAtStartup;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.TextBox m_textTimestamp;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.RadioButton m_radioBtnPostFix;
		private System.Windows.Forms.RadioButton m_radioBtnPreFix;
		private System.Windows.Forms.ComboBox m_comboBoxDailyLogs;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.Container components = null;

		public LoggingSetupDlg(ConnectionData connData)
		{
         //
         // Required for Windows Form Designer support
         //
         InitializeComponent();
         m_connData = connData;

			m_textLogFile.Text = m_connData.getElement(ConnectionData.ATTR_NAME_LOG_FILENAME);

			m_comboBoxLogAtStartup.Items.Add("true");
			m_comboBoxLogAtStartup.Items.Add("false");
			// Any stored value other than exactly "true", including an empty one, selects "false"
			// at index 1.
			if (m_connData.getElement(ConnectionData.ATTR_NAME_LOG_AT_STARTUP) == "true")
				m_comboBoxLogAtStartup.SelectedIndex = 0;
			else
				m_comboBoxLogAtStartup.SelectedIndex = 1;

			m_comboBoxDailyLogs.Items.Add("true");
			m_comboBoxDailyLogs.Items.Add("false");
			// The SelectedIndexChanged handler is already wired, so this assignment disables
			// groupBox1 and selecting index 0 below enables it.
			m_comboBoxDailyLogs.SelectedIndex = 1;
			if (m_connData.getElement(ConnectionData.ATTR_NAME_LOG_DAILY) == "true")
			{
				m_comboBoxDailyLogs.SelectedIndex = 0;  /* true */
				groupBox1.Enabled = true;
			}

			// Any value other than "true" selects prefix.
			if (m_connData.getElement(ConnectionData.ATTR_NAME_LOG_USE_POSTFIX) == "true")
				m_radioBtnPostFix.Checked = true;
			else
				m_radioBtnPreFix.Checked = true;

			m_textTimestamp.Text = m_connData.getElement(ConnectionData.ATTR_NAME_LOG_PREFIX_TIMESTAMP_FORMAT);

			InitDailyLogTime(m_connData.getElement(ConnectionData.ATTR_NAME_LOG_NEW_LOG_TIME));

			object sender = null;
			EventArgs e = null;
			m_radioBtnPreFix_CheckedChanged(sender, e);
			m_radioBtnPostFix_CheckedChanged(sender, e);
      }

		public ConnectionData connData()
		{
			return m_connData;
		}

		// <hr>:<min> <ampm>
		private void InitDailyLogTime(String sTime)
		{
			m_textBoxHr.Text = "12";
			m_textBoxMin.Text = "00";
			// Items are appended, so this method must run once per form or the AM/PM list would
			// hold duplicates.
			m_dropAMPM.Items.Add("AM");
			m_dropAMPM.Items.Add("PM");
			m_dropAMPM.SelectedIndex = 0;

			System.Text.RegularExpressions.MatchCollection mc;
			// Expects hour:minute, optional spaces, then letters from A, M, P. For example "9:05
			// PM" gives hour "9", minute "05" and PM. With no match the 12:00 AM defaults remain.
			mc = System.Text.RegularExpressions.Regex.Matches(sTime, @"^([0-9]+):([0-9]+)[ ]*([AMPM]+)");
			
			if (mc.Count > 0)
			{
				System.Text.RegularExpressions.Match m;
				m = mc[0];
			
				if (m.Groups.Count == 4)
				{
					System.Text.RegularExpressions.Group g;
					g = m.Groups[1];
					m_textBoxHr.Text = g.Value;

					g = m.Groups[2];
					m_textBoxMin.Text = g.Value;

					g = m.Groups[3];
					if ((g.Value == "PM") || (g.Value == "pm"))
					{
						m_dropAMPM.SelectedIndex = 1;   /* PM */
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when s parses and lies in the inclusive range [min, max]. Empty,
		/// non-numeric or overflowing text throws a SystemException subclass, which is caught, so
		/// the result is false. For example "13" against 1..12 gives false.
		/// </summary>
		private bool isValidInt(String s, int min, int max)
		{
			bool bRet = false;
			int iVal;

			try
			{
				iVal = int.Parse(s);
				if ((iVal >= min) && (iVal <= max))
					bRet = true;
			}
			catch (SystemException e)
			{
				e.ToString();
			}

			return bRet;
		}

		private void okBtn_Click(object sender, System.EventArgs e)
		{
			bool bValidationFail = false;

			if (isValidInt(m_textBoxHr.Text, 1, 12) == false)
			{
				System.Windows.Forms.MessageBox.Show ("Invalid hour value specified. Please enter a value between 1 and 12.", "Invalid Value");
				bValidationFail = true;
			}

			// The minute check runs only after the hour passes, so at most one message box appears
			// per click.
			if (bValidationFail == false)
			{
				if (isValidInt(m_textBoxMin.Text, 0, 59) == false)
				{
					System.Windows.Forms.MessageBox.Show ("Invalid minute value specified. Please enter a value between 0 and 59.", "Invalid Value");
					bValidationFail = true;
				}
			}

			// Nothing is written to m_connData unless both fields pass. Only then is DialogResult
			// set to OK, which closes the form; on failure it stays open for a retry.
			if (bValidationFail == false)
			{
				m_connData.SetLog (ConnectionData.ATTR_NAME_LOG_FILENAME, m_textLogFile.Text);
				m_connData.SetLog (ConnectionData.ATTR_NAME_LOG_AT_STARTUP, (String) m_comboBoxLogAtStartup.Items[m_comboBoxLogAtStartup.SelectedIndex]);
				m_connData.SetLog (ConnectionData.ATTR_NAME_LOG_DAILY, (String) m_comboBoxDailyLogs.Items[m_comboBoxDailyLogs.SelectedIndex]);
				if (m_radioBtnPreFix.Checked == true)
					m_connData.SetLog (ConnectionData.ATTR_NAME_LOG_USE_POSTFIX, "false");
				else
					m_connData.SetLog (ConnectionData.ATTR_NAME_LOG_USE_POSTFIX, "true");
				m_connData.SetLog(ConnectionData.ATTR_NAME_LOG_PREFIX_TIMESTAMP_FORMAT, m_textTimestamp.Text);
				// Pads a one-digit minute and updates the text box too, e.g. "5" becomes "05"; the
				// hour is not padded.
				if (m_textBoxMin.Text.Length == 1)
					m_textBoxMin.Text = "0" + m_textBoxMin.Text;

				// No space is inserted, e.g. "9:05PM"; the regex in InitDailyLogTime allows zero
				// spaces, so this reads back correctly.
				String sDailyLogTime = m_textBoxHr.Text + ":" + m_textBoxMin.Text + m_dropAMPM.Items[m_dropAMPM.SelectedIndex];
				m_connData.SetLog(ConnectionData.ATTR_NAME_LOG_NEW_LOG_TIME, sDailyLogTime);
				// Setting DialogResult on a modally shown form closes it.
				DialogResult = System.Windows.Forms.DialogResult.OK;
			}
		}

		/// <summary>
		/// Closing on Cancel comes from cancelBtn.DialogResult being Cancel in InitializeComponent,
		/// so nothing is saved here.
		/// </summary>
		private void cancelBtn_Click(object sender, System.EventArgs e)
		{
		}

		private void btnLogFile_Click(object sender, System.EventArgs e)
		{
         //Show a File Save As dialog
         System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();

			saveFileDialog.Filter = "FoxTerm Log Files (*.log)|*.log|All Files (*.*)|*.*" ;
			// FilterIndex is 1-based, so this preselects the *.log entry.
			saveFileDialog.FilterIndex = 1 ;
			saveFileDialog.Title = "Specify Location And Name";

			if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				m_textLogFile.Text = saveFileDialog.FileName;
			}
		}

		/// <summary>
		/// The daily time and timestamp controls inside groupBox1 are usable only while this combo
		/// reads "true".
		/// </summary>
		private void m_comboBoxDailyLogs_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if ((String) m_comboBoxDailyLogs.Items[m_comboBoxDailyLogs.SelectedIndex] == "true")
				groupBox1.Enabled = true;
			else
				groupBox1.Enabled = false;
		}

		private void m_dropDelete_TabIndexChanged(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Only the stock forms are rewritten, moving the underscore to the end, e.g. "_yyMMdd"
		/// becomes "yyMMdd_". Custom formats are left as typed.
		/// </summary>
		private void m_radioBtnPreFix_CheckedChanged(object sender, System.EventArgs e)
		{
			if (m_radioBtnPreFix.Checked == true)
			{
				if ((m_textTimestamp.Text == "yyMMdd") || (m_textTimestamp.Text == "_yyMMdd"))
					m_textTimestamp.Text = "yyMMdd_";
			}
		}

		/// <summary>
		/// Mirror of the prefix handler: "yyMMdd" or "yyMMdd_" becomes "_yyMMdd".
		/// </summary>
		private void m_radioBtnPostFix_CheckedChanged(object sender, System.EventArgs e)
		{
			if (m_radioBtnPostFix.Checked == true)
			{
				if ((m_textTimestamp.Text == "yyMMdd") || (m_textTimestamp.Text == "yyMMdd_"))
					m_textTimestamp.Text = "_yyMMdd";
			}
		}

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
         if( disposing )
         {
            if (components != null) 
            {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
      }

		#region Windows Form Designer generated code
      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoggingSetupDlg));
            btnLogFile = new System.Windows.Forms.Button();
            m_textLogFile = new System.Windows.Forms.TextBox();
            label8 = new System.Windows.Forms.Label();
            groupBox1 = new System.Windows.Forms.GroupBox();
            label4 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            m_textTimestamp = new System.Windows.Forms.TextBox();
            label9 = new System.Windows.Forms.Label();
            m_dropAMPM = new System.Windows.Forms.ComboBox();
            m_textBoxMin = new System.Windows.Forms.TextBox();
            m_textBoxHr = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            m_radioBtnPostFix = new System.Windows.Forms.RadioButton();
            m_radioBtnPreFix = new System.Windows.Forms.RadioButton();
            cancelBtn = new System.Windows.Forms.Button();
            okBtn = new System.Windows.Forms.Button();
            m_comboBoxLogAtStartup = new System.Windows.Forms.ComboBox();
            label10 = new System.Windows.Forms.Label();
            m_comboBoxDailyLogs = new System.Windows.Forms.ComboBox();
            label5 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            groupBox1.SuspendLayout();
            SuspendLayout();
            //
            // btnLogFile
            //
            btnLogFile.Location = new System.Drawing.Point(388, 14);
            btnLogFile.Name = "btnLogFile";
            btnLogFile.Size = new System.Drawing.Size(24, 23);
            btnLogFile.TabIndex = 1;
            btnLogFile.Text = "...";
            btnLogFile.UseVisualStyleBackColor = true;
            btnLogFile.Click += new System.EventHandler(btnLogFile_Click);
            //
            // m_textLogFile
            //
            m_textLogFile.Location = new System.Drawing.Point(62, 15);
            m_textLogFile.Name = "m_textLogFile";
            m_textLogFile.Size = new System.Drawing.Size(320, 20);
            m_textLogFile.TabIndex = 0;
            //
            // label8
            //
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(9, 18);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(47, 13);
            label8.TabIndex = 19;
            label8.Text = "Log File:";
            //
            // groupBox1
            //
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(m_textTimestamp);
            groupBox1.Controls.Add(label9);
            groupBox1.Controls.Add(m_dropAMPM);
            groupBox1.Controls.Add(m_textBoxMin);
            groupBox1.Controls.Add(m_textBoxHr);
            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(m_radioBtnPostFix);
            groupBox1.Controls.Add(m_radioBtnPreFix);
            groupBox1.Enabled = false;
            groupBox1.Location = new System.Drawing.Point(12, 121);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(400, 140);
            groupBox1.TabIndex = 23;
            groupBox1.TabStop = false;
            groupBox1.Text = "Create Daily Log Files - Daily log based on base log file + timestamp";
            //
            // label4
            //
            label4.AutoSize = true;
            label4.Enabled = false;
            label4.Location = new System.Drawing.Point(130, 48);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(121, 13);
            label4.TabIndex = 39;
            label4.Text = "(e.g. C:\\file_100522.log)";
            //
            // label3
            //
            label3.AutoSize = true;
            label3.Enabled = false;
            label3.Location = new System.Drawing.Point(130, 26);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(121, 13);
            label3.TabIndex = 38;
            label3.Text = "(e.g. C:\\100522_file.log)";
            //
            // m_textTimestamp
            //
            m_textTimestamp.Location = new System.Drawing.Point(117, 72);
            m_textTimestamp.Name = "m_textTimestamp";
            m_textTimestamp.Size = new System.Drawing.Size(121, 20);
            m_textTimestamp.TabIndex = 6;
            m_textTimestamp.Text = "yyMMdd";
            //
            // label9
            //
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(17, 75);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(96, 13);
            label9.TabIndex = 37;
            label9.Text = "Timestamp Format:";
            //
            // m_dropAMPM
            //
            m_dropAMPM.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            m_dropAMPM.FormattingEnabled = true;
            m_dropAMPM.Location = new System.Drawing.Point(235, 105);
            m_dropAMPM.Name = "m_dropAMPM";
            m_dropAMPM.Size = new System.Drawing.Size(47, 21);
            m_dropAMPM.TabIndex = 9;
            //
            // m_textBoxMin
            //
            m_textBoxMin.Location = new System.Drawing.Point(200, 105);
            m_textBoxMin.Name = "m_textBoxMin";
            m_textBoxMin.Size = new System.Drawing.Size(26, 20);
            m_textBoxMin.TabIndex = 8;
            m_textBoxMin.Text = "00";
            //
            // m_textBoxHr
            //
            m_textBoxHr.Location = new System.Drawing.Point(158, 105);
            m_textBoxHr.Name = "m_textBoxHr";
            m_textBoxHr.Size = new System.Drawing.Size(26, 20);
            m_textBoxHr.TabIndex = 7;
            m_textBoxHr.Text = "12";
            //
            // label1
            //
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(16, 108);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(139, 13);
            label1.TabIndex = 25;
            label1.Text = "Create new log everyday at:";
            //
            // m_radioBtnPostFix
            //
            m_radioBtnPostFix.AutoSize = true;
            m_radioBtnPostFix.Location = new System.Drawing.Point(19, 46);
            m_radioBtnPostFix.Name = "m_radioBtnPostFix";
            m_radioBtnPostFix.Size = new System.Drawing.Size(110, 17);
            m_radioBtnPostFix.TabIndex = 5;
            m_radioBtnPostFix.TabStop = true;
            m_radioBtnPostFix.Text = "Postfix Timestamp";
            m_radioBtnPostFix.UseVisualStyleBackColor = true;
            m_radioBtnPostFix.CheckedChanged += new System.EventHandler(m_radioBtnPostFix_CheckedChanged);
            //
            // m_radioBtnPreFix
            //
            m_radioBtnPreFix.AutoSize = true;
            m_radioBtnPreFix.Location = new System.Drawing.Point(19, 23);
            m_radioBtnPreFix.Name = "m_radioBtnPreFix";
            m_radioBtnPreFix.Size = new System.Drawing.Size(105, 17);
            m_radioBtnPreFix.TabIndex = 4;
            m_radioBtnPreFix.TabStop = true;
            m_radioBtnPreFix.Text = "Prefix Timestamp";
            m_radioBtnPreFix.UseVisualStyleBackColor = true;
            m_radioBtnPreFix.CheckedChanged += new System.EventHandler(m_radioBtnPreFix_CheckedChanged);
            //
            // cancelBtn
            //
            cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            cancelBtn.Location = new System.Drawing.Point(337, 276);
            cancelBtn.Name = "cancelBtn";
            cancelBtn.Size = new System.Drawing.Size(75, 23);
            cancelBtn.TabIndex = 13;
            cancelBtn.Text = "Cancel";
            cancelBtn.UseVisualStyleBackColor = true;
            cancelBtn.Click += new System.EventHandler(cancelBtn_Click);
            //
            // okBtn
            //
            okBtn.Location = new System.Drawing.Point(238, 276);
            okBtn.Name = "okBtn";
            okBtn.Size = new System.Drawing.Size(75, 23);
            okBtn.TabIndex = 12;
            okBtn.Text = "OK";
            okBtn.UseVisualStyleBackColor = true;
            okBtn.Click += new System.EventHandler(okBtn_Click);
            //
            // m_comboBoxLogAtStartup
            //
            m_comboBoxLogAtStartup.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            m_comboBoxLogAtStartup.FormattingEnabled = true;
            m_comboBoxLogAtStartup.Location = new System.Drawing.Point(107, 45);
            m_comboBoxLogAtStartup.Name = "m_comboBoxLogAtStartup";
            m_comboBoxLogAtStartup.Size = new System.Drawing.Size(78, 21);
            m_comboBoxLogAtStartup.TabIndex = 2;
            //
            // label10
            //
            label10.AutoSize = true;
            label10.Location = new System.Drawing.Point(9, 48);
            label10.Name = "label10";
            label10.Size = new System.Drawing.Size(77, 13);
            label10.TabIndex = 36;
            label10.Text = "Log at Startup:";
            //
            // m_comboBoxDailyLogs
            //
            m_comboBoxDailyLogs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            m_comboBoxDailyLogs.FormattingEnabled = true;
            m_comboBoxDailyLogs.Location = new System.Drawing.Point(107, 78);
            m_comboBoxDailyLogs.Name = "m_comboBoxDailyLogs";
            m_comboBoxDailyLogs.Size = new System.Drawing.Size(78, 21);
            m_comboBoxDailyLogs.TabIndex = 3;
            m_comboBoxDailyLogs.SelectedIndexChanged += new System.EventHandler(m_comboBoxDailyLogs_SelectedIndexChanged);
            //
            // label5
            //
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(9, 81);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(93, 13);
            label5.TabIndex = 39;
            label5.Text = "Create Daily Logs:";
            //
            // label2
            //
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(199, 228);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(10, 13);
            label2.TabIndex = 40;
            label2.Text = ":";
            //
            // LoggingSetupDlg
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(438, 314);
            Controls.Add(label2);
            Controls.Add(m_comboBoxDailyLogs);
            Controls.Add(label5);
            Controls.Add(m_comboBoxLogAtStartup);
            Controls.Add(label10);
            Controls.Add(cancelBtn);
            Controls.Add(okBtn);
            Controls.Add(groupBox1);
            Controls.Add(btnLogFile);
            Controls.Add(m_textLogFile);
            Controls.Add(label8);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            Name = "LoggingSetupDlg";
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Logging Setup";
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
      }
		#endregion
	}
}
