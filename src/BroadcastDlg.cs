using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FoxTerm
{
    /// <summary>
    /// Base of the broadcast dialogs: lists the open sessions by alias, each with a check box, and
    /// on closing hands the check states to PrevValues so the next dialog of the same kind starts
    /// with them. The subclasses place their own controls above the list.
    /// </summary>
    public class BroadcastDlg : Form
    {
        protected Form[] m_MdiChildren;
        private readonly TreeView m_tree = new TreeView();
        private readonly Button m_closeBtn = new Button();
        private readonly string[] m_aliases;

        public BroadcastDlg(string sSessionName, string sTitle, Form[] mdiChildren, int locx, int locy)
        {
            m_MdiChildren = mdiChildren;
            m_aliases = new string[mdiChildren.Length];
            SuspendLayout();

            m_tree.CheckBoxes = true;
            m_tree.ShowLines = false;
            m_tree.ShowRootLines = false;
            m_tree.Location = new Point(12, 60);
            m_tree.Name = "sessionTree";
            m_tree.Size = new Size(452, 160);
            m_tree.TabIndex = 20;
            for (int i = 0; i < mdiChildren.Length; ++i)
            {
                m_aliases[i] = ((MDIChild)mdiChildren[i]).alias();
                m_tree.Nodes.Add(m_aliases[i]).Checked = isPreviouslyChecked(m_aliases[i]);
            }

            m_closeBtn.DialogResult = DialogResult.Cancel;
            m_closeBtn.Location = new Point(389, 230);
            m_closeBtn.Name = "closeBtn";
            m_closeBtn.Size = new Size(75, 23);
            m_closeBtn.TabIndex = 21;
            m_closeBtn.Text = "Close";
            m_closeBtn.UseVisualStyleBackColor = true;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(476, 265);
            Controls.Add(m_tree);
            Controls.Add(m_closeBtn);
            CancelButton = m_closeBtn;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(locx + 60, locy + 60);
            Text = string.IsNullOrEmpty(sSessionName) ? sTitle : sTitle + " - " + sSessionName;
            ResumeLayout(false);
        }

        /// <summary>Receives the check state of every alias when the dialog closes.</summary>
        protected virtual void PrevValues(Dictionary<string, bool> prev)
        {
        }

        /// <summary>Whether a session starts checked.</summary>
        protected virtual bool isPreviouslyChecked(string sAlias)
        {
            return true;
        }

        /// <summary>Called once when the dialog has closed.</summary>
        protected virtual void CloseDlg()
        {
        }

        protected void Check(int i, bool isChecked)
        {
            m_tree.Nodes[i].Checked = isChecked;
        }

        protected bool isChecked(int i)
        {
            return m_tree.Nodes[i].Checked;
        }

        /// <summary>Shows text after the session's alias, replacing the text shown there before.</summary>
        protected void AppendText(int i, string text)
        {
            m_tree.Nodes[i].Text = m_aliases[i] + text;
        }

        /// <summary>Moves the list and the Close button by (dx, dy) and grows the dialog as much.</summary>
        protected void GrowInheritedRegion(int dx, int dy)
        {
            m_tree.Location = new Point(m_tree.Left + dx, m_tree.Top + dy);
            m_closeBtn.Location = new Point(m_closeBtn.Left + dx, m_closeBtn.Top + dy);
            ClientSize = new Size(ClientSize.Width + dx, ClientSize.Height + dy);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Dictionary<string, bool> states = new Dictionary<string, bool>();
            for (int i = 0; i < m_aliases.Length; ++i)
                states[m_aliases[i]] = isChecked(i);
            PrevValues(states);
            CloseDlg();
            base.OnFormClosed(e);
        }
    }
}
