using System;
using System.Reflection;
using System.Text;

namespace Sytatra.Services
{
    /// <summary>
    /// An error report of the application: which application and version (set once at start), the assembly
    /// where the error surfaced, and the exception with its inner exceptions and stack traces.
    /// </summary>
    public class CustomerErrorReport
    {
        public static string ApplicationName { get; set; } = "";
        public static string ApplicationVersion { get; set; } = "";

        public CustomerErrorReport(Exception exception, Assembly assembly)
        {
            Exception = exception;
            Assembly = assembly;
        }

        public Exception Exception { get; }
        public Assembly Assembly { get; }

        public string Details
        {
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine(ApplicationName + " " + ApplicationVersion);
                sb.AppendLine("Assembly: " + Assembly?.GetName());
                sb.AppendLine("Machine: " + Environment.MachineName + ", " + Environment.OSVersion);
                sb.AppendLine("Time: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                for (var ex = Exception; ex != null; ex = ex.InnerException)
                {
                    sb.AppendLine();
                    sb.AppendLine(ex.GetType().FullName + ": " + ex.Message);
                    sb.AppendLine(ex.StackTrace);
                }
                return sb.ToString();
            }
        }
    }
}
