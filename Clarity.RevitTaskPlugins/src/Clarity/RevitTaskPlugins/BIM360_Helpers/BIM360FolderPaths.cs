/*
 * Builds the BIM360 hub, project and folder details for a task from its parameters, and compares
 * two such detail sets. createFromTaskParameters reads hub and project values, honouring the
 * overrides' ignore flags, and derives a project GUID from the Id. It then checks the Id and logs
 * what it found. AddFolderPaths is then called on the result to attach a BIM360FolderPaths. That
 * object keeps the raw folder strings and normalizes them only when they are read. CheckTargetHub
 * and SetProjectDetails later overwrite hub or project fields on the same instance.
 */
using System;
using System.Linq;
using Telsavia.RevitTaskPlugins.BIM360_Helpers;

namespace Clarity.RevitTaskPlugins.BIM360_Helpers
{
    /// <summary>
    /// Holds the raw folder strings exactly as given. Every read and comparison normalizes through
    /// GetFolderPath, so stored values can mix separators and keep leading or trailing slashes.
    /// </summary>
    public class BIM360FolderPaths : IEquatable<BIM360FolderPaths>
    {
        public string[] AllFolderPathsAr { get; set; }

        public BIM360FolderPaths(string[] paths)
        {
            AllFolderPathsAr = paths;
        }

        /// <summary>
        /// Splits on both slash kinds and drops empty entries, so doubled separators give no blank
        /// segments. For example "/Project Files//Sub/" gives ["Project Files", "Sub"].
        /// </summary>
        internal string[] GetFolderPathSplit(int i)
        {
            return GetFolderPath(i).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns null for an index past the end instead of throwing. Otherwise it trims slashes
        /// from both ends and turns '/' into '\'. For example "/Project Files/Sub/" becomes
        /// "Project Files\Sub".
        /// </summary>
        internal string GetFolderPath(int i)
        {
            if (i >= AllFolderPathsAr.Length)
            {
                return null;
            }

            return AllFolderPathsAr[i].Trim(new char[] { '\\', '/' }).Replace('/', '\\');
        }

        /// <summary>
        /// Compares entry by entry after normalization, so "/A/B" equals "A\B". Order and count
        /// must match.
        /// </summary>
        public bool Equals(BIM360FolderPaths other)
        {
            if (other == null) return false;
            // Two null arrays count as equal, but a null array never equals a non-null one.
            if (AllFolderPathsAr == null || other.AllFolderPathsAr == null) return AllFolderPathsAr == other.AllFolderPathsAr;
            if (AllFolderPathsAr.Length != other.AllFolderPathsAr.Length) return false;
            int i = 0;
            foreach (string item in AllFolderPathsAr)
            {
                // The other side goes through GetFolderPath while this side is normalized inline.
                // Both use the same trim and replace, so the comparison is symmetric.
                if (other.GetFolderPath(i) != item.Trim(new char[] { '\\', '/' }).Replace('/', '\\')) return false;
                i++;
            }
            return true;
        }
    }

    /// <summary>
    /// Describes one BIM360 project together with its hub and optional folder list. The task logger
    /// is kept only so Equals can report why two instances differ.
    /// </summary>
    public class BIM360ProjectAndFolderDetails
    {
        internal BIM360FolderPaths Folders = null;
        internal Telsavia.PluginAPI.ITaskLogger _taskLogger;

        public BIM360ProjectAndFolderDetails(Telsavia.PluginAPI.ITaskLogger taskLogger)
        {
            _taskLogger = taskLogger;
        }

        public string FolderId { get; internal set; }

        // US, EMEA, AU, Default
        public string Region { get; set; }

        /// <summary>
        /// True only when a first folder exists and is a real path. The placeholders "[SAME…",
        /// "[ALL]" (case-insensitive) and "*.*" count as no folder. Only the first entry is
        /// checked, so later entries may still be placeholders.
        /// </summary>
        public bool HasAFolder
        {
            get
            {
                return (Folders != null) &&
                    (Folders.AllFolderPathsAr != null) &&
                    (Folders.AllFolderPathsAr.Length > 0) &&
                    (!FirstFolder.ToUpper().StartsWith("[SAME") &&
                    (FirstFolder.ToUpper() != "[ALL]") &&
                    (FirstFolder != "*.*"));
            }
        }

        public string FirstFolder
        {
            get
            {
                return Folders?.GetFolderPath(0);
            }
        }

