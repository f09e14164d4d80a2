/*
 * Alert about a task server, holding the server name, alert type, headline, message and named
 * token values.
 */
using System.Collections.Generic;

namespace Clarity.DistributedTasks.Proxies
{
    public class TaskServerAlert
    {
        public string TaskServerName
        {
            get;
            set;
        }

        public string AlertType
        {
            get;
            set;
        }

        public string AlertHeadline
        {
            get;
            set;
        }

        public string AlertMessage
        {
            get;
            set;
        }

        public Dictionary<string, string> MessageTokens
        {
            get;
            set;
        }

        /// <summary>
        /// MessageTokens starts empty so callers can add tokens without a null check, though its
        /// setter can still replace it or set it to null.
        /// </summary>
        public TaskServerAlert()
        {
            MessageTokens = new Dictionary<string, string>();
        }
    }
}
