using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Clarity.DistributedTasks.Proxies
{
    public class TaskServerRegistration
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
        /// Processor type to process on this server represented as a string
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
        /// The update version of the server if set
        /// </summary>
        public string UpdateVersion { get; set; }

        /// <summary>
        /// The office associated with the server.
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
        /// Object specifying the Environment of the server
        /// </summary>
        public TaskServerEnvironment Environment { get; set; }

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
        /// /Plugin list of information in Clarity
        /// </summary>
        public List<Plugin> Plugins { get; set; }

        #region Constructors
        public TaskServerRegistration()
        {
            this.Environment = new TaskServerEnvironment();
            Plugins = new List<Plugin>();
        }

        public TaskServerRegistration(string server, string procType)
        {
            this.ServerName = server;
            this.ProcessorType = procType;
            this.Environment = new TaskServerEnvironment();
            Plugins = new List<Plugin>();
        }
        #endregion
    }

    /// <summary>
    /// Clarity Server Environment Variables
    /// </summary>
    [XmlType("Environment")]
    public class TaskServerEnvironment
    {
        /// <summary>
        /// Office of the server
        /// </summary>
        public string Office { get; set; }

        /// <summary>
        /// List of versions supported by this task server
        /// </summary>
        public string VersionsSupported { get; set; }

        /// <summary>
        /// List of builds supported by this task server
        /// </summary>
        public string BuildsSupported { get; set; }

        /// <summary>
        /// List of AutoCAD versions supported by this task server
        /// </summary>
        public string AutoCADVersionsSupported { get; set; }

        /// <summary>
        /// List of Navisworks versions supported by this task server
        /// </summary>
        public string NavisworksVersionsSupported { get; set; }

        /// <summary>
        /// Local Desktop Connector version
        /// </summary>
        public string DesktopConnectorVersion { get; set; }

        /// <summary>
        /// User info of the server
        /// </summary>
        public string UserInfo { get; set; }

        /// <summary>
        /// The time zone associated with the server
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// Drive information of the server
        /// </summary>
        public List<ServerDriveInfo> DriveInfo { get; set; }

        /// <summary>
        /// Username associated with the Autodesk Account
        /// </summary>
        public string BIM360User { get; set; }

        /// <summary>
        /// Expiration date of the account
        /// </summary>
        public Nullable<DateTime> BIM360Expiration { get; set; }

        /// <summary>
        /// Memory size of the server
        /// </summary>
        public string MemorySize { get; set; }

        /// <summary>
        /// Flag to determine whether or not the server is a virtual machine
        /// </summary>
        public bool VirtualMachine { get; set; }

        public TaskServerEnvironment()
        {
            DriveInfo = new List<ServerDriveInfo>();
        }

    }

    /// <summary>
    /// Information about the server's drives
    /// </summary>
    [XmlType("Drive")]
    public class ServerDriveInfo
    {
        /// <summary>
        /// Name of the drive
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Type of drive
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        /// <summary>
        /// Free space on the drive in bytes
        /// </summary>
        [XmlAttribute]
        public long FreeSpace { get; set; }

        public ServerDriveInfo() { }
    }

    /// <summary>
    /// Structure for registering specifications
    /// </summary>
    public class TaskServerRegistrationSpecifications
    {
        /// <summary>
        /// Clarity Version of the installation
        /// </summary>
        public string ClarityVersion { get; set; }

        /// <summary>
        /// Update Version of the installation
        /// </summary>
        public string UpdateVersion { get; set; }

        /// <summary>
        /// Expiration time of the specification creation
        /// </summary>
        public DateTime TokenExpiration { get; set; }

        /// <summary>
        /// Current User
        /// </summary>
        public string CurrentUser { get; set; }
    }
}
