using Clarity.SysUtils;
using ClarityTaskService.UI;
using log4net;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace ClarityTaskService
{
    /// <summary>
    /// The real ViewLogger, it provides methods that automatically will log and present in the IView a message.
    /// </summary>
    internal class ViewLogger
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IView view;
        private readonly ClarityPipeServerUtil pipeServerUtils;
        private Mutex _resourceSharingMutex;
        /// <summary>
        /// For instances of the viewer, if a particular message is to be delivered to another instance indicating that the user need to look for a dialog on the other instance
        /// </summary>
        public bool DelegateSelectProjectInUI { get; }

        /// <summary>
        /// The main constructor, the view logger is where the HostControl can present information for a user to see when appropriate.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="pipeServerUtils"></param>
        /// <param name="blockWhenSelectProjectUI"></param>
        public ViewLogger(IView view, ClarityPipeServerUtil pipeServerUtils, bool blockWhenSelectProjectUI = false)
        {
            this.view = view;
            this.pipeServerUtils = pipeServerUtils;
            DelegateSelectProjectInUI = blockWhenSelectProjectUI;
        }

        /// <summary>
        /// Simple method a message and log it at the same time.
        /// </summary>
        /// <param name="message"></param>
        public void LogInfoAndViewStatus(string message)
        {
            if (this.view == null)
                return;
            this.AddToLog(message);
            this.ShowStatus(message);
        }

        /// <summary>
        /// Simple method to log information to the view.
        /// </summary>
        /// <param name="message"></param>
        public void AddToLog(string message)
        {
            if (this.view != null)
            {
                this.view?.AddToLog(message);
            }
        }

        /// <summary>
        /// Mostly a status bar informational message that might be interesting to the user.
        /// </summary>
        /// <param name="message"></param>
        public void ShowStatus(string message)
        {
            if (this.view == null)
                return;

            if (pipeServerUtils.IsProcessing)
                return; // we will see this coming in from the other process

            if (MutexUtilities.DoesMutexExist("Global\\{71af0f09-563f-4588-bbeb-9207582269f7}"))
                return;

            this.view?.ShowStatus(message);

            Thread.Sleep(100); // if there is a race condition with the pipe server interface, this is probably a small delay enough to avoid it.
        }

    }
}
