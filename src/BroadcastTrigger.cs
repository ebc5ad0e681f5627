/*
 * Shows a broadcast dialog that installs a character-sequence trigger on the selected terminal
 * children of an MDI parent. Each trigger names a macro file and an external program for when it
 * fires. The constructor lays out four description labels, three text fields with two browse
 * buttons and an Apply button. It then fills in status text for each child and starts a one-second
 * timer that keeps that text current until CloseDlg stops it. Apply builds a separate Trigger from
 * the three fields for each checked child and hands it to that child.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace FoxTerm
{
    public class BroadcastTrigger : BroadcastDlg
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private Label label7;
        private TextBox textBoxTrigger;
        private TextBox textBoxExternal;
        private TextBox textBoxFTM;
        private Button btnExternal;
        private Button buttonFTM;
        private Button submitBtn;
        /// <summary>
        /// Windows Forms timer whose Tick refreshes the trigger status every 1000 ms; it is created
        /// with the field and stopped and disposed in CloseDlg.
        /// </summary>
        private Timer m_statusTimer = new Timer();

        public BroadcastTrigger(string sSessionName, Form[] mdiChildren, int locx, int locy) :
            base(sSessionName, "Broadcast Trigger Control", mdiChildren, locx, locy)
        {
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            label5 = new Label();
            label6 = new Label();
            label7 = new Label();
            textBoxTrigger = new TextBox();
            textBoxExternal = new TextBox();
            textBoxFTM = new TextBox();
            btnExternal = new Button();
            buttonFTM = new Button();
            submitBtn = new Button();
            SuspendLayout();

            //
            // label1
            //
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(10, 95);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(95, 13);
            label1.TabIndex = 1;
            label1.Text = "Trigger Sequence:";

            //
            // label2
            //
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(10, 137);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(78, 13);
            label2.TabIndex = 3;
            label2.Text = "External Script:";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(10, 178);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(84, 13);
            label3.TabIndex = 6;
            label3.Text = "FoxTerm Macro:";

            //
            // label4
            //
            label4.AutoSize = true;
            // Labels 4 to 7 stack the description sentence in four rows 13 pixels apart, at y 17,
            // 30, 43 and 56, above the input rows that start at y 92.
            label4.Location = new System.Drawing.Point(12, 17);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(341, 13);
            label4.TabIndex = 11;
            label4.Text = "FoxTerm can be setup to trigger on a sequence of characters and then";

            //
            // label5
            //
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(12, 30);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(286, 13);
            label5.TabIndex = 12;
            label5.Text = "perform a specified action. It is possible to specify either the";

            //
            // label6
            //
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(12, 43);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(330, 13);
            label6.TabIndex = 13;
            label6.Text = "execution of a FoxTerm macro or an external executable or batch file";

            //
            // label7
            //
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(12, 56);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(134, 13);
            label7.TabIndex = 14;
            label7.Text = "for when the trigger is fired.";
            // 
            // textBoxTrigger
            // 
            textBoxTrigger.Location = new System.Drawing.Point(108, 92);
            textBoxTrigger.Name = "textBoxTrigger";
            textBoxTrigger.Size = new System.Drawing.Size(270, 20);
            textBoxTrigger.TabIndex = 2;
            // 
            // textBoxExternal
            // 
            textBoxExternal.Location = new System.Drawing.Point(108, 134);
            textBoxExternal.Name = "textBoxExternal";
            textBoxExternal.Size = new System.Drawing.Size(270, 20);
            textBoxExternal.TabIndex = 4;
            // 
            // textBoxFTM
            // 
            textBoxFTM.Location = new System.Drawing.Point(108, 175);
            textBoxFTM.Name = "textBoxFTM";
            textBoxFTM.Size = new System.Drawing.Size(270, 20);
            textBoxFTM.TabIndex = 7;
            // 
            // btnExternal
            // 
            btnExternal.Location = new System.Drawing.Point(384, 132);
            btnExternal.Name = "btnExternal";
            btnExternal.Size = new System.Drawing.Size(24, 23);
            btnExternal.TabIndex = 5;
            btnExternal.Text = "...";
            btnExternal.UseVisualStyleBackColor = true;
            btnExternal.Click += new System.EventHandler(this.btnExternal_Click);
            // 
            // buttonFTM
            // 
            buttonFTM.Location = new System.Drawing.Point(384, 173);
            buttonFTM.Name = "buttonFTM";
            buttonFTM.Size = new System.Drawing.Size(24, 23);
            buttonFTM.TabIndex = 8;
            buttonFTM.Text = "...";
            buttonFTM.UseVisualStyleBackColor = true;
            buttonFTM.Click += new System.EventHandler(this.buttonFTM_Click);

            //
            // submitBtn
            //
            submitBtn.Location = new System.Drawing.Point(400, 210);
            submitBtn.Name = "submitBtn";
            submitBtn.Size = new System.Drawing.Size(60, 23);
            submitBtn.TabIndex = 3;
            submitBtn.Text = "Apply";
            submitBtn.UseVisualStyleBackColor = true;
            submitBtn.Click += new System.EventHandler(this.submitBtn_Click);

            Controls.Add(label1);
            Controls.Add(label2);
            Controls.Add(label3);
            Controls.Add(label4);
            Controls.Add(label5);
            Controls.Add(label6);
            Controls.Add(label7);
            Controls.Add(buttonFTM);
            Controls.Add(btnExternal);
            Controls.Add(textBoxFTM);
            Controls.Add(textBoxExternal);
            Controls.Add(textBoxTrigger);
            Controls.Add(submitBtn);

            ResumeLayout(false);
            PerformLayout();

            // Status is filled once before the timer starts, so the list has text before the first
            // tick one second later.
            InitializeTree();
            m_statusTimer.Tick += new EventHandler(OnTimerEvent);
            m_statusTimer.Interval = 1000;
            m_statusTimer.Start();

            GrowInheritedRegion(0, 180);
        }

        /// <summary>
        /// Overrides the base close hook to stop and dispose the status timer, so no later ticks
        /// call InitializeTree on this dialog.
        /// </summary>
        protected override void CloseDlg()
        {
            m_statusTimer.Stop();
            m_statusTimer.Dispose();
        }

        /// <summary>
        /// The Windows Forms timer raises Tick on the thread that created it, so InvokeRequired is
        /// normally false and InitializeTree runs directly. Otherwise the call is marshalled
        /// through Invoke with the parameterless delegate. Exceptions are caught so a failed
        /// refresh does not propagate out of the tick.
        /// </summary>
        private void OnTimerEvent(System.Object source, EventArgs e)
        {
            try
            {
                if (InvokeRequired)
                {
                    NoParamCallback d = new NoParamCallback(InitializeTree);
                    Invoke(d);
                }
                else
                {
                    InitializeTree();
                }
            }
            catch (Exception err)
            {
                err.ToString();
                // The trace-logging flag is read from the first child's MdiParent cast to Form1,
                // so it is only reported when at least one child exists. It is then passed with
                // the exception to a new StackTrace.
                if (m_MdiChildren.Length > 0)
                    new StackTrace(((Form1)m_MdiChildren[0].MdiParent).traceLoggingEnabled(), err);
            }
        }

        private void btnExternal_Click(object sender, EventArgs e)
        {
            // FilterIndex is 1-based, so the dialog opens filtered to .bat files. The chosen path
            // only fills the text box and is used when Apply is pressed.
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "Batch File (*.bat)|*.bat|Executable (*.exe)|*.exe|All Files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                textBoxExternal.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Reads each child's triggerSequence. An empty string shows "(no trigger specified)",
        /// otherwise the sequence appears in quotes, as (trigger: "OK&gt;"). Runs every second from
        /// the timer as well as after Apply.
        /// </summary>
        private void InitializeTree()
        {
            for (int i = 0; i < m_MdiChildren.Length; ++i)
            {
                string sSequence = ((MDIChild)m_MdiChildren[i]).triggerSequence();
                if (sSequence == "")
                {
                    AppendText(i, "   (no trigger specified)");
                }
                else
                {
                    AppendText(i, "   (trigger: \"" + sSequence + "\")");
                }
            }
        }

        private void buttonFTM_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            // Opens filtered to .ftm macro files by default; the path goes to textBoxFTM and is
            // read only on Apply.
            openFileDialog.Filter = "FoxTerm Macro Files (*.ftm)|*.ftm|All Files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                textBoxFTM.Text = openFileDialog.FileName;
            }
        }

        private static Dictionary<string, bool> m_previousValues = new Dictionary<string, bool>();
        protected override void PrevValues(Dictionary<string, bool> prev)
        {
            m_previousValues.Clear();
            m_previousValues = prev;
        }
        /// <summary>
        /// Only an alias stored as false starts unchecked; missing aliases default to checked.
        /// </summary>
        protected override bool isPreviouslyChecked(string sAlias)
        {
            if (m_previousValues.ContainsKey(sAlias) && m_previousValues[sAlias] == false)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Parameterless delegate that OnTimerEvent uses to pass InitializeTree to Invoke.
        /// </summary>
        private delegate void NoParamCallback();

        /// <summary>
        /// Only the Apply button is toggled; the text fields and browse buttons stay enabled.
        /// </summary>
        private void EnableControls(bool isEnable)
        {
            submitBtn.Enabled = isEnable;
        }

        private void submitBtn_Click(object sender, EventArgs e)
        {
            EnableControls(false);

            // Each checked child gets its own Trigger, initialised with that child and then the
            // trigger, macro and external texts in that order. Empty fields are passed through
            // unchanged.
            for (int i = 0; i < m_MdiChildren.Length; ++i)
                if (isChecked(i))
                {
                    Trigger trigger = new Trigger();
                    trigger.init(((MDIChild)m_MdiChildren[i]), textBoxTrigger.Text, textBoxFTM.Text, textBoxExternal.Text);
                    ((MDIChild)m_MdiChildren[i]).Trigger(trigger);
                }

            // Blocks the UI thread for one second before refreshing the status and re-enabling
            // Apply.
            System.Threading.Thread.Sleep(1000);
            InitializeTree();

            EnableControls(true);
        }
    }
}
