namespace ClarityTaskService
{
    /// <summary>
    /// What a task server does with the messages that HubController receives from the host.
    /// </summary>
    interface IHubEventHandler
    {
        bool KillTask(int taskId, int procId);
        bool RunUpdate(string serverProcessor);
        bool SendDiagnosticsSupport(int taskId, string emailFrom, string emailTo, string caseNo, string msg, string firstName, string lastName);
        bool SendDiagnostics(int taskId, string emailFrom, string emailTo, string caseNo, string msg);
        bool GlobalConfigurationChange();
        void InitialHello(string host);
    }
}
