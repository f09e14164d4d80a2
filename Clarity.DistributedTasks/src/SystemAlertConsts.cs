/*
 * Numbered alert categories for host and task servers, and alert types for lost tokens, missing
 * task servers and low space or RAM.
 */
namespace Clarity.DistributedTasks
{
    public class SystemAlertConsts
    {
        public enum AlertCategory
        {
            HostServer = 1, 
            TaskServer = 2
        }

        public enum AlertType 
        {
            HostLostToken = 1, TaskServerLostToken = 2, TaskServerMissing = 3, TaskServerLowSpace = 4, TaskServerLowRAM = 5
        }

        public SystemAlertConsts()
        {

        }
    }
}