        #region Saved Properties

        internal string HubId { get; set; } // Clarity ID, not actually the BIM360 HUB ID
        internal string HubName { get; set; } // Display/Clarity group name - the BIM360 HUB NAME
        internal string HubType { get; set; }
        internal string Name { get; set; }
        internal string Id { get; set; }
        internal string Guid { get; set; }
        internal string GuidDerived { get; set; } // mostly for matching up with get root projects

        #endregion

        /// <summary>
        /// Merges values from a fetched project. An empty or null incoming value keeps the current
        /// one, so a partial result never blanks fields already set. Name and FolderId are left
        /// untouched.
        /// </summary>
        internal void SetProjectDetails(SkyScraperApiProxy.SkyScraperApiProject projectToReturn)
        {
            if (projectToReturn == null) return;
            Id = string.IsNullOrEmpty(projectToReturn.Id) ? Id : projectToReturn.Id;
            Guid = string.IsNullOrEmpty(projectToReturn.Guid) ? Guid : projectToReturn.Guid;
            HubId = string.IsNullOrEmpty(projectToReturn.HubId) ? HubId : projectToReturn.HubId;
            HubName = string.IsNullOrEmpty(projectToReturn.HubName) ? HubName : projectToReturn.HubName;
            HubType = string.IsNullOrEmpty(projectToReturn.HubType) ? HubType : projectToReturn.HubType;
            // GuidDerived follows the incoming Id. When the Id is empty, the previous derived GUID
            // is kept even if Guid itself changed.
            GuidDerived = string.IsNullOrEmpty(projectToReturn.Id)
                ? GuidDerived : Clarity.BIM360Utils.Validator.IdValidator.GetProjectGuid(projectToReturn.Id).ToString();
            Region = string.IsNullOrEmpty(projectToReturn.Region) ? Region : projectToReturn.Region;
        }

        public void ReplaceGuid(string g)
        {
            Guid = g;
        }

        /// <summary>
        /// Returns null rather than throwing when no folders are set or the index is past the end.
        /// Otherwise it returns the normalized path from GetFolderPath.
        /// </summary>
        internal string FolderGet(int lastUsedFolder)
        {
            if (Folders == null || Folders.AllFolderPathsAr == null) return null;
            if (Folders.AllFolderPathsAr.Length <= lastUsedFolder) return null;
            return Folders.GetFolderPath(lastUsedFolder);
        }

        /// <summary>
        /// Same bounds rules as FolderGet, but returns the path split into its segments.
        /// </summary>
        internal string[] FolderGetSplit(int lastUsedFolder)
        {
            if (Folders == null || Folders.AllFolderPathsAr == null) return null;
            if (Folders.AllFolderPathsAr.Length <= lastUsedFolder) return null;
            return Folders.GetFolderPathSplit(lastUsedFolder);
        }

        /// <summary>
        /// Case-insensitive check for the "b." or "a." prefix. The name must not be null.
        /// </summary>
        internal static bool IsBIM360Id(string name)
        {
            return (name.ToLower().StartsWith("b.") || name.ToLower().StartsWith("a.")); // might not be the hub name
        }

