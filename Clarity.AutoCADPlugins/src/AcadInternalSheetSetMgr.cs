/*
 * Reads a sheet set file through AcSheetManagerXML and walks its XML tree of AcSmSheetSet,
 * AcSmSubset and AcSmSheet nodes, wrapping each node in a small object whose properties read
 * AcSmProp children on demand. GetSheetsFromDST returns these sheet wrappers as they are.
 * GetAllSheetsDrawingFullPath resolves each sheet's drawing file and groups sheets by drawing into
 * AcadSheetSetDwg entries that map a layout name to a display title. Both methods take an optional
 * subset name, matched without regard to case, and keep the first match. Exceptions raised inside
 * either method's try block are logged through the optional callback, not thrown.
 */
using Clarity.FileAccessor;
using Clarity.ProcessUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;

namespace Clarity.AutoCADPlugins
{
    class AcadInternalSheetSetMgr
    {
        /// <summary>
        /// May be null; every use goes through ?.Invoke, so a null callback just drops the
        /// messages.
        /// </summary>
        Action<string> _log;

        public AcadInternalSheetSetMgr(Action<string> log) {
            _log = log;
        }

        /// <summary>
        /// Returns every sheet in the set, or only those under the named subset. If an exception
        /// occurs, it is logged and the method returns whatever was collected so far, possibly an
        /// empty list.
        /// </summary>
        internal IList<ACMSheet> GetSheetsFromDST(
            string sheetSetFile, string subSetName = "")
        {
            AcSheetManagerXML xmlDoc = new AcSheetManagerXML();
            List<ACMSheet> sheetsToReturn = new List<ACMSheet>();
            
            try
            {
                xmlDoc.LoadFromDstFile(sheetSetFile);

                // Matches only a direct AcSmSheetSet child of the root. If there is none, sheetSet
                // is null and the next SelectNodes call throws, which ends in the catch with an
                // empty result.
                XmlNode sheetSet = xmlDoc.DocumentElement.SelectSingleNode(
                    "AcSmSheetSet");

                if (!string.IsNullOrEmpty(subSetName)) {

                    var subSets = new List<ACMSheetSubset>();
                    // The leading "//" searches the whole document, not just sheetSet, so nested
                    // subsets at any depth are candidates too.
                    foreach (XmlNode subset in sheetSet.SelectNodes(
                        "//AcSmSubset")) {
                        var item = new ACMSheetSubset(subset, sheetSetFile, _log);
                        subSets.Add(item);
                    }
                    _log?.Invoke($"Found {subSets.Count} Sheet Subsets.");

                    ACMSheetSubset mySubset = null;
                    // Both sides are lowered, so "Architectural" matches "architectural". Name
                    // falls back to LayoutName; if a subset has neither, ToLower throws and the
                    // catch takes over.
                    var matchingSubsets = subSets
                        .Where(x => x.Name.ToLower() == subSetName.ToLower())
                        .ToList();
                    if (matchingSubsets == null || matchingSubsets.Count == 0) {
                        _log?.Invoke(
                            "No Sheet Subset found with name '" + 
                            subSetName + "'");
                        return new List<ACMSheet>();
                    }

                    if (matchingSubsets.Count > 0) {
                        if (matchingSubsets.Count > 1) {
                            _log?.Invoke(
                                "Warning: Found more than one Subset with name '"+
                                subSetName+"' - going to take the first one");
                        }
                        // With duplicates, the one earliest in document order wins.
                        mySubset = matchingSubsets[0];
                    }
                    
                    // Sheets uses a descendant search, so sheets inside child subsets of the match
                    // are returned as well.
                    foreach (XmlNode sheet in mySubset.Sheets) {
                        var item = new ACMSheet(sheet, sheetSetFile, _log);
                        sheetsToReturn.Add(item);
                    }
                    return sheetsToReturn;
                }

                // Without a subset name, every AcSmSheet in the document is taken, whichever
                // subset holds it.
                foreach (XmlNode sheet in sheetSet.SelectNodes("//AcSmSheet"))
                {
                    var item = new ACMSheet(sheet, sheetSetFile, _log);
                    sheetsToReturn.Add(item);
                }
                
            }
            catch (Exception e)
            {
                _log?.Invoke($"Exception: {e}");
            }
            return sheetsToReturn;
        }
        /// <summary>
        /// Holds one XML node plus the sheet set path and log. Each property queries the node again
        /// on every read, and nothing is cached.
        /// </summary>
        internal class ACMBase
        {
            protected string sheetSetFile;
            protected Action<string> _log;
            protected XmlNode subsetNodeItem;

