/*
 * Shows a broadcast dialog that starts or stops logging on the selected terminal children of an
 * MDI parent and lists each child's current log file. The constructor adds Start and Stop buttons
 * beside the base dialog's list, then fills in status text for each child. Each button handler
 * calls startLogging or stopLogging on every checked child, waits a second and refreshes that
 * text. Default checks come from a static dictionary of earlier choices that every instance of
 * this class shares.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace FoxTerm
{
    public class BroadcastLoggingDlg : BroadcastDlg
    {
        private Button startBtn;
        private Button stopBtn;

        public BroadcastLoggingDlg(string sSessionName, Form[] mdiChildren, int locx, int locy) :
            base(sSessionName, "Broadcast Logging Control", mdiChildren, locx, locy)
        {
            startBtn = new Button();
            stopBtn = new Button();
            SuspendLayout();

            //
            // startBtn
            //
            startBtn.Location = new System.Drawing.Point(300, 20);
            startBtn.Name = "submitBtn";
            startBtn.Size = new System.Drawing.Size(75, 23);
            startBtn.TabIndex = 1;
            startBtn.Text = "Start";
            startBtn.UseVisualStyleBackColor = true;
            startBtn.Click += new System.EventHandler(this.startBtn_Click);

            //
            // stopBtn
            //
            stopBtn.Location = new System.Drawing.Point(388, 20);
            stopBtn.Name = "submitBtn";
            stopBtn.Size = new System.Drawing.Size(75, 23);
            stopBtn.TabIndex = 1;
            stopBtn.Text = "Stop";
            stopBtn.UseVisualStyleBackColor = true;
            stopBtn.Click += new System.EventHandler(this.stopBtn_Click);

            // Pressing Enter in the dialog runs Start, not Stop.
            AcceptButton = startBtn;
            Controls.Add(startBtn);
            Controls.Add(stopBtn);

            ResumeLayout(false);
            PerformLayout();

            InitializeTree();
        }

        /// <summary>
        /// Builds one status string per child from logging(), which is empty when the child is not
        /// logging and otherwise holds a path. Only the part after the last backslash is shown, so
        /// C:\logs\a.log appears as "(logging to a.log)". A path with no backslash gives
        /// LastIndexOf -1, and Substring(0) keeps it whole.
        /// </summary>
        private void InitializeTree()
        {
            for (int i = 0; i < m_MdiChildren.Length; ++i)
            {
                string s = ((MDIChild)m_MdiChildren[i]).logging();
                if (s == "")
                {
                    AppendText(i, "   (not logging)");
                }
                else
                {
                    int pos = s.LastIndexOf("\\");
                    s = s.Substring(pos + 1);
                    AppendText(i, "   (logging to " + s + ")");
                }
            }
        }

        /// <summary>
        /// Static, so the alias-to-checked map set through PrevValues outlives each dialog and is
        /// shared by every instance of this class. PrevValues takes the caller's dictionary by
        /// reference rather than copying it.
        /// </summary>
        private static Dictionary<string, bool> m_previousValues = new Dictionary<string, bool>();
        protected override void PrevValues(Dictionary<string, bool> prev)
        {
            m_previousValues.Clear();
            m_previousValues = prev;
        }
        /// <summary>
        /// Only an alias recorded as false starts unchecked; unknown aliases and aliases recorded
        /// as true start checked.
        /// </summary>
        protected override bool isPreviouslyChecked(string sAlias)
        {
            if (m_previousValues.ContainsKey(sAlias) && m_previousValues[sAlias] == false)
                return false;
            else
                return true;
        }

        private void startBtn_Click(object sender, EventArgs e)
        {
            // Both buttons stay disabled while the command loop runs, through a one-second
            // blocking wait on the UI thread, and until the status text has been re-read.
            startBtn.Enabled = false;
            stopBtn.Enabled = false;

            for (int i = 0; i < m_MdiChildren.Length; ++i)
                if (isChecked(i))
                    ((MDIChild)m_MdiChildren[i]).startLogging();

            System.Threading.Thread.Sleep(1000);
            InitializeTree();

            startBtn.Enabled = true;
            stopBtn.Enabled = true;
        }

        private void stopBtn_Click(object sender, EventArgs e)
        {
            startBtn.Enabled = false;
            stopBtn.Enabled = false;

            for (int i = 0; i < m_MdiChildren.Length; ++i)
                if (isChecked(i))
                    ((MDIChild)m_MdiChildren[i]).stopLogging();

            System.Threading.Thread.Sleep(1000);
            InitializeTree();

            startBtn.Enabled = true;
            stopBtn.Enabled = true;
        }
    }
}
