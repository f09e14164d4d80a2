/*
 * Exports images of Revit views for a task. Initialize stores the open document and points output
 * at an Images subfolder of the artifact folder, and it must run before Execute. Execute builds
 * ImageExportOptions from task parameters and picks the views: all sheets by default, or all
 * views, all 3D views, or a named set. It exports them either together in one call or one view at
 * a time. In the per-view mode each image is first written under a temporary prefix holding the
 * view id, then renamed to a name that parseName builds from a pattern. Execute then reports
 * output files, an activity message and a thumbnail on the task, and rolls back the transaction it
 * opened.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Telsavia.PluginAPI;
using Telsavia.RevitPluginAPI;
using Clarity.RevitTaskUtils;
using Clarity.TaskPlugInUtility;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clarity.SysUtils;
using System.Reflection;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Telsavia.RevitTaskPlugins
{
    public class ImageExport : ITaskProcessor, IRevitPlugin
    {
        private Document _doc; // the new doc (either not saved or in the Images Folder)
        /// <summary>
        /// Set by Initialize to the Images folder under the artifact folder; every export, rename
        /// and thumbnail lookup works in this one folder.
        /// </summary>
        private string _targetFolder;
        /// <summary>
        /// Filled by Execute from the task's original path and passed on to the pattern parser for
        /// any leftover bracket keywords.
        /// </summary>
        private string _originalTitle; // the original name of the file

        #region PlugIn Methods
        /// <summary>
        /// Registers the plugin with its capability, the embedded configuration XML, the File
        /// scope, the help page and the Print/Export grouping for RVT files.
        /// </summary>
        public void GetPlugInOptions(PlugIn plugIn)
        {
            plugIn.Set(
                this.GetCapabilities(),
                this.GetConfiguration(),
                this.GetSupportedScopes(),
                "Extract Images from Revit views",
                this.GetHelpURL(), true, "", null, "",
                "Print/Export",
                "Revit Image Export",
                false, "RVT");
        }
        public string GetHelpURL()
        {
            return "index.htm#t=Admin_%26_Coordinators_Guide%2FTask_Automation%2FAvailable_Tasks%2FDatasheet_tasks%2FRevit_Image_Export.htm";
        }

        public string[] GetCapabilities() { return new string[] { "RevitImageExport" }; }

        public string GetSupportedScopes() { return "File"; }

        /// <summary>
        /// Returns the text of the embedded ImageExport-Config.xml resource. Any failure, such as a
        /// missing resource leaving the stream null, yields null rather than an exception.
        /// </summary>
        public string GetConfiguration()
        {
            try
            {
                var assem = Assembly.GetExecutingAssembly();
                var stream = assem.GetManifestResourceStream("Telsavia.RevitTaskPlugins.ImageExport-Config.xml");
                string ret = null;
                using (var sr = new StreamReader(stream)) { ret = sr.ReadToEnd(); }
                return ret;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region ITaskProcessor Members

        /// <summary>
        /// Compares after uppercasing, so RevitImageExport and REVITIMAGEEXPORT both match;
        /// taskType must not be null.
        /// </summary>
        public bool CanProcess(string taskType)
        {
            if (taskType.ToUpper() == "REVITIMAGEEXPORT") return true;
            return false;
        }

        public bool CanProcessTask(Task t, PluginExtraData pluginExtraData)
        {
            // The demo-mode variable only adds a log line; it does not change whether the task is
            // accepted.
            string runMode = Environment.GetEnvironmentVariable("REVITDEMOMODE", EnvironmentVariableTarget.Process);
            if (!String.IsNullOrEmpty(runMode) && runMode == "1")
                t.AddToLog("We are running in demo mode!", false);

            return CanProcess(t.TypeName);
        }

        public bool Execute(Task t)
        {
            // Initialize must have run first; without the document nothing can be collected,
            // exported or logged.
            if (_doc == null)
                throw new Exception("The plugin has not been initialized with a document!");

            Transaction trans = null;
            int errorCount = 0;
            try
            {
                // The export runs inside this transaction, and the finally block always rolls it
                // back, so nothing done to the model during the export is kept.
                trans = new Transaction(_doc, "Revit Image Task");
                trans.Start();

                _originalTitle = Path.GetFileName(t.OriginalPath);

                // get the image options from the config
                ImageExportOptions options = getOptionsFromConfig(t);
                // When these parameters are absent, Export Individually defaults to false and the
                // name pattern to [ViewName].
                bool exportSeparate = TaskParameterUtilities.GetTaskParameterBool(t, "Export Individually", false);
                string ifnPattern = TaskParameterUtilities.GetTaskParameterValue(t, "Individual Filename Pattern", "[ViewName]");


                ViewSet viewsToExport = getViewsToPrint(t);
                // No matching printable views is recorded as a task note, but the method still
                // returns true, so the run is not treated as a failure.
                if (viewsToExport == null)
                {
                    t.ErrorMessage = "NOTE: No printable views matched the request";
                    t.ErrorType = Task.TargetErrorType.TaskError;
                    return true;
                }
                _doc.Application.WriteJournalComment("Exporting " + viewsToExport.Size + " views...", false);
                t.AddToLog("Exporting " + viewsToExport.Size + " views...", true);

                List<ElementId> ids = new List<ElementId>();

                // The folder is created on demand because Initialize only computes the path.
                if (!Directory.Exists(_targetFolder)) Directory.CreateDirectory(_targetFolder);

                // Taken before any image is written, so the later RetrieveFilesSince call can be
                // given the moment this run began.
                DateTime start = DateTime.Now;

                if (exportSeparate)
                {
                    Dictionary<long, string> viewFileNames = new Dictionary<long, string>();

                    int count = 0;
                    int exported = 0;
                    foreach (View v in viewsToExport)
                    {
                        count++;

                        t.AddToLog(String.Format("Exporting view {0}/{1}: {2}", count, viewsToExport.Size, v.Name), true);
                         
                        // The single id list is reused: clearing and refilling it makes each
                        // ExportImage call cover exactly one view.
                        ids.Clear();
                        ids.Add(v.Id);
                        options.SetViewsAndSheets(ids);

                        try
                        {
                            // Each view is written under ViewTemp-<id>- so that renameFiles can
                            // find its file by that prefix afterwards, whatever else ends up in
                            // the name; for view id 101 the prefix is ViewTemp-101-.
                            string tempFilename = "ViewTemp-" + v.Id + "-";

                            string fileName = parseName(ifnPattern, v, t);

                            options.FilePath = Path.Combine(_targetFolder, tempFilename);

                            // The mapping is recorded before exporting, so a view whose export
                            // throws still has an entry; renameFiles then logs that its file was
                            // not found.
                            viewFileNames.Add(v.Id.AsLong(), fileName);

                            _doc.ExportImage(options);
                            exported++;
                        }
                        catch (Exception ex )
                        {
                            string msg = "Error attempting to export view: " +
                                v.ViewType.ToString() + ": " + v.ViewName(_doc) +
                                " Exception: " + ex.GetType().Name + ": " + ex.Message;

                            log(msg);
                            t.AddToLog(msg, true);
                            errorCount++;
                        }
                    }
                    // Now rename all the files to the specified patterns
                    renameFiles(t, viewFileNames);

                    string comment = "Exported views. Successful: " + exported + " Errors: " + errorCount;
                    log(comment);
                    t.AddToLog(comment, true);

                    
                }
                else
                {
                    t.AddToLog("Exporting " + viewsToExport.Size + " view(s).", true);

                    foreach (View v in viewsToExport)
                    {
                        ids.Add(v.Id);
                    }

                    //All we need to do is set the views that we want to export + create the ViewSet
                    options.SetViewsAndSheets(ids);

                    // All views go into one ExportImage call under the default Revit prefix. An
                    // exception here is not caught per view; it ends the task through the outer
                    // handlers.
                    _doc.ExportImage(options);
                }


                // Output files are read back from the folder rather than taken from the export
                // calls, so renamed files are reported under their final names.
                t.OutputFiles = TaskUtilities.RetrieveFilesSince(_targetFolder, start);
                t.CreateActivity = true;
                t.ActivityMessage = "Updated images for file: " + _originalTitle;
                // Only the per-view branch counts errors, so a combined export never adds this
                // note.
                if (errorCount > 0) t.ActivityMessage += " (NOTE: " + errorCount + " errors!)";
                t.ActivityURL = "{Base}/RevitFile/Images/{Project}/{ModelPath}";

                // find an image to use as the preview:
                string arbitraryImage = getArbitraryImage(_targetFolder);
                // The thumbnail is the first JPG, JPEG, BMP or PNG in the folder listing, which
                // may be any exported view.
                if (arbitraryImage != null)
                {
                    string thumb = Path.GetFileName(arbitraryImage);
                    t.ThumbnailURL = "{Base}/RevitFile/GetFile/{Project}/{FullPath}#Images#" + thumb;
                }

                return true;
            }
            catch (ClarityException ex)
            {
                // Each handler copies error details onto the task and then rethrows, so the host
                // gets both the exception and the task's error fields.
                t.ErrorMessage = ex.Message;
                t.ErrorType = ex.ErrorType;
                t.ErrorNumber = (int)ex.ClarityErrorCode;
                throw;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ae)
            {
                // Revit API failures are reported as task errors and carry the Revit message.
                t.ErrorType = Task.TargetErrorType.TaskError;
                t.ErrorMessage = ae.Message;
                throw;
            }
            catch (Exception)
            {
                // Anything else, including an unknown enum name in the image options, becomes a
                // general error with no message set here.
                t.ErrorType = Task.TargetErrorType.GeneralError;
                throw;
            }
            finally
            {
                // Rolls back on success as well as on failure; HasStarted skips the rollback when
                // the transaction never started.
                if (trans != null && trans.HasStarted()) trans.RollBack();
            }
        }

        /// <summary>
        /// Renames each temporary view file to its pattern name. The folder is listed once up
        /// front, and each view's file is the first path that starts with its ViewTemp-&lt;id&gt;-
        /// prefix, compared case-insensitively. A name already used in this pass gets the view id
        /// appended: for two views both named Level 1 with ids 101 and 202, the second one
        /// processed becomes, for example, Level 1-202.jpg.
        /// </summary>
        private void renameFiles(Task t, Dictionary<long, string> viewFileNames)
        {
            t.AddToLog("Renaming file(s)", true);
            string[] files = Directory.GetFiles(_targetFolder, "*.*");
            HashSet<string> usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach ( KeyValuePair<long, string> kvp in viewFileNames)
            {
                string targetFile = Path.Combine(_targetFolder, "ViewTemp-" + kvp.Key.ToString() + "-");
                string targetUpper = targetFile.ToUpper();

                string AutoFile = files.FirstOrDefault(f => f.ToUpper().StartsWith(targetUpper));

                if ( AutoFile == null)
                {
                    log("Expected view file: " + targetFile + " was not found!");

                    continue;
                }

                // The extension is taken from the exported file, so the pattern never needs to
                // include one.
                string extensions = Path.GetExtension(AutoFile);

                // replace the view name
                string newPath = Path.Combine(_targetFolder, kvp.Value + extensions);
                if (!usedPaths.Add(newPath))
                {
                    newPath = Path.Combine(_targetFolder, kvp.Value + "-" + kvp.Key.ToString() + extensions);
                    usedPaths.Add(newPath);
                }

                // If the target path equals the current file, the file is left in place and the
                // case is only logged.
                if (newPath.ToUpper() == AutoFile.ToUpper()) log("Error in file renaming: files are the same? " + AutoFile); // oddball but maybe
                else
                {
                    // Check and whack the NEW file if it exists
                    if (File.Exists(newPath)) File.Delete(newPath);

                    // An existing file at the target was deleted just before this, because
                    // File.Move does not overwrite.
                    File.Move(AutoFile, newPath );
                }

            }
        }


        /// <summary>
        /// Builds a file name from the pattern in this order: fixed view keywords first, then room
        /// keywords only when the pattern mentions [ROOM and the view has a room, then direction
        /// when [DIR] appears. Any bracket still left is handed to RevitUtils.ParseViewFileName.
        /// For a floor plan named Level 1, the pattern [ViewType]-[ViewName] gives FloorPlan-Level
        /// 1.
        /// </summary>
        private string parseName(string filenamePattern, View v, Task t)
        {
            string filename = filenamePattern;

            // Prep the default replacement values
            filename = filename.ReplaceKeyword("[View]", v.ViewName(_doc));
            filename = filename.ReplaceKeyword("[ViewName]", v.ViewName(_doc));
            filename = filename.ReplaceKeyword("[ViewId]", v.Id.ToString());
            filename = filename.ReplaceKeyword("[ViewType]", v.ViewType.ToString());

            if (filename.ToUpper().Contains("[ROOM"))
            {
                Room r = RevitUtils.GetViewRoom(v);
                // With no room found, the room keywords stay in the name and reach the later
                // bracket parsing.
                if (r != null)
                {
                    filename = filename.ReplaceKeyword("[RoomId]", r.Id.ToString());
                    filename = filename.ReplaceKeyword("[RoomGuid]", r.UniqueId);
                    filename = filename.ReplaceKeyword("[RoomNumber]", r.Number);
                    filename = filename.ReplaceKeyword("[RoomName]", r.Name);
                }
            }

            if (filename.ToUpper().Contains("[DIR]"))
            {
                string dir = RevitUtils.GetViewDirectionName(v);
                filename = filename.ReplaceKeyword("[Dir]", dir);
            }
            

                
            if (filename.Contains("["))
            {
                filename = RevitUtils.ParseViewFileName(filename, v, _doc, _originalTitle, t);
            }

            // CleanFileName replaces characters that are invalid in file names; the change is only
            // written to the journal, not reported on the task.
            string cleaned = TaskUtilities.CleanFileName(filename);
            if (cleaned != filename)
            {
                log("Note: unable to use filename: " + filename + " because of invalid characters. Using " + cleaned+ " instead.");
                filename = cleaned;
            }

            return filename;
        }

        /// <summary>
        /// Must run before Execute. It stores the document used by every collector and by log, and
        /// sets the Images folder under the artifact folder as the output target.
        /// </summary>
        public void Initialize(Document doc, string artifactFolder, PluginExtraData extraData)
        {
            _doc = doc;
            _targetFolder = Path.Combine(artifactFolder, "Images");
        }


        public OpeningOptions GetOpenOptions(Task t)
        {
            return OpeningOptions.DefaultOpeningOptions();
        }

        #endregion


        #region Private Methods


        /// <summary>
        /// Starts from fixed defaults (JPEG lossless, 300 DPI, 512 pixels, fit to page
        /// horizontally, set-of-views range) and overrides them from task parameters. Enum.Parse
        /// needs a valid enum name, so an unknown file type or resolution throws; a pixel size that
        /// is not an integer keeps 512.
        /// </summary>
        private ImageExportOptions getOptionsFromConfig(Task t)
        {
            ImageExportOptions options = new ImageExportOptions()
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = _targetFolder + @"\Revit",
                HLRandWFViewsFileType = ImageFileType.JPEGLossless,
                ImageResolution = ImageResolution.DPI_300,
                ShadowViewsFileType = ImageFileType.JPEGLossless,
                PixelSize = 512,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal
            };

            string imageFileType = getTaskParameterValue(t, "Image File Type");
            if (imageFileType != null)
            {
                options.HLRandWFViewsFileType = (ImageFileType)Enum.Parse(typeof(ImageFileType), imageFileType);
                // Shaded views always use the same file type as hidden-line and wireframe views.
                options.ShadowViewsFileType = options.HLRandWFViewsFileType;
            }

            string imageResolution = getTaskParameterValue(t, "Image Resolution");
            if (imageResolution != null)
            {
                options.ImageResolution = (ImageResolution)Enum.Parse(typeof(ImageResolution), imageResolution);
            }

            string pixelSizeString = getTaskParameterValue(t, "Pixel Size");
            if (pixelSizeString != null)
            {
                int pSize = 0;
                if (Int32.TryParse(pixelSizeString, out pSize))
                {
                    options.PixelSize = pSize;
                }
            }


            return options;
        }

        /// <summary>
        /// Chooses the views. Empty text or [ALL SHEETS] gives sheets, [ALL VIEWS] gives every
        /// printable view, [ALL 3D] gives printable 3D views, and any other text is treated as the
        /// name of a view/sheet set. The keywords are matched case-insensitively, and null means
        /// nothing matched.
        /// </summary>
        private ViewSet getViewsToPrint(Task t)
        {
            string VsSetName = getTaskParameterValue(t, "View/Sheet Set To Print");
            _doc.Application.WriteJournalComment("ImageExport: View/Sheet Set To Print: " + VsSetName, false);
            if ( string.IsNullOrEmpty(VsSetName) || VsSetName.ToUpper() == "[ALL SHEETS]") return getSheetsToPrint();

            if (VsSetName.ToUpper() == "[ALL VIEWS]") return getAllPrintableViews();

            if (VsSetName.ToUpper() == "[ALL 3D]") return getAll3DViews();

            return getSpecificViewSheetSet(VsSetName);
        }

        /// <summary>
        /// Returns the printable 3D views, or null when the document has no views or none qualify.
        /// </summary>
        private ViewSet getAll3DViews()
        {
            FilteredElementCollector fc = new FilteredElementCollector(_doc);
            fc.OfClass(typeof(View));

            IList<Element> temp = fc.ToElements();
            if (temp == null || temp.Count == 0) return null;

            List<View> views = ( temp.Cast<View>()).ToList();

            ViewSet ret = new ViewSet();
            foreach (View v in views)
            {
                if (v.ViewType == ViewType.ThreeD && v.CanBePrinted)
                {
                    ret.Insert(v);
                }
            }

            if (ret.Size == 0) return null;
            return ret;
        }
        /// <summary>
        /// Looks up the named set through ViewSetFinder and sends its messages to the journal log.
        /// </summary>
        private ViewSet getSpecificViewSheetSet(string name)
        {
            ViewSetFinder vf = new ViewSetFinder(_doc, _doc.Title, m => { log(m); });
            return vf.GetSpecifiedViews(name, true);
        }

        /// <summary>
        /// Returns printable sheets that are not placeholders. If sheets exist but none qualify, it
        /// falls back to all printable views; if the document has no sheets at all, it returns
        /// null.
        /// </summary>
        private ViewSet getSheetsToPrint()
        {
            FilteredElementCollector fc = new FilteredElementCollector(_doc);
            fc.OfCategory(BuiltInCategory.OST_Sheets);

            IList<Element> temp = fc.ToElements();
            if (temp == null || temp.Count == 0) return null;

            List<ViewSheet> sheets = (temp.Cast<ViewSheet>()).ToList();

            ViewSet ret = new ViewSet();
            foreach (ViewSheet v in sheets)
            {
                if (v.CanBePrinted && !v.IsPlaceholder) ret.Insert(v);
            }

            if (ret.IsEmpty) return getAllPrintableViews();
            return ret;
        }

        /// <summary>
        /// Returns every printable view the collector finds, or null when there are none.
        /// </summary>
        private ViewSet getAllPrintableViews()
        {
            FilteredElementCollector fc = new FilteredElementCollector( _doc);
            fc.OfClass(typeof(View));

            IList<Element> temp = fc.ToElements();
            if (temp == null || temp.Count == 0) return null;

            List<View> views = ( temp.Cast<View>()).ToList();

            ViewSet ret = new ViewSet();
            foreach (View v in views)
            {
                if (v.CanBePrinted) ret.Insert(v);
            }

            if (ret.IsEmpty) return null;

            return ret;
        }

        /// <summary>
        /// Takes the first parameter whose name matches exactly, case-sensitively. Returns null
        /// when the parameter is absent, so callers keep their defaults.
        /// </summary>
        private string getTaskParameterValue(Task t, string paramName)
        {
            TaskParameter param = t.TaskParameters.Where(tp => tp.Name == paramName).FirstOrDefault();
            if (param == null) return null;
            return param.Value;
        }

        /// <summary>
        /// Returns the first file in the directory listing whose extension, compared
        /// case-insensitively, is JPG, JPEG, BMP or PNG; returns null for an empty folder or when
        /// no image is found.
        /// </summary>
        private string getArbitraryImage(string folder)
        {
            string[] files = Directory.GetFiles(folder);

            if (files == null || files.Length == 0) return null;

            foreach (string s in files)
            {
                string extension = Path.GetExtension(s).ToUpper();
                if (extension == ".JPG" || extension == ".JPEG" || extension == ".BMP" || extension == ".PNG")
                    return s;
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Writes to the Revit journal with a fixed prefix; it needs _doc to be set, so it cannot
        /// be used before Initialize.
        /// </summary>
        private void log(string msg)
        {
            _doc.Application.WriteJournalComment("CLARITY:ImageExport: " + msg, true);
        }
    }
}
