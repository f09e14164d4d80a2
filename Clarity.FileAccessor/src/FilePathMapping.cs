using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Clarity.FileAccessor
{
    public class FileSyncRelativePathBase
    {
        protected string _relativePath;

        #region The Statics

        //sort it my matching from longest match to shortest match.
        //NOTE:  Clarity folder mapping file allows for the same folder mapping to apply both to the same UNC and to the folder path
        //If that would be needed remove the higher/lower method of lookup.

        
        public static string GetMappedFileMatch(string relativePath, IDictionary<string, string> folderMappings)
        {
            foreach (KeyValuePair<string, string> k in 
                from x in folderMappings
                orderby x.Value.Length descending
                select x)
            {
                if (IsFolderPrefix(relativePath, k.Value))
                {
                    return System.IO.Path.Combine(
                        k.Key,
                        relativePath.Substring(k.Value.Length,
                            relativePath.Length - k.Value.Length).TrimStart('\\'));
                }
            }

            return relativePath;
        }

        public static string GetMappedPathMatch(string relativePath, IDictionary<string, string> folderMappings)
        {
            foreach (KeyValuePair<string, string> k in 
                from x in folderMappings
                orderby x.Key.Length descending
                select x)
            {
                if (IsFolderPrefix(relativePath, k.Key))
                {
                    return System.IO.Path.Combine(
                        k.Value,
                        relativePath.Substring(k.Key.Length,
                            relativePath.Length - k.Key.Length).TrimStart('\\'));
                }
            }

            return relativePath;
        }

        private static bool IsFolderPrefix(string path, string prefix)
        {
            if (!path.ToLower().StartsWith(prefix.ToLower()))
            {
                return false;
            }
            return prefix.Length == 0 || path.Length <= prefix.Length ||
                prefix.EndsWith("\\") || prefix.EndsWith("/") ||
                path[prefix.Length] == '\\' || path[prefix.Length] == '/';
        }

        #endregion

        #region the Members

        public static List<char> InvalidOffice365Chars =
                new List<char>()
        {
                '/',
                '\\',
                '*',
                '<',
                '>',
                '?',
                ':',
                '|',
                '#',
                '%',
                '~',
                '"',
                '&',
                '{',
                '}',
                '.',
        };

        private static readonly Regex MultipleUnderscores =
            new Regex(@"_+", RegexOptions.Compiled);

        /// <summary>
        /// This is the path within the hub that you would find in the service, 
        /// it is not normalized for shared/consumed needs, it is all relative
        /// and case sensitive
        /// </summary>
        public string Path
        {
            get
            {
                return _relativePath;
            }
        }
        /// <summary>
        /// returns the path in urn format (with all "/")
        /// </summary>
        public string AsUrn
        {
            get
            {
                return _relativePath.Replace("\\", "/");
            }
        }
        /// <summary>
        /// the normalized key of the relative path for folders and files
        /// </summary>
        public string Key
        {
            get
            {
                return getRelativePathKey();
            }
        }

        public enum PathSlashType
        {
            DirectoryPath,
            UriPath
        }
        #endregion

        #region the methods

        public string CreateFullAsUrn(string baseFolder)
        {
            return baseFolder.Replace("\\", "/") + "/" + AsUrn;
        }

        public string CreateFullAsDirectory(string baseFolder)
        {
            return baseFolder.Replace("/", "\\") + "\\" + Path;
        }

        /// <summary>
        /// I made everything consistently path with "\"
        /// and no double "\"
        /// and we removed any "/" and "\" from the beginning of the
        /// relative path.
        ///
        /// This is for keeping nothing absolute in the system
        /// </summary>
        public FileSyncRelativePathBase(string relativePath)
        {
            _relativePath = relativePath.Replace("/", "\\").Replace(@"\\", @"\").TrimStart(new [] { '\\' , '/'});
        }

        public override bool Equals(object pathToCompare)
        {
            FileSyncRelativePathBase fsrPathToCompare = pathToCompare as FileSyncRelativePathBase;
            if (fsrPathToCompare != null)
            {
                if (string.IsNullOrEmpty(_relativePath) == true &&
                    string.IsNullOrEmpty(fsrPathToCompare.Path) == true)
                {
                    return true;
                }
                if (string.IsNullOrEmpty(_relativePath) || string.IsNullOrEmpty(fsrPathToCompare.Path))
                {
                    return false;
                }

                return (_relativePath.ToUpperInvariant() == fsrPathToCompare.Path.ToUpperInvariant());
            }

            var fileNameKey = pathToCompare as string;
            if (fileNameKey != null)
            {
                if (string.IsNullOrEmpty(_relativePath) && string.IsNullOrEmpty(fileNameKey))
                {
                    return true;
                }
                if (string.IsNullOrEmpty(_relativePath) || string.IsNullOrEmpty(fileNameKey))
                {
                    return false;
                }

                return (_relativePath.ToUpperInvariant() == fileNameKey.ToUpperInvariant());
            }

            return false;
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_relativePath);
        }

        private String getRelativePathKey()
        {
            return sGetRelativePathKey(_relativePath);
        }

        /// <summary>
        /// this is the key of the path of the folder we are hashing, used 
        /// so that we can identify folders uniquely and make sure that it is
        /// all in the same case
        /// </summary>
        /// <returns></returns>
        internal static String sGetRelativePathKey(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                throw new ArgumentException("The relative path cannot be null or empty!");
            }
            
            //we need to remove illegal characters 
            //and we need to make it all uppercase - so that we don't rely on .NET overrides

            foreach (char invalidPathChar in (System.IO.Path.GetInvalidPathChars()))
            {
                relativePath = relativePath.Replace(invalidPathChar, '_');
            }

            string[] parts = relativePath.Split(new[] { '\\', '/' },
                StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                string item = parts[i];

                item = item.Replace("%20", "_");
                item = item.Replace(" ", "_");

                foreach (char badOffice365Char in InvalidOffice365Chars)
                {
                    item = item.Replace(badOffice365Char, '_');
                }

                item = MultipleUnderscores.Replace(item, "_");
                item = item.Trim('_');
                parts[i] = item;
            }
            return string.Join(@"\", parts).ToUpperInvariant().
                 TrimStart(new[] { '\\' });
        }

        internal static String sGetFileNameKey(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("The file name cannot be null or empty!");
            }

            //we need to remove illegal characters 
            //and we need to make it all uppercase - so that we don't rely on .NET overrides

            foreach (char invalidPathChar in (System.IO.Path.GetInvalidPathChars()))
            {
                fileName = fileName.Replace(invalidPathChar, '_');
            }

            fileName = fileName.Replace("%20", "_");
            fileName = fileName.Replace(" ", "_");

            foreach (char badOffice365Char in InvalidOffice365Chars)
            {
                fileName = fileName.Replace(badOffice365Char, '_');
            }

            fileName = MultipleUnderscores.Replace(fileName, "_");

            return fileName.Trim('_').ToUpperInvariant();
        }

        public static string CleanAndFormatPathToSlashType(string relativePath, PathSlashType slashType = PathSlashType.UriPath)
        {
            string cleanPath = relativePath;

            foreach (char invalidPathChar in (System.IO.Path.GetInvalidPathChars()))
            {
                cleanPath = cleanPath.Replace(invalidPathChar, '_');
            }

            if (slashType == PathSlashType.UriPath)
            {
                return cleanPath.Replace('\\', '/').TrimStart('/');
            }
            else
            {
                return cleanPath.Replace(@"\\", @"\").Replace(@"\/", @"/").
                    TrimStart('\\');
            }
        }

        /// <summary>
        /// no slash at the beginning
        /// //Filename not "\/:*?"<>|.
        /// //FilePath not "/:*?"<>|.
        /// </summary> 
        public static string CleanAndFormatPathToSlashType(FileSyncRelativePathBase relativePath, PathSlashType slashType = PathSlashType.UriPath)
        {
            return CleanAndFormatPathToSlashType(relativePath.Path, slashType);
        }

        /// <summary>
        /// This path, cleaned and with the slashes of the given type.
        /// </summary>
        public string CleanAndFormatPathToSlashType(PathSlashType slashType = PathSlashType.UriPath)
        {
            return CleanAndFormatPathToSlashType(_relativePath, slashType);
        }

        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(_relativePath);
        }

        public override string ToString()
        {
            return this.Path;
        }

        public string[] Split
        {
            get
            {
                if (!string.IsNullOrEmpty(_relativePath))
                {
                    return _relativePath.Split(new[] { '\\', '/' },
                        StringSplitOptions.RemoveEmptyEntries);
                }

                return null;
            }
        }

        /// <summary>
        /// returns the folder path in urn format (with all "/") beginning with the "/" needed for portal API requests
        /// </summary>
        public string UrnWithStartingBackSlash
        {
            get
            {
                if (this.AsUrn.StartsWith("/"))
                {
                    return this.AsUrn;
                }
                return "/" + this.AsUrn;
            }
        }

        public string GetKey(PathKeyOptions options)
        {
            if (options == null)
            {
                return Key;
            }

            string key = _relativePath;

            if (options.FolderMappings != null && options.FolderMappings.Count > 0)
            {
                key = GetMappedFileMatch(key, options.FolderMappings);
            }

            if (options.Flatten)
            {
                string keyFilename = System.IO.Path.GetFileName(key);
                if (options.RemoveExtension)
                {
                    keyFilename = System.IO.Path.GetFileNameWithoutExtension(keyFilename);
                }

                return sGetFileNameKey(keyFilename);
            }

            if (options.RemoveExtension)
            {
                key = System.IO.Path.ChangeExtension(key, null)?.TrimEnd(new[] {'.'}) ?? key;
            }

            return sGetRelativePathKey(key);
        }

        public string GetKey(IDictionary<string, string> folderMappings)
        {
            if (folderMappings == null)
            {
                return Key;
            }

            return GetKey(new PathKeyOptions()
            {
                FolderMappings = folderMappings
            });
        }

        public string GetKeyWithoutExtension(IDictionary<string, string> folderMappings)
        {
            return GetKey(new PathKeyOptions()
            {
                FolderMappings = folderMappings,
                RemoveExtension = true
            });
        }

        public string GetPath(IDictionary<string, string> folderMappings)
        {
            if (folderMappings == null)
            {
                return _relativePath;
            }

            return GetMappedPathMatch(_relativePath, folderMappings);
        }

        #endregion
    }
}

