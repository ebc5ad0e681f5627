/*
 * Gates a session file's automatic actions behind the user's consent. Describe lists startup
 * macros, macro and external-script entries, and log-at-startup flags found by XPath. Review shows
 * that list in a Yes/No warning, and Run executes an action only when given true. A caller can
 * pass Describe's text to Review and Review's answer to Run.
 */
namespace FoxTerm
{
    using System;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml.XPath;

    // Lists the automatic actions a session file holds and runs them only when trusted.
    internal static class SessionAutomation
    {
        /// <summary>
        /// Returns whether the action ran; exceptions from the action reach the caller.
        /// </summary>
        internal static bool Run(bool trusted, Action action)
        {
            if (!trusted) { return false; }
            action();
            return true;
        }

        /// <summary>
        /// Empty values are skipped and not counted, log flags count only when exactly "true", and
        /// values over 180 characters are cut to 180 plus "...". With 15 non-empty matches, 12
        /// lines are listed followed by "Additional actions: 3". With no matches the result is an
        /// empty string.
        /// </summary>
        internal static string Describe(XPathNavigator document)
        {
            StringBuilder lines = new StringBuilder();
            int count = 0;
            XPathNodeIterator iterator = document.Select(
                "//StartupMacro | //FoxTermMacro | //ExternalScript | //@startupMacro | //LogAtStartup[.='true'] | //@logAtStartup[.='true']");
            while (iterator.MoveNext())
            {
                string value = iterator.Current.Value;
                if (string.IsNullOrEmpty(value)) { continue; }
                count++;
                if (count > 12) { continue; }
                lines.AppendLine(iterator.Current.Name + ": " +
                    (value.Length > 180 ? value.Substring(0, 180) + "..." : value));
            }
            if (count > 12) { lines.AppendLine("Additional actions: " + (count - 12)); }
            return lines.ToString();
        }

        internal static bool Review(IWin32Window owner, string details)
        {
            // No is the default button, and only an explicit Yes returns true.
            return MessageBox.Show(owner,
                "This session can send commands through macros, launch external programs, or automatically write log files.\n\n" +
                details + "\nEnable these automatic actions for this open session? Select No to use the connections with automatic actions disabled. Only enable actions whose files and contents you trust.",
                "Review automatic actions", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
