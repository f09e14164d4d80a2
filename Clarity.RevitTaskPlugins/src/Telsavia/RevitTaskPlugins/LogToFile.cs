using System;
using System.IO;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// A plug-in's own log for work done outside a task (reading its configuration for the central server):
    /// time-stamped lines appended to "Clarity &lt;name&gt;.log" in the temp folder.
    /// </summary>
    internal class LogToFile
    {
        private readonly string _file;

        public LogToFile(string name)
        {
            _file = Path.Combine(Path.GetTempPath(), "Clarity " + name + ".log");
        }

        public void Log(string message)
        {
            try
            {
                File.AppendAllText(_file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
            }
            catch (IOException)
            {
                // another plug-in instance holds the file: this line is lost, the work goes on
            }
        }
    }
}