            public ACMBase(
                XmlNode subsetNodeItem1, string sheetSetFile, Action<string> log)
            {
                subsetNodeItem = subsetNodeItem1;
                this.sheetSetFile = sheetSetFile;
                _log = log;
            }

            /// <summary>
            /// Reads the Name prop of the node's layout reference child, or null if that child or
            /// prop is absent.
            /// </summary>
            public string LayoutName
            {
                get
                {
                    XmlNode nameNode = subsetNodeItem.SelectSingleNode(
                        "./AcSmAcDbLayoutReference/AcSmProp[@propname='Name']");

                    return nameNode == null ? null : nameNode.InnerText;
                }
            }

            /// <summary>
            /// Prefers the node's own Name prop. For example, a node without one whose layout
            /// reference Name is "A-101" yields "A-101".
            /// </summary>
            public string Name
            {
                get
                {
                    XmlNode nameNode = subsetNodeItem.SelectSingleNode(
                        "./AcSmProp[@propname='Name']");

                    return nameNode == null ? LayoutName : nameNode.InnerText;
                }
            }

            /// <summary>
            /// Returns the text of the first AcSmProp with the given propname, or null. The
            /// parameter shadows the field of the same name.
            /// </summary>
            protected string getProp(XmlNode subsetNodeItem, string propName)
            {
                XmlNode nameNode = subsetNodeItem.SelectSingleNode(
                    "./AcSmProp[@propname='" + propName + "']");

                return nameNode == null ? null : nameNode.InnerText;

            }
        }
        internal class ACMSheet: ACMBase
        {

            public ACMSheet(
                XmlNode subsetNodeItem1, string sheetSetFile, Action<string> log) 
                : base(subsetNodeItem1, sheetSetFile, log)
            {
            }
            /// <summary>
            /// Joins number and title with a space: Number "A-101" and Title "Ground Floor" give
            /// "A-101 Ground Floor". An empty or missing number gives just Title.
            /// </summary>
            public string FormattedTitle
            {
                get
                {
                    string number = getProp(subsetNodeItem, "Number");
                    return string.IsNullOrEmpty(number)
                        ? Title
                        : number + " " + Title;

                }
            }

            public string Number
            {
                get
                {
                    string number = getProp(subsetNodeItem, "Number");
                    return number;

                }
            }

            /// <summary>
            /// Falls back to Name, which falls back to LayoutName, so it is null only when all
            /// three are missing.
            /// </summary>
            public string Title
            {
                get
                {
                    string title = getProp(subsetNodeItem, "Title");
                    return string.IsNullOrEmpty(title)
                        ? Name
                        : title;
                }
            }