namespace Clarity.FileAccessor
{
    public class FileSyncRelativeFilePath : FileSyncRelativePathBase
    {
        #region methods

        public FileSyncRelativeFilePath(string relativePath) : base(relativePath)
        {
        }

        #endregion

        #region members methods

        /// <summary>
        /// this prints path without the file name or slash at the end.
        /// </summary>
        public string PathWithoutFileName
        {
            get
            {
                if (string.IsNullOrEmpty(_relativePath))
                {
                    //default
                    return "";
                }
                else
                {
                    return System.IO.Path.GetDirectoryName(_relativePath);
                }
            }
        }

        /// <summary>
        /// The name of the file, without the full path
        /// </summary>
        public string FileName
        {
            get
            {
                return System.IO.Path.GetFileName(_relativePath);
            }
        }

        /// <summary>
        /// File Name with all upper case and all "_" 
        /// so that we don't rely on .NET overrides that are case insensitive
        /// </summary>
        public string FileNameKey
        {
            get
            {
                return sGetFileNameKey(this.FileName);
            }
        }

        /// <summary>
        /// A key will all the same changes the above shows, but without the 
        /// file extension.
        /// </summary>
        public string FileNameKeyNoExtension
        {
            get
            {
                return sGetFileNameKey(System.IO.Path.GetFileNameWithoutExtension(_relativePath));
            }
        }

