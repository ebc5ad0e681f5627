using System;
using System.Windows.Forms;

namespace FoxTerm
{
	internal static class Program
	{
		/// <summary>
		/// Starts diagnostics with the saved trace setting, runs the main window (opening the session
		/// file given as the argument) and shuts diagnostics down at the end. Given a macro file and a
		/// report file, it only checks the macro and exits with 0 (valid) or 1.
		/// </summary>
		[STAThread]
		private static int Main(string[] args)
		{
			if (args.Length == 2)
			{
				MacroValidation.Report(args[0], args[1]);
				return Environment.ExitCode;
			}
			Diagnostics.Initialize(new SaveData(null).getValue(SaveData.Key.PD_TRACE_LOGGING));
			try
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new Form1(args.Length > 0 ? args[0] : null));
			}
			catch (Exception error)
			{
				Diagnostics.Record(DiagnosticEvent.ApplicationFailure, Guid.Empty, error: error);
				throw;
			}
			finally
			{
				Diagnostics.Shutdown();
			}
			return Environment.ExitCode;
		}
	}
}
