using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Clarity.DistributedTasks.AdminService;

namespace Clarity.DistributedTasks.Proxies
{
    public class TaskServerBasicInfo
    {
        /// <summary>
        /// Unique Identifier of the server
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Name of the server
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Processor type for this server
        /// </summary>
        public string ProcessorType { get; set; }

        /// <summary>
        /// Is the server paused or able to process tasks
        /// </summary>
        public bool Paused { get; set; }

        /// <summary>
        /// Software version of Clarity when this server was registered
        /// </summary>
        public string ClarityVersion { get; set; }

        /// <summary>
        /// Server update version
        /// </summary>
        public string UpdateVersion { get; set; }

        /// <summary>
        /// The office of the server.
        /// </summary>
        public string Office { get; set; }

        /// <summary>
        /// Maximum number of processes allowed to run on this serv er/
        /// </summary>
        public int MaxNumberOfProcesses { get; set; }

        /// <summary>
        /// Maximum amount of memory this server is allowed to consume before the service restarts due to the issue with memory management within Revit/AutoCAD
        /// </summary>
        public double MaxMemoryConsumption { get; set; }

        /// <summary>
        /// Flag indiciating if this server can handle multiple windows sessions connected to it
        /// </summary>
        public bool AllowMultipleWinSessions { get; set; }
        
        /// <summary>
        /// The time zone associated with the server
        /// </summary>
        public string TimeZone { get; set; }


        /// <summary>
        /// Datetime that the server was last updated
        /// </summary>
        public Nullable<DateTime> DateLastUpdated { get; private set; }

        /// <summary>
        /// Datetime that the server was last checked into
        /// </summary>
        public Nullable<DateTime> DateLastCheckedIn { get; private set; }

        /// <summary>
        /// Plugin list of information in Clarity
        /// </summary>
        public List<Plugin> Plugins { get; set; }

        #region Constructors

        public TaskServerBasicInfo()
        {
            Plugins = new List<Plugin>();
        }
        #endregion
    }
}
