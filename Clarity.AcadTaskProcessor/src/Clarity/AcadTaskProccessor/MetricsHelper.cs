using System;
using System.IO;
using System.Linq;

namespace Clarity.AcadTaskProccessor
{
    /// <summary>
    /// The metrics of a cloud task run: kept in the "metrics" folder of the working folder, apart from the
    /// output files, and zipped on their own.
    /// </summary>
    static class MetricsHelper
    {
        internal const string MetricsZipFile = "metrics.zip";

        internal static string GetMetricsFolder()
        {
            string folder = Path.Combine(Environment.CurrentDirectory, "metrics");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Moves the metrics files that the task wrote among its output into the metrics folder.</summary>
        internal static void MoveMetricsFiles(Clarity.DistributedTasks.Task task, string outputFolder, Action<string> log)
        {
            string metricsFolder = GetMetricsFolder();
            foreach (string file in Directory.GetFiles(outputFolder, "*.json", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f).EndsWith("metrics.json", StringComparison.OrdinalIgnoreCase)))
            {
                string target = Path.Combine(metricsFolder, Path.GetFileName(file));
                if (File.Exists(target))
                    File.Delete(target);
                File.Move(file, target);
                foreach (string listed in task.OutputFiles.Where(f => string.Equals(Path.GetFullPath(f), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)).ToList())
                    task.OutputFiles.Remove(listed);
                log("Moved metrics file " + file + " to " + target);
            }
        }

        internal static void PrintMetricsFolder(Action<string> log)
        {
            string[] files = Directory.GetFiles(GetMetricsFolder(), "*.*", SearchOption.AllDirectories);
            log("Found " + files.Length + " metrics file(s).");
            foreach (string file in files)
                log("  => " + file + " Size: " + new FileInfo(file).Length);
        }
    }
}