        /// <summary>
        /// Handles remapping of the details to the names/ids of the Target hub (if they match).
        /// Also attempts to figure out if the project id is in the hub name if not properly set
        /// </summary>
        /// <param name="t"></param>
        /// <param name="overrides"></param>
        /// <returns></returns>
        internal static BIM360ProjectAndFolderDetails createFromTaskParameters(Telsavia.PluginAPI.Task t,
            BIM360ProjectDetailsParameterOverrides overrides)
        {
            string hubName = t.GetParameterValue(overrides.HubNameParameter, "");
            string projName = t.GetParameterValue(overrides.ProjectNameParameter, "");

            // this somewhat unneeded section attempts to retrieve the hub/proj id if none are there
            //  (if the userid is hardcoded into the hubname)
            string projId = ""; string hubIdGet = "";
            // When project-id handling is ignored, both projId and hubIdGet stay empty, because
            // the hub-id branch is nested inside this block.
            if (!overrides.IsIgnored(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.ProjectIdParameter))
            {
                // An explicit ProjectIdParameter takes priority over the task's external project
                // id.
                projId = !string.IsNullOrEmpty(overrides.ProjectIdParameter) ?
                    t.GetParameterValue(overrides.ProjectIdParameter, "") :
                    Telsavia.PluginAPI.TaskExtension.GetExternalProjectId(t);

                if (string.IsNullOrEmpty(projId))
                {
                    // As a last resort, a project name that itself looks like an id ("b." or "a.",
                    // any case) is used as the project id.
                    if (projName.ToLower().StartsWith("b."))
                        projId = projName;
                    if (projName.ToLower().StartsWith("a."))
                        projId = projName;
                }

                if (!overrides.IsIgnored(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.HubIdParameter))
                {
                    // A hub name that looks like an id wins over HubIdParameter. For example, hub
                    // name "b.123" sets hubIdGet to "b.123" even when HubIdParameter is set.
                    if (hubName.ToLower().StartsWith("b."))
                        hubIdGet = hubName;
                    else if (hubName.ToLower().StartsWith("a."))
                        hubIdGet = hubName;
                    else if (!string.IsNullOrEmpty(overrides.HubIdParameter))
                        hubIdGet = t.GetParameterValue(overrides.HubIdParameter, "");
                    else
                        hubIdGet = "";
                }
            }

            // Region comes from CLARITY.BIM360REGION, defaulting to "US", and is passed through
            // GetRegion. Guid is empty when its parameter is ignored.
            BIM360ProjectAndFolderDetails pp = new BIM360ProjectAndFolderDetails(t.TaskLogger)
            {
                HubName = hubName,
                HubId = hubIdGet,
                Name = projName,
                Id = projId,
                Guid = overrides.IsIgnored(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.ProjectGuidParameter) ?
                    "" : t.GetParameterValue(overrides.ProjectGuidParameter),
                Region = BIM360Utils.BIM360DocsSchema.GetRegion(t.GetParameterValue("CLARITY.BIM360REGION", "US")),
                HubType = t.GetParameterValue(overrides.HubTypeParameter, ""),
            };

            // A derived GUID is produced only when it isn't ignored and an Id was found; otherwise
            // it is the empty string.
            pp.GuidDerived = !overrides.IsIgnored(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.ProjectDerivedGuidParameter)  &&
                !string.IsNullOrEmpty(pp.Id) ? Clarity.BIM360Utils.Validator.IdValidator.GetProjectGuid(pp.Id).ToString() : "";

            // Validation runs only when project-id handling is active, so an ignored Id (left
            // empty) does not throw here.
            if (!overrides.IsIgnored(BIM360ProjectDetailsParameterOverrides.BIM360ProjectDetailsParameterOverridesEnum.ProjectIdParameter))
                pp.ValidateProjectId();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Project Details From Parameters:");
            sb.AppendLine($"=> Hub {pp?.HubName}({pp?.HubId}-{pp?.Region})");
            sb.AppendLine($"=> Project {pp?.Name}({pp?.Id}) - Guid {pp?.Guid} - Derived Guid {pp?.GuidDerived})");
            // Logs the resolved values before returning, so the log shows what was used even if
            // later steps fail.
            t.AddToLog(sb.ToString(), false);
            return pp;
        }

        /// <summary>
        /// A null Id passes silently. An empty Id, "ERROR" in any case, or an Id without the "b."
        /// or "a." prefix throws ApplicationException and stops task setup.
        /// </summary>
        private void ValidateProjectId()
        {
            if (Id == null) return;
            if (string.IsNullOrEmpty(Id)) throw new ApplicationException("Project ID is Empty!");
            if (Id.ToUpper() == "ERROR") throw new ApplicationException("Project ID is in an error state!");
            // This prefix test is case-sensitive, unlike IsBIM360Id, so "B.123" is rejected here.
            if (!Id.StartsWith("b.") && !Id.StartsWith("a.")) throw new ApplicationException("Project ID is not valid BIM360 project ID: '" + Id + "'");
        }

        /// <summary>
        /// Both parameters are ';'-separated lists. A folder entry starting with "[same" (any case)
        /// takes the entry at the same index from the second list. Example: folders "A;[Same];C"
        /// and source "X;Y" give ["A","Y","C"]. If the second list is too short, the placeholder is
        /// kept as is.
        /// </summary>
        internal BIM360ProjectAndFolderDetails AddFolderPaths(Telsavia.PluginAPI.Task t, string parameterForFolders, string sourceParameterForFolders)
        {
            string folders = t.GetParameterValue(parameterForFolders, "");
            string srcFolders = t.GetParameterValue(sourceParameterForFolders, "");

            string[] sourceSplitPaths = folders.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string[] targetSplitPaths = srcFolders.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            System.Collections.Generic.IList<string> fp = new System.Collections.Generic.List<string>();

            int i2 = 0;
            foreach (string folderPath in sourceSplitPaths)
            {
                if (folderPath.ToLower().StartsWith("[same") && i2 < targetSplitPaths.Length)
                    fp.Add(targetSplitPaths[i2]);
                else
                    fp.Add(folderPath);
                // The index advances for every entry, placeholder or not, so pairing stays
                // positional.
                i2 = i2 + 1;
            }
            Folders = new BIM360FolderPaths(fp.ToArray<string>());
            return this;
        }

