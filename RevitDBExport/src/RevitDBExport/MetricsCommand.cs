using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.Fabrication;
using Clarity.PluginAPI.TaskErrorCodes;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.DistributedTasks;
using Task = Telsavia.PluginAPI.Task;
using TaskParameter = Telsavia.PluginAPI.TaskParameter;
using Clarity.RevitTaskUtils;
using Autodesk.Revit.DB.Mechanical;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.SysUtils;
using Group = Autodesk.Revit.DB.Group;
using Newtonsoft.Json;
using Exception = System.Exception;
using File = System.IO.File;

namespace RevitDBExport
{
    public class MetricsCommand : Telsavia.PluginAPI.ITaskProcessor, IRevitPlugin
    {
        private Dictionary<FailureDefinitionId, string> allBuiltInFailures = new Dictionary<FailureDefinitionId, string>();
        private Dictionary<FailureDefinitionId, string> allBuiltInTypes = new Dictionary<FailureDefinitionId, string>();
        private List<string> _issueTypes = new List<string>();
        
        private RevitMetricData _dataToSend = new RevitMetricData();

        private Autodesk.Revit.DB.Document _doc;
        private Telsavia.PluginAPI.Task _currentTask;
        private string _artifactPath;

        public bool CanProcess(string taskType)
        {
            return taskType.ToUpper() == "ModelMetrics".ToUpper();
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            try
            {
                _issueTypes = new List<string>();
                _currentTask = t;
                
                _dataToSend.TaskId = t.Id;

                Dictionary<string, float> metrics = new Dictionary<string, float>();
                _dataToSend.Metrics = metrics;

                long fSize = -1;

                // Document is already open and active, just calcualte the stuff.
                collectElementMetrics(metrics);
                collectViewMetrics(metrics);
                collectFamilyMetrics(metrics);
                collectSpaceMetrics(metrics);
                collectLinkMetrics(metrics);
                collectGroupMetrics(metrics);
                collectMaterialMetrics(metrics);
                collectWarningMetrics(metrics);
                collectStyleMetrics(metrics);
                collectMEPMetrics(metrics);
                collectOtherMetrics(metrics);

                log("Determining Model Classification...",true);

                // sidecar model class
                ModelClassification.ModelClassEnum myClass = ModelClassification.GetClassification(_doc);
                
                log("Model Classification: " + myClass.ToString(),true);

                bool success = true;

                string modelId = "";
                
                // if there is a clarity server configured to send the metrics to...
                if (!string.IsNullOrEmpty(t.Server))
                {
                    modelId = t.AbsoluteTarget;

                    if (t.TargetType == "REVITSERVER")
                    {
                        TaskParameter modelUUIDParam = t.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                        if (modelUUIDParam != null)
                        {
                            modelId = modelUUIDParam.Value;
                        }
                    }

                    if (t.TargetType == "BIM360DOCS")
                    {
                        TaskParameter modelUUIDParam = t.TaskParameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELEXTERNALID");
                        if (modelUUIDParam != null)
                        {
                            modelId = "BIM360://" + modelUUIDParam.Value;
                        }
                    }

                    // is the file in the cloud?
                    if (t.Environment == Task.EnvironmentType.Cloud ||
                        t.HostServerLocation == Task.HostServerType.Cloud)
                    {
                        _dataToSend.Classification = myClass.ToString();
                        _dataToSend.ModelId = modelId;
                        _dataToSend.Version = _doc.Application.VersionNumber + "." + _doc.Application.VersionBuild;

                        if (System.IO.File.Exists(_doc.PathName))
                        {
                            FileInfo info = new FileInfo(_doc.PathName);
                            _dataToSend.FileSize = info.Length;
                        }

                        log("Writing metric data to a file for shipping back...",true);
                        string filePath = System.IO.Path.Combine(_artifactPath, "metrics.json");
                        if (!Directory.Exists(_artifactPath))
                        {
                            Directory.CreateDirectory(_artifactPath);
                        }
                        File.WriteAllText(filePath, JsonConvert.SerializeObject(_dataToSend));
                        success = true;
                        t.OutputFiles.Add(filePath);
                    }
                    else //local or hybrid...
                    {

                        fSize = RevitFileUtils.getFileSize(_doc, _currentTask);
                        log($"FileSize from cached file is {fSize}",false);
                    
                        log("Sending " + metrics.Count + " metrics back...",true);

                        ITaskManager tm = DistributedTasksFactory.GetTaskManager(t.Server,
                            TaskManagerConsts.TaskServerProcessingTypes.Worker.ToString(), 
                            msg => log(msg,false), null); 
                    
                        // local things
                        if(tm.TaskConfig!=null)
                        {
                            log("Making sure that ModelId is in " + tm.TaskConfig.SendBIM360ModelIdentMethod + " format",false);
                            if (tm.TaskConfig.SendBIM360ModelIdentMethod == "CLD")
                            {
                                try
                                {
                                    string newModelId = t.GetModelIdentFromTask(modelId);
                                    if (newModelId != modelId)
                                    {
                                        log("Changed Model Id to: " + newModelId + " from " + modelId,false);
                                        modelId = newModelId;
                                    }
                                }
                                catch (Exception e)
                                {
                                    log("Encountered an exception figuring out the new ModelIdentifier? " +
                                        e.GetType().Name + ": " +
                                        e.Message, true);
                                }
                            }
                        }

                        if (!(tm is ILocalModelInfoTaskManager))
                        {
                            throw new ClarityException("Unable to cast task manager to ILocalMetricsTaskManager type!",
                                ClarityErrorCode.GenericTaskError);
                        }

                        success = ((tm as ILocalModelInfoTaskManager).SendModelMetrics(modelId, "TaskServer",
                            _doc.Application.VersionNumber + "." + _doc.Application.VersionBuild, 
                            metrics, DateTime.UtcNow, fSize, t.ClarityProjectId));

                        if (myClass != ModelClassification.ModelClassEnum.Unknown)
                        {
                            (tm as ILocalModelInfoTaskManager)?.SendModelClassification(modelId, myClass.ToString());
                        }

                        // log to QATests
                        if (t.TaskLogger != null)
                        {
                            t.TaskLogger.LogToQATests("METRICS: " + Environment.NewLine);

                            foreach (var item in metrics)
                            {
                                t.TaskLogger.LogToQATests($"Key = {item.Key}, Value = {item.Value}");
                            }
                        }
                    }
                }

                if (!success)
                {
                    t.ErrorType = Task.TargetErrorType.Failure;
                    t.ErrorMessage = "Unable to send in metrics?";
                    log("Unable to successfully send in metrics! ModelId: "+ modelId + ". Check Web Service logs.",true);
                }
                else
                {
                    if (_issueTypes.Count > 0)
                    {
                        t.ErrorType = Task.TargetErrorType.SuccessWithWarning;
                        t.ErrorMessage = "Encountered issues collecting metrics for: "+ String.Join(",", _issueTypes) + ". Not all metrics were recorded.";
                    }

                    t.ActivityMessage = "Updated BIM Metrics for " + t.Target;
                    t.ActivityURL = "{Base}/Project/ModelMetrics/{Project}";
                }

                return success;
            }
            catch (ApplicationException riskyException)
            {
                t.ErrorType = Task.TargetErrorType.SuccessWithWarning;
                t.ErrorMessage = riskyException.Message;
                log("Error:" + riskyException.Message,true);
            }
            catch (Exception e)
            {
                t.ErrorType = Task.TargetErrorType.Failure;
                t.ErrorMessage = "Error: " + e.GetType().Name + ": " + e.Message;
                log(t.ErrorMessage,true);
                log(e.StackTrace,false);
            }

            return false;
        }


        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(
                new[] {"ModelMetrics"}, //TypeNames
                "", //CommandLine
                "FILE", //CommandLineType
                "Extracts metrics about the Revit model. The metrics can be seen on the Model Metrics page in the project, or the Model Analytics page at the server level.", //Description
                "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FData_-_Metrics_Tasks%2FModel_Metrics.htm", //HelpFile
                false, //HideTargetServer
                "", //HideTargetType
                null, //HideTargetAccessMode
                "CLOUD, REVIT, HYBRID", //HostServerLocation
                "ModelHealthMetrics", //RequiredLicenses
                "Model Metrics",
                false, //ClarityProjectIdRequired
                "RVT"); //IntendedProduct
        }

        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _artifactPath = artifactFolder;
        }

        private void collectElementMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Element Metrics",true);

                // # of Elements
                int numElements = new FilteredElementCollector(_doc).GetElementCount();
                metrics["# Elements"] = numElements;

                // # of Detail Lines
                // get the actual detail lines...
                int count = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_Lines)
                    .ToElements().Count(e => e.OwnerViewId != ElementId.InvalidElementId);

                metrics["# of Detail Lines"] = count;
            }
            catch (Exception e)
            {
                log("Error collecting element metrics: " + e.GetType().Name, true);
                log(e.StackTrace,false);
                _issueTypes.Add("Element");
            }
        }

        private void collectViewMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting View Metrics",true);

                // Views X

                FilteredElementCollector allCollector = new FilteredElementCollector(_doc);

                IList<View> allViews = allCollector.OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate == false).ToList();
                metrics["# of Views"] = allViews.Count;

                // Sheets
                metrics["# of Sheets"] = allViews.Count(s => s.ViewType == ViewType.DrawingSheet);

                // Placeholder Sheets
                metrics["# of Placeholder Sheets"] = allViews.Where(s => s.ViewType == ViewType.DrawingSheet)
                    .Cast<ViewSheet>().Count(s => s.IsPlaceholder);

                // 3D Views
                metrics["# of 3D Views"] = allViews.Count(s => s.ViewType == ViewType.ThreeD);

                // Views not on sheets (std calc)

                metrics["# of Views Not On Sheets"] = getViewsNotOnSheets(allViews);
                

                // View Templates

                IList<View> myTempls = allCollector.Cast<View>().Where(v => v.IsTemplate == true).ToList();
                metrics["# of View Templates"] = myTempls.Count;

                HashSet<ElementId> usedTempIds = new HashSet<ElementId>();

                // figure out which templates are in use
                foreach (View v in allViews)
                {
                    if (v.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        usedTempIds.Add(v.ViewTemplateId);
                    }
                }

                // how many are there, etc?
                int purgableTemplates = 0;
                foreach (View vv in myTempls)
                {
                    if (!usedTempIds.Contains(vv.Id))
                    {
                        purgableTemplates++;
                        _doc.Application.WriteJournalComment("View Template: " + vv.Name + " appears to be unused.", false);
                    }
                }

                metrics["# of Unused View Templates"] = purgableTemplates;

            }
            catch (Exception e)
            {
                log("Error collecting view metrics: " + e.GetType().Name, true);
                log(e.StackTrace,false);
                _issueTypes.Add("View");
            }
        }

        private void collectFamilyMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Family Metrics",true);
                // Family Usage - get all families first
                FilteredElementCollector collector = new FilteredElementCollector(_doc);

                // get all families
                IList<Family> allFamilies = collector.OfClass(typeof(Family)).Cast<Family>().ToList();

                // get all family instances (not types)
                FilteredElementCollector icollector = new FilteredElementCollector(_doc);

                // hmmm, GenericModel is not a family instance...at least not in Revit terms
                IList<FamilyInstance> allInstances = icollector.OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

                metrics["# of Families"] = allFamilies.Count;

                IList<Family> usedFamiles = getUsedFamilies(allInstances);
                metrics["# of Families Used"] = usedFamiles.Count;
                
                // count in place families
                metrics["# of InPlace Families"] = allFamilies.Count(f => f.IsInPlace);
                
                metrics["# of Hosted Families"] = usedFamiles.Count
                    (f => f.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted 
                          || f.FamilyPlacementType == FamilyPlacementType.CurveBased
                          || f.FamilyPlacementType == FamilyPlacementType.CurveBasedDetail
                          || f.FamilyPlacementType == FamilyPlacementType.CurveDrivenStructural);
                
                // count unused families
                int numPurgFam = 0;

                log("Retrieving Unused, looking for families...",false);
                
                // check ALL of the "unused elements" for families
                foreach (ElementId uid in _doc.GetUnusedElements(new HashSet<ElementId>()))
                {
                    if (_doc.GetElement(uid) is Family)
                    {
                        numPurgFam++;
                    }
                }
                
                log("Completed retrieving Families",false);
                metrics["# of Purgeable Families"] = numPurgFam;
            }
            catch (Exception e)
            {
                log("Error retrieving family metrics: " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace,false);
                _issueTypes.Add("Family");
            }
        }

        private void log(string msg,bool visible)
        {
            // if we have a doc, let's send stuff back to Revit Worker Thingie! :-)
            if (_doc != null)
            {
                _doc.Application.WriteJournalComment(msg, false);
            }

            // yes?  do it!
            if (visible && _currentTask != null)
            {
                _currentTask.AddToLog(msg, true);
            }
        }

        private void collectSpaceMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Space Metrics",true);

                // Rooms, Spaces and Areas
                FilteredElementCollector collector = new FilteredElementCollector(_doc);

                // Rooms 
                List<Room> allRooms = collector.OfCategory(BuiltInCategory.OST_Rooms).OfClass(typeof(SpatialElement)).Cast<Room>().ToList();
                // Spaces 
                FilteredElementCollector mCollector = new FilteredElementCollector(_doc);
                List<Space> allSpaces = mCollector.OfCategory(BuiltInCategory.OST_MEPSpaces).OfClass(typeof(SpatialElement)).Cast<Space>().ToList();
                // Areas 
                FilteredElementCollector aCollector = new FilteredElementCollector(_doc);
                List<Area> allAreas = aCollector.OfCategory(BuiltInCategory.OST_Areas).OfClass(typeof(SpatialElement)).Cast<Area>().ToList();
                
                // how much area?
                double roomArea = allRooms.Sum(r => r.Area);
                double spaceArea = allSpaces.Sum(s => s.Area);
                double aArea = allAreas.Sum(r => r.Area);
                
                // Convert the area unit to SI (m^2) from decimal feet.                
                if (_doc.DisplayUnitSystem == DisplayUnit.METRIC)
                {
                    roomArea = roomArea * 0.0929030;
                    spaceArea = spaceArea * 0.0929030;
                    aArea = aArea * 0.0929030;
                }

                metrics["Room Area"] = Convert.ToInt32(roomArea);
                metrics["Space Area"] = Convert.ToInt32(spaceArea);
                metrics["Area of All Areas"] = Convert.ToInt32(aArea);
                
                // how many of each?
                metrics["# of Rooms"] = allRooms.Count;
                metrics["# of Spaces"] = allSpaces.Count;
                metrics["# of Areas"] = allAreas.Count;
                
                // how many are unplaced?
                metrics["# of Unplaced Rooms"] = allRooms.Count(r => r.Location == null);
                
                // How many enclosed?
                metrics["# of Unenclosed Rooms"] = allRooms.Count(r => r.Location != null && r.Area < 0.01);
                metrics["# of Unenclosed Spaces"] = allSpaces.Count
                    (r => r.Location != null && r.Area < 0.01);
                metrics["# of Unenclosed Areas"] = allAreas.Count
                    (r => r.Location != null && r.Area < 0.01);
                
                // Floors
                FilteredElementCollector floorCollector = new FilteredElementCollector(_doc);
                List<Floor> allFloors = floorCollector.OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().OfType<Floor>().Cast<Floor>().ToList();

                // sum up the floor area...
                // these are not tagged...
                double floorArea = 0.0;
                var tfloors = allFloors.Where(f => f.DemolishedPhaseId == ElementId.InvalidElementId).ToList();
                foreach (Floor f in tfloors)
                {
                    Parameter p = f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                    if (p != null)
                    {
                        floorArea += p.AsDouble();
                    }
                }

                // Convert the area unit to SI (m^2) from decimal feet.
                if (_doc.DisplayUnitSystem == DisplayUnit.METRIC)
                {
                    floorArea = floorArea * 0.0929030;
                }

                metrics["Floor Area"] = Convert.ToInt32(floorArea);
            }
            catch (Exception e)
            {
                log("Error getting space metrics: " + e.GetType().Name + ": " + e.Message,true);
                log(e.StackTrace,false);
                _issueTypes.Add("Space");
            }
        }

        private void collectGroupMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Group Metrics",true);
                // Groups
                FilteredElementCollector collector = new FilteredElementCollector(_doc);

                // the number of the group prototypes...
                List<Element> allGroupTypes = collector.OfClass(typeof(GroupType)).ToList();

                // the model groups...
                metrics["# of Model Groups"] = allGroupTypes.Count(g => g.Category != null && g.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_IOSModelGroups));

                // the detail groups...
                metrics["# of Detail Groups"] = allGroupTypes.Count(g => g.Category != null && g.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_IOSDetailGroups));

                // the attached detail groups
                metrics["# of Attached Detail Groups"] = allGroupTypes.Count(g => g.Category != null && g.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_IOSAttachedDetailGroups));

                // the actual groups
                FilteredElementCollector gCollector = new FilteredElementCollector(_doc);

                // the number of the groups...
                List<Element> allGroups = gCollector.OfClass(typeof(Group)).ToList();

                // the model groups...
                metrics["# of Model Group Instances"] = allGroups.Count(g => g.Category != null && g.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_IOSModelGroups));

                // the detail groups...
                metrics["# of Detail Group Instances"] = allGroups.Count(g => g.Category != null && g.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_IOSDetailGroups));

                // attached detail groups...
                metrics["# of Attached Detail Group Instances"] = allGroups.Count(g => g.Category != null && g.Category.Id.IsBuiltInCategory(BuiltInCategory.OST_IOSAttachedDetailGroups));

            }
            catch (Exception e)
            {
                log("Error extracting Group Metrics: " + e.GetType().Name+": " + e.Message,true);
                log(e.StackTrace,false);
                _issueTypes.Add("Group");
            }
        }

        private void initWarnings()
        {
            // iterate through ALL the nested static classes to get all the possible warnings and errors
            // My original guess was "BuiltInFailures" but it turns out that "BuiltInFailures" contains the 
            // subclasses, meaning there's a lot more nesting going on. Each of those sub-classes, will include
            // more sub-classes, etc. so you get the picture. You need to dig down each nested branch until you
            // find plain PropertyInfo properties that are for FailureDefinitionIds

            var arr = typeof(BuiltInFailures).GetNestedTypes(BindingFlags.Static | BindingFlags.Public);
            foreach (Type type in arr)
            {
                // don't want interfaces, but gotta include all the lower classes
                if (type.IsAbstract)
                {
                    // find the plain properties...
                    var arr2 = type.GetProperties(BindingFlags.Static | BindingFlags.Public);

                    // hopefully they're FailureDefinitionIds
                    foreach (PropertyInfo p in arr2)
                    {
                        if (p.PropertyType == typeof(FailureDefinitionId))
                        {
                            // get the variable name, and use it!
                            var value = p.GetValue(null);
                            var failuredid = value as FailureDefinitionId;
                            if (!allBuiltInFailures.ContainsKey(failuredid))
                            {
                                allBuiltInFailures.Add(failuredid, p.Name);
                            }

                            if (!allBuiltInTypes.ContainsKey(failuredid))
                            {
                                allBuiltInTypes.Add(failuredid, type.Name);
                            }
                        }
                    }
                }
            }
        }

        private void collectMEPMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                // this will only work if there is a fabrication plan active...don't want errors, check first...
                FilteredElementCollector pcollector = new FilteredElementCollector(_doc);
                bool found = pcollector.OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Any
                (v => v.Discipline == ViewDiscipline.Mechanical || v.Discipline == ViewDiscipline.Electrical ||
                      v.Discipline == ViewDiscipline.Plumbing);

                //check for MEP Discipline
                if (found)
                {
                    log("Collecting Element Metrics", true);
                    //number of fab parts
                    FilteredElementCollector collector = new FilteredElementCollector(_doc);
                    int num = collector.OfClass(typeof(FabricationPart)).GetElementCount();

                    //track the count of them
                    metrics["# of Fabrication Parts"] = num;
                    FabricationConfiguration fc = FabricationConfiguration.GetFabricationConfiguration(_doc);
                    
                    // https://forums.autodesk.com/t5/revit-ideas/fabrication-ductwork-metric-quot-number-of-fabricated-ductwork/idi-p/11730332
                    int count = fc.CheckConnectionsForAllFabricationParts();
                    
                    metrics["# of Fabrication Part Bad Connections"] = count;
                }
            }
            catch (Exception e)
            {
                log("Error collecting MEP Metrics: " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace, false);
                _issueTypes.Add("MEP");
            }
        }

        private void collectOtherMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Other Metrics",true);
                
                // Reference Planes
                FilteredElementCollector collector1 = new FilteredElementCollector(_doc);
                
                List<ElementId> plist = collector1.OfClass(typeof(ReferencePlane)).ToElementIds().ToList();
                metrics["# of Reference Planes"] = plist.Count;

                //  Design Options – Count of design options in the model.
                // https://forums.autodesk.com/t5/revit-api-forum/deleting-a-design-option-using-idesignoptionsvc-post/td-p/8132081

                FilteredElementCollector collector2 = new FilteredElementCollector(_doc);
                
                int dOptions = collector2.OfClass(typeof(DesignOption)).ToElementIds().Count;
                metrics["# of Design Options"] = dOptions;

                //  User Worksets – Count of user worksets.
                // https://forums.autodesk.com/t5/revit-api-forum/get-value-for-of-worksets-and-active-name-value/td-p/8212135

                FilteredWorksetCollector worksets = new FilteredWorksetCollector(_doc);
                worksets.OfKind(WorksetKind.UserWorkset);
                
                var userWorksets = worksets.ToWorksetIds();
                metrics["# of User Worksets"] = userWorksets.Count;
                
                //  Closed Worksets – Count of closed worksets.
                metrics["# of Closed Worksets"] = worksets.ToWorksets().Where(w => w.IsOpen == false).Count();

                // Levels
                FilteredElementCollector levelCollector = new FilteredElementCollector(_doc).OfClass(typeof(Level));
                metrics["# of Levels"] = levelCollector.GetElementCount();

                // Unpinned Levels
                metrics["# of Unpinned Levels"] = levelCollector.ToElements().Count(v => v.Pinned == false);

                // Grids
                FilteredElementCollector gridCollector = new FilteredElementCollector(_doc).OfClass(typeof(Grid));
                metrics["# of Grids"] = gridCollector.GetElementCount();

                // Unpinned Grids
                metrics["# of Unpinned Grids"] = gridCollector.ToElements().Count(g => g.Pinned == false);

                // How many Saves to work file?
                DocumentVersion localVersion = null;

                localVersion = Document.GetDocumentVersion(_doc);
                
                metrics["# of Saves"] = localVersion.NumberOfSaves;
            }
            catch (Exception e)
            {
                log("Error collecting Other Metrics: " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace, false);
                _issueTypes.Add("Other");
            }
        }

        private void foundCount(RevitWarning w, Dictionary<string, warningsFound> wList)
        {
            if (w == null)
            {
                return;
            }

            // already seen?  just bump the count
            if (wList.TryGetValue(w.Guid, out warningsFound existing) && existing != null)
            {
                wList[w.Guid].Count++;
                return;
            }

            wList.Add(w.Guid, new warningsFound { Warning = w, Count = 1 });
        }

        private void collectWarningMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Warning Metrics",true);

                initWarnings();

                string clarityHostServerName = _currentTask.Server;
                IList<RevitWarning> warningRules = new List<RevitWarning>();

                if (string.IsNullOrEmpty(clarityHostServerName))
                {
                    log("No Clarity host server name was inputted for acquirings the Clarity warning severity.",false);
                }
                else
                {
                    RevitWarningsManager revitWarningsManager = null;
                    if (_currentTask.Environment != Task.EnvironmentType.Cloud &&
                        _currentTask.HostServerLocation != Task.HostServerType.Cloud)
                    {            
                        revitWarningsManager = RevitWarningsManager.GetRevitWarningsManager(clarityHostServerName, logToJournal);
                        if (revitWarningsManager == null)
                        {
                            log("Unable to get the Warnings Manager for " + clarityHostServerName,false);
                        }

                        warningRules = revitWarningsManager?.GetAllRevitWarnings() ?? new List<RevitWarning>();
                        if (warningRules.Count == 0)
                        {
                            log("No Revit warnings were found in the database.",false);
                        }
                    }

                    var allFoundWarnings = new Dictionary<string, warningsFound>();

                    IList<FailureMessage> warnings = _doc.GetWarnings();

                    int highCount = 0;
                    int mediumCount = 0;
                    int lowCount = 0;

                    if (warnings != null)
                    {
                        foreach (FailureMessage fm in warnings)
                        {
                            var foundwarning = 
                                warningRules.Where(x => x.Guid == fm.GetFailureDefinitionId().Guid.ToString())
                                .FirstOrDefault();

                            if (foundwarning != null)
                            {
                                foundCount(foundwarning, allFoundWarnings);
                                switch (foundwarning.ClaritySeverity.ToUpper())
                                {
                                    case "LOW":
                                        lowCount++;
                                        break;
                                    case "HIGH":
                                        highCount++;
                                        break;
                                    default:
                                        mediumCount++;
                                        break;
                                }

                                continue;
                            }
                            
                            // no warning found
                            // ...some description of what the warning is...
                            string GuidName = String.Empty;
                            if (allBuiltInFailures.ContainsKey(fm.GetFailureDefinitionId()))
                            {
                                GuidName = allBuiltInFailures[fm.GetFailureDefinitionId()];
                            }
                            // ...and the name of the group
                            string GroupName = String.Empty;
                            
                            // used the dictionary...
                            if (allBuiltInTypes.ContainsKey(fm.GetFailureDefinitionId()))
                            {
                                GroupName = allBuiltInTypes[fm.GetFailureDefinitionId()];
                            }

                            RevitWarning newRevitWarning = new RevitWarning(fm.GetFailureDefinitionId().Guid.ToString(),
                                GuidName, fm.GetDescriptionText(), GroupName, fm.GetSeverity().ToString());
                            foundCount(newRevitWarning, allFoundWarnings);
                        }

                        // hybrid or cloud?  get out now!
                        if (_currentTask.Environment == Task.EnvironmentType.Cloud ||
                            _currentTask.HostServerLocation == Task.HostServerType.Cloud)
                        {
                            _dataToSend.Warnings = allFoundWarnings.Values.ToList();
                        }
                        else // local?  do the stuff...
                        {
                            foreach (KeyValuePair<string, warningsFound> foundWarning in allFoundWarnings)
                            {
                                log($"  => Warning '{foundWarning.Value.Warning.Description}' : {foundWarning.Value.Count} instances found.",
                                    true);

                                try
                                {
                                    revitWarningsManager?.SetWarningEncountered(foundWarning.Value.Warning, foundWarning.Value.Count);
                                }
                                catch (Exception ex)
                                {
                                    log($"Failed to set warnings encountered value to {foundWarning.Value.Count} for warning: {foundWarning.Value.Warning}. Details: {ex.Message}. Continue to process warnings.",
                                        false);
                                }
                            }

                            log("  => Sending " + warnings.Count + " warnings to Clarity.",true);
                        }
                        // track 'good', 'bad', and 'ugly'
                        metrics["# of Warnings"] = warnings.Count;

                        // yes?  only do this locally...
                        if (_currentTask.Environment != Task.EnvironmentType.Cloud)
                        {
                            metrics["# of High Warnings"] = highCount;
                            metrics["# of Medium Warnings"] = mediumCount;
                            metrics["# of Low Warnings"] = lowCount;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log("Error collecting Revit Warning Metrics: " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace,false);
                _issueTypes.Add("Revit Warnings");
            }
        }

        //called from the WarningsManager...
        private void logToJournal(string s)
        {
            log(s,false);
        }
        
        private ModelPath convertUserVisiblePathToModelPath(string filename)
        {
            if (_currentTask.TargetType == "SKYSCRAPER")
            {
                return ModelPathUtils.ConvertUserVisiblePathToModelPath(_currentTask.OriginalPath);
            }
            
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(filename);
        }

        public List<string> GetAllDocumentLinks(Autodesk.Revit.DB.Document doc)
        {
            List<string> m_list = new List<string>();
            try
            {
                //imports
                foreach (ImportInstance importInstance in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Where(x => x.IsLinked))
                {
                    string link_path = GetLinkPath(importInstance);
                    if (!String.IsNullOrEmpty(link_path))
                    {
                        m_list.Add(link_path);
                    }
                }
            }
            catch (Exception e)
            {
                log("Unable to get import instance full paths: " + e.Message,false);
            }
                
            try
            {
                //image links
                foreach (ImageType image in new FilteredElementCollector(doc).OfClass(typeof(ImageType)).Cast<ImageType>())
                {
                    string link_path = image.Path;
                    if (!String.IsNullOrEmpty(link_path))
                    {
                        m_list.Add(link_path);
                    }
                }
            }
            catch (Exception e)
            {
                log("Unable to get image links full paths: " + e.Message,false);
            }

            try
            {
                //pdf links
                foreach (ImportInstance importInstance in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Where(x => x.IsLinked && x.Category?.Name == "PDF Links"))
                {
                    string link_path = GetLinkPath(importInstance);
                    if (!String.IsNullOrEmpty(link_path))
                    {
                        m_list.Add(link_path);
                    }
                }
            }
            catch (Exception e)
            {
                log("Unable to get pdf links full paths: " + e.Message,false);
            }

            try
            {
                //revit links
                foreach (RevitLinkInstance instance in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    RevitLinkType element = doc.GetElement(instance.GetTypeId()) as RevitLinkType;
                    if (element is not null)
                    {
                        ModelPath modelPath = element.GetExternalFileReference()?.GetAbsolutePath();
                        m_list.Add(modelPath == null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));
                    }
                }
            }
            catch (Exception e)
            {
                log("Unable to get Revit links full paths: " + e.Message,false);
            }

            return m_list;
        }

        private string GetLinkPath(ImportInstance link) {
            try
            {
                if (link.Document.GetElement(link.GetTypeId()) is ElementType eType) {
                    if (eType.GetExternalFileReference() is ExternalFileReference eRef) {
                        ModelPath mPath = eRef.GetAbsolutePath();
                        if (mPath == null)
                            return "";
                        string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(mPath);
                        return path ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private void collectLinkMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Link Metrics",true);

                // See https://thebuildingcoder.typepad.com/blog/2018/09/attached-path-and-stopping-links.html
                List<string> allLinks = GetAllDocumentLinks(_doc);

                //the external file references
                ICollection<ElementId> externalReferences = ExternalFileUtils.GetAllExternalFileReferences(_doc);

                // gets all the Ids of all the link instances. We need to also get the IDs of the link types to this function's
                // ISet<ElementId> returned to get the total number of links...
                ISet<ElementId> allResourceReferences = ExternalResourceUtils.GetAllExternalResourceReferences(_doc);

                int numLinks = 0;
                int cadLinks = 0;
                int revitLinks = 0;
                foreach (ElementId eid in externalReferences)
                {
                    ExternalFileReference extFileRef = ExternalFileUtils.GetExternalFileReference(_doc, eid);
                    if (extFileRef != null)
                    {
                        if (extFileRef.ExternalFileReferenceType == ExternalFileReferenceType.CADLink)
                        {
                            cadLinks++;
                            numLinks++;
                        }

                        if (extFileRef.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                        {
                            revitLinks++;
                            numLinks++;
                        }
                    }
                }
                
                // go back and get the links that are not file links but LINK type's internal ID's
                foreach (ElementId resourceId in allResourceReferences)
                {
                    if (!externalReferences.Contains(resourceId))
                    {
                        var pelem = _doc.GetElement(resourceId);
                        if (pelem != null)
                        {
                            // get that pelement
                            log("NOTE: Element Resource Id " + resourceId + " is a " + pelem.GetType().Name + ": " +
                                pelem.Name, false);
                            if (pelem is RevitLinkType)
                            {
                                revitLinks++;
                                numLinks++;
                                continue;
                            }
                        }
                        else
                        {
                            log("NOTE: WEIRD: resource id " + resourceId + " is not an element?",false);
                        }
                    }
                }

                FilteredElementCollector impcoll = new FilteredElementCollector(_doc);

                var allImports = impcoll.OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();

                int numImports = 0;
                int cadImports = 0;
                int cadNonSharedImports = 0;
                int cadSharedImports = 0;
                
                foreach (ImportInstance imp in allImports.ToList())
                {
                    if (imp.IsLinked == false)
                    {
                        cadImports++;
                        numImports++;
                        numLinks++;
                    }

                    if (imp.Name.ToLower().Contains("not shared"))
                    {
                        cadNonSharedImports++;
                    }
                    else
                    {
                        cadSharedImports++;
                    }

                }

                // total links (this includes imports, cad and revit links)
                metrics["# of Links"] = numLinks;

                // total cad links
                metrics["# of CAD Links"] = cadLinks;
                
                // total revit links 
                metrics["# of Revit Links"] = revitLinks;

                // total imports
                metrics["# of Imports"] = numImports;

                // imports should be all cad imports?
                metrics["# of CAD Imports"] = cadImports;

                // count imports without a specified location path
                metrics["# of CAD Refs - Location Shared"] = cadSharedImports;
                
                // count imports with specified location path
                metrics["# of CAD Refs - Location Not Shared"] = cadNonSharedImports;

                // count the user location paths
                metrics["# of User Location Links"] = allLinks.Count
                    (x => IsPathAnInvalidUserPath(x));

            }
            catch (Exception e)
            {
                log("Error collecting link metrics: " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace, false);
                _issueTypes.Add("Link");
            }
        }

        private bool IsPathAnInvalidUserPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // 1. If the path doesn't start with C:\Users, then it's not invalid
            // 2. If it has "DC\ACCDocs" in it, then it's a (indirect?) link to a BIM360 file
            return (path.StartsWith("C:\\Users") && !path.Contains("DC\\ACCDocs"));
        }

        private string FindFilePath()
        {
            var filenameToLook = _currentTask.AbsoluteTarget;
            if (_currentTask.TargetType == "PROJECTWISE")
            {
                filenameToLook = _currentTask.OriginalPath;
            }

            if (_currentTask.Environment == Task.EnvironmentType.Cloud)
            {
                if (!File.Exists(filenameToLook) || filenameToLook.StartsWith("BIM360://"))
                {
                    filenameToLook = Directory
                        .GetFiles(Environment.CurrentDirectory, Path.GetFileName(filenameToLook),
                            SearchOption.AllDirectories)
                        .FirstOrDefault();
                    if (string.IsNullOrEmpty(filenameToLook) || !File.Exists(filenameToLook))
                    {
                        filenameToLook = _doc.PathName;
                        if (string.IsNullOrEmpty(filenameToLook) || !File.Exists(filenameToLook))
                        {
                            filenameToLook = Directory
                                .GetFiles(Environment.CurrentDirectory, Path.GetFileName(_doc.PathName),
                                    SearchOption.AllDirectories).FirstOrDefault();
                        }
                    }
                }
            }

            return filenameToLook;
        }

        private void collectMaterialMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Material Metrics",true);
                
                // to get the properties associated with a material, you need four classes...
                // * Material - the actual material
                // * AppearanceAsset - the physical look of a material (ID found on Material.AppearanceAssetId) - found in Material.AppearanceAsset property
                // * StructuralAsset - Material's physical properties (ID found on Material.StructuralAssetId) - found in Material.StructuralAsset property
                // * Thermal Asset - Material's thermal properties (ID found on Material.ThermalAssetId) - found in Material.ThermalAsset property
                //    - you need the assetId'  to get the right asset type. The id is stored in a nested property and can be converted
                //      into a built in type using the AssetPropertyUtils utility class.
                //        Asset.GetRenderAsset family of methods. These methods allow the retrieval of specific asset aspects like Autodesk appearance, render, generic, behavior, or thermal.
                //        https://adndevblog.typepad.com/aec/2021/06/integrate-revit-model-asset-data-to-physical-based-render-engines.html

                
                FilteredElementCollector collector = new FilteredElementCollector(_doc);
                collector.OfClass(typeof(Material));
                int numMaterials = collector.GetElementCount();
                
                metrics["# of Materials"] = numMaterials;
                

                // to get the unused...
                try
                {
                    int unusedMaterials = 0;
                    
                    unusedMaterials = _doc.GetUnusedElements(new HashSet<ElementId>
                    {
                        new ElementId(BuiltInCategory.OST_Materials)
                    }).Count;

                    metrics["# of Unused Materials"] = unusedMaterials;

                    // get out of here!
                    return;

                }
                catch (Exception ionclog)
                {
                    // this is internal documentation for anyone doing a search for
                    // related exception and it shows up in their logs. Hello There! :O)
                    log("Issue: Unable to fast find the unused materials: " + ionclog.Message, true);
                }

                log("Trying the hard way to get material usage...",true);

                // Alternate way of doing it, that took 6 hours the first time!!!!! 
                FilteredElementCollector collector2 = new FilteredElementCollector(_doc);
                
                collector2
                    .WhereElementIsNotElementType()
                    .WhereElementIsViewIndependent();

                IList<Element> instances = collector2.ToElements();

                HashSet<ElementId> materialIdsUsed = new HashSet<ElementId>();

                foreach (Element instance in instances)
                {
                    if (instance.Category != null && instance.Category.HasMaterialQuantities)
                    {
                        ICollection<ElementId> materialIds = instance.GetMaterialIds(true);
                        ICollection<ElementId> materialIds2 = instance.GetMaterialIds(false);
                        
                        foreach (ElementId materialId in materialIds)
                        {
                            materialIdsUsed.Add(materialId);
                        }

                        foreach (ElementId materialId in materialIds2)
                        {
                            materialIdsUsed.Add(materialId);
                        }
                    }
                }
                
                int upurgableMats = numMaterials - materialIdsUsed.Count;

                metrics["# of Unused Materials"] = upurgableMats;
            }
            catch (Exception e)
            {
                log("Error collecting material metrics: " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace, false);
                _issueTypes.Add("Material");
            }
        }

        private void collectStyleMetrics(Dictionary<string, float> metrics)
        {
            try
            {
                log("Collecting Style Metrics",true);
                
                /* Styles
                 *  1. Line styles (subcategories of model linecategory)
                 *  2. Line patterns (fill pattern element with pattern?) -- probably a bad name
                 *  3. Fill patterns (Filter is FillPatternElement, think that's how you get the fill patterns)
                 *      - FillPatternElement.Pattern
                 *  4. Dimension styles
                 * 
                 * Lines
                 *  1. ModelCurve - all the model lines
                 *  2. RoomSeparationLines - Count of Room Separation Lines
                 */

                // get all the line styles
                Category cat = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                if (cat != null)
                {
                    int c = 0;
                    foreach (Category ccc in cat.SubCategories)
                    {
                        c++;
                    }

                    // get and send...
                    metrics["# of Line Styles"] = c;
                }
                
                // Line patterns
                FilteredElementCollector collector1 = new FilteredElementCollector(_doc);
                metrics["# of Line Patterns"] = collector1.OfClass(typeof(LinePatternElement)).GetElementCount();

                // Fill Patterns
                FilteredElementCollector collector2 = new FilteredElementCollector(_doc);
                metrics["# of Fill Patterns"] = collector2.OfClass(typeof(FillPatternElement)).GetElementCount();
                
                // Dimension Styles
                FilteredElementCollector collector3 = new FilteredElementCollector(_doc);

                // horizontal dimensions are aligned...
                // okay, Dimension and DimensionType are the only addressable places...

                metrics["# of Dimension Styles"] = collector3.OfClass(typeof(DimensionType)).GetElementCount();

                // Model Lines
                FilteredElementCollector collector4 = new FilteredElementCollector(_doc);
                var modelCurves = collector4.OfClass(typeof(CurveElement)).ToElements().OfType<ModelCurve>();
                int mlcount = 0;
                // HashSet of curve line categories we need to check
                var categoryIds = new HashSet<int>
                {
                    (int) BuiltInCategory.OST_Lines,
                    -2000286,
                    -2000078,
                    -2000043,
                    -2000042,
                    -2000044
                };
                foreach (ModelCurve mc in modelCurves)
                {
                    // is it one of the stylish lines we're looking for in this function?
                    if (categoryIds.Contains(mc.Category.Id.ToInt32()))
                    {
                        mlcount++;
                    }
                }
                metrics["# of Model Lines"] = mlcount;
                
                // Room Sep lines
                FilteredElementCollector collector5 = new FilteredElementCollector(_doc);
                var roomSeps = collector5.OfCategory(BuiltInCategory.OST_RoomSeparationLines);
                metrics["# of Room Sep Lines"] = roomSeps.GetElementCount();
            }
            catch (Exception e)
            {
                log("Error collecting Style Metrics: " + e.GetType().Name + ": " + e.Message, true);
                log(e.StackTrace, false);
                _issueTypes.Add("Style");
            }
        }

        private IList<Family> getUsedFamilies(IList<FamilyInstance> allInstances)
        {
            Dictionary<ElementId, Family> usedFamilyMap = new Dictionary<ElementId, Family>();
            Dictionary<ElementId, FamilySymbol> allSymbols = new Dictionary<ElementId, FamilySymbol>();
            
            // first get a list of ALL family symbols (i.e. all families that are actually used in the model)
            FilteredElementCollector collector = new FilteredElementCollector(_doc);
            foreach (FamilySymbol sym in collector.OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList())
            {
                allSymbols[sym.Id] = sym;
            }

            // now go through the SMALLER list of family instances. Get the type id to look
            // up the family symbol (type) and then the family that this family symbol
            // is part of. Each Family Symbol will only have a single (parent) Family. Each
            // (parent) Family can have multiple Family Symbols by mutiple types
            foreach (FamilyInstance instance in allInstances)
            {
                // get the type of this family instance (not the official id, but the type id)...hopefully this will map to
                // the ids we stored in our family symbol object
                var typeid = instance.GetTypeId();
                var famSym = allSymbols[typeid];

                // get the parent of this type...it should be in our previously found 
                // entire list of prnet families
                var parentFamily = famSym.Family;

                // store the family in a hash so we get a list of the family with no duplicates
                if (!usedFamilyMap.ContainsKey(parentFamily.Id))
                {
                    usedFamilyMap.Add(parentFamily.Id, parentFamily);
                }
            }

            // convert from hash to info...
            return usedFamilyMap.Values.ToList();
        }


        private int getViewsNotOnSheets(IList<View> allViews)
        {
            
            // get all the sheets...with their dependent views
            var sheets = allViews.Where(v => v.ViewType == ViewType.DrawingSheet).Cast<ViewSheet>().ToList();
            var viewIds = new HashSet<ElementId>();
            
            //  A View can be on the sheet as more than one viewport 
            //  e.g. A Detail View for the whole house, and another
            //  viewport of a detail view of the primary office...we
            //  need to track these together...
            
            // go through all the sheets
            foreach (ViewSheet sheet in sheets)
            {
                // get all the Ids of all the views on this sheet
                var ids = sheet.GetAllPlacedViews();

                // yeah, combine the list...
                if (ids is {Count: > 0})
                {
                    foreach (ElementId id in ids)
                    {
                        viewIds.Add(id);
                    }
                }
            }
            
            // Schedules - GetDependentViewIds doesn't seem to do the trick - they also need to be checked for the 
            // presence on a sheet...

            // get them all
            FilteredElementCollector scheduleCollector = new FilteredElementCollector(_doc);

            scheduleCollector.OfClass(typeof(ScheduleSheetInstance));
            var schedules = scheduleCollector.ToElements().Cast<ScheduleSheetInstance>().ToList();
            // and then add the view ID for the view...to check for Titleblock schedules
            // and look for them on a sheet, and whatnot
            foreach (ScheduleSheetInstance inst in schedules.ToList())
            {
                viewIds.Add(inst.ScheduleId);
            }
            
            // go through all the views and count the ones that are on sheets
            int notOnSheets = 0;
            foreach (View v in allViews)
            {
                switch (v.ViewType)
                {
                    case ViewType.Schedule:
                        ViewSchedule sched = v as ViewSchedule;
                        // Titleblock schedules will always be on a sheet, but they're not often
                        // put on a sheet...
                        if (sched != null && sched.IsTitleblockRevisionSchedule)
                        {
                            continue;
                        }

                        break;
                    // skip these
                    case ViewType.Undefined:
                        continue;
                    case ViewType.DrawingSheet:
                    case ViewType.ProjectBrowser:
                        continue;
                    case ViewType.SystemBrowser:
                        continue;
                    case ViewType.Internal:
                        continue;
                }
                
                if (!viewIds.Contains(v.Id))
                {
                    var depIds = v.GetDependentViewIds();
                    if (depIds.Count > 0)
                    {
                        bool found = false;
                        foreach (ElementId id in depIds)
                        {
                            if(viewIds.Contains(id))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (found)
                        {
                            continue;
                        }
                        
                    }
                    notOnSheets++;
                }
            }
            
            return notOnSheets;
        }

        // special method needed to get the "Purge" elements...the API uses the dialog box from the user to decide on this.
        // weird, but since it want to use the standard that's set by the user, you can't (easily) specify what you want to
        // purge, so it looks at the setting already input by the user, tattles to the user about the purgable elements, and
        // waits for them to approve it...or at least I'm pretty sure that's how it works...hmm...
        private static ICollection<ElementId> callPurgeMethod(Document doc, string method)
        {
            MethodInfo dynMethod = doc.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            if (dynMethod == null)
            {
                throw new SystemException("There is no Purge Method: " + method);
            }
            return dynMethod.Invoke(doc, null) as ICollection<ElementId>;
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }
    }
}
