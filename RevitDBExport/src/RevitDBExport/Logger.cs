/*
 * Provides a static logger that sends each message to a per-process temp log file, to the Revit
 * journal once an application is registered, and to trace output.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RevitDBExport
{
	internal static class Logger
	{
		internal static void InitializeRevit(Autodesk.Revit.ApplicationServices.Application app)
		{
			_App = app;
			_ToJournal = true;
		}
		
		internal static void WriteLine(string msg)
		{
			// The file name is fixed on the first write from the process id and current ticks, so
			// each process appends to its own file.
			if (_ToFile)
			{
				if (string.IsNullOrEmpty(_Filename))
					_Filename = getFilename();
				
				File.AppendAllText(_Filename, DateTime.Now.ToString() + " " + msg + Environment.NewLine);
			}
			
			if (_ToJournal)
			{
				if (_App != null)
				{
					_App.WriteJournalComment("RevitDBExport: " + msg, true);
				}
				else
				{
					// Journal output is switched off before the recursive call, so the warning
					// goes only to file and trace and the recursion stops.
					_ToJournal = false;
					WriteLine("Application is not initialized!");
				}
			}
			
			if (_ToTrace)
				System.Diagnostics.Trace.WriteLine(msg);
		}
		
		internal static void WriteException(string msg, Exception ex)
		{
			// Recursion writes outer then inner messages first, then the stack traces from
			// innermost to outermost.
			WriteLine(msg + ": " + ex.GetType().Name + ": " + ex.Message);
			if (ex.InnerException != null)
				WriteException("Inner: ", ex.InnerException);
			WriteLine("StackTrace: " + ex.StackTrace);
		}

		static string getFilename()
		{
			Process currentProcess = Process.GetCurrentProcess();
			string dir = Path.GetTempPath();

			return Path.Combine(dir, string.Format("RevitDBExport.{0}.{1}.log", currentProcess.Id, DateTime.Now.Ticks));
		}
		
		#region properties
		static bool _ToTrace = true;
		static bool _ToJournal = true;
		static bool _ToFile = true;
		static string _Filename = null;
		static Autodesk.Revit.ApplicationServices.Application _App = null;
		#endregion
	}
}