        /// <summary>
        /// An empty value, or a value starting with "[same" anywhere in its text, leaves Folders
        /// holding a null array. HasAFolder then returns false and FolderGet returns null.
        /// </summary>
        internal BIM360ProjectAndFolderDetails AddFolderPaths(Telsavia.PluginAPI.Task t, string parameterForFolders)
        {
            string[] splitPaths;
            string folders = t.GetParameterValue(parameterForFolders, "");
            splitPaths = !string.IsNullOrEmpty(folders) ? (folders.ToLower().StartsWith("[same") ? null :
                 folders.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) : null;
            Folders = new BIM360FolderPaths(splitPaths);
            return this;
        }

        /// <summary>
        /// Builds a project only when an Id is known; otherwise returns null. The other values are
        /// passed as they stand.
        /// </summary>
        internal SkyScraperApiProxy.SkyScraperApiProject createBIM360ProjectNoRoot()
        {
            if (!string.IsNullOrEmpty(Id))
                return SkyScraperApiProxy.SkyScraperApiProject.createBIM360ProjectNoRoot(Id, HubId, HubName, Region, Name, "projects:autodesk.core:Project", "", false);
            return null;
        }

        /// <summary>
        /// Uses a fresh default overrides set, not the one used at creation. If HubName is the
        /// "[target hub]" placeholder or matches the task's hub name (case-insensitive), it takes
        /// the task's hub name and its HubIdParameter value.
        /// </summary>
        internal void CheckTargetHub(Telsavia.PluginAPI.Task t)
        {
            BIM360ProjectDetailsParameterOverrides overrides = BIM360ProjectDetailsParameterOverrides.Create();
            string hubName = t.GetParameterValue(overrides.HubNameParameter, "");
            if (HubName.ToLower() == "[target hub]" || HubName.ToLower() == hubName.ToLower())
            {
                HubName = hubName;
                HubId = t.GetParameterValue(overrides.HubIdParameter, "");
            }
        }

        /// <summary>
        /// Compares HubName, Name, FolderId and Folders in that order. Comparisons are
        /// case-sensitive, and only the first mismatch is logged. Hub id, project Id, Guid and
        /// Region are not compared.
        /// </summary>
        public bool Equals(BIM360ProjectAndFolderDetails other)
        {
            if (other == null)
            {
                _taskLogger?.Log("Equals Comparison value was inputted as null.",false);
                return false;
            }

            if (other.HubName != HubName)
            {
                _taskLogger?.Log(Name + " HubName: " + HubName + " does not match " + other.Name + " HubName: " + other.HubName,false);
                return false;
            }

            if (other.Name != Name)
            {
                _taskLogger?.Log(Name + " Name: " + Name + " does not match " + other.Name + " Name: " + other.Name,false);
                return false;
            }

            if (other.FolderId != FolderId)
            {
                _taskLogger?.Log(Name + " FolderId: " + FolderId + " does not match " + other.Name + " FolderId: " + other.FolderId,false);
                return false;
            }

            // Only when this side has folders and the other has none is it a mismatch. Both null
            // is a match, handled next.
            if (other.Folders == null && Folders != null)
            {
                _taskLogger?.Log(Name + " Folders: " + Folders?.ToString() + " does not match " + other.Name + " Folders: " + other.Folders?.ToString(),false);
                return false;
            }
            if (other.Folders == null && Folders == null) return true;
            // Here other.Folders is non-null, and BIM360FolderPaths.Equals returns false when
            // Folders is null.
            if (other.Folders.Equals(Folders)) return true;
            {
                _taskLogger?.Log(Name + " Folders: " + Folders?.ToString() + " does not match " + other.Name + " Folders: " + other.Folders?.ToString(),false);
                return false;
            }
        }
    }
}
