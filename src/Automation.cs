/*
 * Watches incoming terminal text for a configured character sequence and runs a macro and/or an
 * external program when it appears. `Trigger.init` turns the typed sequence into a search pattern
 * and builds its KMP prefix table. `checkTrigger` then scans each chunk of text, carrying the
 * partial-match position between calls so a sequence split across chunks is still found. On a
 * match it hands the actions to `SessionAutomation.Run` together with a trust flag. `TriggerDlg`
 * shows the trigger's current values and applies the edited ones through `init` when OK is
 * pressed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FoxTerm
{
    public class Trigger
    {
        /// <summary>
        /// When given, `trusted` decides trust instead of the child's connection data, and `macro`
        /// and `process` replace the built-in `MacroEngine` and `Process.Start` paths.
        /// </summary>
        internal Trigger(Func<bool> trusted, Action<string> macro, Action<string> process)
        {
            this.trusted = trusted; runMacro = macro; runProcess = process;
        }

        /// <summary>
        /// we use KMP to check trigger sequence
        /// </summary>
        /// <param name="text"></param>
        public string checkTrigger(string text)
        {
            string result = "";
            int i = 0;

            // An empty pattern skips the scan entirely, so nothing fires before `init` or for an
            // empty sequence.
            while ( i < text.Length && pattern.Length > 0) //search through our text
            {
                //match partial

                while (index > 0 && text[i] != pattern[index])
                    index = prefix[index - 1];

                // `index` starts from the position left by the previous call, which lets a match
                // span two chunks.
                if (text[i] == pattern[index])
                    index++; //matched partial

                if (index == pattern.Length) //we matched the full pattern
                {
                    result = pattern;
                    // Falling back through the prefix table keeps overlapping matches: with
                    // pattern "aa" and text "aaa", index reaches 2 at i=1, drops to 1, and reaches
                    // 2 again at i=2. Several matches in one call still fire the actions only
                    // once.
                    index = prefix[index - 1];
                }

                i++; //continue
            }

            if (result.Length != 0 && !stopped)
                SessionAutomation.Run(
                    trusted?.Invoke() ?? (child != null && child.connectionData().AutomaticActionsTrusted),
                    () =>
                {
                    if (macro.Length != 0)
                    {
                        if (runMacro != null)
                            runMacro(macro);
                        else
                        {
                            // The engine is created once and reused, and a match that arrives
                            // while a macro is still playing does not start it again.
                            if (engine == null)
                                engine = new MacroEngine(child);

                            if (!engine.IsRunning)
                                engine.Play(macro, false);
                        }
                    }
                    if (script.Length != 0)
                    {
                        if (runProcess != null)
                            runProcess(script);
                        else if (external == null || external.HasExited)
                        {
                            if (external != null)
                                external.Dispose();
                            // Shell execution lets batch files and other non-executable paths be
                            // opened.
                            external = Process.Start(new ProcessStartInfo(script) { UseShellExecute = true, });
                        }
                    }
                });

            return result;
        }

        /// <summary>
        /// calculate table
        /// </summary>
        /// <param name="child"></param>
        /// <param name="sequence"></param>
        /// <param name="macro"></param>
        /// <param name="script"></param>
        public void init(MDIChild child, string sequence, string macro, string script)
        {
            // Stopping first halts any playing macro and keeps matches from firing while the
            // pattern is rebuilt.
            Stop();
            this.child = child;
            original = sequence ?? "";
            this.macro = macro ?? "";
            this.script = script ?? "";

            //replace special characters with an undisplayable character
            pattern = Regex.Replace(original, @"\[NOP\]", "\u00FF\u00F1");

            // Each two-character escape typed in the dialog, such as a backslash followed by n,
            // becomes the matching control character.
            pattern = Regex.Replace(pattern, @"[\\][n]", "\n");
            pattern = Regex.Replace(pattern, @"[\\][b]", "\b");
            pattern = Regex.Replace(pattern, @"[\\][t]", "\t");
            pattern = Regex.Replace(pattern, @"[\\][r]", "\r");
            pattern = Regex.Replace(pattern, @"[\\][a]", "\a");

            // Resetting the match position keeps a partial match of the old pattern from carrying
            // over.
            index = 0;
            // prefix[i] is the length of the longest proper prefix of pattern[0..i] that is also
            // its suffix; for "abab" the table is [0,0,1,2].
            prefix = new int[pattern.Length]; //create table the length of our search pattern
            int i = 1; //prefix for 1, pattern[0] is always = 0
            int prefixLength = 0;

            while (i < pattern.Length)
            {
                while (prefixLength > 0 && pattern[i] != pattern[prefixLength])
                    prefixLength = prefix[prefixLength - 1];

                if (pattern[i] == pattern[prefixLength])
                    prefixLength++;

                prefix[i] = prefixLength;

                i++;
            }
            stopped = false;
        }

        /// <summary>
        /// Only the macro engine is stopped; an external program that is already running is left
        /// alone.
        /// </summary>
        internal void Stop()
        {
            stopped = true;
            if (engine != null) engine.Stop(true);
        }

        /// <summary>
        /// get the sequence
        /// </summary>
        /// <returns>sequence</returns>
        public string triggerSequence()
        {
            return original;
        }

        /// <summary>
        /// get the script
        /// </summary>
        /// <returns>script</returns>
        public string externalScript()
        {
            return script;
        }

        /// <summary>
        /// get the macro
        /// </summary>
        /// <returns>macro</returns>
        public string foxtermMacro()
        {
            return macro;
        }

        /// <summary>
        /// With this constructor all three delegates are null, so the built-in macro engine,
        /// `Process.Start` and the child's trust setting are used.
        /// </summary>
        public Trigger()
        {

        }

        /// <summary>
        /// Number of pattern characters matched so far; it persists between `checkTrigger` calls.
        /// </summary>
        int index;
        MDIChild child;
        MacroEngine engine;
        Process external;
        bool stopped;
        readonly Func<bool> trusted;
        readonly Action<string> runMacro;
        readonly Action<string> runProcess;
        string pattern = "";
        string original = "";
        string macro = "";
        string script = "";
        int[] prefix = new int[0];
    }

    public class TriggerDlg : Form
    {
        /// <summary>
        /// The boxes start with the trigger's current sequence, macro and script, shown as stored
        /// before any escape conversion.
        /// </summary>
        public TriggerDlg(MDIChild mdiChild, Trigger trigger)
        {
            m_mdiChild = mdiChild;
            m_trigger = trigger;
            InitializeComponent();

            textBoxTrigger.Text = m_trigger.triggerSequence();
            textBoxFTM.Text = m_trigger.foxtermMacro();
            textBoxExternal.Text = m_trigger.externalScript();
        }
        private void btnExternal_Click(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Batch File (*.bat)|*.bat|Executable (*.exe)|*.exe|All Files (*.*)|*.*";
            dlg.FilterIndex = 1;

            if (dlg.ShowDialog() == DialogResult.OK)
                textBoxExternal.Text = dlg.FileName;
        }

        private void buttonFTM_Click(object sender, EventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "FoxTerm Macro Files (*.ftm)|*.ftm|All Files (*.*)|*.*";
            dlg.FilterIndex = 1;

            if (dlg.ShowDialog() == DialogResult.OK)
                textBoxFTM.Text = dlg.FileName;
        }

        /// <summary>
        /// OK reinitialises the trigger in place; Cancel closes the dialog without touching it.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            m_trigger.init(m_mdiChild, textBoxTrigger.Text, textBoxFTM.Text, textBoxExternal.Text);
        }

        /// <summary>
        /// This is the same instance passed to the constructor, already updated if OK was pressed.
        /// </summary>
        public Trigger trigger()
        {
            return m_trigger;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(TriggerDlg));
            button2 = new Button();
            button1 = new Button();
            label2 = new Label();
            label1 = new Label();
            label3 = new Label();
            textBoxTrigger = new TextBox();
            textBoxExternal = new TextBox();
            textBoxFTM = new TextBox();
            btnExternal = new Button();
            buttonFTM = new Button();
            label4 = new Label();
            label5 = new Label();
            label6 = new Label();
            label7 = new Label();
            SuspendLayout();
            //
            // button2
            //
            button2.DialogResult = DialogResult.Cancel;
            button2.Location = new Point(333, 216);
            button2.Name = "button2";
            button2.Size = new Size(75, 23);
            button2.TabIndex = 10;
            button2.Text = "Cancel";
            button2.UseVisualStyleBackColor = true;
            //
            // button1
            //
            button1.DialogResult = DialogResult.OK;
            button1.Location = new Point(235, 216);
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.TabIndex = 9;
            button1.Text = "OK";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            //
            // label2
            //
            label2.AutoSize = true;
            label2.Location = new Point(10, 137);
            label2.Name = "label2";
            label2.Size = new Size(78, 13);
            label2.TabIndex = 3;
            label2.Text = "External Script:";
            //
            // label1
            //
            label1.AutoSize = true;
            label1.Location = new Point(10, 95);
            label1.Name = "label1";
            label1.Size = new Size(95, 13);
            label1.TabIndex = 1;
            label1.Text = "Trigger Sequence:";
            //
            // label3
            //
            label3.AutoSize = true;
            label3.Location = new Point(10, 178);
            label3.Name = "label3";
            label3.Size = new Size(84, 13);
            label3.TabIndex = 6;
            label3.Text = "FoxTerm Macro:";
            //
            // textBoxTrigger
            //
            textBoxTrigger.Location = new Point(108, 92);
            textBoxTrigger.Name = "textBoxTrigger";
            textBoxTrigger.Size = new Size(270, 20);
            textBoxTrigger.TabIndex = 2;
            //
            // textBoxExternal
            //
            textBoxExternal.Location = new Point(108, 134);
            textBoxExternal.Name = "textBoxExternal";
            textBoxExternal.Size = new Size(270, 20);
            textBoxExternal.TabIndex = 4;
            //
            // textBoxFTM
            //
            textBoxFTM.Location = new Point(108, 175);
            textBoxFTM.Name = "textBoxFTM";
            textBoxFTM.Size = new Size(270, 20);
            textBoxFTM.TabIndex = 7;
            //
            // btnExternal
            //
            btnExternal.Location = new Point(384, 132);
            btnExternal.Name = "btnExternal";
            btnExternal.Size = new Size(24, 23);
            btnExternal.TabIndex = 5;
            btnExternal.Text = "...";
            btnExternal.UseVisualStyleBackColor = true;
            btnExternal.Click += new EventHandler(btnExternal_Click);
            //
            // buttonFTM
            //
            buttonFTM.Location = new Point(384, 173);
            buttonFTM.Name = "buttonFTM";
            buttonFTM.Size = new Size(24, 23);
            buttonFTM.TabIndex = 8;
            buttonFTM.Text = "...";
            buttonFTM.UseVisualStyleBackColor = true;
            buttonFTM.Click += new EventHandler(buttonFTM_Click);
            //
            // label4
            //
            label4.AutoSize = true;
            label4.Location = new Point(12, 17);
            label4.Name = "label4";
            label4.Size = new Size(341, 13);
            label4.TabIndex = 11;
            label4.Text = "FoxTerm can be setup to trigger on a sequence of characters and then";
            //
            // label5
            //
            label5.AutoSize = true;
            label5.Location = new Point(12, 30);
            label5.Name = "label5";
            label5.Size = new Size(286, 13);
            label5.TabIndex = 12;
            label5.Text = "perform a specified action. It is possible to specify either the";
            //
            // label6
            //
            label6.AutoSize = true;
            label6.Location = new Point(12, 43);
            label6.Name = "label6";
            label6.Size = new Size(330, 13);
            label6.TabIndex = 13;
            label6.Text = "execution of a FoxTerm macro or an external executable or batch file";
            //
            // label7
            //
            label7.AutoSize = true;
            label7.Location = new Point(12, 56);
            label7.Name = "label7";
            label7.Size = new Size(134, 13);
            label7.TabIndex = 14;
            label7.Text = "for when the trigger is fired.";
            //
            // TriggerDlg
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(424, 258);
            Controls.Add(label7);
            Controls.Add(label6);
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(buttonFTM);
            Controls.Add(btnExternal);
            Controls.Add(textBoxFTM);
            Controls.Add(textBoxExternal);
            Controls.Add(textBoxTrigger);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(button2);
            Controls.Add(button1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "TriggerDlg";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Trigger Setup";
            ResumeLayout(false);
            PerformLayout();
        }

        Trigger m_trigger;
        MDIChild m_mdiChild;
        System.ComponentModel.IContainer components;
        Button button2;
        Button button1;
        Label label2;
        Label label1;
        Label label3;
        TextBox textBoxTrigger;
        TextBox textBoxExternal;
        TextBox textBoxFTM;
        Button btnExternal;
        Button buttonFTM;
        Label label4;
        Label label5;
        Label label6;
        Label label7;
    }
}
