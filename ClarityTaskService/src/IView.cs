using Clarity.DistributedTasks;

namespace ClarityTaskService
{
    /// <summary>
    /// What the controller shows the user: the tray window (ConfigurationForm) implements it.
    /// </summary>
    interface IView
    {
        void AddToLog(string msg);
        void ShowStatus(string msg);
        void UpdateServerStatus(HostConfig hc, bool connected, string connectInfo);
        void HideWindow();
    }
}
