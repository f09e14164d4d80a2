/*
 * Reads the link table that Revit stores alongside a model file (its TransmissionData) and either
 * lists the model's linked Revit and CAD files or rewrites where those links point.
 * GetRelativeRvtCADLinks, reached through getAllDependencies, reads the desired reference data and
 * resolves relative links against a caller-supplied folder. RemapLinks and RemapLinksWithResults
 * read the last-saved reference data, apply text search-and-replace instructions to matching
 * links, and write the table back only when at least one link changed. Both remap methods share
 * matchesEnum, which filters link types and path types against '|'-separated configuration
 * strings.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Linq;

using System.Collections.Generic;

using log4net;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using Clarity.FileAccessor;

namespace DalviVia
{
    /// <summary>
    /// Revit specific implementation of IFileDependencies interface.
    /// </summary>
    public class RevitFileDependencies : IFileDependencies
    {
        /// <summary>
        /// Static log4net connection.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passing no type filter means refTypes is null, so only RevitLink and CADLink references
        /// are listed. As with that method, the result is null rather than an empty array when
        /// nothing is found.
        /// </summary>
        public string[] getAllDependencies(string fn, string baseFolder) => GetRelativeRvtCADLinks(fn, baseFolder);

        /// <summary>
        /// Turns a link path stored as relative into a full path under basePath. For example,
        /// basePath "C:\Proj\Models" with link "..\Links\a.rvt" becomes "C:\Proj\Links\a.rvt",
        /// because GetFullPath collapses the "..". A path marked relative that is actually rooted
        /// is returned unchanged, with a warning.
        /// </summary>
        private ModelPath getRelativePath(string basePath, ModelPath mp)
        {
            string revitPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            // Path.Combine would discard basePath for a rooted second argument anyway, so rooted
            // paths are only logged and passed through as they are.
            if (Path.IsPathRooted(revitPath))
            {
                log.Warn("     Model Path: " + revitPath + " claims to be relative, but is not.");
                return mp;
            }
            var fullPath = Path.GetFullPath(Path.Combine(basePath, revitPath));
            log.Debug("     Changed link path: " + revitPath + " to " + fullPath);
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(fullPath);
        }

        /// <summary>
        /// Returns a list of relative paths for external file references of given types (Revit and CAD files).
        /// Returns null If nothing found, or if something bad happened.
        /// </summary>
        /// <param name="rvtFile">Revit File to check</param>
        /// <param name="baseFolder">Base path for relative file links</param>
        /// <param name="refTypes">List of ExternalFileReferenceTypes to consider, null is "All" =(RevitLink, CADLink)</param>
        /// <returns>an array of relative path strings suitable to pass as an argument to ProjectWise scripts.  This is exactly how they are stored and run (backslashes as path separators)</returns>
        public string[] GetRelativeRvtCADLinks(string rvtFile, string baseFolder, IList<ExternalFileReferenceType> refTypes = null)
        {
            // Every failure in reading or resolving is caught and logged, and the method then
            // returns null. Callers cannot tell an error apart from a model that has no links.
            try
            {
                log.Info("Getting desired external reference data");
                // Reads the link table straight from the file on disk, without opening the model.
                // A null result means the file carries no such data.
                TransmissionData td = TransmissionData.ReadTransmissionData(new FilePath(rvtFile));
                if (td == null) return null;
                ICollection<ElementId> extRefIds = td.GetAllExternalFileReferenceIds();
                // Returns null for an empty id collection, so callers never receive an empty array
                // from this method.
                if (extRefIds == null || extRefIds.Count == 0) return null;

                List<string> refs = new List<string>();
                // iterate through each reference instance
                foreach (ElementId currRef in extRefIds)
                {
                    // get reference data for the given element
                    ExternalFileReference extRef = td.GetDesiredReferenceData(currRef);
                    // A null filter means only Revit and CAD links. Other reference kinds, such as
                    // keynote or assembly-code tables, are skipped here.
                    if (null == refTypes) // null was passed in, so return all
                    {
                        if (extRef.ExternalFileReferenceType != ExternalFileReferenceType.RevitLink && extRef.ExternalFileReferenceType != ExternalFileReferenceType.CADLink)
                        {
                            continue;
                        }
                    }
                    else // match the incoming types
                    {
                        // A non-null but empty list matches nothing, so the method returns null.
                        if (!refTypes.Contains(extRef.ExternalFileReferenceType)) continue;
                    }

                    // Relative links are resolved against baseFolder, not against the model's own
                    // folder. All other path types use the absolute path Revit computes, so every
                    // string added is a resolved path, not the stored relative text.
                    ModelPath mp = extRef.PathType == PathType.Relative ? getRelativePath(baseFolder, extRef.GetPath()) : extRef.GetAbsolutePath();

                    string refFileName = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                    refs.Add(refFileName);
                }

                // Empty is reported as null, matching the earlier early returns, so callers only
                // need a null check.
                if (refs.Count == 0)
                {
                    return null;
                }
                return refs.ToArray();
            }
            catch (Exception ex)
            {
                log.Error("Exception while retrieving Relative paths", ex);
            }
            return null;
        }

        /// <summary>
        /// Remaps a resource link to some other file/path as requested.
        /// </summary>
        /// <param name="filename">File to remap or scan</param>
        /// <param name="lmInstructions">A list of RemapLinkResults indicating what to search for and what to replace it with.  Filters can restrict which link types / path types / therefore which links to remap.</param>
        public int RemapLinks(string filename, List<LinkRemapInstruction> lmInstructions)
        {
            // Counts instruction matches, not distinct links. One link matched by two instructions
            // adds 2, and SetDesiredReferenceData is called once per match.
            int remapped = 0;
            // With no instructions the file is neither read nor written, and 0 is returned.
            if (lmInstructions == null || lmInstructions.Count == 0)
            {
                log.Info("No remapping lmInstructions provided...");
                return remapped;
            }
            log.Info("Remapping Revit File Links... ");
            FilePath fp = new FilePath(filename);
            // The same FilePath is reused for the final write, so the data goes back into the file
            // it came from.
            TransmissionData td = TransmissionData.ReadTransmissionData(fp);
            if (td == null)
            {
                log.Info("No Transmission Data - unable to fix links!");
                return remapped;
            }
            ICollection<ElementId> extRefIds = td.GetAllExternalFileReferenceIds();
            // Only a null collection returns early here. An empty one simply runs no loop, leaves
            // changed false, and skips the write.
            if (extRefIds == null)
            {
                log.Info("Transmission Data exists, but no external reference ids");
                return remapped;
            }
            bool changed = false;
            foreach (ElementId currRef in extRefIds)
            {
                // Matching uses the last-saved reference data, that is, what is stored in the
                // file, not any desired data already set on it.
                ExternalFileReference extRef = td.GetLastSavedReferenceData(currRef);
                foreach (LinkRemapInstruction instruction in lmInstructions)
                {
                    // An instruction applies only when its LinkType string names this reference's
                    // type, for example "RevitLink|CADLink", or is "*".
                    if (matchesEnum(extRef.ExternalFileReferenceType, instruction.LinkType))
                    {
                        // A link also qualifies when it is stored as Relative but its text is
                        // actually a rooted path, even if the instruction's PathType filter
                        // excludes Relative.
                        if (matchesEnum(extRef.PathType, instruction.PathType) ||
                            (extRef.PathType == PathType.Relative &&
                            Path.IsPathRooted(ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath()))))
                        {
                            string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath());
                            // SearchFor is escaped, so it matches as a literal, case-insensitive
                            // substring. For example "\\OldServer\" matches
                            // "\\oldserver\Proj\a.rvt".
                            var regex = new Regex(Regex.Escape(instruction.SearchFor), RegexOptions.IgnoreCase);
                            if (regex.Match(path).Success)
                            {
                                log.Info("Found a matching link to re-path: " + path);
                                String newPath = string.Empty;
                                // FullReplacement swaps in ReplaceWith as the whole path.
                                // Otherwise only the matched substrings are replaced.
                                if (instruction.FullReplacement)
                                {
                                    newPath = instruction.ReplaceWith;
                                }
                                else
                                {
                                    // ReplaceWith is used as a .NET replacement pattern, so "$"
                                    // sequences in it are treated as substitutions, not literal
                                    // text.
                                    newPath = regex.Replace(path, instruction.ReplaceWith);
                                }

                                log.Info("  => Replacing with: " + newPath);

                                ModelPath newMp = null;
                                PathType newPathType = PathType.Relative;
                                // A result starting with "RSN:" in any case is treated as a Revit
                                // Server location rather than a file path.
                                if (newPath.ToUpper().StartsWith("RSN:"))
                                {
                                    Regex rsnRegex = new Regex(@"RSN://([^/]+)/(.+)", RegexOptions.IgnoreCase);
                                    var match = rsnRegex.Match(newPath);
                                    if (match.Success)
                                    {
                                        log.Info("  Revit Server Path: Central: " + match.Groups[1].Value + " Path: " + match.Groups[2].Value);
                                        newMp = new ServerPath(match.Groups[1].Value, match.Groups[2].Value);
                                        newPathType = PathType.Server;
                                    }
                                    else
                                    {
                                        log.Warn("  Incorrect Revit Server Path attempted to map: " + newPath);
                                        // This skips only the current instruction. Later
                                        // instructions are still tried against the same link, and
                                        // nothing is counted for this one.
                                        continue;
                                    }
                                }
                                else
                                {
                                    newMp = new FilePath(newPath);
                                    // For file paths the link keeps its existing path type, so a
                                    // relative link stays relative even if the new text is rooted.
                                    newPathType = extRef.PathType;
                                }

                                // A link is kept loaded only if it was Loaded or its status is
                                // Unknown. Links that were unloaded or missing are written back as
                                // not loaded.
                                bool shouldLoad = extRef.GetLinkedFileStatus() == LinkedFileStatus.Unknown || extRef.GetLinkedFileStatus() == LinkedFileStatus.Loaded;

                                // ForceUnload wins over the status check above.
                                if (instruction.ForceUnload) shouldLoad = false;

                                td.SetDesiredReferenceData(currRef, newMp, newPathType, shouldLoad);
                                changed = true;
                                remapped++;
                            }
                        }
                    }
                }
            }
            // The file is rewritten only when at least one instruction matched and produced a
            // valid new path.
            if (changed)
            {
                // The transmitted flag is set together with the new desired data, so both go into
                // the single WriteTransmissionData call.
                td.IsTransmitted = true;
                log.Info("Writing updated Revit Link File Data");
                TransmissionData.WriteTransmissionData(fp, td);
            }
            return remapped;
        }

        /// <summary>
        /// Remaps a resource link to some other file/path as requested.  Creates a list of previous / current path(s) mapping, and current type (it's new)
        /// Also, (IMPORTANT), the Reference ID is a property we can use to uniquely identify links in the results.
        /// </summary>
        /// <param name="filename">File to remap or scan</param>
        /// <param name="instructions">A list of RemapLinkResults indicating what to search for and what to replace it with.  Filters can restrict which link types / path types / therefore which links to remap.</param>
        public static IList<RemapLinkResult> RemapLinksWithResults(string filename, List<LinkRemapInstruction> instructions)
        {
            // Follows the same matching steps as RemapLinks, but returns one RemapLinkResult per
            // applied change. It adds a ForceMakeRelative mode and never returns null: the list is
            // empty when nothing was done.
            int remapped = 0;
            if (instructions == null || instructions.Count == 0)
            {
                log.Info("No remapping instructions provided...");
                return new List<RemapLinkResult>();
            }
            log.Info("Remapping Revit File Links... ");
            // The file name is converted as a user-visible path, so any form ModelPathUtils
            // accepts can be used, not only a local file path. The same ModelPath is used for the
            // final write.
            ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(filename);
            TransmissionData td = TransmissionData.ReadTransmissionData(mp);
            if (td == null)
            {
                log.Info("No Transmission Data - unable to fix links!");
                return new List<RemapLinkResult>();
            }
            ICollection<ElementId> extRefIds = td.GetAllExternalFileReferenceIds();
            if (extRefIds == null)
            {
                log.Info("Transmission Data exists, but no external reference ids");
                return new List<RemapLinkResult>();
            }
            var results = new List<RemapLinkResult>();

            // Logging is switched on only for the first reference. The first pass sets a logging
            // delegate, and every later pass finds it non-null and replaces it with a no-op, so
            // the ForceMakeRelative message appears once per call.
            Action<string> logMsg = null;

            bool changed = false;
            foreach (ElementId currRef in extRefIds)
            {
                if (logMsg == null)
                {
                    logMsg = delegate (string msg) { log.Info(msg); };
                }
                else
                {
                    logMsg = delegate (string msg) { };
                }

                // As in RemapLinks, matching is done against the data saved in the file.
                ExternalFileReference extRef = td.GetLastSavedReferenceData(currRef);
                foreach (LinkRemapInstruction instruction in instructions)
                {
                    if (matchesEnum(extRef.ExternalFileReferenceType, instruction.LinkType))
                    {
                        if (matchesEnum(extRef.PathType, instruction.PathType) ||
                            (extRef.PathType == PathType.Relative &&
                            Path.IsPathRooted(ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath()))))
                        {

                            string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetPath());
                            String newPath = string.Empty;
                            PathType newPathType = PathType.Relative;
                            ModelPath newMp = null;

                            // Handle this special case first...
                            if (instruction.ForceMakeRelative)
                            {
                                // ForceMakeRelative ignores SearchFor and keeps only the file
                                // name. For example "C:\Links\a.rvt" becomes "a.rvt", and
                                // newPathType stays Relative, so the link points to the model's
                                // own folder.
                                int lastSep = path.LastIndexOfAny(new char[] { '\\', '/' });
                                if (lastSep >= 0)
                                {
                                    newPath = path.Substring(lastSep + 1);
                                }
                                else
                                {
                                    newPath = path;
                                }
                                newMp = new FilePath(newPath);
                                logMsg("Forcing links to relative in the same folder as the file.");
                            }
                            else
                            {
                                // Same literal, case-insensitive substring search as in
                                // RemapLinks.
                                var regex = new Regex(Regex.Escape(instruction.SearchFor), RegexOptions.IgnoreCase);
                                if (regex.Match(path).Success)
                                {
                                    log.Info("Found a matching link to re-path: " + path);

                                    if (instruction.FullReplacement)
                                    {
                                        newPath = instruction.ReplaceWith;
                                    }
                                    else
                                    {
                                        newPath = regex.Replace(path, instruction.ReplaceWith);
                                    }

                                    log.Info("  => Replacing with: " + newPath);
                                    if (newPath.ToUpper().StartsWith("RSN:"))
                                    {
                                        Regex rsnRegex = new Regex(@"RSN://([^/]+)/(.+)", RegexOptions.IgnoreCase);
                                        var match = rsnRegex.Match(newPath);
                                        if (match.Success)
                                        {
                                            log.Info("  Revit Server Path: Central: " + match.Groups[1].Value + " Path: " + match.Groups[2].Value);
                                            newMp = new ServerPath(match.Groups[1].Value, match.Groups[2].Value);
                                            newPathType = PathType.Server;
                                        }
                                        else
                                        {
                                            log.Warn("  Incorrect Revit Server Path attempted to map: " + newPath);
                                            // This moves on to the next instruction. newPath is
                                            // already set here, but this result is never recorded,
                                            // because the recording step below is skipped.
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        newMp = new FilePath(newPath);
                                        newPathType = extRef.PathType;
                                    }
                                }
                            }
                            // An empty newPath means no change: either nothing matched or
                            // ForceMakeRelative found a path ending in a separator. No result is
                            // recorded for it.
                            if (!String.IsNullOrEmpty(newPath))
                            {
                                // OriginalStatus and SetShouldLoad record the load state before
                                // and after the change.
                                var remapResult = new RemapLinkResult
                                {
                                    OldPath = path,
                                    NewPath = newPath,
                                    OldPathType = extRef.PathType,
                                    NewPathType = newPathType,
                                    RefType = extRef.ExternalFileReferenceType,
                                    OriginalStatus = extRef.GetLinkedFileStatus()
                                };

                                bool shouldLoad = extRef.GetLinkedFileStatus() == LinkedFileStatus.Unknown || extRef.GetLinkedFileStatus() == LinkedFileStatus.Loaded;

                                // Per the summary, the referencing id is the key callers use to
                                // tell links apart in the results.
                                remapResult.Id = extRef.GetReferencingId();

                                if (instruction.ForceUnload) shouldLoad = false;
                                remapResult.SetShouldLoad = shouldLoad;

                                results.Add(remapResult);

                                // A link matched by several instructions gets several results and
                                // several SetDesiredReferenceData calls.
                                td.SetDesiredReferenceData(currRef, newMp, newPathType, shouldLoad);
                                changed = true;
                                remapped++;
                            }
                        }
                    }
                }

            }
            if (changed)
            {
                td.IsTransmitted = true;
                log.Info("Writing updated Revit Link File Data");
                // Writes back to the ModelPath that was read, not to a freshly built FilePath.
                TransmissionData.WriteTransmissionData(mp, td);
            }
            return results;
        }

        /// <summary>
        /// Checks if a 'string' is in a list of (configuration) | separated strings.
        /// </summary>
        /// <param name="targetValue">The value to search in the list of strings</param>
        /// <param name="configuredValue">The list of strings to search. Can use * to mean "any value"</param>
        /// <returns>True if contains value, false otherwise</returns>
        private static bool matchesEnum(System.Enum targetValue, string configuredValue)
        {
            // "*" matches every value without parsing. A null configuredValue is not equal to "*",
            // so it reaches Split, throws, and ends up as false in the outer catch.
            if (configuredValue == "*") return true;


            try
            {
                // Each '|'-separated part is tried in turn. For example "RevitLink|CADLink"
                // against CADLink fails on the first part and succeeds on the second.
                foreach (string part in configuredValue.Split('|'))
                {
                    try
                    {
                        // Parsing ignores case and surrounding spaces. A part that names no value
                        // of this enum throws, and the empty catch moves on to the next part.
                        var t = System.Enum.Parse(targetValue.GetType(),
                            part.Trim(), true);
                        // Compares by the enum's name text, so the parsed value and the target
                        // must resolve to the same member name.
                        if (t != null && t.ToString() == targetValue.ToString())
                            return true;
                    }
                    catch
                    {
                    }
                }
                // No part matched.
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