            /// <summary>
            /// Resolves the sheet's drawing file. It returns an existing file path when one is
            /// found, null when there is no FileName prop, and "" when FileName is empty or names a
            /// missing file.
            /// </summary>
            public string Drawing
            {
                get
                {
                    //try relative path first
                    XmlNode relativeFilenameNode = subsetNodeItem.SelectSingleNode(
                        "./AcSmAcDbLayoutReference/AcSmProp[@propname='Relative_FileName']");

                    if (relativeFilenameNode != null)
                    {
                        // The relative name is resolved against the sheet set file's folder. For
                        // example, set C:\Proj\set.dst and "..\Dwg\A.dwg" give
                        // C:\Proj\..\Dwg\A.dwg, which GetFullPath reduces to C:\Dwg\A.dwg.
                        string path = Path.GetFullPath(
                            Path.Combine(
                                Path.GetDirectoryName(sheetSetFile), 
                                relativeFilenameNode.InnerText));

                        if (string.IsNullOrEmpty(path))
                        {
                            _log?.Invoke($"Relative Sheet set drawing file is empty");
                        }
                        else {
                            if (File.Exists(path))
                            {
                                return path;
                            }
                            else
                            {
                                // A missing relative target is only logged; control falls through
                                // to the absolute FileName prop.
                                _log?.Invoke($"Relative Sheet set drawing file missing : {path}");
                            }

                        }

                    }



                    XmlNode filenameNode = subsetNodeItem.SelectSingleNode(
                        "./AcSmAcDbLayoutReference/AcSmProp[@propname='FileName']");
                    // Returns null here even when a relative path was tried and its file was
                    // missing.
                    if (filenameNode == null) {
                        return null;
                    }

                    if (string.IsNullOrEmpty(filenameNode.InnerText))
                    {
                        _log?.Invoke($"Sheet set drawing fileName is empty");
                    }
                    else
                    {

                        if (File.Exists(filenameNode.InnerText))
                        {
                            return filenameNode.InnerText;
                        }
                        else
                        {
                            _log?.Invoke($"Sheet set drawing fileName is missing : {filenameNode.InnerText}");
                        }
                    }

                    // The empty string marks a FileName prop that was present but unusable;
                    // addSheet skips both this and null.
                    return "";
                }

                
            }
        }       
        
        /// <summary>
        /// Wraps an AcSmSubset node. GetSheetsFromDST and GetAllSheetsDrawingFullPath match subsets
        /// by Name and read their Sheets.
        /// </summary>
        private class ACMSheetSubset : ACMBase
        {
            public ACMSheetSubset(
                XmlNode subsetNodeItem1, string sheetSetFile, Action<string> log)
                : base(subsetNodeItem1, sheetSetFile, log)
            {
            }

            /// <summary>
            /// ".//" takes sheets at any depth below this subset, including those in nested
            /// subsets.
            /// </summary>
            public XmlNodeList Sheets
            {
                get {
                    return subsetNodeItem.SelectNodes(".//AcSmSheet");
                }
            }
            /// <summary>
            /// "./" takes only direct child subsets, unlike Sheets.
            /// </summary>
            public IList<ACMSheetSubset> ChildSubsets
            {
                get {
                    var result = new List<ACMSheetSubset>();
                    foreach (XmlNode subset in
                        subsetNodeItem.SelectNodes("./AcSmSubset"))
                    {
                        result.Add(
                            new ACMSheetSubset(subset, sheetSetFile, _log));
                    }
                    return result;
                }
            }

        }

