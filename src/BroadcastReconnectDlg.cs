/*
 * Shows a broadcast dialog that reconnects the selected terminal children of an MDI parent. Status
 * text and default checks follow each child's connection state. The Reconnect handler calls
 * Reconnect on each checked child, blocks for 2.5 seconds, then refreshes. Earlier check choices
 * live in a static dictionary that every instance of this class shares.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace FoxTerm
{
    public class BroadcastReconnectDlg : BroadcastDlg
    {
        private Button submitBtn;

        public BroadcastReconnectDlg(string sSessionName, Form[] mdiChildren, int locx, int locy) :
            base(sSessionName, "Broadcast Reconnect Command", mdiChildren, locx, locy)
        {
            submitBtn = new Button();

            SuspendLayout();

            //
            // submitBtn
            //
            submitBtn.Location = new System.Drawing.Point(389, 19);
            submitBtn.Name = "submitBtn";
            submitBtn.Size = new System.Drawing.Size(75, 23);
            submitBtn.TabIndex = 1;
            submitBtn.Text = "Reconnect";
            submitBtn.UseVisualStyleBackColor = true;
            submitBtn.Click += new System.EventHandler(this.submitBtn_Click);

            AcceptButton = submitBtn;
            Controls.Add(submitBtn);

            ResumeLayout(false);
            PerformLayout();

            InitializeTree();
        }

        /// <summary>
        /// Connected children are unchecked and disconnected ones checked, so by default only
        /// disconnected sessions are reconnected. Each refresh reapplies these checks and replaces
        /// any the user changed by hand.
        /// </summary>
        private void InitializeTree()
        {
            for (int i = 0; i < m_MdiChildren.Length; ++i)
                if (((MDIChild)m_MdiChildren[i]).isConnectionOpen())
                {
                    Check(i, false);
                    AppendText(i, "   (connected)");
                }
                else
                {
                    Check(i, true);
                    AppendText(i, "   (not connected)");
                }
        }

        private static Dictionary<string, bool> m_previousValues = new Dictionary<string, bool>();
        protected override void PrevValues(Dictionary<string, bool> prev)
        {
            m_previousValues.Clear();
            m_previousValues = prev;
        }
        /// <summary>
        /// Returns false only for an alias stored as false; missing aliases count as checked.
        /// </summary>
        protected override bool isPreviouslyChecked(string sAlias)
        {
            if (m_previousValues.ContainsKey(sAlias) && m_previousValues[sAlias] == false)
                return false;
            else
                return true;

        }
        private void submitBtn_Click(object sender, EventArgs e)
        {
            // Stays disabled through the reconnect loop, the 2500 ms blocking wait on the UI
            // thread and the status refresh that follows it.
            submitBtn.Enabled = false;

            for (int i = 0; i < m_MdiChildren.Length; ++i)
                if (isChecked(i))
                    ((MDIChild)m_MdiChildren[i]).Reconnect();

            System.Threading.Thread.Sleep(2500);
            InitializeTree();

            submitBtn.Enabled = true;
        }
    }
}
