/*
 * Runs a TOPOJSON task against an open model: it reads the task's options, gathers rooms, areas or
 * spaces with a positive area, groups them by level and phase, and writes one serialized
 * floor-plan file per group into the target folder. Initialize must run before Execute, because it
 * supplies the document and artifact folder that the grouping and folder parsing read. Execute
 * then stores the task so that log and parseFilename can reach it. Errors raised as
 * ApplicationException become the task's error message, and any other exception is also logged
 * with its stack trace; both make Execute return false.
 */
using System;
using Autodesk.Revit.DB;
using Telsavia.PluginAPI;
using Telsavia.RevitTaskPlugins;
using Telsavia.RevitPluginAPI;
using Clarity.SysUtils;
using Clarity.TaskPlugInUtility;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitLinkAPI = Revit.SDK.Samples.RDBLink.CS;

namespace RevitDBExport
{
    /// <summary>
    /// Task plugin that exports TopoJSON floorplan files for each level/phase with rooms, areas or spaces.
    /// </summary>
    public class TaskPluginTopoJson : ITaskProcessor, IRevitPlugin
    {
        /// <summary>
        /// Folder passed in by Initialize; getTaskConfig uses it to resolve the [ArtifactFolder]
        /// default of the target folder option.
        /// </summary>
        private string _artifactPath = null;
        /// <summary>
        /// Model to export, set by Initialize; Execute and the helpers use it without a null check,
        /// so Initialize has to come first.
        /// </summary>
        private Document _doc = null;
        /// <summary>
        /// Task being executed; log silently drops messages while this is null, and parseFilename
        /// reads its original path.
        /// </summary>
        private Task _currentTask = null;

        //Options
        private string _category = null;
        /// <summary>
        /// Resolved output folder; Execute creates it if it is missing, before the first file is
        /// written.
        /// </summary>
        private string _targetFolder = null;
        private string _filename = null;
        /// <summary>
        /// _familyCategories is loaded only when this is true; otherwise it stays null on a fresh
        /// instance and null goes to the builder.
        /// </summary>
        private bool _includeFamilies = false;
        private IList<string> _familyCategories = null;

        public bool CanProcess (string taskType)
        {
            // Upper-casing makes the match case-insensitive, so "TopoJson" and "topojson" both
            // pass; a null taskType throws a NullReferenceException here.
            return (taskType.ToUpper () == "TOPOJSON");
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // Only the task's type name decides; the extra data is not consulted.
            return this.CanProcess(t.TypeName);
        }

        /// <summary>
        /// Executes the Export Task.
        /// </summary>
        /// <param name="t"></param>
        public bool Execute(Task t)
        {
            try
            {
                _currentTask = t;

                // Options load first because the element collection, the log lines and the file
                // names all read the fields this sets.
                getTaskConfig (t);

                //capture the original revit file name to refer to in filename generation
                RevitLinkAPI.APIObjectList.ActiveDocumentTitle = System.IO.Path.GetFileName(t.OriginalPath);

                log("Retrieving " + _category + "s...");
                // Throws ApplicationException for an unknown category or when no usable elements
                // exist, which the first catch turns into the task's error message.
                var data = getSpatialByLevelPhase();

                log("Processing " + data.Count.ToString() + " Level/Phase combinations.");
                log("Writing to: " + _targetFolder);

                Phase phase = null;
                // Each entry is one level and phase pairing; for areas the phase id is
                // InvalidElementId, so phase stays null and neither the title nor the file name
                // gets a phase part.
                foreach (var room in data)
                {
                    var level = _doc.GetElement(room.Level);
                    if (room.Phase != ElementId.InvalidElementId)
                    {
                        phase = _doc.GetElement(room.Phase) as Phase;
                    }

                    log("Processing Level " + level.Name + " Phase: " + (phase == null ? "N/A" : phase.Name));

                    var rtj = new RevitTopoJson();
                    // Example: level "L1" with phase "New Construction" gives the title "L1(New
                    // Construction)"; with no phase the title is just "L1".
                    var title = level.Name;
                    if (phase != null)
                    {
                        title += "(" + phase.Name + ")";
                    }
                    // A new builder is made for each group, and the boundary options ask for room
                    // boundaries at the wall centre line.
                    var topo = rtj.BuildTopoJson(title, room.Elements, 
                        new SpatialElementBoundaryOptions() { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center }, 
                        level as Level, phase, _includeFamilies, _familyCategories)
                        .Serialize();

                    // If two groups resolve to the same name, the later WriteAllText replaces the
                    // earlier file.
                    var fileName = parseFilename(_filename, level, phase);
                    var fileSpec = System.IO.Path.Combine(_targetFolder, fileName);
                    // The folder is checked inside the loop, so it is created on the first pass at
                    // most; later passes find it present.
                    if (!System.IO.Directory.Exists(_targetFolder))
                    {
                        System.IO.Directory.CreateDirectory(_targetFolder);
                    }

                    log("Writing out file: " + fileName);
                    File.WriteAllText(fileSpec, topo);
                    // Each written path is added to the task's output list.
                    t.OutputFiles.Add(fileSpec);
                }

                return true;
            } 
            catch (ApplicationException aex)
            {
                // Expected failures, such as an unknown category or a model with no matching
                // elements, report only their message.
                t.ErrorMessage = aex.Message;
            }
            catch (Exception ex)
            {
                // Other errors keep the exception type in the message and also write the message
                // and stack trace to the task log.
                t.ErrorMessage = "An unexpected error occurred: " + ex.GetType().Name + ": " + ex.Message;
                t.AddToLog(t.ErrorMessage, true);
                t.AddToLog(ex.StackTrace, true);
            }

            // Reached only after one of the catches has set the error message.
            return false;
        }

