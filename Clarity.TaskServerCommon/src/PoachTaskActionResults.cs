/*
 * Holds three flags for a local post task action attempt: whether it succeeded, whether it moved
 * files and whether files must still be sent to the host.
 */
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;
using Clarity.DistributedTasks.Interfaces;
using System.Security.Principal;


using TaskActionAPI;
using Clarity.SysUtils;

namespace Clarity.TaskServerCommon
{
    internal class PoachTaskActionResults
    {
        public bool Success { get; set; }
        public bool ProcessedMove { get; internal set; }
        public bool SendFilesToHost { get; internal set; }

        /// <summary>
        /// Every flag starts false.
        /// </summary>
        internal static PoachTaskActionResults Default()
        {
            return new PoachTaskActionResults { SendFilesToHost = false, Success = false, ProcessedMove = false };
        }
    }
}
