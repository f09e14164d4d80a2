/*
 * Splits ProjectWise path strings into their parts and resolves them to folders. Paths of the form
 * pw:\\server:datasource\rest are taken apart by one regex: ExtractProjectWiseServer returns the
 * server and datasource, and removeServer keeps only the rest. getFolderByPath normalises the path
 * with cleanupPath and tries a GUID-based lookup. It then falls back to the path lookup on the
 * ProjectWise instance and returns null if both fail. The file-name helpers treat a path as naming
 * a file only when it has an extension, unless told otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using ProjectWiseBridge;

namespace Clarity.ProjectWiseFileAccessor
{
    internal static class ProjectWiseSystemIO
    {
        /// <summary>
        /// A path counts as naming a file only if its last segment has an extension:
        /// "Folder\plan.dgn" gives "plan.dgn", while "Folder\Sub" gives "".
        /// </summary>
        internal static string getFileName(string pathedFileInPW)
        {
            if (string.IsNullOrEmpty(pathedFileInPW))
                return "";

            if (Path.HasExtension(pathedFileInPW))
                return Path.GetFileName(pathedFileInPW);
            else
                return "";
        }

        // since files can have a "dot" in them,  we pass a param that ignores the need for extension
        internal static string removeFilename(string pathedFileInPW,bool forcedAcceptNoExtension = false)
        {
            if (string.IsNullOrEmpty(pathedFileInPW))
                return "";

            string old = pathedFileInPW;

            // Without an extension the path is taken as a folder and returned unchanged, unless
            // forcedAcceptNoExtension is set.
            if (Path.HasExtension(old) | forcedAcceptNoExtension)
            {                
                // The cut is made at the last backslash, or at the last forward slash if there is
                // no backslash; a separator only at index 0, or none at all, yields "". E.g.
                // "Folder\Sub\plan.dgn" becomes "Folder\Sub" and "plan.dgn" becomes "".
                if (pathedFileInPW.LastIndexOf('\\')>0)                
                    pathedFileInPW = pathedFileInPW.Remove(old.LastIndexOf('\\'));                
                else
                {
                    if (pathedFileInPW.LastIndexOf('/') > 0)                   
                        pathedFileInPW = pathedFileInPW.Remove(old.LastIndexOf('/'));                    
                    else
                       return "";
                }
            }
            return pathedFileInPW;
        }

        internal static string removeServer(string path)
        {
            string newTarget = path;            

            // The verbatim pattern matches a literal pw:\\, a server up to a colon, a datasource
            // up to the next backslash, then the rest. "pw:\\host:DS\Folder\Sub" leaves
            // "Folder\Sub". Only backslashes are matched, and paths not in this form pass through
            // unchanged.
            Regex regex = new Regex(@"pw:\\\\(.+):([^\\]+)\\(.+)", RegexOptions.IgnoreCase);
            Match m = regex.Match(path);
            if (m.Success) 
            {
                newTarget = m.Groups[3].Value; 
            }
           
            return newTarget;           
        }
        
        public static bool ExtractProjectWiseServer(string pWiseFolder, ref string server, ref string database)
        {
            // Slashes are normalised first so that forward-slash paths match the backslash-only
            // pattern. Server and database are written only on a match; otherwise the refs keep
            // their old values.
            pWiseFolder = pWiseFolder.Replace('/', '\\');
            Regex regex = new Regex(@"pw:\\\\(.+):([^\\]+)\\(.+)", RegexOptions.IgnoreCase);
            Match m  = regex.Match(pWiseFolder);
            if (m.Success)
            {
                server = m.Groups[1].Value;
                database = m.Groups[2].Value;
                return true;
            }
            return false;
        }

        internal static ProjectWiseProject getFolderByPath(ProjectWise pw, string path)
        {
            // cleanupPath strips the server part, so both lookups below receive a
            // datasource-relative path.
            path = cleanupPath(path);

            // try a GUID based path lookup first
            ProjectWiseProject folder = null;
            // A path with no GUID segment makes this return null, so ordinary paths fall through
            // to the plain path lookup.
            folder = getFolderByGuid(pw, path);
            if (folder != null)
            {
                return folder;
            }

            // try the PW API path lookup
            folder = pw.GetFolderByPath(path);
            if (folder != null)
            {
                return folder;
            }

            return null;
        }

        internal static string cleanupPath(string path)
        {
            // Order matters here: slashes become backslashes and trailing separators are trimmed
            // before removeServer runs, because its pattern matches only backslashes.
            return ProjectWiseSystemIO.removeServer(path.Replace('/', '\\').TrimEnd(new char[] { '/', '\\' }));
         }

        internal static string removeRoot(string v, bool forcedAcceptNoExtension)
        {
            v = v.Replace('/', '\\');
           // The file name goes first, then the server prefix, then leading and trailing
           // backslashes; e.g. "pw:\\host:DS\Folder\plan.dgn" becomes "pw:\\host:DS\Folder", then
           // "Folder".
           return ProjectWiseSystemIO.removeServer(ProjectWiseSystemIO.removeFilename(v, forcedAcceptNoExtension)).Trim('\\');
        }

        /// <summary>
        /// Finds GUID in the path, e.g. pw:\\server.example:DataSource\P{c38f1675-8723-11e2-94a1-2f0c5aaa5ab2}\Plans
        /// where GUID is c38f1675-8723-11e2-94a1-2f0c5aaa5ab2
        /// </summary>
        private static ProjectWiseProject getFolderByGuid(ProjectWise pw, string path)
        {
            path = path.TrimEnd(new char[] { '/', '\\' });

            string guid = "";
            string remainingpath = "";

            // At least one character and a backslash must come before the P-prefixed GUID. The
            // match starts at the beginning of the path, and the greedy (.+) makes it end at the
            // last such GUID segment.
            Regex canonicalRegexCb = new Regex("(.+)\\\\P[{(]?[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}[)}]?", RegexOptions.IgnoreCase);
            Match root = canonicalRegexCb.Match(path);
            if (root.Success && root.Groups.Count > 1)
            {
                // Group 0 spans from the start of the path through the GUID, so what remains is
                // the part after it; e.g. "Root\P{guid}\Plans" leaves "\Plans".
                remainingpath = path.Remove(0, root.Groups[0].Value.Length);
                                
                Regex canonicalRegex = new Regex("[{(]?[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}[)}]?", RegexOptions.IgnoreCase);
                // The GUID is matched again on its own, keeping any braces or parentheses, and
                // that text is what GetFolderByGuid receives.
                Match match = canonicalRegex.Match(path);
                if (match.Success)
                {
                    guid = match.Groups[0].Value;

                    ProjectWiseProject folder = pw.GetFolderByGuid(guid);

                    if (folder != null)
                    {
                        if (!string.IsNullOrEmpty(remainingpath))
                        {
                            // The remainder is resolved relative to the GUID folder's full path,
                            // so the result is whatever the path lookup returns for the subfolder,
                            // not the GUID folder itself.
                            string newPath = string.Format("{0}\\{1}", folder.FullPath, remainingpath.TrimStart(new char[] { '/', '\\' }));
                            return pw.GetFolderByPath(newPath);
                        }

                        return folder;
                    }
                }
            }
            return null;
        }
    }
}
