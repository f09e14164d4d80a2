namespace Clarity.BIM360Utils.Models
{
    using System;
    using System.Linq;
    using Clarity.SkyScraperApiProxy;

    public class BIM360ProjectDetails
    {
        /// <summary>
        /// Gets or sets the sreaming hub id (not the lookup)
        /// </summary>
        /// <value>
        /// The hub identifier.
        /// </value>
        public string HubId { get; set; }

        /// <summary>
        /// Gets or sets the name of the streaming Hub
        /// </summary>
        /// <value>
        /// The name of the hub.
        /// </value>
        public string HubName { get; set; }

        /// <summary>
        /// Gets or sets the streaming type of Hub.
        /// </summary>
        /// <value>
        /// The type of the hub.
        /// </value>
        public string HubType { get; set; }
        
        /// <summary>
        /// Gets or sets the project name streamed in
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the stream project guid
        /// (note we are only streaming this in one direction for now)
        /// </summary>
        /// <value>
        /// The unique identifier.
        /// </value>
        public string Guid { get; set; }

        /// <summary>
        /// Gets or sets the Project Lookup information for getting a new Project Id if needed  
        /// </summary>
        /// <value>
        /// The project identifier.
        /// </value>
        public BIM360ProjectLookup ProjLookupInfo { get; set; }

        public BIM360Path BasePath { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BIM360ProjectDetails"/> class.
        /// </summary>
        public BIM360ProjectDetails()
        {}

        public static bool IsNameBIM360Id(string name)
        {
            return name.ToLower().StartsWith("b.") ||
                name.ToLower().StartsWith("a.");
        }

        public void ResetProjectId()
        {
            ProjLookupInfo = null;
        }

        public void Validate()
        {
            if (ProjLookupInfo != null)
            {
                if (string.IsNullOrEmpty(ProjLookupInfo.Id))
                {
                    throw new ApplicationException("Project ID is Empty!");
                }

                if (ProjLookupInfo.Id.ToUpper() == "ERROR")
                {
                    throw new ApplicationException("Project ID is in an error state!");
                }

                if ((ProjLookupInfo.Id.StartsWith("b.") == false) && (ProjLookupInfo.Id.StartsWith("a.") == false))
                {
                    throw new ApplicationException("Project ID is not valid BIM360 project ID: '"+ ProjLookupInfo.Id + "'");
                }
            }
        }

        public void SetProjectDetails(SkyScraperApiProject projectToReturn)
        {
            if (projectToReturn == null)
            {
                return;
            }

            string projectId = string.IsNullOrEmpty(projectToReturn.Id) ? ProjLookupInfo.Id : projectToReturn.Id;
            // create new Project Lookup with what was discovered 
            ProjLookupInfo = BIM360ProjectLookup.Get(projectId, ProjLookupInfo.Region);

            Guid = string.IsNullOrEmpty(projectToReturn.Guid) ? Guid : projectToReturn.Guid;   
            HubId = string.IsNullOrEmpty(projectToReturn.HubId) ? HubId : projectToReturn.HubId;
            HubName = string.IsNullOrEmpty(projectToReturn.HubName) ? HubName : projectToReturn.HubName;
            HubType = string.IsNullOrEmpty(projectToReturn.HubType) ? HubType : projectToReturn.HubType;
        }

        public SkyScraperApiProject createBIM360ProjectNoRoot()
        {
            if (ProjLookupInfo == null)
            {
                throw new NullReferenceException("No project lookup info initialized in the Project Details");
            }

            if (string.IsNullOrEmpty(ProjLookupInfo.Id))
            {
                throw new NullReferenceException("No project lookup ID initialized in the Project Details");
            }

            return SkyScraperApiProject.createBIM360ProjectNoRoot(
                ProjLookupInfo.Id,
                HubId,
                HubName,
                ProjLookupInfo.Region,
                Name,
                "projects:autodesk.core:Project",
                string.Empty, // folder path
                false);
        }

        public override string ToString()
        {
            if (ProjLookupInfo == null)
            {
                return string.IsNullOrEmpty(Name) ?
                    "Unknown Project Name"
                    : Name;
            }

            return $"{Name} ({ProjLookupInfo})";
        }

        public class BIM360Path
        {
            public BIM360Path(string path)
            {
                IsRootFolder = false;
                string pathToUse = path.Trim(new char[] { '\\', '/' });
                Path = pathToUse.Replace('\\', '/');
            }

            public string RootFolderName { get; internal set; }

            public bool IsRootFolder { get; internal set; }

            public string Path { get; internal set; }

            public int Length
            {
                get
                {
                    if (Path == null)
                    {
                        return 0;
                    }
                    return Path.Length;
                }
            }

            public string[] Split
            {
                get
                {
                    if (string.IsNullOrEmpty(Path))
                    {
                        return null;
                    }

                    return Path.Split(new char[] { '\\', '/' },
                        StringSplitOptions.RemoveEmptyEntries);
                }
            }

            public void SetRootFolder(bool docs = true)
            {
                IsRootFolder = true;
                if (docs)
                {
                    RootFolderName = SkyScraperApiProject.DocsRootFolderName;
                    return;
                }

                RootFolderName = SkyScraperApiProject.TeamsRootFolderName;
            }
        }
    }
}
