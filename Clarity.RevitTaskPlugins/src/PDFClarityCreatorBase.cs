/*
 * Configures a Revit print manager from task parameters and sends views or sheets to a PDF driver,
 * writing the results as PDF files. A constructor stores the document, driver, target folder and
 * task, and builds the print settings manager and view set finder. getOptionsFromParameters then
 * selects the driver, decides collation, picks the print setup, resolves a paper size and applies
 * and saves the print parameters. For each submission, printManagerSubmit sets a per-view paper
 * size when needed, redirects the output path, submits and moves temporary files into place, and
 * PostSubmit resubmits output that never appeared. _printManager starts null and is dereferenced
 * without a check, so it has to be assigned before these methods run.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Drawing.Printing;
using System.Threading;

using Telsavia.RevitTaskPlugins.Print_Helpers;

using Autodesk.Revit.DB;

using Telsavia.PluginAPI;
using Clarity.SysUtils;
namespace Telsavia.RevitTaskPlugins
{
  #region Class PDFClarityCreatorBase
  /// <summary>
  /// Protected fields carry state from option setup into each later submit, for example the
  /// resolved paper size, the last applied size key and the output file names.
  /// </summary>
  internal class PDFClarityCreatorBase
  {
    /// <summary>
    /// Read from the "Single PDF" parameter, and forced to false when the driver prints to a
    /// physical printer.
    /// </summary>
    protected Boolean _printSingle = true;

    /// <summary>
    /// Seconds read from "Maximum Wait Time Per Sheet", raised to the driver's minimum; for
    /// example, a parameter of 1 with a driver minimum of 5 gives 5.
    /// </summary>
    protected Double _waitTimePerSheet = 1;

    /// <summary>
    /// _baseName is the combined file name with any trailing ".pdf" removed, while _outputFile is
    /// the full path that always ends in ".pdf".
    /// </summary>
    protected string _baseName = null, _outputFile;

    /// <summary>
    /// Supplies logging and the impersonation settings used when output files are deleted.
    /// </summary>
    private Task _currentTask = null;

    protected IPDFDriver pdfDriver = null;
    protected Document _doc;
    protected string _originalTitle;
    /// <summary>
    /// Key of the form "size-orientation" for the size last applied per view, such as
    /// "Letter-Portrait"; a view with the same key skips Apply and SaveAs.
    /// </summary>
    protected string _lastPaperSizeSaved = string.Empty;

    protected string _targetFolder;
    protected string _sheetOrderParameter;
    protected bool _printAndCombine;
    protected bool _printMultiViaRevit;
    protected static int _pdfJobNumber = 0;


    /// <summary>
    /// True when the driver writes files rather than sending to a printer; this decides directory
    /// creation, combined output and the collation override.
    /// </summary>
    protected bool PrintToFile
    {
      get
      {
        return !(pdfDriver.IsToPrinter());
      }
    }

    protected bool _supportsProgress = true;
    /// <summary>
    /// Passed to MatchPrinterSizes as the driver whose sizes are matched against; the two-argument
    /// constructor sets it empty.
    /// </summary>
    private readonly string _defaultPDFDriver = null;
    protected bool _makeXMLs = false;
    /// <summary>
    /// When true, no single paper size is fixed and each view's title block size is applied at
    /// submit time.
    /// </summary>
    protected bool _useDefaultPaperSizeFromModel;
    private string _paperSize = null;
    protected PrintManager _printManager = null;
    protected SystemPrintSettingsMgr _printSettingsMgr;

    protected ViewSetFinder _viewSetFinder;
    protected string HostName;
    protected ZipOptions _zipOptions;
    protected TaskProgressStats _progressStatus;
    protected Autodesk.Revit.ApplicationServices.Application _app;

    protected string PrinterName
    {
      get
      {
        return pdfDriver.Name();
      }
    }

    /// <summary>
    /// Keeps the target folder and default driver, so output paths are combined with that folder.
    /// </summary>
    public PDFClarityCreatorBase(Telsavia.RevitTaskPlugins.Print_Helpers.PDFParam paramsIn, Task t, string defaultDriver)
    {
      _originalTitle = Path.GetFileName(t.OriginalPath);
      _currentTask = t;
      pdfDriver = paramsIn.PDFDriver;
      _doc = paramsIn.Doc;
      _targetFolder = paramsIn.TargetFolder;

      _defaultPDFDriver = defaultDriver;
      HostName = paramsIn.HostName;
      _app = paramsIn.App;

      // The size tolerance comes from the "PDFSizeTolerance" config key and defaults to 20 when it
      // is absent.
      this._printSettingsMgr = new SystemPrintSettingsMgr(t.AddToLog, Clarity.TaskPlugInUtility.ReadTaskConfig.Read("Clarity.RevitTaskPlugins.dll.config", "PDFSizeTolerance", 20));
      // The view set finder gets the sheet order parameter only when "Single PDF" is true, its
      // default, and an empty string otherwise.
      _viewSetFinder = new ViewSetFinder(_doc, _originalTitle, log, t.GetParameterBool("Single PDF", true) ? t.GetParameterValue("Sheet Order Parameter") : "");
    }

    /// <summary>
    /// Leaves the target folder and default driver empty, so generated file names are used without
    /// a folder prefix.
    /// </summary>
    public PDFClarityCreatorBase(Telsavia.RevitTaskPlugins.Print_Helpers.PDFParam paramsIn, Task t)
    {
      _originalTitle = Path.GetFileName(t.OriginalPath);
      _currentTask = t;
      pdfDriver = paramsIn.PDFDriver;
      _doc = paramsIn.Doc;

      _defaultPDFDriver = string.Empty;
      _targetFolder = string.Empty;
      HostName = paramsIn.HostName;
      _app = paramsIn.App;

      this._printSettingsMgr = new SystemPrintSettingsMgr(t.AddToLog, Clarity.TaskPlugInUtility.ReadTaskConfig.Read("Clarity.RevitTaskPlugins.dll.config", "PDFSizeTolerance", 20));
      _viewSetFinder = new ViewSetFinder(_doc, _originalTitle, log, t.GetParameterBool("Single PDF", true) ? t.GetParameterValue("Sheet Order Parameter") : "");
    }


    #region Protected Functions

    /// <summary>
    /// Does nothing for a null or empty path, or when output goes to a printer, because no file is
    /// written then.
    /// </summary>
    protected void createTargetDirectory(String dir)
    {
      if (string.IsNullOrEmpty(dir))
        return;

      if (PrintToFile)
        Directory.CreateDirectory(dir);
    }


    #endregion Protected Functions

    /// <summary>
    /// Order matters: the driver is selected first, then collation is decided, the output file is
    /// named, and the paper size and print parameters are applied last. Only an in-session setup
    /// gets the paper size and print parameters; a named setup returns early and is used as stored.
    /// </summary>
    protected void getOptionsFromParameters(Task t, string combinedSetPostfix = "", bool outputToTask = true)
    {
      
      _zipOptions = ZipOptions.GetZipOptions(t, _targetFolder);

      _makeXMLs = t.GetParameterBool("Include View/Sheet Metadata file", false);

      log("Selecting new print driver: " + PrinterName);
      // Selected before the setup and paper size are resolved below, all of which look up sizes by
      // PrinterName.
      _printManager.SelectNewPrintDriver(PrinterName);
      // With the Select range, Revit prints a chosen view set rather than the current view.
      _printManager.PrintRange = Autodesk.Revit.DB.PrintRange.Select;
      if (PrintToFile) { _printManager.CombinedFile = true; }

      // isInSession also switches the current setting to InSession when it returns true, so the
      // color check runs only for a named print setup.
      if (!isInSession(t))
      {
        SystemPrintUtils.CheckPrinterSupportsColorType(PrinterName,
                                                        t.GetParameterEnum<ColorDepthType>("Colors", ColorDepthType.Color),
                                                        log);
      }

      Boolean single = t.GetParameterBool("Single PDF", true);
      _printSingle = single;

      string printCollation = t.GetParameterValue("Print Collation", "Clarity");

      // The comparison ignores case. "Clarity", the default, means this code combines the output,
      // "REVIT" lets Revit collate, and any other value leaves both flags false.
      _printAndCombine = printCollation.ToUpper() == "CLARITY";
      if (_printSingle && outputToTask && PrintToFile)
        log("Print Collation Option: " + printCollation, true);

      _printMultiViaRevit = printCollation.ToUpper() == "REVIT";

      // For multi-file Revit collation, combined output is turned off so that Revit writes a
      // separate file for each view.
      if (!_printSingle && _printMultiViaRevit)
        _printManager.CombinedFile = false;


      _sheetOrderParameter = t.GetParameterValue("Sheet Order Parameter");
      _waitTimePerSheet = t.GetParameterDouble("Maximum Wait Time Per Sheet", 1);
      if (pdfDriver != null)
        _waitTimePerSheet = Math.Max(pdfDriver.MinWaitTimeInSeconds, _waitTimePerSheet);

      log("Wait time per sheet: " + _waitTimePerSheet);

      // A printer driver always uses Revit collation, whatever the parameters say; this runs after
      // the collation log but before the file is named.
      if (!PrintToFile)
      {
        printCollation = "REVIT";
        _printSingle = false;
        _printMultiViaRevit = true;
        _printAndCombine = false;
      }

      // Uses the local parameter value rather than _printSingle, so the postfix still applies when
      // a printer driver has cleared _printSingle above.
      setPrintFile(t, single ? combinedSetPostfix : "");

      // getPrintSetup returns false for a named setup, so everything below runs only for the
      // in-session setting.
      Boolean inSession = getPrintSetup(t);
      log("Is InSession: " + inSession);
      if (!inSession)
        return;

      var setup = _printManager.PrintSetup.CurrentPrintSetting;
      _paperSize = t.GetParameterValue("Paper Size", "Letter");
      setup.PrintParameters.PageOrientation = t.GetParameterEnum<PageOrientationType>("Orientation", PageOrientationType.Landscape);
      log("Requested Paper Size: " + _paperSize);

      PageOrientationType defaultOrientation = t.GetParameterEnum<PageOrientationType>("Orientation", PageOrientationType.Landscape);

      // When PDFOptions treats the requested name as the default size, no size is fixed here and
      // setDefaultPaperSizeInModel picks one for each view at print time.
      if (PDFOptions.UseDefaultPaperSize(_paperSize))
      {
        _useDefaultPaperSizeFromModel = true; // sizes will be set at print time for individual sheet
      }
      else
      {
        log("Reading Clarity Size Dimensions on: " + HostName);
        // The SSL flag is passed only when a parameter named CLARITY_HOST_SSL exists, matched
        // without regard to case; otherwise null is sent.
        bool? sslEnabled = null; // sets to null if value not sent in parameters
        if (t.TaskParameters.FirstOrDefault(x => x.Name.ToUpper() == "CLARITY_HOST_SSL") != null)
          sslEnabled = t.GetParameterBool("CLARITY_HOST_SSL", false);

        Double tHeight = 0, tWidth = 0;
        string units = string.Empty;
        var found = false;
        // If the host returns dimensions, they are converted into print settings units, and the
        // closest printer size with its orientation replaces _paperSize.
        if (ClaritySizeDimensions.GetClaritySizeDimensions(HostName, _paperSize, ref tHeight, ref tWidth, ref units, sslEnabled))
        {
          var height = _printSettingsMgr.ConvertUnitsToPrintSettings(tHeight, units);
          var width = _printSettingsMgr.ConvertUnitsToPrintSettings(tWidth, units);
          _printSettingsMgr.FindPrinterSizeForHeightAndWidth(PrinterName, width, height, out _paperSize, out defaultOrientation);
          log("Found Clarity Size dimensions: " + tHeight + "w X " + tWidth + "h : " + defaultOrientation.ToString() + " orientation");
        }

        // Looks for the name in Revit's paper size list, ignoring case.
        found = findPaperSizeInRevitPrintManager(setup, _paperSize);

        // Fallback: ask the settings manager for a matching installed size and search Revit for
        // that name. If that also fails, model default sizes are used for each view.
        if (!found)
        {
          string matchedPaperSize;
          if (_printSettingsMgr.MatchPrinterSizes(PrinterName, _defaultPDFDriver, _paperSize, out matchedPaperSize, out defaultOrientation) && (!string.IsNullOrEmpty(matchedPaperSize)))
          {
            log("Looking for papersize from installed printer in the Revit print manager: " + matchedPaperSize);
            found = findPaperSizeInRevitPrintManager(setup, matchedPaperSize);

            if (!found)
            {
              log("Unable to find matching paper size: " + _paperSize + " with printer driver " + PrinterName + "  - using " + matchedPaperSize, true);
            }
            else
              _paperSize = matchedPaperSize;
          }
          if (!found)
          {
            log("Unable to find matching paper size: " + _paperSize + " with printer driver " + PrinterName + "  - using Default!", true);
            _useDefaultPaperSizeFromModel = true;
          }
          else
            _paperSize = matchedPaperSize;
        }
        // A size found by either route cancels any earlier choice of per-view default sizes.
        if (found)
          _useDefaultPaperSizeFromModel = false;
      }

      // Matched after upper-casing. Unknown values and "Default" center the sheet and leave the
      // margin type unchanged.
      switch (t.GetParameterValue("Paper Placement", "Default").ToUpper())
      {
        case "CORNER: NO MARGIN":
          setup.PrintParameters.PaperPlacement = PaperPlacementType.LowerLeft;
          setup.PrintParameters.MarginType = MarginType.NoMargin;
          break;
        case "CORNER: PRINTER LIMIT":
          setup.PrintParameters.PaperPlacement = PaperPlacementType.LowerLeft;
          setup.PrintParameters.MarginType = MarginType.PrinterLimit;
          break;
        case "CORNER: USER-DEFINED":
          setup.PrintParameters.PaperPlacement = PaperPlacementType.LowerLeft;
          setup.PrintParameters.MarginType = MarginType.UserDefined;
          break;
        default:
          setup.PrintParameters.PaperPlacement = PaperPlacementType.Center;
          break;
      }

      // Any exception while setting the offsets is swallowed, which leaves the previous origin
      // offsets in place.
      Tuple<Double, Double> offsets = PDFOptions.getOffsets(t);
      if (offsets != null)
      {
        try
        {
          setup.PrintParameters.OriginOffsetX = offsets.Item1;
          setup.PrintParameters.OriginOffsetY = offsets.Item2;
        }
        catch
        {
        }
      }
      // The zoom percentage is written only for ZoomType.Zoom; other zoom types ignore the second
      // value.
      Tuple<ZoomType, int> zoom = PDFOptions.getZoom(t);
      setup.PrintParameters.ZoomType = zoom.Item1;
      if (zoom.Item1 == ZoomType.Zoom)
        setup.PrintParameters.Zoom = zoom.Item2;

      setup.PrintParameters.RasterQuality = t.GetParameterEnum<RasterQualityType>("Raster Quality", RasterQualityType.High);
      setup.PrintParameters.ColorDepth = t.GetParameterEnum<ColorDepthType>("Colors", ColorDepthType.Color);

      log("Init printing preferences");
      // Runs after color and raster quality are set, and before the hidden line and visibility
      // options.
      pdfDriver.InitPrintingPreferences(t);

      setup.PrintParameters.HiddenLineViews = t.GetParameterEnum<HiddenLineViewsType>("Hidden Line Removal", HiddenLineViewsType.VectorProcessing);
      setup.PrintParameters.ViewLinksinBlue = t.GetParameterBool("View links in blue", false);
      setup.PrintParameters.HideReforWorkPlanes = t.GetParameterBool("Hide ref/work planes", true);
      setup.PrintParameters.HideUnreferencedViewTags = t.GetParameterBool("Hide unreferenced view tags", false);
      setup.PrintParameters.HideScopeBoxes = t.GetParameterBool("Hide scope boxes", true);
      setup.PrintParameters.HideCropBoundaries = t.GetParameterBool("Hide crop boundaries", true);
      setup.PrintParameters.ReplaceHalftoneWithThinLines = t.GetParameterBool("Replace halftone with thin lines", false);
      setup.PrintParameters.MaskCoincidentLines = t.GetParameterBool("Mask Coincident Lines", false);

      log("Applying PrintManager changes");
      // Apply commits the changes first. SaveAs then names the setup "PS" followed by the current
      // millisecond, a number from 0 to 999, and a save failure is only logged to the host as a
      // warning.
      _printManager.Apply();
      try
      {
        var result = _printManager.PrintSetup.SaveAs("PS" + DateTime.Now.Millisecond);
        log("Saving PrintSetup: " + result);
      }
      catch (System.Exception ex)
      {
        log("Warning: Unable to save print settings: " + ex.GetType().Name + ": " + ex.Message, true);
      }

    }

    /// <summary>
    /// Returns false when per-view sizing is off. Otherwise it reads the first title block in the
    /// view, converts SHEET_WIDTH and SHEET_HEIGHT from feet to inches, and passes hundredths of an
    /// inch to the size lookup. For example, a 2-foot height becomes 24 inches and then 2400. It
    /// throws when there is no title block, no size parameters or no matching printer size.
    /// </summary>
    protected bool setDefaultPaperSizeInModel(View v)
    {
      if (!_useDefaultPaperSizeFromModel)
        return false;

      var collect = new FilteredElementCollector(_doc, v.Id);
      var titleBlock = collect.OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
      if (titleBlock == null)
      {
        throw new ClarityException("Unable to find title block for sizing in view " + v.ViewName(_doc) + ".",
                                    Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.RVT_VIEWSHEET_MISMATCH);
      }
      var width = titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH);
      var height = titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT);

      if (height == null || width == null)
      {
        throw new ClarityException("Unable to find default sheet width and height for sheet: " + v.ViewName(_doc) + "!",
                                    Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.RVT_VIEWSHEET_MISMATCH);
      }

      PageOrientationType orientation = PageOrientationType.Portrait;
      string paperSize;
      Double inputHeight = height.AsDouble() * 12;
      // Rounded to two decimals only for log and host messages; the unrounded values are used for
      // matching.
      Double inputHeightHuman = Math.Round(height.AsDouble() * 12, 2,MidpointRounding.AwayFromZero);
      Double inputWidth = width.AsDouble() * 12;
      Double inputWidthHuman = Math.Round(width.AsDouble() * 12, 2, MidpointRounding.AwayFromZero);

      log("Searching for matching Sheet size for view: " + v.ViewName(_doc) + " Dims: " + inputHeightHuman + " H X " + inputWidthHuman + "W");
      if (_printSettingsMgr.FindPrinterSizeForHeightAndWidth(PrinterName, inputHeight * 100, inputWidth * 100, out paperSize, out orientation, false))
      {
        var combinedKey = string.Format("{0}-{1}",paperSize,orientation);
        _printSettingsMgr.LogToHost(string.Format("Default paper size {1} : {2} orientation will be used with view '{0}'", v.Name, paperSize, orientation), inputWidthHuman, inputHeightHuman);
        // When the size and orientation are the same as the last applied ones, the settings
        // already in force are kept, which avoids another Apply and SaveAs.
        if (combinedKey == _lastPaperSizeSaved)
        {
          log("Found matching Sheet size " + paperSize + " for view " + v.ViewName(_doc) + "  as the last used sheet size, no need to reset.", false);
          return true;
        }

        _printSettingsMgr.AddSizeKey(inputHeight, inputWidth);
        var setup = _printManager.PrintSetup.CurrentPrintSetting;
        findPaperSizeInRevitPrintManager(setup, paperSize, orientation);

        // The key is stored before Apply, so the next view with the same size and orientation
        // returns early.
        _lastPaperSizeSaved = combinedKey;
        _printManager.Apply();
        try
        {
          var result = _printManager.PrintSetup.SaveAs("PS" + DateTime.Now.Millisecond);
          log("Saving PrintSetup: " + result);
        }
        catch (System.Exception ex)
        {
          log("Warning: Unable to save print settings: " + ex.GetType().Name + ": " + ex.Message, true);
        }

        return true;
      }

      // The message shows the same hundredths-of-an-inch values that were searched.
      throw new ClarityException("Unable to find paper size " + String.Format("Height: {0}, Width: {1}", height.AsDouble() * 100 * 12, width.AsDouble() * 100 * 12)
                                 + " for view " + v.ViewName(_doc) + " in driver " + PrinterName
                                 , Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.RVT_PRINTER_TABLOID_NOT_FOUND);
    }

    /// <summary>
    /// True when "Print Setup To Use" is empty or contains "IN-SESSION" in any case, and in that
    /// case the current setting is switched to InSession as a side effect.
    /// </summary>
    private Boolean isInSession(Task t)
    {
      string printSetupVal = t.GetParameterValue("Print Setup To Use");
      if (string.IsNullOrEmpty(printSetupVal) || printSetupVal.ToUpper().Contains("IN-SESSION"))
      {
        _printManager.PrintSetup.CurrentPrintSetting = _printManager.PrintSetup.InSession;
        return true;
      }
      return false;
    }

    /// <summary>
    /// A named setup is found by case-insensitive name; if none matches, the exception lists every
    /// existing setup name. A Revit InvalidOperationException whose message mentions a paper size
    /// becomes a ClarityException, and any other one is rethrown.
    /// </summary>
    Boolean getPrintSetup(Task t)
    {
      if (isInSession(t))
      {
        _printManager.PrintSetup.CurrentPrintSetting = _printManager.PrintSetup.InSession;
        return true;
      }
      string printSetupVal = t.GetParameterValue("Print Setup To Use");

      FilteredElementCollector collector = new FilteredElementCollector(_doc);
      collector.OfClass(typeof(PrintSetting));

      IList<Element> printsettings = collector.ToElements();
      Element e = printsettings.FirstOrDefault(s => s.Name.ToUpper() == printSetupVal.ToUpper());
      string validSettings = string.Join(",", printsettings.Select(vs => vs.Name));
      if (e == null)
      {
        throw new ClarityException("The specified print setup to use: " + printSetupVal + " did not exist in the model? NOTE: Existing Print Setups are: " + validSettings,
                                   Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.RVT_MISSING_PRINT_SETTING);
      }
      try
      {
        _printManager.PrintSetup.CurrentPrintSetting = (e as PrintSetting);
      }
      catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
      {
        if (ex.Message.ToUpper().Contains("PAPER SIZE"))
        {
          throw new ClarityException("Unable to find size " + printSetupVal + " on print driver " + _printManager.PrinterName,
                                        Clarity.PluginAPI.TaskErrorCodes.ClarityErrorCode.RVT_PRINTER_TABLOID_NOT_FOUND);
        }
        throw;
      }
      // False tells getOptionsFromParameters to stop before overriding the named setup's
      // parameters.
      return false; // return false since this print setup would have to be changed
    }

    /// <summary>
    /// Reports to the host which paper size will be used. Sizes from the settings manager are in
    /// hundredths of an inch, so they are divided by 100; an unknown or near-zero size logs
    /// nothing.
    /// </summary>
    protected void printPrinterHeightAndWidthForSize(Task t)
    {
      Double height = 0, width = 0;
      // Defaults to "IN-SESSION", so a missing parameter takes the same branch that isInSession
      // treats as in-session.
      if (t.GetParameterValue("Print Setup To Use", "IN-SESSION").ToUpper().Contains("IN-SESSION"))
      {
        if (_useDefaultPaperSizeFromModel)
        {
          log("Each sheet default size will be used to print", true);
          return;
        }
        if (string.IsNullOrEmpty(_paperSize))
          return;
        if (!_printSettingsMgr.GetPrinterHeightAndWidthForSize(PrinterName, _paperSize, out height, out width))
          return;
        if (Math.Abs(height) < 0.001 || Math.Abs(width) < 0.001)
          return;
        log(string.Format("PaperSize '{0}' : {1} width X {2} height will be used for all printed sheets", _paperSize, width / 100, height / 100), true);
      }
      else
      {
        // For a named setup, compares the driver's paper names with the setup's paper size name,
        // ignoring case, and collects the other names for the not-found message.
        PrinterSettings pSettings = PrinterSettingsUtils.getPrinterSettings(PrinterName);
        List<string> total = new List<string>();
        bool foundit = false;
        foreach (System.Drawing.Printing.PaperSize size in pSettings.PaperSizes)
        {
          if (size.PaperName.ToLower() == _printManager.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize.Name.ToLower())
          {
            if (!_printSettingsMgr.GetPrinterHeightAndWidthForSize(PrinterName, size.PaperName, out height, out width))
              return;
            if (Math.Abs(height) < 0.001 || Math.Abs(width) < 0.001)
              return;
            log(string.Format("PaperSize '{0}' {1} width X {2} height will be used for all printed sheets", _printManager.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize.Name, width / 100, height / 100), true);
            foundit = true;
          }
          else
            total.Add(size.PaperName);
        }
        if (!foundit)
          this.log(string.Format("PaperSize '{0} - {1}' was not found in printer driver. Sizes found: {2}", _printManager.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize.Name, _printManager.PrintSetup.CurrentPrintSetting.PrintParameters.PageOrientation, string.Join(", ", total)), true);
      }
    }

    /// <summary>
    /// Uses the first name that matches, ignoring case, and stops there even if assigning it
    /// throws; in that case false is returned and the error is only logged.
    /// </summary>
    protected bool findPaperSizeInRevitPrintManager(IPrintSetting setup, string paperSize)
    {
      bool found = false;
      foreach (Autodesk.Revit.DB.PaperSize ps in _printManager.PaperSizes)
      {
        if (ps.Name.ToUpper() == paperSize.ToUpper())
        {
          try
          {
            setup.PrintParameters.PaperSize = ps;
            found = true;
            log(string.Format("Setting paper size {0} with printer driver {1}", ps.Name, PrinterName));
            break;
          }
          catch (Exception ex)
          {
            log(string.Format("An {0} exception {1} occurred while setting paper size {2} with printer driver {3}", ex.GetType().Name, ex.Message, ps.Name, PrinterName));
            break;
          }
        }
      }
      return found;
    }

    /// <summary>
    /// Also sets the orientation after the paper size, so if the size assignment throws, the
    /// orientation stays unchanged.
    /// </summary>
    protected bool findPaperSizeInRevitPrintManager(IPrintSetting setup, string paperSize, PageOrientationType orientation)
    {
      bool found = false;
      foreach (Autodesk.Revit.DB.PaperSize ps in _printManager.PaperSizes)
      {
        if (ps.Name.ToUpper() == paperSize.ToUpper())
        {
          try
          {
            setup.PrintParameters.PaperSize = ps;
            setup.PrintParameters.PageOrientation = orientation;
            found = true;
            log(string.Format("Setting paper size {0} - {1} with printer driver {2}",ps.Name, orientation, PrinterName));
            break;
          }
          catch (Exception ex)
          {
            log(string.Format("An {0} exception {1} occurred while setting paper size {2} with printer driver {3}", ex.GetType().Name, ex.Message, ps.Name, PrinterName));
            break;
          }
        }
      }
      return found;
    }

    /// <summary>
    /// Builds the same path as setPrintFile but does not configure the driver. For example,
    /// "Model.PDF" gives _baseName "Model" and the path "&lt;folder&gt;\Model.PDF", with no second
    /// extension because the check ignores case.
    /// </summary>
    protected void setOutputFile(Task t)
    {
      // Create a custom print filename
      //
      string combined = PDFOptions.GetCombinedPrintFilename(t, _doc, _originalTitle);

      _baseName = combined;

      if (_baseName.ToUpper().EndsWith(".PDF"))
      {
        _baseName = _baseName.Substring(0, _baseName.Length - 4);
      }

      string combinedFileName = string.IsNullOrEmpty(_targetFolder) ? combined : System.IO.Path.Combine(_targetFolder, combined);
      if (!combinedFileName.ToLower().EndsWith(".pdf"))
        combinedFileName += ".pdf";

      log("PrintFile: " + combinedFileName);
      _outputFile = combinedFileName;
    }
    /// <summary>
    /// With the postfix "_Set", "Model.pdf" becomes "Model_Set.pdf". The resulting path is then
    /// handed to the driver together with the target folder.
    /// </summary>
    protected void setPrintFile(Task t, String postFix = "")
    {
      // Create a custom print filename
      //
      string combined = PDFOptions.GetCombinedPrintFilename(t, _doc, _originalTitle);


      _baseName = combined;

      if (_baseName.ToUpper().EndsWith(".PDF"))
      {
        _baseName = _baseName.Substring(0, _baseName.Length - 4);
      }

      if (!string.IsNullOrEmpty(postFix))
        combined = _baseName + postFix + ".pdf";

      string combinedFileName = string.IsNullOrEmpty(_targetFolder) ? combined : System.IO.Path.Combine(_targetFolder, combined);
      if (!combinedFileName.ToLower().EndsWith(".pdf"))
        combinedFileName += ".pdf";

      log("PrintFile: " + combinedFileName);
      _outputFile = combinedFileName;

      pdfDriver.PrintSetup(combinedFileName, _targetFolder);
    }

    /// <summary>
    /// The name comes from "PDF FileName", or else from the original title with ".rvt" removed
    /// (matched case-sensitively). Keywords are expanded for the view, and [ORIGINALSHEETSET] is
    /// replaced by the requested set name. The full path is returned after the driver has been set
    /// up with it.
    /// </summary>
    protected string setPrintFile(Task t, View v)
    {
      string fileName = t.GetParameterValue("PDF FileName");

      if (string.IsNullOrEmpty(fileName))
      {
        fileName = _originalTitle.Replace(".rvt", "");
      }
      fileName = RevitUtils.ParseViewFileName(fileName, v, _doc, _originalTitle, t);
      fileName = fileName.ReplaceKeyword("[ORIGINALSHEETSET]", t.GetParameterValue("View/Sheet Set To Print"));

      if (!string.IsNullOrEmpty(_targetFolder))
        fileName = System.IO.Path.Combine(_targetFolder, fileName);
      if (!fileName.ToLower().EndsWith(".pdf"))
        fileName += ".pdf";


      log("PrintFile: " + fileName);
      pdfDriver.PrintSetup(fileName, _targetFolder);

      return fileName;
    }

    /// <summary>
    /// Expects the temp directory to hold 0.pdf, 1.pdf and so on, in the order of viewsToPrint. It
    /// makes two passes; each file gets a 1-second wait plus up to two further 1-second checks
    /// before that single view is resubmitted. Exceptions are logged, not thrown.
    /// </summary>
    protected void PostSubmit(string tempDir, IList<View> viewsToPrint)
    {
      pdfDriver.PostSubmit();
      if (pdfDriver.NeedsExtraSubmit())
      {
        try
        {
          for (int numTimes = 0; numTimes < 2; numTimes++)
          {
            int current = 0;
            foreach (var v in viewsToPrint)
            {
              var curFilename = Path.Combine(tempDir, current.ToString() + ".pdf");
              current++;
              Thread.Sleep(1000);
              for (int i = 0; i < 2; i++)
              {
                if (File.Exists(curFilename))
                  break;
                Thread.Sleep(1000);
              }
              if (!File.Exists(curFilename))
              {
                // The single-file overload waits another 3 seconds and resubmits the view only if
                // the file is still missing.
                PostSubmit(curFilename, v);
                log("The PDF file: " + curFilename + " did not exist as it should. Resending to the printer.");
              }
            }
          }
        }
        catch (Exception ex)
        {
          log("Post Submit Exception caught: " + ex.ToString());
        }
      }
    }

    /// <summary>
    /// After the driver's own post-submit step, and only for drivers that need an extra submit,
    /// waits 3 seconds and submits again to the same path if no file has appeared.
    /// </summary>
    protected void PostSubmit(string fullFile, View v = null)
    {
      pdfDriver.PostSubmit();
      if (pdfDriver.NeedsExtraSubmit())
      {
        try
        {
          Thread.Sleep(3000);
          if (System.IO.File.Exists(fullFile) == false)
          {
            log("Print job is still running!  Waiting to complete print.");
            if (v == null)
              log("Post Resubmit " + fullFile);
            else
              log("Post Resubmit " + fullFile + " view " + v.ViewName(_doc));
            printManagerSubmit(fullFile, v);
          }
        }
        catch (Exception ex)
        {
          log("Post Submit Exception caught: " + ex.ToString());
        }
      }
    }

    /// <summary>
    /// Sets the per-view paper size, redirects output to the temp directory when one is given,
    /// deletes any existing target, and submits. A single view is submitted unless there is no view
    /// or Revit collation is requested. Returns false without submitting if the paper size cannot
    /// be set.
    /// </summary>
    protected bool printManagerSubmit(string outputFile, View v = null, string tempDir = null, bool revitCollation = false)
    {
      if (v != null && _useDefaultPaperSizeFromModel)
      {
        try
        {
          setDefaultPaperSizeInModel(v);
        }
        catch (Exception ex)
        {
          log("Unable to set paper size for view " + v.ViewName(_doc) + ": " + ex.Message, true);
          return false;
        }
      }

      // The file name is kept and only its folder changes to tempDir; the moves below bring it
      // back beside outputFile.
      if (!string.IsNullOrEmpty(tempDir))
      {
        string filename = System.IO.Path.GetFileName(outputFile);

        _printManager.PrintToFileName = System.IO.Path.Combine(tempDir, filename);
        log("Print To FileName changed to: " + System.IO.Path.Combine(tempDir, filename), false);
      }
      else
      {
        _printManager.PrintToFileName = outputFile;
        log("Print To FileName changed to: " + outputFile);
      }
      if (v != null && !revitCollation)
        this.log("Printing View: " + v.Name + " to " + outputFile + "(PTF Name: " + _printManager.PrintToFileName + ")", false);
      else
        log("Printing To File: " + outputFile + "(PTF Name: " + _printManager.PrintToFileName + ")", false);
      // The old file is removed first, under impersonation when the task has a user SID, so that a
      // stale file cannot pass the File.Exists checks in PostSubmit as new output.
      _printManager.PrintToFileName.DeleteFileImpersonating("PrintManager.PrintToFileName File deletion", _currentTask.AddToLog, !string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid));

      bool submitResult = false;
      if (v != null && !revitCollation)
        submitResult = _printManager.SubmitPrint(v);
      else
        submitResult = _printManager.SubmitPrint();

      if (!submitResult)
      {
        log("Note: Print did not return success from Revit submit for : " + _printManager.PrintToFileName, true);
      }
      // After a successful submit, every PDF in the temp directory is moved, not just this one,
      // and any file of the same name at the destination is deleted first.
      if (submitResult && !string.IsNullOrEmpty(tempDir))
      {
        log("Check temp directory for pdf's to move: " + tempDir);
        string[] files = Directory.GetFiles(tempDir, "*.pdf");
        log(string.Format("Number of file in temp directory: {0}", files.GetLength(0)));
        foreach (string filename in files)
        {
          string destfile = Path.Combine(Path.GetDirectoryName(outputFile), Path.GetFileName(filename));
          destfile.DeleteFileImpersonating("PrintToFileName for sheets", _currentTask.AddToLog, !string.IsNullOrEmpty(_currentTask.ClarityWindowsUserSid));
          log("Moving file " + filename + " to " + destfile);
          File.Move(filename, destfile);
        }
      }
      if (File.Exists(_printManager.PrintToFileName) && MakeFileWritable(_printManager.PrintToFileName) == false)
      {
        log("Note: Unable to make file writable: " + _printManager.PrintToFileName, false);
      }

      return submitResult;
    }

     /// <summary>
     /// Adds an Allow FullControl rule for the Everyone SID to the file's ACL. Returns false when
     /// the file does not exist or when any step throws.
     /// </summary>
     public static bool MakeFileWritable(string filename)
    {
      try
      {
        if (!System.IO.File.Exists(filename))
          return false;
        var file = new FileInfo(filename);
        var accessRule = new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow);
        var security = file.GetAccessControl();
        security.AddAccessRule(accessRule);
        file.SetAccessControl(security);

        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Writes to the Revit journal only when a document is loaded.
    /// </summary>
    protected void logToJournal(string msg)
    {
      if (_doc != null)
      {
        _doc.Application.WriteJournalComment(msg, true);
      }
    }

    #region Private Functions
    /// <summary>
    /// Adds the message to the task log only, without sending it to the host.
    /// </summary>
    protected void log(string msg)
    {
      _currentTask.AddToLog(msg, false);
    }
    /// <summary>
    /// Passing true for toHost also sends the message to the host.
    /// </summary>
    protected void log(string msg, bool toHost)
    {
      _currentTask.AddToLog(msg, toHost);
    }
    #endregion
  }
  #endregion
}