        /// <summary>
        /// Groups the sheets of the whole set, or of the named subset, into one entry per existing
        /// drawing file, keyed by full path. Sheets whose drawing cannot be resolved are left out.
        /// </summary>
        internal List<AcadSheetSetDwg> GetAllSheetsDrawingFullPath(
            string sheetSetFile, string subsetName = "")
        {
            AcSheetManagerXML xmlDoc = new AcSheetManagerXML();
            // Collects sheet names with a "(Sheet)" suffix, used only in the diagnostic message in
            // the finally block.
            List<string> result = new List<string>();
            List<AcadSheetSetDwg> sheetsToReturn = new List<AcadSheetSetDwg>();
            try {
                xmlDoc.LoadFromDstFile(sheetSetFile);

                XmlNode sheetSet = xmlDoc.DocumentElement.SelectSingleNode(
                    "AcSmSheetSet");

                if (!string.IsNullOrEmpty(subsetName)) {

                    var subSets = new List<ACMSheetSubset>();
                    foreach (XmlNode subset in sheetSet.SelectNodes(
                        "//AcSmSubset")) {
                        var item = new ACMSheetSubset(subset, sheetSetFile, _log);
                        subSets.Add(item);
                    }
                    _log?.Invoke($"Found {subSets.Count} Sheet Subsets.");

                    ACMSheetSubset mySubset = null;
                    var matchingSubsets = subSets
                        .Where(x => x.Name.ToLower() == subsetName.ToLower())
                        .ToList();
                    if (matchingSubsets == null || matchingSubsets.Count == 0) {
                        _log?.Invoke(
                            "No Sheet Subset found with name '" + 
                            subsetName + "'");
                        return sheetsToReturn;
                    }

                    if (matchingSubsets.Count > 0) {
                        if (matchingSubsets.Count > 1) {
                            _log?.Invoke(
                                "Warning: Found more than one Subset with name '" + 
                                subsetName + "' - going to take the first one");
                        }
                        mySubset = matchingSubsets[0];
                    }
                    
                    // Each sheet's Drawing is read here, so file existence checks run once per
                    // sheet.
                    foreach (XmlNode sheet in mySubset.Sheets) {
                        var item = new ACMSheet(sheet, sheetSetFile, _log);
                        
                        addSheet(sheetsToReturn, item.Name, item.Drawing, item.FormattedTitle);
                    }
                    
                    return sheetsToReturn;
                }

                foreach (XmlNode sheet in sheetSet.SelectNodes("//AcSmSheet")) {
                    ACMSheet acSheet = new ACMSheet(sheet, sheetSetFile, _log);

                    // Filled only on the whole-set path. On the subset path it stays empty, so the
                    // finally message lists no items there.
                    result.Add(acSheet.Name + "(Sheet)");
                    
                    
                    //Adding only if no subset specified (Subset are loaded separately)
                    if (string.IsNullOrEmpty(subsetName))
                    {
                        addSheet(sheetsToReturn, acSheet.Name, acSheet.Drawing, acSheet.FormattedTitle);
                    }
                }
                
                

                return sheetsToReturn;

            }
            catch (Exception e) {
                _log?.Invoke("Error reading DST file:  " + sheetSetFile + ". Details: " + e.Message);
            }
            finally
            {
                // The finally block runs on every exit, including the early returns in the subset
                // branch, so any empty result, whatever the cause, adds this message.
                if (sheetsToReturn.Count <= 0)
                    _log?.Invoke("Did not find sheet set in DST file:  " + sheetSetFile + ". All items found: " + string.Join(",", result));
            }
            return sheetsToReturn;
        }

        /// <summary>
        /// Merges one sheet into the list. Sheets sharing a drawing path end up in one entry. For
        /// example, layouts "L1" and "L2" both in C:\Dwg\A.dwg give a single entry with two keys.
        /// </summary>
        private void addSheet(List<AcadSheetSetDwg> sheetsToReturn, string itemName, string sheetDrawing, string sheetTitle)
        {
            // Drops sheets whose drawing was not resolved, covering both the null and the ""
            // results of Drawing.
            if (string.IsNullOrEmpty(sheetDrawing))
                return;
            
            Dictionary<string, string> layoutDict = new Dictionary<string, string>();
            // Paths are compared as exact strings, so two spellings of the same file make separate
            // entries.
            AcadSheetSetDwg currentSheetDwg = sheetsToReturn.FirstOrDefault(x => x.DwgFullPath == sheetDrawing);

            if (currentSheetDwg != null)
            {
                // This is the entry's own dictionary, so the add below changes it in place;
                // reassigning it keeps the same object.
                layoutDict = currentSheetDwg.LayoutToName;
                // A repeated layout name keeps the title seen first. A null or empty name adds
                // nothing but still leaves the entry in place.
                if(!string.IsNullOrEmpty(itemName) && !layoutDict.ContainsKey(itemName))
                    layoutDict.Add(itemName, sheetTitle);
                currentSheetDwg.LayoutToName = layoutDict;
            }
            else
            {
                currentSheetDwg = new AcadSheetSetDwg() { DwgFullPath = sheetDrawing };
                if (!string.IsNullOrEmpty(itemName) && !layoutDict.ContainsKey(itemName))
                    layoutDict.Add(itemName, sheetTitle);
                currentSheetDwg.LayoutToName = layoutDict;
                
                sheetsToReturn.Add(currentSheetDwg);
            }
        }       
    }

    /// <summary>
    /// One drawing file with a map from layout name to formatted title. The constructor leaves the
    /// map null; addSheet always assigns one before adding the entry to its list.
    /// </summary>
    class AcadSheetSetDwg
    {
        public string DwgFullPath { get; set; }

        //Layout to Name
        public Dictionary<string, string> LayoutToName { get; set; }
        public AcadSheetSetDwg()
        {
            LayoutToName = null;
        }

        public static string PARAMETER_NAME = "SheetSetDetails";
    }
}
