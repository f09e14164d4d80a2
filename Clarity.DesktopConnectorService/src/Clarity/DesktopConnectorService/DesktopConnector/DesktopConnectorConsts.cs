/*
 * Holds the fixed names shared between the service and other processes: the connector tray app's
 * install folder and executable, two global mutex names, the pipe name and the text commands sent
 * over it, and the lock wait limit.
 */
namespace Clarity.DesktopConnectorService.DesktopConnector
{
    public class DesktopConnectorConsts
    {
        public const string AUTODESK_PROGRAM_FILES = @"c:\Program Files\Autodesk\";
        public const string DESKTOP_CONNECTOR_EXE = "DesktopConnector.Applications.Tray.exe";
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so processes in
        /// different user sessions share one lock.
        /// </summary>
        public const string TASKSERVERMUTEX_OPENING_BLOCKING_DOCUMENT = @"Global\{5aaa8ce8-26a7-40b0-9b34-26d43dfa0727}";
        public const string TASKSERVERMUTEX_SELECT_PROJECTSUI_BLOCK = @"Global\{71af0f09-563f-4588-bbeb-9207582269f7}";

        public const string PIPE_MESSAGE_KILL_DESKTOP_CONNECTORS = "CLEAR_DESKTOP_CONNECTOR";
        public const string PIPE_MESSAGE_TEST_CONNECTION = "TEST_CLARITYTASK_PIPE_CONNECTION";
        public const string PIPE_MESSAGE_DC_SELECTPROJECTS = "DCSELECTPROJECTS";
        public const string PIPE_MESSAGE_TASK_TRAY_CLOSE = "TASK_TRAY_CLOSE";
        public const string TASK_TRAY_PIPE_NAME = "ClarityTaskTrayPipe";
        // minutes: the longest wait for the desktop connector lock
        public const int MUTEX_WAIT_TIMEOUT_IN_MINUTES = 10;
    }
}
