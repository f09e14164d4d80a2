using System.Collections.Generic;
using System.Xml.XPath;
using Clarity.DistributedTasks;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using DalviVia.Utilities;

namespace DalviVia
{
    /// <summary>
    /// When refactoring the excessive number of parameters was causing problems, so we created a simple object to wrap these guys up
    /// </summary>
    public class ProcOutputFilesTaskSpecs
    {
        // Created as shims for classes that use the Task object type
        public ProcOutputFilesTaskSpecs(Telsavia.PluginAPI.Task t)
        {
            TypeName = t.TypeName;
            Server = t.Server;
            OutputFiles = t.OutputFiles;
            OutputFolderRoot = t.OutputFolderRoot;
            CleanUploadFolder = t.CleanUploadFolder;
            HasActions = t.HasActions;
            Processor = t.Processor;
            Id = t.Id;
        }

        // Created a variant that will take the classic Applicationobjects Task object for cloud use
        public ProcOutputFilesTaskSpecs(Clarity.DistributedTasks.Task t)
        {
            TypeName = t.TypeName;
            Server = t.Server;
            OutputFiles = t.OutputFiles;
            OutputFolderRoot = "";
            CleanUploadFolder = false;
            HasActions = t.HasActions;
            Processor = t.Processor;
            Id = t.Id;
        }

        public string TypeName { get; }
        public string Server { get; }
        public IList<string> OutputFiles { get; }
        public string OutputFolderRoot { get; }
        public bool CleanUploadFolder { get; internal set; }
        public bool HasActions{ get; internal set; }
        public string Processor{ get; internal set; }
        public int Id{ get; internal set; }
    }

    public class ProcOutputFilesSpecs
    {
        public ProcOutputFilesSpecs(string artifactPath, bool procWithChunking, bool overrideArchiveWithHost)
        {
            ArtifactPath = artifactPath;
            ProcessWithChunking = procWithChunking;
            OverrideArchiveWithHost = overrideArchiveWithHost;
        }

        public string ArtifactPath { get;}
        public bool ProcessWithChunking { get; }
        public bool OverrideArchiveWithHost { get; }
    }
}
