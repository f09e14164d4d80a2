/*
 * Describes where a task's output zip goes and which comment it carries. GetZipOptions returns
 * null unless the task's "Zip File(s)" parameter is true and takes the name from "ZIP Filename";
 * GetZipOptionsWithFileName builds options with the given name unconditionally.
 */
using System;
using System.Linq;
using Task = Telsavia.PluginAPI.Task;
using Clarity.PluginAPI;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    internal class ZipOptions
    {
        public string ZipFilename { get; internal set; }
        public string ZipFolder { get; internal set; }
        public  Task CurrentTask { get; private set; }

        public string Comment
        {
            get
            {
                // Recomputed on every read, so the timestamp is the time of the read, in the
                // current culture's "G" date-time format.
                return calculateComment();
            }
        }

        private string calculateComment()
        {
            if (CurrentTask == null)
            {
                return "Output Files from Clarity at " + DateTime.Now.ToString("G");
            }
            // Task type names containing "PDF" in any case get the "PDFs of" wording; others name
            // the task type.
            if (CurrentTask.TypeName.ToUpper().Contains("PDF"))
            {
                return "PDFs of " + CurrentTask.Target + " from Clarity at " + DateTime.Now.ToString("G");
            }
            return $"{CurrentTask.TypeName} Output files of {CurrentTask.Target} from Clarity at {DateTime.Now.ToString("G")}";
        }

        internal static ZipOptions GetZipOptions(Task t, string folder)
        {
            if (!t.GetParameterBool("Zip File(s)", defaultValue: false))
            {
                return null;
            }
            return new ZipOptions { ZipFilename = t.GetParameterValue("ZIP Filename", ""), ZipFolder = folder, CurrentTask = t };
        }

        internal static ZipOptions GetZipOptionsWithFileName(Task t, string zipFilename, string folder)
        {
            return new ZipOptions { ZipFilename = zipFilename, ZipFolder = folder, CurrentTask = t };
        }
    }
}
