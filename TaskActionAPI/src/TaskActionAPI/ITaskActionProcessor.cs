namespace TaskActionAPI
{
    /// <summary>
    /// A post-task action: what the task servers (Clarity.TaskServerCommon's PostTaskActionPlugins) find in the assemblies of
    /// their PostTaskActions folder and run on a finished task's output files.
    /// </summary>
    public interface ITaskActionProcessor
    {
        /// <summary>The action's name, which task post actions ask for (case does not matter).</summary>
        string GetName();

        /// <summary>True when TestConfiguration should be called before Execute.</summary>
        bool TestBeforeExecute();

        bool TestConfiguration(TaskActionConfig actionConfig, out string message);

        bool Execute(TaskActionConfig actionConfig, Task task, out string message);
    }
}