        public OpeningOptions GetOpenOptions (Task t)
        {
            //Export Task just needs to open the model, which all tasks do by default
            return OpeningOptions.DefaultOpeningOptions();
        }

        public void GetPlugInOptions (PlugIn plugIn)
        {
            // Registers the plugin's group, its embedded configuration XML, description, help path
            // and a Worksets textbox parameter, and limits it to RVT documents.
            plugIn.Set(
                new[] { "TopoJSON" },       //An array of Plugin types that is used to group Plugins
                GetConfiguration(),      //The configuration
                "FILE",                     //The interface type 
                "Exports TopoJSON floorplan files for each level/phase with rooms/areas/spaces. " +
                "Usable in shape maps and PowerBI.",  //Brief description of the Plugin, can include HTML
                GetHelpURL(),               //A URL to the help guide
                true,                       //This Plugin can be disabled by Administrators
                "",                         //ballot box image for Builder Plugins
                @"<PlatformParameters><PlatformParameter type=""Textbox""  name=""Worksets"" default=""ALL"" hintTip=""OPTIONAL: Select the worksets that should be Opened when the model is loaded for this task.""  />" + "\u00A0 </PlatformParameters>",
                "",         //Information about the developer(s)
                "Collaboration",             //The unique Plugin Group that this Plugin belongs to for grouping it with other Plugins
                "TopoJSON"             //The short "friendly" name for the Plugin that will be used in the URT List and other places
                , true
                , "RVT");       //Restricted to specific document extensions
        }

        public string GetHelpURL()
        {
            // Relative help path, with separators URL-encoded (%2F for "/", %26 for "&").
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FPublishing_%26_Collaboration_Tasks%2FTopoJSON.htm";
        }

        public string GetConfiguration()
        {
            // Any failure, including a missing resource (a null stream makes the StreamReader
            // constructor throw), returns null instead of throwing.
            try
            {
                //Open the resource stream of the XML file.
                System.IO.Stream ioXML = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "RevitDBExport.TaskPluginTopoJson-Config.xml");

                string smlConfigXml = null;

                //Read the XML stream
                using (StreamReader sr = new StreamReader(ioXML))
                {
                    smlConfigXml = sr.ReadToEnd();
                }

                return smlConfigXml;
            }
            catch
            {
                return null;
            }
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _artifactPath = artifactFolder;
            _doc = doc;
        }

        private void log (string msg, bool visible = true)
        {
            if (_currentTask != null)
            {
                _currentTask.AddToLog (msg, visible);
            }
        }

