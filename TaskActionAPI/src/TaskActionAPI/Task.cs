using System.Collections.Generic;

namespace TaskActionAPI
{
    /// <summary>
    /// The task handed to a post-task action: its data and where its output lies. The server, SSL, FIPS
    /// and logger that the task server hands in are not used by any action.
    /// </summary>
    public class Task
    {
        public Task(TaskData data, string server, bool useSSL, bool? fipsEnabled, ITaskLogger logger)
        {
            Data = data;
        }

        public TaskData Data { get; }

        /// <summary>The folder the task's output files were written under.</summary>
        public string OutputRootFolder { get; set; }

        public IList<string> OutputFiles => Data.OutputFiles;
    }
}
