/*
 * Works on the transmission data stored with a Revit model through the Revit API, and finds where
 * a local Revit Server keeps its files. The transmission helpers share one pattern: read the data
 * for a path, return early or give null when nothing is there, and loop over the external file
 * references. The marking and link-path methods write the data back, and only after a change.
 * IsTransmitted, GetTransmissionManifest and GetAllLinks catch and log every exception and return
 * false or null. copyDirToTempDir makes a fresh copy of a folder tree under the temp path. The two
 * Determine methods read a DefaultStoragePath from a service config file and fall back to fixed
 * ProgramData folders.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB;
using log4net;
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Reflection;

namespace DalviVia
{
    internal static class RevitServerUtils
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Writes only when the flag is not yet set, so repeated calls leave an already-marked file
        /// unchanged.
        /// </summary>
        internal static void MarkForTransmission(string filePath)
        {
            FilePath fp = new FilePath(filePath);
            if (!TransmissionData.IsDocumentTransmitted(fp))
            {
                TransmissionData td = TransmissionData.ReadTransmissionData(fp);
                
                // With no transmission data there is nothing to flag, so the file is left as is.
                if (td == null) // no xml?
                {
                    log.Info("No Transmission Data: Cannot mark for transmission");
                    return;
                }

                td.IsTransmitted = true;
                // The flag lives only in the in-memory copy until this write persists it to the
                // model file.
                TransmissionData.WriteTransmissionData(fp, td); // write
                 
                log.Info("Marked for Transmission");
            }
            else
            {
                log.Info("Already marked for transmit: " + filePath);
            }
        }

        /// <summary>
        /// Turns server-path Revit links into relative links that use only the file name. The
        /// change goes in as desired reference data, which is written back only if at least one
        /// link was changed.
        /// </summary>
        internal static void MakePathTypesRelative(string filePath)
        {
            log.Info("Fixing Revit File Links... ");
            FilePath fp = new FilePath(filePath);
            TransmissionData td = TransmissionData.ReadTransmissionData(fp);
            if (td == null)
            {
                log.Info("No Transmission Data - unable to fix links!");
                return;
            }

            ICollection<ElementId> erIds = td.GetAllExternalFileReferenceIds();
            if (erIds == null)
            {
                log.Info("Transmission Data exists, but no external reference ids");
                return;
            }
            bool changed = false;
            foreach (ElementId erId in erIds)
            {
                ExternalFileReference ER = td.GetLastSavedReferenceData(erId);
                // Only Revit links with a Server path type are rewritten. Other reference types
                // and path types are left untouched.
                if (ER.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                {
                    
                    string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(ER.GetPath());
                    log.Debug("  - " + ER.PathType.ToString() + ": " + path);
                    if (ER.PathType == PathType.Server)
                    {
                        // The file name is taken after the last '/'. For example
                        // "Folder/Sub/Link.rvt" becomes "Link.rvt". A path with no '/' is left
                        // unchanged.
                        int lastPosDirChar = path.LastIndexOf('/');
                        if (lastPosDirChar >= 0)
                        {
                            string justfilename = path.Substring(lastPosDirChar + 1);
                            FilePath fpNewPath = new FilePath(justfilename);
                            log.Debug("  - Changing to: " + justfilename);
                            LinkedFileStatus status = ER.GetLinkedFileStatus();
                            // Keeps the link's load state. Loaded or ReferenceChanged links stay
                            // loaded, and any other status is written as unloaded.
                            bool isLoaded = 
                                status == LinkedFileStatus.Loaded
                                || status == LinkedFileStatus.ReferenceChanged;
                            
                            td.SetDesiredReferenceData(erId, fpNewPath, PathType.Relative, isLoaded);
                            changed = true;
                        }
                    }
                }
            }

            // OverWrite the prevoius data with the updated links. Save transmission data.
            if (changed)
            {
                // Skipping the write when nothing changed leaves the model file untouched.
                log.Info("Writing updated Revit Link File Data");
                TransmissionData.WriteTransmissionData(fp, td);
            }
        }

        /// <summary>
        /// Any failure, including missing transmission data (td null), ends in the catch and
        /// returns false, so callers cannot tell "not transmitted" from "could not read".
        /// </summary>
        internal static bool IsTransmitted(string rvtFile)
        {
            try
            {
                TransmissionData td = TransmissionData.ReadTransmissionData(new FilePath(rvtFile));
                return td.IsTransmitted;
            }
            catch (Exception ex)
            {
                log.Error("Exception while reading file transmission data", ex);
            }

            return false;
        }

        /// <summary>
        /// Returns a CSV text with a header and one quoted row per external reference. It returns
        /// null when there is no data, no references, or an exception.
        /// </summary>
        internal static string GetTransmissionManifest(string rvtFile)
        {
            try
            {
                TransmissionData td = TransmissionData.ReadTransmissionData(new FilePath(rvtFile));
                if (td == null)
                    return null;

                ICollection<ElementId> erIds = td.GetAllExternalFileReferenceIds();
                if (erIds == null || erIds.Count == 0)
                    return null;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("\"ElementId\",\"Link Type\",\"File\",\"Path Type\",\"Path\"");
                foreach (ElementId erId in erIds)
                {
                    ExternalFileReference ER = td.GetLastSavedReferenceData(erId);
                    // Uses the absolute path of the last-saved reference, not the user-visible
                    // relative form.
                    string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(ER.GetAbsolutePath());
                    log.Debug("Manifest Path for ElementId: " + erId + ": " + path);
                    string file = string.Empty, dir = string.Empty;
                    if (!string.IsNullOrEmpty(path))
                    {
                        file = System.IO.Path.GetFileName(path);
                        // The Path column is filled only for rooted paths. For a relative path
                        // such as "Link.rvt", File is "Link.rvt" and Path is empty.
                        if (System.IO.Path.IsPathRooted(path))
                            dir = System.IO.Path.GetDirectoryName(path);
                    }
                    string line = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"",
                        erId, ER.ExternalFileReferenceType.ToString(), file, ER.PathType.ToString(), dir);

                    sb.AppendLine(line);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                log.Error("Exception while building file manifest", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is no data, no references, or an error. It can return an empty
        /// list when refTypes filters out every reference.
        /// </summary>
        internal static IList<ExternalFileReference> GetAllLinks(string rvtFile, IList<ExternalFileReferenceType> refTypes = null)
        {
            try
            {
                // Get the last saved set
                log.Info("Getting last-saved external reference data");
                TransmissionData td = null;
                
                // Unlike the other helpers, the path is converted with ModelPathUtils rather than
                // wrapped in FilePath.
                td = TransmissionData.ReadTransmissionData(ModelPathUtils.ConvertUserVisiblePathToModelPath(rvtFile)); //read the file data

                if (td == null)
                    return null;

                ICollection<ElementId> erIds = td.GetAllExternalFileReferenceIds();
                if (erIds == null || erIds.Count == 0)
                    return null;

                // build a list of the links
                List<ExternalFileReference> links = new List<ExternalFileReference>();
                foreach (ElementId erId in erIds)
                {
                    ExternalFileReference ER = td.GetLastSavedReferenceData(erId);
                    // A null refTypes means no filtering, so every reference type is returned.
                    if (refTypes == null || refTypes.Contains(ER.ExternalFileReferenceType))
                        links.Add(ER);
                }
                return links;
            }
            catch (Exception ex)
            {
                log.Error("Exception while retrieving all External References", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the new directory's path. The source tree is copied recursively and keeps its
        /// relative layout.
        /// </summary>
        internal static string copyDirToTempDir(string source)
        {
            Random r = new Random();
            string target = null;
            bool found = false;
            // Retries random non-negative numbers under the temp path until it finds a name that
            // doesn't exist yet.
            while (!found)
            {
                string tempBase = Path.GetTempPath();
                int next = r.Next();
                target = Path.Combine(tempBase, next.ToString());
                if (!Directory.Exists(target))
                    found = true;
            }

            log.Info("Copying " + source + " to " + target);
            // create tempdir
            Directory.CreateDirectory(target);

            // copy all files in source dir to target
            string[] files = Directory.GetFiles(source, "*.*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                // Maps each file by replacing the source text with the target. Example: source
                // "C:\in", file "C:\in\a\b.rvt" gives "<temp>\123\a\b.rvt". Every occurrence of
                // the source text in the path is replaced.
                string dest = file.Replace(source, target);
                log.Info("Copying " + file);
                string destDir = Path.GetDirectoryName(dest);
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                // Copies without overwrite. The target tree is new, so existing destination files
                // are not expected.
                File.Copy(file, dest);
            }
            return target;
        }



        /// <summary>
        /// Looks for the DataService config first, then the ModelService one. If neither file
        /// exists, or reading or parsing fails, it returns the fixed default.
        /// </summary>
        internal static string DetermineRevitServerProjectLocation()
        {
            string RevitServerProjectLocation = string.Empty;
            // if RS 2015 is installed
            string RevitServerConfig_2015_DataServicesConfigFile = Path.Combine(
                Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                @"Autodesk\Revit Server 2015\Services\DataService\Config\DataStorageService.config");
            if(!File.Exists(RevitServerConfig_2015_DataServicesConfigFile))
                RevitServerConfig_2015_DataServicesConfigFile = Path.Combine(
                Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                @"Autodesk\Revit Server 2015\Services\ModelService\Config\DataStorageService.config");
            
            // Default (no RS install) @"C:\ProgramData\Autodesk\Revit Server 2015\Projects"
            string HardCodedDefaultRSProjectLocation = @"C:\ProgramData\Autodesk\Revit Server 2015\Projects";

            if (File.Exists(RevitServerConfig_2015_DataServicesConfigFile))
            {
                // Read the RS Config file
                try
                {
                    // The declaration is prepended to the file text before parsing, because the
                    // file is stored without one.
                    string configFileContents = File.ReadAllText(RevitServerConfig_2015_DataServicesConfigFile);
                    // workaround: adding xml hearder as the exported config file should have this, but does not
                    configFileContents = "<?xml version=\"1.0\"?>" + configFileContents;

                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(configFileContents);
                    
                    // Reads the DefaultStoragePath attribute of the root element. A missing node
                    // or attribute throws a null reference error, which the catch turns into the
                    // default.
                    string DefaultStoragePath = xDoc.SelectSingleNode("/DataStorageServiceConfiguration").Attributes["DefaultStoragePath"].Value;
                    // Drops one trailing backslash, so "D:\RS\Projects\" becomes "D:\RS\Projects".
                    if (DefaultStoragePath.EndsWith("\\")) DefaultStoragePath = DefaultStoragePath.Substring(0, DefaultStoragePath.Length - 1);
                    RevitServerProjectLocation = DefaultStoragePath;
                    log.Info("Revit Server Project Location: " + RevitServerProjectLocation);
                }
                catch(Exception ex)
                {
                    log.Warn("Unable to dynamically read the RS Project location. Falling back to default: " + HardCodedDefaultRSProjectLocation, ex);
                    return HardCodedDefaultRSProjectLocation;
                }
            }
            else
            {
                // Can't find the config file, use default
                log.Warn("Unable to dynamically read the RS Project location. Falling back to default: " + HardCodedDefaultRSProjectLocation);
                RevitServerProjectLocation = HardCodedDefaultRSProjectLocation;
            }
            return RevitServerProjectLocation;
        }

        /// <summary>
        /// No existence check is made here. A missing LocalService config throws on read and falls
        /// through to the fixed Cache default.
        /// </summary>
        internal static string DetermineRevitServerCacheLocation()
        {
            string revitServerCacheLocation = string.Empty;

            string RevitServerConfig_2015_LocalServicesConfigFile = Path.Combine(
                Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                @"Autodesk\Revit Server 2015\Services\LocalService\Config\DataStorageService.config");
            string HardCodedDefaultRSCacheLocation = @"C:\ProgramData\Autodesk\Revit Server 2015\Cache";

            try
            {
                string configFileContents = File.ReadAllText(RevitServerConfig_2015_LocalServicesConfigFile);
                // workaround: adding xml hearder as the exported config file should have this, but does not
                configFileContents = "<?xml version=\"1.0\"?>" + configFileContents;

                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(configFileContents);

                string DefaultStoragePath = xDoc.SelectSingleNode("/DataStorageServiceConfiguration").Attributes["DefaultStoragePath"].Value;
                if (DefaultStoragePath.EndsWith("\\")) DefaultStoragePath = DefaultStoragePath.Substring(0, DefaultStoragePath.Length - 1);
                revitServerCacheLocation = DefaultStoragePath;
                log.Info("Revit Server Project Location: " + revitServerCacheLocation);
            }
            catch (Exception ex)
            {
                log.Warn("Unable to dynamically read the RS Project location. Falling back to default: " + HardCodedDefaultRSCacheLocation, ex);
                revitServerCacheLocation = HardCodedDefaultRSCacheLocation;
            }

            return revitServerCacheLocation;
        }
    }
}
