using System.Collections.Generic;

namespace Telsavia.PluginAPI
{
    /// <summary>
    /// Defines the methods needed for cloud processing of a task
    /// </summary>
    public interface ICloudProcessor 
    {
        /// <summary>
        /// Identify the specific task type.
        /// </summary>
        /// <param name="taskType"></param>
        /// <returns></returns>
        bool CanProcess(string taskType);

        /// <summary>
        /// Determine if this cloud processor can process a particular task.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        bool CanProcessTask(Task t);

        /// <summary>
        /// Adds options for which the end user could pick.
        /// </summary>
        /// <param name="plugIn"></param>
        void GetPlugInOptions(PlugIn plugIn);

        /// <summary>
        /// Defines the activity which will be used to process this task.
        /// </summary>
        /// <returns></returns>
        string GetForgeActivity();

        /// <summary>
        /// Builds the inputs which will be passed to cloud processing for the task.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        IList<string> PreprocessInputs(Task t);

        /// <summary>
        /// Once a cloud process is complete, finalizes the results on the task.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="artifactPath"></param>
        void FinalizeResults(Task t, string artifactPath);

        string ArtifactSubFolder { get; }

    }
}
