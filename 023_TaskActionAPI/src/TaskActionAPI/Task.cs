using System.Collections.Generic;

namespace TaskActionAPI
{
    /// <summary>
    /// The task handed to a post-task action: its data, the central server it came from (public name,
    /// SSL, FIPS) and where its log goes.
    /// </summary>
    public class Task
    {
        public Task(TaskData data, string server, bool useSSL, bool? fipsEnabled, ITaskLogger logger)
        {
            Data = data;
            Server = server;
            UseSSL = useSSL;
            FIPSEnabled = fipsEnabled;
            Logger = logger;
        }

        public TaskData Data { get; }
        public string Server { get; }
        public bool UseSSL { get; }
        public bool? FIPSEnabled { get; }
        public ITaskLogger Logger { get; }

        /// <summary>The folder the task's output files were written under.</summary>
        public string OutputRootFolder { get; set; }

        public IList<string> OutputFiles => Data.OutputFiles;
    }
}
