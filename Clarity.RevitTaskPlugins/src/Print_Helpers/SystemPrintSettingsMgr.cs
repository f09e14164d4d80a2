/*
 * Matches paper sizes across installed printer drivers through System.Drawing.Printing. It can
 * read a named size's dimensions from one driver, or find the paper on a driver whose dimensions
 * match given ones, either exactly or within a percentage tolerance. MatchPrinterSizes chains
 * these two lookups to carry a size from one driver to another. The instance records which
 * height/width pairs have already been reported, so each pair is sent with the host flag once and
 * repeats go to the plain log. It also caches the driver's size list for OutputAllSizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using PaperSize = System.Drawing.Printing.PaperSize;

using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    internal class SystemPrintSettingsMgr
    {
        /// <summary>
        /// LogToHost passes true only for the first message about a height/width pair, and
        /// OutputAllSizes always passes true. The private log helper always passes false.
        /// </summary>
        protected Action<string,bool> _log;
        /// <summary>
        /// Percentage passed to the PDFSize closeness checks. When warnOnToleranceTooMuch is set,
        /// it is also compared directly against FindTolerance results.
        /// </summary>
        private readonly int _sizeTolerance;
        
        /// <summary>
        /// Height/width keys already reported by findPrinterSizeHeightAndWidthFromSettings. A
        /// repeat lookup of the same size logs through the plain path instead of LogToHost.
        /// </summary>
        private List<string> _foundSizeMessages = new List<string>();
        /// <summary>
        /// Keys that LogToHost has already sent with the true flag. HasSizeKey callers must build
        /// keys in SizeKey's "hXw" format to get a hit.
        /// </summary>
        private List<string> _outputSentForLengthWidth = new List<string>();
        /// <summary>
        /// Paper names and dimensions listed by getAllSizesOutput. Once it is non-empty it is kept
        /// rather than rebuilt, even for a different printer.
        /// </summary>
        public string AllSizesOutput { get; set; }

        public bool HasSizeKey(string key)
        {
            return _outputSentForLengthWidth.Contains(key);
        }
        public void AddSizeKey(double h, double w)
        {
            _outputSentForLengthWidth.Add(SizeKey(h, w));
        }
        private string SizeKey(double h, double w)
        {
            // Uses default double formatting, so 850 and 1100 give "850X1100". Unrounded inputs
            // such as 849.6 produce a different key from 850.
            return $"{h}X{w}";
        }

        internal SystemPrintSettingsMgr(Action<string, bool> l, int sizeTol)
        {
            _log = l;
            _sizeTolerance = sizeTol;
            _log("Using size tolerance percentage: " + sizeTol.ToString(), false);

        }

        /// <summary>
        /// Returns the dimensions of a named paper in hundredths of an inch, the units
        /// System.Drawing reports. Returns false with both outputs at 0 when printers can't be
        /// queried, no installed printer has the name, the settings are invalid, or no paper name
        /// matches.
        /// </summary>
        public bool GetPrinterHeightAndWidthForSize(string driverName, string size, out double height, out double width)
        {
            height = width = 0;
            bool match_found = false;
            string installedDriverName = driverName;

            if (!PrinterSettingsUtils.CanQueryInstalledPrinters())
            {
                return false;
            }
            
            // Find printer with Name
            foreach (string pr in PrinterSettings.InstalledPrinters)
            {
                // The scan does not stop at the first hit, so among names that differ only in case
                // the last one wins. Keeping the installed spelling gives PrinterSettings the
                // exact name.
                if (pr.ToUpper() == driverName.ToUpper())
                {
                    // There can be exact match except for letter casing
                    installedDriverName = pr;
                    match_found = true;
                }
            }
            if (!match_found)
                return false;
            
            PrinterSettings ps = new PrinterSettings();
            ps.PrinterName = installedDriverName;
            if (!ps.IsValid)
                return false;
            
            foreach (PaperSize paper in ps.PaperSizes)
            {
                // Paper names must match exactly, including case.
                if (string.Compare(paper.PaperName, size) == 0)
                {
                    height = paper.Height;
                    width = paper.Width;
                    // There should be only one value per size
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Dimensions are expected in hundredths of an inch, the units ConvertUnitsToPrintSettings
        /// produces. Unlike the name lookup above, this logs why the printer could not be used.
        /// </summary>
        public bool FindPrinterSizeForHeightAndWidth(string driverName, double origHeight, double origWidth, out string newSize, out PageOrientationType orientation, bool warnOnToleranceTooMuch = false)
        {
            newSize = string.Empty;
            orientation = PageOrientationType.Landscape;

            // Zero or negative sizes fail at once, leaving newSize empty and orientation
            // Landscape.
            if (origHeight <= 0 || origWidth <= 0)
                return false;

            bool match_found = false;
            string installedDriverName = driverName;

            if (!PrinterSettingsUtils.CanQueryInstalledPrinters())
            {
                return false;
            }

            // Find printer with Name
            foreach (string pr in PrinterSettings.InstalledPrinters)
            {
                if (pr.ToUpper() == driverName.ToUpper())
                {
                    // There can be exact match except for letter casing
                    installedDriverName = pr;
                    match_found = true;
                }
            }
            if (!match_found)
            {
                log("Unable to find matching installed printer: " + driverName);
                return false;
            }

            PrinterSettings ps = new PrinterSettings();
            ps.PrinterName = installedDriverName;
            if (!ps.IsValid)
            {
                log("Invalid settings for installed printer: " + driverName);
                return false;
            }

            // Look for size matches for height and width
            origHeight = Math.Round(origHeight);
            origWidth = Math.Round(origWidth);
            return findPrinterSizeHeightAndWidthFromSettings(ps, origHeight, origWidth, out newSize, out orientation, warnOnToleranceTooMuch);
        }

        /// <summary>
        /// Works in three stages: exact match, an optional check that the nearest paper is within
        /// tolerance, then the closest paper within tolerance. Orientation always follows the
        /// requested dimensions, Portrait when height exceeds width and Landscape otherwise, so
        /// square sizes get Landscape.
        /// </summary>
        private bool findPrinterSizeHeightAndWidthFromSettings(PrinterSettings settings, double origHeight, double origWidth, 
                                                    out string newSize, out PageOrientationType orientation, bool warnOnToleranceTooMuch = false)
        {
            newSize = string.Empty;
            orientation = PageOrientationType.Landscape;

            // Keep the message forming in one place
            AllSizesOutput = getAllSizesOutput(settings.PaperSizes);

            // Stops at first exact match
            foreach (PaperSize size in settings.PaperSizes)
            {
                // The first paper that PDFSize.IsSame accepts is returned.
                if (PDFSize.IsSame(size.Height, size.Width, origHeight, origWidth))
                {
                    // We don't have to start with the exact same name.
                    // We just need to use the same height and width
                    newSize = size.PaperName;

                    if (origHeight > origWidth)
                    {
                        orientation = PageOrientationType.Portrait;
                    }
                    else
                    {
                        orientation = PageOrientationType.Landscape;
                    }

                    // Only the first exact hit for a size key is logged, through LogToHost. Later
                    // hits for the same size return without a message.
                    if (!_foundSizeMessages.Contains(origHeight.ToString()+"X"+origWidth.ToString()))
                    {
                        LogToHost("   -> Found exact size in the printer driver: " + size.PaperName + " " + size.Width + "w X " + size.Height + "h - " + orientation.ToString() + " orientation", origHeight, origWidth);
                        _foundSizeMessages.Add(origHeight.ToString() + "X" + origWidth.ToString());
                    }
                    return true;
                }
            }
            // The not-exact message goes through LogToHost only the first time for this size;
            // repeats go to the plain log.
            if (!_foundSizeMessages.Contains(origHeight.ToString() + "X" + origWidth.ToString()))
            {
                LogToHost("   -> Unable to find exact (" + origHeight.ToString() + " H X " + origWidth.ToString() + " W) size on printer driver " + settings.PrinterName + ". Will try to find size in " + _sizeTolerance.ToString() + "% tolerance.", origHeight, origWidth);
                _foundSizeMessages.Add(origHeight.ToString() + "X" + origWidth.ToString());
            }
            else
            {
                log("   -> Unable to find exact (" + origHeight.ToString() + " H X " + origWidth.ToString() + " W) size on printer driver " + settings.PrinterName + ". Will try to find size in " + _sizeTolerance.ToString() + "% tolerance.");
            }

            if (warnOnToleranceTooMuch)
            {
                // 9999999 is a sentinel that the first paper always replaces. After that only a
                // strictly smaller difference wins, so ties keep the earlier paper.
                double closest = 9999999;
                foreach (PaperSize size in settings.PaperSizes)
                {
                    double diff = PDFSize.FindTolerance(size.Height, size.Width, origHeight, origWidth, _sizeTolerance);
                    if (Math.Abs(closest-9999999)<=0.0001 || diff < closest)
                    {
                        closest = diff;
                        newSize = size.PaperName;
                        if (origHeight > origWidth)
                            orientation = PageOrientationType.Portrait;
                        else
                            orientation = PageOrientationType.Landscape;
                        // A line is logged at each improvement, so the log traces progressively
                        // closer sizes.
                        log("Found close size in the printer driver: " + size.PaperName + " " + size.Width + "w X " + size.Height + "h - " + orientation.ToString() + " orientation, " + closest.ToString() + "tol");
                    }
                }
                    
                // Fails with newSize left at the nearest paper when its difference exceeds the
                // tolerance. Otherwise control falls through, and the search below may replace
                // newSize.
                if (closest > _sizeTolerance)
                {
                    log("Clarity size closest matches paper size " + newSize + " but the difference in the height and width is greater than the tolerance factor.");
                    return false;
                }
            }

            // See if we can find one with the tollerance factor
            PaperSize bestMatchSize = getClosePaperSize(origHeight, origWidth, settings.PaperSizes);
            // The tolerance search runs whether or not the warn check ran. A null result means no
            // paper fell within tolerance.
            if (bestMatchSize != null)
            {
                newSize = bestMatchSize.PaperName;
                if (origHeight > origWidth)
                    orientation = PageOrientationType.Portrait;
                else
                    orientation = PageOrientationType.Landscape;

                if (! _foundSizeMessages.Contains(origHeight.ToString() + "X" + origWidth.ToString())) {
                    LogToHost("   -> Found a size close enough in the printer driver: " + bestMatchSize.PaperName + " " + bestMatchSize.Width + " : " + bestMatchSize.Height + " : " + orientation.ToString() + " orientation", origHeight, origWidth);
                    _foundSizeMessages.Add(origHeight.ToString() + "X" + origWidth.ToString());
                }
                return true;
            }
            else
            {
                if (!_foundSizeMessages.Contains(origHeight.ToString() + "X" + origWidth.ToString()))
                {
                    LogToHost("   -> Unable to find matching size '(" + origHeight.ToString() + "H X " + origWidth.ToString() + "W) on printer driver.", origHeight, origWidth);
                    _foundSizeMessages.Add(origHeight.ToString() + "X" + origWidth.ToString());
                }
                else
                {
                    log("   -> Unable to find matching size '(" + origHeight.ToString() + "H X " + origWidth.ToString() + "W) on printer driver.");
                }
            }
            return false;
        }

        private string getAllSizesOutput(PrinterSettings.PaperSizeCollection paperSizes)
        {
            // Returns the cached list when there is one. Otherwise it lists every paper as "name
            // (widthXheight)", with a comma before each entry after the first.
            if (!string.IsNullOrEmpty(AllSizesOutput))
                return AllSizesOutput;
            // Build a message in case we might want it later in the host.
            string msg = "Sizes found for printer driver: ";
            int count = 0;
            foreach (PaperSize size in paperSizes)
            {
                if (count == 0)
                    msg += $"{size.PaperName} ({size.Width}X{size.Height})";
                else
                    msg += $", {size.PaperName} ({size.Width}X{size.Height})";
                count += 1;
            }

            return msg;
        }

        private PaperSize getClosePaperSize(double origHeight, double origWidth, PrinterSettings.PaperSizeCollection paperSizes)
        {
            double minDiff = -1;
            PaperSize retPaperSize = null;
            foreach (PaperSize size in paperSizes)
            {
                double isClose = PDFSize.IsSameEnough(size.Height, size.Width, origHeight, origWidth, _sizeTolerance);
                // IsSameEnough yields a negative value for papers outside tolerance. The smallest
                // non-negative value wins, and -1 in minDiff marks that no candidate has been seen
                // yet.
                if (isClose >= 0)
                {
                    if (minDiff == -1 || isClose < minDiff)
                    {
                        minDiff = isClose;
                        retPaperSize = size;
                    }
                }
            }
            if (retPaperSize != null)
                log("Found a size close enough with tolerance: " + minDiff.ToString());
            return retPaperSize;
        }

        /// <summary>
        /// Carries a named size from defaultDriverName to the closest equivalent on driverName: it
        /// reads the size's dimensions from the default printer, then searches the target printer
        /// for them. Returns false with empty output when both names are equal ignoring case, so
        /// callers keep the original size. The warn-on-tolerance check is not requested here.
        /// </summary>
        public bool MatchPrinterSizes(string driverName, string defaultDriverName, string sizeName, out string newSize, out PageOrientationType newOrientation)
        {
            newSize = string.Empty;
            newOrientation = PageOrientationType.Landscape;

            if (string.Compare(driverName, defaultDriverName, StringComparison.OrdinalIgnoreCase) == 0)
                // These two are the same, no need for any changes
                return false;

            double defaultHeight, defaultWidth;
            if (! GetPrinterHeightAndWidthForSize(defaultDriverName, sizeName, out defaultHeight, out defaultWidth))
                return false;
            log("Searching for matching size on printer driver for: " + defaultHeight.ToString() + " x " + defaultWidth.ToString());

            if (!FindPrinterSizeForHeightAndWidth(driverName, defaultHeight, defaultWidth, out newSize, out newOrientation))
                return false;

            return true;
        }

        private void log(string m)
        {
            _log?.Invoke(m, false);
        }

        public void LogToHost(string m, double h, double w)
        {
            // The first message for a height/width pair goes out with the flag true and records
            // the pair. Later messages for the same pair go with false.
            if (!HasSizeKey(SizeKey(h, w)))
            {
                _log?.Invoke(m, true);
                AddSizeKey(h, w);
            }
            else
                _log?.Invoke(m, false);
        }

        /// <summary>
        /// Converts to hundredths of an inch, the PaperSize unit: 21 cm gives 21 × 39.37 = 826.77,
        /// and 8.5 inches gives 850. Unit names are matched case-insensitively, and any other unit
        /// throws.
        /// </summary>
        public double ConvertUnitsToPrintSettings(double val, string unit)
        {
            double retVal = val;
            switch (unit.ToLower())
            {
                case "cm":
                    {
                        retVal = val * 39.37;
                        break;
                    }
                case "inches":
                    {
                        retVal = val * 100;
                        break;
                    }
                default:
                    throw new Exception("Invalid Clarity size units :" + unit);
            }
            return retVal;
        }

        internal void OutputAllSizes()
        {
            // Sends the size list with the true flag, but only after some lookup has built it.
            // Call it once all size matching is done.
            if (!string.IsNullOrEmpty(AllSizesOutput))
            {
                _log?.Invoke("Some sizes were not an exact match in the printer driver.", true);
                _log?.Invoke(AllSizesOutput, true);
            }
        }
    }
}