        public string[] SplitNoFileName
        {
            get
            {
                string pathWithoutFile = PathWithoutFileName;
                if (!string.IsNullOrEmpty(pathWithoutFile))
                {
                    return pathWithoutFile.Split(new[] { '\\', '/' },
                       StringSplitOptions.RemoveEmptyEntries);
                }

                return null;
            }
        }

        /// <summary>
        /// this is an easy way to get the hash of the folder path up to the file only,
        /// being useful if iterating through files to download, etc.
        /// </summary>
        /// <returns></returns>
        public string GetPathHash()
        {
            if (string.IsNullOrEmpty(this.PathWithoutFileName))
            {
                return "";
            }

            return this.PathWithoutFileName.ToUpperInvariant().GetHashCode().ToString();
        }

        #endregion

    }
}

namespace Clarity.FileAccessor
{
    public class FileSyncRelativeDirectoryPath : FileSyncRelativePathBase
    {
        #region methods

        public FileSyncRelativeDirectoryPath(string relativePath) : base(relativePath)
        {
        }

        #endregion
        /// <summary>
        /// this is an easy way to get the hash of the folder path 
        /// </summary>
        /// <returns></returns>
        public string GetPathHash()
        {
            if (string.IsNullOrEmpty(Path))
            {
                return "";
            }

            return Path.ToUpper().GetHashCode().ToString();
        }
    }
}
