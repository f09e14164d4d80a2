/*
 * Writes a message to any mix of three sinks picked by LogType flags: the Revit journal through
 * the stored application, the task's own log through AddToLog, and a text file in the temp folder.
 * The task and application come from a constructor or from SetValues. Without an application,
 * journal output is dropped silently. Host output needs a task and throws without one. The file
 * path is fixed on the first file write and reused after that.
 */
namespace Telsavia.RevitTaskPlugins {
  using System;
  using System.Diagnostics;
  using System.IO;
  using Autodesk.Revit.ApplicationServices;
  using Autodesk.Revit.DB;
  using Telsavia.PluginAPI;

  public class TaskLogger {
    PluginAPI.Task _curT;
    /// <summary>
    /// Stays empty until the first File write; from then on that path holds for this logger, even
    /// if the prefix changes.
    /// </summary>
    string _logFile;
    string _logPrefix;
    Autodesk.Revit.ApplicationServices.Application _app;

    /// <summary>
    /// The values combine: Revit | File (5) writes both the journal line and the file line in one
    /// call.
    /// </summary>
    [Flags]
    public enum LogType {
      None = 0x00000000,
      Revit = 0x00000001,
      Host = 0x00000002,
      File = 0x00000004
    }

    /// <summary>
    /// Has effect only while a task is set; then journal lines carry the task id.
    /// </summary>
    public bool AddTaskID { get; set; }

    public TaskLogger(string logPrefix) {
      _curT = null;
      _app = null;
      _logPrefix = logPrefix;
      AddTaskID = true;
    }

    /// <summary>
    /// A null document leaves the application null, so journal output is dropped until SetValues
    /// supplies one.
    /// </summary>
    public TaskLogger(PluginAPI.Task t, Document doc, string logPrefix) {
      _curT = t;
      if(doc != null) _app = doc.Application;
      _logPrefix = logPrefix;
      AddTaskID = true;

    }

    public TaskLogger(PluginAPI.Task t, Autodesk.Revit.ApplicationServices.Application app, string logPrefix) {
      _curT = t;
      _app = app;
      _logPrefix = logPrefix;
      AddTaskID = true;
    }

    private void logToFile(string msg) {

      if(string.IsNullOrEmpty(_logFile)) {
        // Colons are not allowed in Windows file names, so "Logger:RunTests:" becomes
        // "Logger-RunTests-".
        string fileName = _logPrefix?.Replace(':', '-');
        // The tick count gives each logger its own file; with no prefix the name starts with
        // "Clarity".
        _logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), string.IsNullOrEmpty(_logPrefix) ? "Clarity " + DateTime.Now.Ticks.ToString() + ".txt" : fileName + " " + DateTime.Now.Ticks.ToString() + ".txt");
      }

      // Opens and closes the file on every call; an IO error goes to the caller of log.
      File.AppendAllText(_logFile, msg + Environment.NewLine);
    }

    public void log(string msg, LogType logType, Exception ex = null) {
      if((logType & LogType.Revit) == LogType.Revit) {
        if(AddTaskID && (!(this._curT is null))) {
          // With prefix "P" and task 42, the line becomes "==>42 P: msg" instead of "==>Clarity
          // Task:42 msg".
          string curmsg = "==>Clarity Task:" + _curT.Id.ToString() + " " + msg;
          if(!string.IsNullOrEmpty(_logPrefix))
            curmsg = "==>" + _curT.Id.ToString() + " " + _logPrefix + ": " + msg;


          if((!(this._app is null))) {
            _app.WriteJournalComment(curmsg, false);

            // Only the first exception line is written with the date; the type, message and trace
            // lines follow without it.
            if(ex is not null) {
              _app.WriteJournalComment("EXCEPTION: " + msg, true);
              _app.WriteJournalComment("EXCEPTION TYPE: " + ex.GetType().Name, false);
              _app.WriteJournalComment("EXCEPTION MESSAGE: " + ex.Message, false);
              _app.WriteJournalComment("EXCEPTION TRACE: " + ex.StackTrace, false);
            }
          }
        }
        else {
          // Used when there is no task or AddTaskID is false, so no id appears.
          string curmsg = "==>Clarity:" + msg;
          if(!string.IsNullOrEmpty(_logPrefix))
            curmsg = "==>" + _logPrefix + ": " + msg;
          if((!(this._app is null))) {
            _app.WriteJournalComment(curmsg, false);
            if(ex is not null) {
              _app.WriteJournalComment("EXCEPTION: " + msg, true);
              _app.WriteJournalComment("EXCEPTION TYPE: " + ex.GetType().Name, false);
              _app.WriteJournalComment("EXCEPTION MESSAGE: " + ex.Message, false);
              _app.WriteJournalComment("EXCEPTION TRACE: " + ex.StackTrace, false);
            }
          }
        }
      }
      // Checked after the journal, so Revit | Host on a logger with no task writes the journal
      // line and then throws.
      if((logType & LogType.Host) == LogType.Host) {
        if(_curT is null) throw new Exception("Log File doesn't have a task.");
        if(ex is not null)
          _curT.AddToLog("Exception: " + msg + " Type: " + ex.GetType().Name + ": " + ex.Message, true);
        else
          _curT.AddToLog(msg, true);
      }
      // The file gets only the bare message, with no prefix, task id or exception details.
      if((logType & LogType.File) == LogType.File)
        logToFile(msg);
    }

    /// <summary>
    /// Calls to these empty methods are removed by the compiler unless DEBUG is defined.
    /// </summary>
    [Conditional("DEBUG")]
    void AddToDiagnostics(string v) {
    }

    [Conditional("DEBUG")]
    void AddToDiagnostics(PluginAPI.Task _curT, string msg) {
    }

    /// <summary>
    /// Swaps in a test prefix and puts the old one back in finally, even when a check throws; the
    /// file name uses the test prefix only if no file was written before.
    /// </summary>
    internal void RunTests() {
      string oldPrefix = _logPrefix;
      _logPrefix = "Logger:RunTests:";
      try {
        // The existence check works because logToFile has just set _logFile.
        log("Test LogToFile", LogType.File);
        if(!File.Exists(_logFile))
          throw new Exception("Log File not created.");

        log("Test LogToRevit", LogType.Revit);

        if(_curT is null)
          throw new Exception("Log File doesn't have a task.");

        log("Test LogToHost", LogType.Host);
      }
      finally {
        _logPrefix = oldPrefix;
      }
    }

    /// <summary>
    /// Needs both parts, because journal output needs the application and host output needs the
    /// task.
    /// </summary>
    internal bool IsValid() {
      return _curT is not null && _app is not null;
    }

    /// <summary>
    /// Unlike the constructor, reads doc.Application directly, so doc must not be null.
    /// </summary>
    internal void SetValues(PluginAPI.Task t, Document doc) {
      _curT = t;
      _app = doc.Application;
    }

    /// <summary>
    /// Does nothing without an application, matching how log treats journal output.
    /// </summary>
    internal void WriteJournalComment(string msg, bool dateOutput) {
      if(_app is not null)
        _app.WriteJournalComment(msg, dateOutput);
    }
  }
}
