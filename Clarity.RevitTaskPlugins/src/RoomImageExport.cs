/*
 * Exports one JPEG per room, space or area for a document task, as 2D crops of chosen views, as 3D
 * isometric views, or both. Execute resolves the output folder, gathers the spatial elements with
 * getAllRooms and reads the task parameters with readConfiguration. It then runs export2DRooms
 * and/or export3DRooms according to the mode. Per-element model changes (hidden tags, crops,
 * created 3D views, phase changes) are made inside a transaction or transaction group that is
 * rolled back after the image is written, unless _createViews keeps a duplicated 2D view. 2D
 * images are renamed from a filename pattern and get the crop width written into their description
 * property. The fields carry the document, target folder and parsed settings between these calls,
 * so Initialize must run before Execute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using log4net;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using Clarity.SysUtils;
using System.Reflection;
using System.Printing;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Implements both host interfaces: the task-side members describe and match the
    /// 'RoomImageExport' task type, and IRevitPlugin's Initialize supplies the document that
    /// Execute requires.
    /// </summary>
    public class RoomImageExport : ITaskProcessor, IRevitPlugin
    {
        private Autodesk.Revit.DB.Document _doc;
        private UIDocument _uiDoc;
        private string _targetFolder;
        /// <summary>
        /// Isometric view used by makeOrUpdate3D for the current element; export3DRooms sets it
        /// back to null after each element, so every element gets a newly created view inside the
        /// rolled-back transaction group.
        /// </summary>
        private View3D _current3D;
        /// <summary>
        /// View template whose parameters are applied to each 3D view; it is looked up only when
        /// the mode is BOTH or 3D, and it is null when the '3D View Template' parameter is blank or
        /// names no template.
        /// </summary>
        private View _3dTemplateView;
        /// <summary>
        /// Not initialised here, so it starts as Both, the enum's first member, and stays Both when
        /// 'Image Type(s)' is missing or is none of BOTH, 2D, 3D.
        /// </summary>
        private exportModeEnum _mode;
        /// <summary>
        /// When true, each per-element duplicate of a 2D view is committed and kept; otherwise the
        /// per-element transaction is rolled back and the source view returns to its prior state.
        /// </summary>
        private bool _createViews;
        private bool _tightCrop;
        /// <summary>
        /// Replaced only when 'Pixel Size' parses as an integer.
        /// </summary>
        private int _pixelSize = 512;
        private string _3dTemplateViewName = "";
        private string _2dViewSet = "";
        /// <summary>
        /// Default pattern; readConfiguration overwrites it with the '2D Output Filename Pattern'
        /// value, which is null if that parameter is absent.
        /// </summary>
        private string _filenamePattern = "Room-[Mode]-[Id]";
        /// <summary>
        /// Buffer passed to the 2D reframe methods; reset to 2.0 whenever '2D Room Buffer' does not
        /// parse as a double.
        /// </summary>
        private double _2dBufferSize = 2.0;
        /// <summary>
        /// 'Room', 'Space' or 'Area' chooses the category and the tag type that is kept; any other
        /// value falls back to the rooms category in the collectors.
        /// </summary>
        private string _elemType = "Room";

        /// <summary>
        /// Set in Execute so that log(msg, true) can publish to this task's log.
        /// </summary>
        private Task _task;
        private string _elementFilter;

        private string _configXMLHeader = "Crop and export an image of each room visible in the given set of views.";

        public void GetPlugInOptions(PlugIn plugIn)
        {
            // Passes the capability name, the embedded configuration XML, the file scope, the
            // header text and the help link to the host's PlugIn description; the remaining
            // positional literals go to PlugIn.Set unchanged.
            plugIn.Set(GetCapabilities(),
                       GetConfiguration(),
                       GetSupportedScopes(),
                       _configXMLHeader,
                       GetHelpURL(),
                       true,
                       "",
                       null,
                       "",
                       "Print/Export",
                       "Room Image Export",
                       false,
                       "RVT");
        }

        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FDatasheet_tasks%2FRoom_Image_Export.htm";
        }
        public string[] GetCapabilities()
        {
            var capabilities = new string[] { "RoomImageExport" };
            return capabilities;
        }
        public string GetConfiguration()
        {
            try
            {
                // The configuration is an embedded resource. If it is missing, the stream is null,
                // the StreamReader constructor throws, and the catch below turns that into a null
                // configuration.
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Telsavia.RevitTaskPlugins.RoomImageExport-Config.xml");

                String xml = null;
                using (StreamReader reader = new StreamReader(stream))
                {
                    xml = reader.ReadToEnd();
                }

                return xml;
            }
            catch { return null; }
        }

        public string GetSupportedScopes() { return "File"; }

        public bool CanProcess(string taskType)
        {
            // Matches the task type name case-insensitively by upper-casing it, so
            // 'roomImageExport' is accepted too.
            if (taskType.ToUpper() == "ROOMIMAGEEXPORT") return true;
            return false;
        }
        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            return CanProcess(t.TypeName);
        }
        /// <summary>
        /// Runs the whole export for one task: resolve the folder, collect elements, read settings,
        /// export 2D then 3D, and report the files written during the run as outputs. Errors are
        /// mapped onto the task and return false: ClarityException keeps its own type and code,
        /// Revit application exceptions become Error, and anything else becomes SystemError. Only
        /// the uninitialised-document check throws out of the method.
        /// </summary>
        public bool Execute(Task t)
        {
            if (_doc == null)
                throw new Exception("The plugin has not been initialized with a document!");
            ResolveEventHandler handler = new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            try
            {
                // The resolve handler is attached only for the duration of this run and removed in
                // the finally block, so assemblies beside this plugin's DLL can be loaded while
                // exporting.
                AppDomain.CurrentDomain.AssemblyResolve += handler;

                _task = t;
                _uiDoc = new UIDocument(_doc);

                log("Initial Target Folder: " + _targetFolder);

                // Turns the initial artifact folder into the project-level folder; all images then
                // go into its '_RoomImages' subfolder.
                _targetFolder = determineProjectArtifactPath(_targetFolder, t);
                _targetFolder = Path.Combine(_targetFolder, "_RoomImages");
                // Element type and filter must be set before getAllRooms, which reads both fields.
                _elemType = TaskParameterUtilities.GetTaskParameterValue(t, "Element Type", "Room");
                _elementFilter = t.GetParameterValue("Parameter Filter", "");


                // Used at the end to pick up the files written during this run through
                // TaskUtilities.RetrieveFilesSince.
                var captureTime = DateTime.Now;

                log("Target Folder: " + _targetFolder);

                // getAllRooms returns null when the category has no elements at all, and an empty
                // list when every element is filtered out; both end the task as an error before
                // any view is touched.
                var rooms = getAllRooms();
                if (rooms == null || rooms.Count == 0)
                {
                    t.ErrorMessage = "There are no " + _elemType + "(s) to process?";
                    t.ErrorType = Task.TargetErrorType.Error;
                    return false;
                }

                // Settings are read only after the element check, so a document with no matching
                // elements never resolves the 3D template.
                readConfiguration(t);

                int view2DCount = 0;
                if (_mode == exportModeEnum.TwoD || _mode == exportModeEnum.Both)
                {
                    // The 2D pass finds its elements per view and ignores the rooms list; the 3D
                    // pass exports every element in the list.
                    view2DCount = export2DRooms(new RoomClippingUtils(_doc));
                }

                int view3DCount = 0;
                if (_mode == exportModeEnum.ThreeD || _mode == exportModeEnum.Both)
                {
                    view3DCount = export3DRooms(new RoomClippingUtils(_doc), rooms);
                }

                // Since && binds tighter than ||, the message is set when both passes exported
                // nothing or when the target folder was never created. In either case execution
                // continues to the return below without setting output files.
                if (view2DCount == 0 && view3DCount == 0 || !Directory.Exists(_targetFolder))
                {
                    t.ErrorMessage = "No Rooms were found on any views.  Please correct this and run the task again.";
                }
                else
                {
                    t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, captureTime);
                }
            }
            catch (ClarityException clarEx)
            {
                t.ErrorMessage = clarEx.Message;
                t.ErrorType = clarEx.ErrorType;
                t.ErrorNumber = (int)clarEx.ClarityErrorCode;
                log("Exception info: " + clarEx.Message, false);
                log("Stack: " + clarEx.StackTrace, false);
                return false;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException aex)
            {
                t.ErrorType = Task.TargetErrorType.Error;
                t.ErrorMessage = aex.Message;
                log("Exception info: " + aex.Message, false);
                log("Stack: " + aex.StackTrace, false);
                return false;
            }
            catch (Exception ex)
            {
                t.ErrorType = Task.TargetErrorType.SystemError;
                t.ErrorMessage = ex.Message;
                log("Exception info: " + ex.GetType().Name + ": " + ex.Message, false);
                if (ex.InnerException != null)
                {
                    log("==> Inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, false);
                }
                log("Stack: " + ex.StackTrace, false);
                return false;
            }
            finally
            {
                if (handler != null)
                {
                    AppDomain.CurrentDomain.AssemblyResolve -= handler;
                }
            }
            // Reached only when no exception was caught; the activity entry names the processed
            // file.
            t.CreateActivity = true;
            t.ActivityMessage = "Exported room images: " + Path.GetFileName(t.OriginalPath);
            return true;

        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string assemblyName = args.Name.Substring(0, args.Name.IndexOf(","));
            string assemblyPath = Path.Combine(folderPath, assemblyName + ".dll");

            if (File.Exists(assemblyPath))
            {
                Assembly assembly = Assembly.LoadFrom(assemblyPath);
                if (assembly != null)
                {
                    return assembly;
                }
            }

            // Return null if the assembly is not found
            return null;
        }

        /// <summary>
        /// Exports one 2D image for each qualifying element visible in each view of the configured
        /// 2D view set and returns how many exports were attempted. An element visible in several
        /// views is exported once per view under the same Room2D-&lt;id&gt;.jpg name and the same
        /// renamed target, so the later export replaces the earlier file.
        /// </summary>
        private int export2DRooms(RoomClippingUtils revit)
        {
            var views2D = new ViewSetFinder(_doc, _doc.Title, m => { log(m); }).GetSpecifiedViews(_2dViewSet, true).ToList();

            int returnCount = 0;

            foreach (var view in views2D)
            {
                // 2D is all the same thing - all rooms, can handle with 1 2D export
                var elements = new FilteredElementCollector(_doc, view.Id);
                var cat = BuiltInCategory.OST_Rooms;
                if (_elemType == "Space") cat = BuiltInCategory.OST_MEPSpaces;
                if (_elemType == "Area") cat = BuiltInCategory.OST_Areas;
                // Area > 0 drops elements that are unplaced or not enclosed, which report zero
                // area.
                var rooms = elements.OfCategory(cat).OfClass(typeof(SpatialElement)).Cast<SpatialElement>()
                                    .Where(r => (r.Area > 0)).ToList();

                // Optional parameter filter; the size of the reduction is published to the task
                // log.
                if (!string.IsNullOrEmpty(_elementFilter))
                {
                    var fr = new List<SpatialElement>();
                    foreach (var r in rooms)
                    {
                        if (RevitUtils.CheckElementParameterFilterString(r, _elementFilter))
                        {
                            fr.Add(r);
                        }
                    }
                    log($"Reduced {_elemType}s from {rooms.Count} to {fr.Count} by filtering.", true);
                    rooms = fr;
                }

                var x = _doc.GetElement(view.Id);

                log("Exporting " + rooms.Count + " " + _elemType + " images from view: " + view.ViewType + ": " + x.Name, true);
                int i = 0;
                // The test is strictly greater than the threshold. With 100 elements the first
                // progress line comes at i = 11 (11%). With fewer than 30 it waits until past
                // half-way; for example, 20 elements log first at i = 11 (55%).
                double percentLog = .1;

                // For rooms with very small count, make the first logging sooner
                if (rooms.Count < 30)
                    percentLog = 0.5;

                foreach (var rm in rooms)
                {
                    i++;
                    double incr = (1.0 * i) / rooms.Count;

                    // Time to log progress?
                    if (incr > percentLog)
                    {
                        // Each log raises the threshold by ten points, giving roughly one line per
                        // tenth of the elements.
                        percentLog += .1;
                        log("Progress: Exported " + i + " room images (" + incr.ToString("P1") + ")", true);
                    }

                    View myView = view;
                    // One transaction per element. Every change below, including any duplicated
                    // view, is rolled back after the export unless _createViews is true, so the
                    // next element starts from the unmodified source view.
                    Transaction trans = new Transaction(_doc, "Room Image Task");
                    trans.Start();
                    try
                    {
                    // Duplicates keep detailing and are named '<view>-<element id>'. When
                    // duplication is not allowed or not requested, the source view itself is
                    // modified inside the transaction.
                    if (_createViews && view.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
                    {
                        ElementId newViewId = view.Duplicate(ViewDuplicateOption.WithDetailing);
                        myView = (_doc.GetElement(newViewId) as View);
                        myView.Name = view.Name + "-" + rm.Id;
                    }

                    // Room tags hidden by IndyTag presence in room
                    var tagPrm = myView.get_Parameter(BuiltInParameter.VIS_GRAPHICS_ROOM_TAG);
                    if (tagPrm != null)
                        tagPrm.Set(1);

                    // Remove crop and associations (must not be a dependent view)
                    var prm = myView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                    // Clears the view's scope box, when one is assigned and the parameter is
                    // writable, so the crop region can be reframed.
                    if (prm != null && !prm.IsReadOnly && prm.AsElementId() != ElementId.InvalidElementId)
                    {
                        prm.Set(ElementId.InvalidElementId);
                    }

                    // Tags are hidden in the same transaction as the export, so the hiding is
                    // undone with the rollback.
                    hideUnwanted2D(myView, rm);

                    //Set image export options
                    var options = new Autodesk.Revit.DB.ImageExportOptions()
                    {
                        ExportRange = Autodesk.Revit.DB.ExportRange.SetOfViews,
                        FilePath = _targetFolder + "\\Room2D-" + rm.Id + ".jpg",
                        HLRandWFViewsFileType = ImageFileType.JPEGLossless,
                        ImageResolution = ImageResolution.DPI_300,
                        ShadowViewsFileType = ImageFileType.JPEGLossless,
                        PixelSize = _pixelSize,
                        ZoomType = ZoomFitType.FitToPage,
                        FitDirection = FitDirectionType.Horizontal
                    };

                    // The file path above must keep the 'Room2D-<id>' prefix because rename2DFile
                    // searches for it. This mode check is always true here, since Execute calls
                    // this method only in 2D or Both mode.
                    if (_mode == exportModeEnum.Both || _mode == exportModeEnum.TwoD)
                    {
                        returnCount++;

                        export2D(revit, rm, myView, options);
                    }
                    // Commit keeps the duplicate and every change made to it; rollback discards
                    // them.
                    if (_createViews)
                        trans.Commit(); // Keep the copied view for viewing?
                    else
                        trans.RollBack(); // Remove the copied view            
                    }
                    finally
                    {
                        // Dispose runs even when the export throws, before the exception reaches
                        // Execute.
                        trans.Dispose();
                    }
                }
            }

            return returnCount;

        }


        /// <summary>
        /// Derives the project-level artifact folder from the initial folder by trying four rules
        /// in order. If the folder ends with the task target (case-insensitive), the target is
        /// stripped: 'D:\Art\Central\Model.rvt' with target 'Central\Model.rvt' gives 'D:\Art\',
        /// and for REVITSERVER targets the first target segment is appended back, giving
        /// 'D:\Art\Central'. A folder ending in '_PROJECTARTIFACTS' is replaced by its parent. A
        /// path containing 'Projects\&lt;project&gt;' is cut right after that text. Otherwise the
        /// task's own project artifact path is used.
        /// </summary>
        private string determineProjectArtifactPath(string inputArtifactPath, Task t)
        {
            var outputArtifactPath = inputArtifactPath;

            if (inputArtifactPath.ToUpper().EndsWith(t.Target.ToUpper()))
            { // Is host Server
                outputArtifactPath = inputArtifactPath.Substring(0, inputArtifactPath.Length - t.Target.Length);
                if (t.TargetType == "REVITSERVER")
                {
                    string modelName = t.Target.Split('\\')[0];
                    outputArtifactPath = Path.Combine(outputArtifactPath, modelName);
                }

                return outputArtifactPath;
            }
            if (outputArtifactPath.ToUpper().EndsWith("_PROJECTARTIFACTS"))
            {
                DirectoryInfo info = new DirectoryInfo(outputArtifactPath);
                outputArtifactPath = info.Parent.FullName;
                return outputArtifactPath;
            }

            if (outputArtifactPath.Contains("Projects\\" + t.Project))
            {
                // Probably never happens anymore?  UNC path to project saves to main project.....
                string seek = "Projects\\" + t.Project;
                // Contains is case-sensitive but IndexOf is not, so sx is always found once this
                // branch is entered. For example, 'X:\Projects\Alpha\Sub' with project Alpha
                // becomes 'X:\Projects\Alpha'.
                int sx = outputArtifactPath.IndexOf(seek, StringComparison.OrdinalIgnoreCase);
                outputArtifactPath = sx >= 0 ? outputArtifactPath.Substring(0, sx + seek.Length) : outputArtifactPath;
                return outputArtifactPath;
            }
            outputArtifactPath = t.GetProjectArtifactPath();

            return outputArtifactPath;

        }

        /// <summary>
        /// Hides every tag of the listed categories visible in the view, except the current
        /// element's own tag of the matching type. With _elemType 'Room', only a RoomTag whose Room
        /// is rm survives; other room tags, space and area tags, and wall, floor or fixture tags
        /// are all hidden. For any other _elemType no tag is kept. A failure of HideElements is
        /// logged and not rethrown, so the image is still exported with those tags showing.
        /// </summary>
        private void hideUnwanted2D(View v, SpatialElement rm)
        {
            //Hide all unwanted elements in the designated 2D view

            var collector = new FilteredElementCollector(v.Document, v.Id);
            var catFilter = new List<ElementFilter> {
                new ElementCategoryFilter(BuiltInCategory.OST_MaterialTags),
                new ElementCategoryFilter(BuiltInCategory.OST_AreaTags),
                new ElementCategoryFilter(BuiltInCategory.OST_RoomTags),
                new ElementCategoryFilter(BuiltInCategory.OST_CeilingTags),
                new ElementCategoryFilter(BuiltInCategory.OST_GenericModelTags),
                new ElementCategoryFilter(BuiltInCategory.OST_WallTags),
                new ElementCategoryFilter(BuiltInCategory.OST_MEPSpaceTags),
                new ElementCategoryFilter(BuiltInCategory.OST_PlumbingFixtureTags),
                new ElementCategoryFilter(BuiltInCategory.OST_FloorTags)
            };
            catFilter.Add(new ElementCategoryFilter(BuiltInCategory.OST_StackedWallTags));
            collector.WherePasses(new LogicalOrFilter(catFilter));

            var unwantedElements = collector.ToElements();
            List<ElementId> hideElems = new List<ElementId>();
            foreach (var e in unwantedElements)
            {
                switch (_elemType)
                {
                    case "Room":
                        if (e is RoomTag)
                        {
                            RoomTag tag = e as RoomTag;
                            if (tag != null && tag.Room != null && tag.Room.Id == rm.Id) continue;
                        }
                        break;
                    case "Space":
                        if (e is SpaceTag)
                        {
                            SpaceTag tag = e as SpaceTag;
                            if (tag != null && tag.Space != null && tag.Space.Id == rm.Id) continue;
                        }
                        break;
                    case "Area":
                        if (e is AreaTag)
                        {
                            AreaTag tag = e as AreaTag;
                            if (tag != null && tag.Area != null && tag.Area.Id == rm.Id) continue;
                        }
                        break;
                }

                hideElems.Add(e.Id);
            }

            if (hideElems.Count == 0) return;
            try
            {
                v.HideElements(hideElems);
            }
            catch (Exception ex)
            {
                log("NOTE: trying to hide " + hideElems.Count + " elements in view, and an error occurred: " + ex.GetType().Name + ": " + ex.Message, true);
                // This usually means the elements are hosted in another view... (or locked?)
            }
        }

        /// <summary>
        /// Hides independent and generic tags that lie outside the element. Positions come from
        /// getElementPosition. A tag is hidden if any of its points falls outside the element's
        /// bounding box in this view, or if none of its points lies inside the outer polygon from
        /// RoomClippingUtils. Tags that cannot be hidden or have no position are left alone. Unlike
        /// in hideUnwanted2D, an error from HideElements is not caught here and propagates through
        /// export2D to Execute.
        /// </summary>
        private void hideTagsOutsideTheRoom(View v, SpatialElement rm)
        {
            var collector = new FilteredElementCollector(v.Document, v.Id);
            var filter = new List<ElementFilter>
            {
                new ElementClassFilter(typeof(IndependentTag)),
                new ElementCategoryFilter(BuiltInCategory.OST_GenericTags)
            };
            collector.WherePasses(new LogicalOrFilter(filter));

            // Determin Room Bounds
            var boundingBox = rm.get_BoundingBox(v);

            var tags = collector.ToElements();
            if (tags == null || tags.Count == 0) return;

            var tagsToHide = new List<ElementId>();
            var roomPolygon = RoomClippingUtils.GetRoomOuterPolygon(rm);

            foreach (var tag in tags)
            {
                if (!tag.CanBeHidden(v)) continue; // Already cannot see

                // Determine tag head and leader location(s?) - if they fall within the bounds,
                // then leave the element alone, otherwise hide it

                var pts = getElementPosition(tag);
                if (pts != null)
                {
                    bool found = false;
                    foreach (var pt in pts)
                    {
                        // A single point outside the box is enough to hide the tag, even if
                        // another leader end lies inside the room.
                        if (pt.X < boundingBox.Min.X || pt.X > boundingBox.Max.X ||
                            pt.Y < boundingBox.Min.Y || pt.Y > boundingBox.Max.Y ||
                            pt.Z < boundingBox.Min.Z || pt.Z > boundingBox.Max.Z)
                        {
                            tagsToHide.Add(tag.Id);
                            // If the room is not in the bounding box, then do not consider if it is in
                            // the polygon later...
                        }
                        else if (RoomClippingUtils.IsPointInsidePolygon(pt, roomPolygon))
                        {
                            found = true;
                        }
                    }
                    // When no point lies inside both the box and the polygon, the tag is treated
                    // as outside the element.
                    if (!found)
                    {
                        tagsToHide.Add(tag.Id);
                    }
                }
            }

            if (tagsToHide.Count == 0) return;
            v.HideElements(tagsToHide);  // Element not in room, but cannot hide this in view?  Throws up a revit error dialog??
        }


        /// <summary>
        /// Exports one isometric image per element in the list and returns the number attempted.
        /// Everything runs inside a transaction group that is rolled back at the end, so the
        /// created 3D views and their names, phase and template settings do not remain in the
        /// document.
        /// </summary>
        private int export3DRooms(RoomClippingUtils roomClippingUtils, IList<SpatialElement> rooms)
        {
            Autodesk.Revit.DB.TransactionGroup trGroup = new Autodesk.Revit.DB.TransactionGroup(_doc, "RoomImageExport");
            trGroup.Start();

            int returnCount = 0;
            try
            {

            foreach (SpatialElement rm in rooms)
            {
                //Set image export options
                var options = new Autodesk.Revit.DB.ImageExportOptions()
                {
                    ExportRange = Autodesk.Revit.DB.ExportRange.SetOfViews,
                    FilePath = _targetFolder + "\\Room3D-" + rm.Id + ".jpg",
                    HLRandWFViewsFileType = ImageFileType.JPEGLossless,
                    ImageResolution = ImageResolution.DPI_300,
                    ShadowViewsFileType = ImageFileType.JPEGLossless,
                    PixelSize = _pixelSize,
                    ZoomType = ZoomFitType.FitToPage,
                    FitDirection = FitDirectionType.Horizontal
                };

                //create isometric view of single room
                if (_mode == exportModeEnum.Both || _mode == exportModeEnum.ThreeD)
                {
                    returnCount++;
                    export3D(roomClippingUtils, rm, options);
                }
                // Resetting makes makeOrUpdate3D create a new isometric view for the next element
                // instead of reusing this one.
                _current3D = null;
            }

            trGroup.RollBack();
            }
            finally
            {
                trGroup.Dispose();
            }

            return returnCount;
        }

        /// <summary>
        /// Returns the points used to decide whether a tag is inside a room. For an IndependentTag
        /// the head position is the default. With a free-ended leader, the leader end of each
        /// tagged reference is used instead; with an attached leader, the tagged local element's
        /// location point or curve midpoint replaces the head. Other elements give their location
        /// point or curve midpoint, and null when they have neither.
        /// </summary>
        private List<XYZ> getElementPosition(Element e)
        {
            if (e is IndependentTag)
            {
                IndependentTag tag = e as IndependentTag;
                var headPos = tag.TagHeadPosition;
                if (tag.HasLeader)
                {
                    if (tag.LeaderEndCondition == LeaderEndCondition.Free)
                    {
                        // Leader is the only point to consider 
                        try
                        {
                            // If reading any leader end throws, or the tag has no references, the
                            // head position is returned instead.
                            List<XYZ> leadEnds = new List<XYZ>();
                            var refs = tag.GetTaggedReferences();
                            foreach (Reference r in refs)
                            {
                                leadEnds.Add(tag.GetLeaderEnd(r));
                            }
                            if (leadEnds.Count > 0) return leadEnds;
                        }
                        catch { } // Not available on materials
                    }
                    else if (hasLocalElementId(tag))
                    {
                        var localEle = getLocalElement(tag);

                        // Lead at end condition - consider elem location?
                        LocationPoint lp = localEle.Location as LocationPoint;
                        if (lp != null)
                        {
                            headPos = lp.Point;
                        }
                        else
                        {
                            LocationCurve lc = localEle.Location as LocationCurve;
                            if (lc != null)
                            {
                                var cP1 = lc.Curve.GetEndPoint(0);
                                var cP2 = lc.Curve.GetEndPoint(1);
                                // Midpoint of the curve's end points; for example, a wall from
                                // (0,0,0) to (10,4,0) yields (5,2,0).
                                headPos = new XYZ((cP1.X + cP2.X) / 2, (cP1.Y + cP2.Y) / 2, (cP1.Z + cP2.Z) / 2);
                            }
                        }
                    }
                }
                return new List<XYZ>() { headPos };
            }
            else
            {
                if (e.Location == null) return null;
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null)
                {
                    return new List<XYZ>() { lp.Point };
                }
                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null)
                {
                    var cP1 = lc.Curve.GetEndPoint(0);
                    var cP2 = lc.Curve.GetEndPoint(1);
                    // Same midpoint rule as for tagged curve elements above.
                    return new List<XYZ>() { new XYZ((cP1.X + cP2.X) / 2, (cP1.Y + cP2.Y) / 2, (cP1.Z + cP2.Z) / 2) };
                }
            }

            return null;
        }

        /// <summary>
        /// Parses task parameters into fields. 'Image Type(s)' is compared case-insensitively and
        /// also triggers the 3D template lookup for BOTH and 3D; an unrecognised value leaves _mode
        /// unchanged.
        /// </summary>
        private void readConfiguration(Task t)
        {
            var take = getTaskParameterValue(t, "Image Type(s)");
            if (take != null)
            {
                switch (take.ToUpper())
                {
                    case "BOTH": _mode = exportModeEnum.Both; _3dTemplateView = get3DTemplate(t, _doc); break;
                    case "2D": _mode = exportModeEnum.TwoD; break;
                    case "3D":
                        _mode = exportModeEnum.ThreeD;
                        _3dTemplateView = get3DTemplate(t, _doc);
                        break;
                }
            }

            int px = -1;
            // px is copied only when parsing succeeds, so '512px' or an empty value keeps the
            // current pixel size.
            if (Int32.TryParse(getTaskParameterValue(t, "Pixel Size"), out px))
            {
                _pixelSize = px;
            }
            _3dTemplateViewName = getTaskParameterValue(t, "3D View Template");

            var bufferSize = getTaskParameterValue(t, "2D Room Buffer");
            // TryParse writes 0 into _2dBufferSize on failure, so the explicit reset to 2.0 is
            // what restores the default; a missing parameter (null) also fails and is logged.
            if (!Double.TryParse(bufferSize, out _2dBufferSize))
            {
                log("NOTE: Buffer Size is not a proper number: " + bufferSize + " Falling back to 2.0");
                _2dBufferSize = 2.0;
            }

            _2dViewSet = getTaskParameterValue(t, "2D View Set");
            _filenamePattern = getTaskParameterValue(t, "2D Output Filename Pattern");

            // Only 'TIGHT', in any letter case, selects the tight crop; a missing or empty value
            // counts as 'Rectangle'.
            var cropStyle = getTaskParameterValue(t, "View Crop Style", "Rectangle");
            _tightCrop = (cropStyle.ToUpper() == "TIGHT");

        }


        /// <summary>
        /// Must be called before Execute. It supplies the document and the initial artifact folder,
        /// which Execute later rewrites into the images folder.
        /// </summary>
        public void Initialize(Autodesk.Revit.DB.Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _targetFolder = artifactFolder;
        }

        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        /// <summary>
        /// True only when the first tagged local id is positive; any further ids are not checked.
        /// </summary>
        private bool hasLocalElementId(IndependentTag tag)
        {
            var localIds = tag.GetTaggedLocalElementIds();
            if (localIds == null) return false;

            if (localIds.Count == 0) return false;

            if (localIds.First().AsLong() > 0) return true;

            return false;
        }

        /// <summary>
        /// Reframes the view around the element, hides tags outside it, exports the image, renames
        /// it and stores the crop width. The crop and the hiding run in a subtransaction that is
        /// committed and regenerated before ExportImage, so the image reflects them; the caller's
        /// transaction still rolls them back afterwards. The width w comes from whichever reframe
        /// method the crop style selects, and the tight variant receives the view cast to ViewPlan.
        /// </summary>
        private void export2D(RoomClippingUtils roomClippingUtils, SpatialElement rm, View targetView,
                                ImageExportOptions options)
        {
            // Crop box
            SubTransaction subTrans = new SubTransaction(_doc);
            subTrans.Start();
            double w = 1.0;
            if (_tightCrop)
            {
                w = roomClippingUtils.ReframeRoomView2DTight(targetView as ViewPlan, rm, _2dBufferSize);
            }
            else
            {
                w = roomClippingUtils.ReframeRoomView2D(targetView, rm, _2dBufferSize);
            }

            // Loop to gather room tags outside of the room and hide them
            hideTagsOutsideTheRoom(targetView, rm);

            var list = new List<ElementId>() { targetView.Id };
            options.SetViewsAndSheets(list);

            subTrans.Commit();
            _doc.Regenerate();

            System.Threading.Thread.Sleep(100);
            // The folder is created here, so it exists only if at least one export was reached,
            // which Execute checks afterwards.
            if (!Directory.Exists(_targetFolder))
            {
                Directory.CreateDirectory(_targetFolder);
            }
            _doc.ExportImage(options);

            // rename2DFile returns an empty string when it could not rename, and addWidthToFile
            // then only logs that the file is missing.
            var finalFile = rename2DFile(_targetFolder, rm, _filenamePattern);

            // Add meta data about room size...
            addWidthToFile(finalFile, w);
        }

        /// <summary>
        /// Writes the crop width into the image's description property. Image.FromFile keeps the
        /// file locked until disposed. So the image is copied to a Bitmap inside the using block,
        /// the original is deleted after disposal, the copy is saved as '&lt;name&gt;-meta.jpg',
        /// and it is then moved back to the original name. Errors are logged and not rethrown.
        /// </summary>
        private void addWidthToFile(string finalFile, double width)
        {
            if (File.Exists(finalFile))
            {
                log("Adding the width " + width + " to the image properties...");
                try
                {
                    Image saveImage = null;
                    using (var image1 = Image.FromFile(finalFile))
                    {
                        var ai = image1.PropertyItems;
                        // Test adding new property
                        saveImage = new Bitmap(image1);
                        PropertyItem pi = createPropertyItem();

                        // The value is ASCII text with a trailing NUL, and type 2 marks the
                        // property as ASCII. For example, a width of 12.5 becomes the bytes of
                        // '12.5' plus 0, five in all, under a culture with '.' decimals.
                        Byte[] wdth = Encoding.ASCII.GetBytes(width.ToString() + "\0");
                        pi.Type = 2;
                        pi.Id = 0x010E; // Description Property Item
                        pi.Len = wdth.Length;
                        pi.Value = wdth;
                        saveImage.SetPropertyItem(pi);
                    }


                    // Cannot Overwrite source, so rename, write then rename again.
                    File.Delete(finalFile);
                    var outFile = Path.Combine(Path.GetDirectoryName(finalFile), Path.GetFileNameWithoutExtension(finalFile) + "-meta.jpg");
                    saveImage.Save(outFile);
                    File.Move(outFile, finalFile);

                    saveImage.Dispose();
                    log("Done adding Image Properties");
                }
                catch (Exception e)
                {
                    log("Encountere Exception attempting to set image properties...");
                    log("Exception: " + e.GetType().Name + ": " + e.Message);
                    log("Trace: " + e.StackTrace);
                }
            }
            else
            {
                log("Filename: " + finalFile + " does not exist?");
            }
        }

        /// <summary>
        /// PropertyItem has no public constructor, so its parameterless instance constructor is
        /// found by reflection and invoked to obtain an empty item.
        /// </summary>
        private PropertyItem createPropertyItem()
        {
            Type t = typeof(PropertyItem);
            var cons = t.GetConstructor(System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.Instance |
                                        System.Reflection.BindingFlags.Public,
                                        null, new Type[] { }, null);
            return (PropertyItem)cons.Invoke(null);
        }

        /// <summary>
        /// Finds the file exported for this element and renames it to the pattern name, trying up
        /// to 3 times 500 ms apart. The mask 'Room2D-&lt;id&gt;*.jpg' matches the requested export
        /// name plus any suffix. Several matches stop immediately without renaming; no match, or a
        /// failed move, uses up a retry. Returns the new full path, or an empty string when no
        /// rename happened.
        /// </summary>
        private string rename2DFile(string targetFolder, SpatialElement rm, string newNamePattern)
        {
            int retries = 3; //we'll try 3 times
            int delay = 500; //milliseconds

            var dirInfo = new DirectoryInfo(targetFolder);
            bool filesFound = false;
            bool fileRenamed = false;
            
            string renamed = string.Empty;

            var findMask = "Room2D-" + rm.Id + "*.jpg";

            while (retries > 0)
            {
                var matchedFiles = dirInfo.GetFiles(findMask);

                if (matchedFiles != null && matchedFiles.Length > 0)
                {
                    filesFound = true;
                    if (matchedFiles.Length > 1)
                    {
                        log("PROBLEM: Looking for created image: " + findMask + " in folder: " + targetFolder + " Found " + matchedFiles.Length + "! Skipping");
                        break; // Exit the loop
                    }
                    else
                    {
                        var renameFile = string.Empty;
                        try
                        {
                            renameFile = getNewName(rm, newNamePattern);
                            
                            renameFile = Path.Combine(targetFolder, renameFile);
                            // An existing file with the target name is deleted first because
                            // File.Move does not overwrite.
                            if (File.Exists(renameFile))
                            {
                                // Have to remove the old copy?
                                File.Delete(renameFile);
                            }
                            File.Move(matchedFiles[0].FullName, renameFile);
                            renamed = renameFile;
                            
                            fileRenamed = true;
                            // Success
                            break; // Exit the loop
                        }
                        catch (Exception e)
                        {
                            log("Unable to rename file to " + renameFile + " Exception: " + e.GetType().Name + ": " + e.Message);
                            // We're CopyingFile, retry.
                        }
                    }
                }

                // Wait for the next retry
                retries--;

                // If we got here either the file was null or not available
                log("Waiting and trying again...");

                System.Threading.Thread.Sleep(delay);
            }
            if (!filesFound)
            {
                log("Was unable to find the target file! " + findMask);
            }
            if (!fileRenamed)
            {
                log("Was unable to rename the target file!");
            }
            return renamed;
        }

        /// <summary>
        /// Builds the output file name. '.jpg' is appended when missing, [Id] and [Guid] become the
        /// element id and unique id, and each token name returned by TaskUtilities.FindTokens is
        /// replaced from the element parameter of that name. With the default 'Room-[Mode]-[Id]'
        /// and id 4521, the name is 'Room-[Mode]-4521.jpg' before the token loop. A token with no
        /// matching parameter is logged and left in the name. The result then goes through
        /// TaskUtilities.CleanFileName.
        /// </summary>
        private string getNewName(SpatialElement rm, string newNamePattern)
        {
            if (!newNamePattern.ToUpper().EndsWith(".JPG")) newNamePattern += ".jpg";
            string outName = newNamePattern;
             
            outName = TextReplace.ReplaceKeyword(outName, "[Id]", rm.Id.ToString());
            outName = TextReplace.ReplaceKeyword(outName, "[Guid]", rm.UniqueId);

            if (outName.Contains("["))
            {
                var ss = TaskUtilities.FindTokens(outName);
                foreach (var s in ss)
                {
                    // When several parameters share the name, the first one returned is used.
                    var p = rm.GetParameters(s).FirstOrDefault();
                    if (p == null)
                    {
                        // Caused by name, special handling like id and uniqueid?
                        log("File Naming parameter is requesting token " + s + " which does not exist as a parameter???");
                        continue;
                    }

                    switch (p.StorageType)
                    {
                        case StorageType.Integer:
                            outName = TextReplace.ReplaceKeyword(outName, "[" + s + "]", p.AsInteger().ToString());
                            break;
                        case StorageType.Double:
                            // Doubles are written as the raw internal value with default ToString
                            // formatting, not as a display string with units.
                            outName = TextReplace.ReplaceKeyword(outName, "[" + s + "]", p.AsDouble().ToString());
                            break;
                        case StorageType.ElementId:
                            var pid = p.AsElementId();
                            // An element id is replaced by the referenced element's name. A
                            // non-positive id leaves the token in place, and so does an id whose
                            // element cannot be found, through continue to the next token.
                            if (pid.AsLong() > 0)
                            {
                                Element linked = rm.Document.GetElement(pid);
                                if (linked == null)
                                    continue;
                                var extra = linked.Name;
                                outName = TextReplace.ReplaceKeyword(outName, "[" + s + "]", extra ?? "");
                            }
                            break;
                        default:
                            outName = TextReplace.ReplaceKeyword(outName, "[" + s + "]", p.AsString() ?? "");
                            break;
                    }
                }
            }

            // Final cleaning...
            outName = TaskUtilities.CleanFileName(outName);

            return outName;
        }

        #region Private Methods
        /// <summary>
        /// Journal-only variant; the overload below can also publish to the task log.
        /// </summary>
        private void log(string msg)
        {
            // Called before setup, so this could be null
            if (_doc != null)
                _doc.Application.WriteJournalComment("==>Clarity:RoomImage:" + msg, false);
        }

        // Added during Task integration
        private void log(string msg, bool publish)
        {
            // Called before setup, so this could be null
            if (_doc != null)
                _doc.Application.WriteJournalComment("==>Clarity:RoomImage:" + msg, false);

            // Publishing also needs _task, which Execute sets, so messages logged before Execute
            // reach only the journal.
            if (_task != null && publish)
                _task.AddToLog(msg, true);
        }


        /// <summary>
        /// Returns the element of the first tagged local id, or null when the tag has none.
        /// getElementPosition calls it only after hasLocalElementId has confirmed a positive first
        /// id.
        /// </summary>
        private Autodesk.Revit.DB.Element getLocalElement(IndependentTag tag)
        {
            var localIds = tag.GetTaggedLocalElementIds();
            if (localIds == null) return null;

            if (localIds.Count == 0) return null;

            return tag.Document.GetElement(localIds.First());
        }

        /// <summary>
        /// Gets the element's 3D view, crops it to the element in a subtransaction, regenerates,
        /// refreshes the active view and shows the element, then exports. The enclosing transaction
        /// is rolled back afterwards, so the crop does not persist, and the view itself is
        /// discarded when export3DRooms rolls back its group.
        /// </summary>
        private void export3D(RoomClippingUtils roomClippingUtils, SpatialElement rm, ImageExportOptions options)
        {
            View3D roomview = makeOrUpdate3D(roomClippingUtils, rm);

            // makeOrUpdate3D has already committed its own transaction, so the document is not
            // modifiable at this point and a new transaction is needed for the reframe.
            Transaction trans = new Transaction(_doc, "RoomViewImageUpdate");
            trans.Start();
            try
            {
            SubTransaction subTrans = new SubTransaction(_doc);
            subTrans.Start();

            //ReframeRoomView crop the bounding box of the 3d room view
            roomClippingUtils.ReframeRoomView3D(roomview, rm);

            var list = new List<ElementId>() { roomview.Id };
            options.SetViewsAndSheets(list);

            subTrans.Commit();
            _doc.Regenerate();

            System.Threading.Thread.Sleep(1000);

            _uiDoc.RefreshActiveView();
            _uiDoc.ShowElements(rm);
            System.Threading.Thread.Sleep(500);

            // Now that everything is aligned, export!
            if (!Directory.Exists(_targetFolder))
            {
                Directory.CreateDirectory(_targetFolder);
            }
            _doc.ExportImage(options);

            trans.RollBack();
            }
            finally
            {
                trans.Dispose();
            }
        }

        /// <summary>
        /// Collects every element of the chosen category in the whole document, keeping those with
        /// a location, a positive area and, if a filter is set, a passing parameter filter. Returns
        /// null when the category is empty but an empty list when all elements are filtered out;
        /// Execute treats both as nothing to process.
        /// </summary>
        private IList<SpatialElement> getAllRooms()
        {
            var collector = new FilteredElementCollector(_doc);
            var cat = BuiltInCategory.OST_Rooms;
            if (_elemType == "Space") cat = BuiltInCategory.OST_MEPSpaces;
            if (_elemType == "Area") cat = BuiltInCategory.OST_Areas;
            collector.OfCategory(cat).OfClass(typeof(SpatialElement));
            var rooms = collector.ToElements();
            if (rooms == null || rooms.Count == 0)
            {
                return null;
            }

            var roomProcess = rooms.Cast<SpatialElement>().ToList();
            var rmSet = new List<SpatialElement>();
            foreach (SpatialElement rm in roomProcess)
            {
                if (rm.Location != null && rm.Area > 0)
                {
                    if (string.IsNullOrEmpty(_elementFilter) || RevitUtils.CheckElementParameterFilterString(rm, _elementFilter))
                        rmSet.Add(rm);
                }
            }

            return rmSet;
        }

        /// <summary>
        /// Same category mapping as the collectors above: 'Area' and 'Space' pick their categories,
        /// and anything else picks rooms.
        /// </summary>
        private BuiltInCategory getCategory()
        {
            var cat = BuiltInCategory.OST_Rooms;
            if (_elemType == "Area") cat = BuiltInCategory.OST_Areas;
            if (_elemType == "Space") cat = BuiltInCategory.OST_MEPSpaces;
            return cat;
        }

        /// <summary>
        /// Returns the first view whose collector for the element category contains the room's id,
        /// and views[0] when none does; an empty list makes views[0] throw.
        /// </summary>
        private View figureOutMultipleViews(List<View> views, Room rm)
        {
            var cat = getCategory();

            foreach (var v in views)
            {
                var elements = new FilteredElementCollector(_doc, v.Id);
                elements.OfCategory(cat);
                var vOnly = elements.ToElementIds();
                if (vOnly.Contains(rm.Id))
                {
                    return v;
                }
            }

            return views[0];
        }

        // Create a 3D view oriented in the direction of the room.
        private View3D makeOrUpdate3D(RoomClippingUtils roomClippingUtils, SpatialElement rm)
        {
            // Opens its own transaction only when the document is not already modifiable, and
            // commits it at the end, so the method works both inside and outside a caller's
            // transaction.
            Transaction t = null;
            bool transax = false;
            if (!_doc.IsModifiable)
            {
                t = new Autodesk.Revit.DB.Transaction(_doc, "Make Room");
                t.Start();
                transax = true;
            }

            // Only the first time there's a room do we need to make an ISO view either...
            if (_current3D == null)
            {
                RevitUtils rutil = new RevitUtils(_doc);
                // In testing, calling LookupViewFamilyTemplate outside of a transaction caused issues...
                _current3D = View3D.CreateIsometric(_doc, rutil.LookupViewFamilyTemplate(ViewFamily.ThreeDimensional));
                // The camera looks along (-1,-1,-1) normalised, about (-0.577,-0.577,-0.577). The
                // eye sits 50 internal units back along the opposite direction, about 28.9 units
                // higher and on the +X +Y side of the element's location point.
                var direction = new XYZ(-1, -1, -1).Normalize();
                var eyePosition = (rm.Location as LocationPoint).Point.Add(direction.Negate().Multiply(50));
                // (d × Z) × d works out to (-1,-1,2)/√6, about (-0.408,-0.408,0.816), which is
                // perpendicular to the view direction and points upward.
                var upDirection = direction.CrossProduct(XYZ.BasisZ).CrossProduct(direction).Normalize();
                _current3D.SetOrientation(new ViewOrientation3D(eyePosition, upDirection, direction));

                _doc.Regenerate();
            }

            if (_elemType != "Area")
            {
                // Not Location of Room in 3D, but which room this 3D view should target
                // Force parameter match...
                var pv = _current3D.get_Parameter(BuiltInParameter.VIEW_PHASE);
                var pr = rm.get_Parameter(BuiltInParameter.ROOM_PHASE);
                if (pv.AsElementId() != pr.AsElementId())
                {
                    pv.Set(pr.AsElementId());
                }
            }

            // Named per element; the name disappears with the group rollback together with the
            // view.
            _current3D.Name = "View3D-" + rm.Id;

            // Copies the template's parameters onto the view rather than assigning the template to
            // it.
            if (_3dTemplateView != null)
            {
                // Apply
                _current3D.ApplyViewTemplateParameters(_3dTemplateView);
            }

            if (transax)
            {
                t.Commit();
            }

            return _current3D;
        }

        /// <summary>
        /// Searches all views for a template whose name matches the '3D View Template' parameter
        /// case-insensitively and returns the first match. A blank parameter or no match gives
        /// null, and the 3D views then keep their own settings.
        /// </summary>
        private Autodesk.Revit.DB.View get3DTemplate(Task t, Document doc)
        {
            var templateName = getTaskParameterValue(t, "3D View Template");

            if (string.IsNullOrEmpty(templateName)) return null;

            var viewCollector = new FilteredElementCollector(doc);
            viewCollector.OfClass(typeof(Autodesk.Revit.DB.View));
            var viewTemplateList = viewCollector.Cast<Autodesk.Revit.DB.View>().ToList();
            foreach (var viewtemp in viewTemplateList)
            {
                if (!viewtemp.IsTemplate) continue;

                if (viewtemp.Name.ToUpper() == templateName.ToUpper()) return viewtemp;
            }
            return null;
        }

        /// <summary>
        /// Returns the value of the first task parameter whose name matches exactly
        /// (case-sensitive), or null when there is none; the value itself may be empty.
        /// </summary>
        private string getTaskParameterValue(Task t, string paramName)
        {
            var tp = t.TaskParameters
                      .Where(p => p.Name == paramName)
                      .FirstOrDefault();

            if (tp == null)
                return null;

            return tp.Value;
        }

        /// <summary>
        /// Like the overload above, but a missing parameter and an empty value both yield
        /// defaultValue.
        /// </summary>
        private string getTaskParameterValue(Task t, string paramName, string defaultValue)
        {
            var tp = t.TaskParameters
                          .Where(p => p.Name == paramName)
                          .FirstOrDefault();

            if (tp == null)
                return defaultValue;

            var vv = tp.Value;
            if (string.IsNullOrEmpty(vv))
                vv = defaultValue;

            return vv;
        }

        #endregion
        /// <summary>
        /// Both is the first member and therefore the default value of _mode.
        /// </summary>
        private enum exportModeEnum
        {
            Both,
            ThreeD,
            TwoD
        }
    }
}
