/*
 * Registers a task's files for a post task action. Paths that IsUnc accepts go into the task's
 * OutputFiles as they are. Other files are copied into a per-task folder under the artifact
 * folder, and the copy's path is added instead.
 */
using Clarity.SysUtils;
using System;
using System.IO;
using Task = Telsavia.PluginAPI.Task;
namespace Clarity.Integrations
{
    internal class TaskOutput
    {
        /// <summary>
        /// Copy files that need to go to post task action to their post task action task output folder
        /// </summary>
        /// <param name="t"></param>
        /// <param name="artifactFolder"></param>
        /// <param name="contents"></param>
        public static void ProcessOutputFilesForPostTaskAction(Task t, string artifactFolder, string[] contents)
        {
            // Example: Id 7 and TypeName Scan give artifactFolder\TemporaryTaskOutput\7_Scan.
            string baseDestinationPath = Path.Combine(artifactFolder ?? string.Empty, "TemporaryTaskOutput", string.Format("{0}_{1}", t.Id, t.TypeName));
            foreach (var file in contents)
            {
                string fileToSend = file;
                if (!file.IsUnc())
                {
                    // The first local file met without an existing artifact folder throws, after
                    // earlier files were already added.
                    if (string.IsNullOrEmpty(artifactFolder) || !Directory.Exists(artifactFolder))
                    {
                        throw new ApplicationException("Unable to process the files for a post task action because the source path is not a valid network UNC path!");
                    }
                    if (!Directory.Exists(baseDestinationPath))
                    {
                        Directory.CreateDirectory(baseDestinationPath);
                    }
                    string destFile = Path.Combine(baseDestinationPath, Path.GetFileName(file));
                    // Overwrites, so local files sharing a name keep only the last copy.
                    File.Copy(file, destFile, true);
                    t.OutputFiles.Add(destFile);
                }
                else
                {
                    t.OutputFiles.Add(fileToSend);
                }
            }
        }
    }
}
