namespace Telsavia.PluginAPI
{
    /// <summary>
    /// Clarity wrapper for the execute
    /// </summary>
    public interface ITaskProcessor
    {
        void GetPlugInOptions(PlugIn plugIn);
        bool CanProcess(string taskType);
        bool CanProcessTask(Task t, PluginExtraData pluginExtraData);
        bool Execute(Task t);
    }
}
