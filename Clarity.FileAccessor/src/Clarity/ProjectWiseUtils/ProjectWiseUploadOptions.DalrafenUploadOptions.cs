namespace Clarity.ProjectWiseUtils
{
    public static partial class ProjectWiseUploadOptions
    {
        /// <summary>
        /// How a task's uploads are made: ActionsAreNotSupported when the task has post-task actions, which
        /// then do not see the uploaded documents.
        /// </summary>
        public class DalrafenUploadOptions
        {
            public bool ActionsAreNotSupported { get; set; }
        }
    }
}