        private void getTaskConfig (Task t)
        {
            // The category text is kept as entered and is upper-cased only when matched, so the
            // log lines and file names show the user's spelling.
            _category = t.GetParameterValue("Element Type", "Room");
            _targetFolder = t.GetParameterValue("Target Folder", "[ArtifactFolder]");
            // Tokens in the folder are resolved against the task and the artifact path, which is
            // why Initialize must already have run.
            _targetFolder = TaskUtilities.ParseFolder(_targetFolder, t, _artifactPath);
            _filename = t.GetParameterValue("Filename Pattern", "[Category]-[Level]-[Phase].json");
            _includeFamilies = t.GetParameterBool("Include Families", false);
            if (_includeFamilies)
            {
                // Read only when families are included; otherwise the field keeps its earlier
                // value, which is null on a new instance.
                _familyCategories = t.GetParamStringList("Family Categories");
            }
        }

        private string parseFilename (string pattern, Element level, Element phase)
        {
            // Replaces [Level], then [Phase], then [Category], and passes the result to
            // RevitUtils.ParseFileName. Example: the default pattern with category Room, level
            // "L1" and no phase gives "Room-L1-.json" before that last call.
            var ret = RevitUtils.ParseFileName(
                TextReplace.ReplaceKeyword(
                    TextReplace.ReplaceKeyword(
                        TextReplace.ReplaceKeyword(pattern, "[Level]", level.Name), 
                        "[Phase]", phase != null ? phase.Name : ""), 
                    "[Category]", _category), 
                _doc, 
                Path.GetFileName(_currentTask.OriginalPath),
                true, 
                TaskPlugin.CurrentTask);
            return ret;
        }

        private IList<LevelPhaseSpatial> getSpatialByLevelPhase()
        {
            // The switch is case-insensitive; any value other than area, room or space aborts with
            // an ApplicationException.
            var coll = new FilteredElementCollector(_doc);
            var isArea = false;
            switch(_category.ToUpper())
            {
                case "AREA":
                    coll.OfCategory(BuiltInCategory.OST_Areas);
                    // Areas are grouped without a phase, so isArea skips the ROOM_PHASE lookup
                    // below.
                    isArea = true;
                    break;
                case "ROOM":
                    coll.OfCategory(BuiltInCategory.OST_Rooms);
                    break;
                case "SPACE":
                    coll.OfCategory(BuiltInCategory.OST_MEPSpaces);
                    break;
                default:
                    throw new ApplicationException("Unexpected type: " + _category);
            }

            // Cast throws InvalidCastException if a collected element is not a SpatialElement, and
            // Execute reports that as an unexpected error.
            var elements = coll.Cast<SpatialElement>().ToList();

            if (elements.Count == 0)
            {
                throw new ApplicationException("There were no " + _category + " elements found in the model?");
            }

            var dict = new Dictionary<string, LevelPhaseSpatial>();

            foreach (var elem in elements)
            {
                // Elements with zero or negative area are skipped; if this skips all of them, the
                // count check after the loop throws.
                if (elem.Area <= 0)
                {
                    continue;
                }

                var phaseId = ElementId.InvalidElementId;
                if (!isArea)
                {
                    // Rooms and spaces take their phase from the ROOM_PHASE parameter.
                    phaseId = elem.get_Parameter(BuiltInParameter.ROOM_PHASE).AsElementId();
                }

                // The key joins the level and phase ids; for example level 311 with phase 86 gives
                // "311:86", and elements with the same pair share one group.
                var key = $"{elem.LevelId}:{phaseId}";

                if (!dict.ContainsKey(key))
                {
                    dict[key] = new LevelPhaseSpatial() 
                    { 
                        Level = elem.LevelId 
                        , Phase = phaseId
                        , Elements = new List<SpatialElement>() 
                    };
                }
                dict[key].Elements.Add(elem);
            }

            // Reached when elements were found but none had a positive area.
            if (dict.Count == 0)
            {
                throw new ApplicationException("There were no " + _category + " elements that were valid in the model?");
            }

            return dict.Values.ToList();
        }
    }

    /// <summary>
    /// One output group: a level id, a phase id (InvalidElementId for areas) and the spatial
    /// elements found on that level in that phase.
    /// </summary>
    internal class LevelPhaseSpatial
    {
        internal ElementId Level { get; set; }     
        internal ElementId Phase { get; set; }  
        internal List<SpatialElement> Elements { get; set; }
    }
}
