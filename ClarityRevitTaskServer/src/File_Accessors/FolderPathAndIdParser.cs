/*
 * Packs a file name together with either a folder id or a folder name into one string joined by a
 * marker, and parses such a string back. The parsing constructor splits on both markers and
 * prefers the id form. Get rebuilds the string with the same preference and logs the path it
 * stands for.
 */
using System;

namespace File_Accessors
{
    class FolderPathAndIdParser
    {
        private const string folderNameDelimiter = ";****FN****;";
        private const string folderIdDelimiter = ";****FI****;";

        String _filename;
        String _folderName;
        String _folderId;
        Action<string> _logFunction;

        public string FolderId { get { return _folderId; } }
        public string FolderName { get { return _folderName; } }
        public string FileName { get { return _filename; } }

        public FolderPathAndIdParser(string filename, string folderName, string folderId, Action<string> log)
        {
            _filename = filename;
            _folderName = folderName;
            _folderId = folderId;
            _logFunction = log;
        }

        public FolderPathAndIdParser(string UnParsedString, Action<string> log)
        {
            string[] sections;
            string[] sectionsId;

            _logFunction = log;

            sections = UnParsedString.Split(new string[] { folderNameDelimiter }, StringSplitOptions.None);
            sectionsId = UnParsedString.Split(new string[] { folderIdDelimiter }, StringSplitOptions.None);

            _folderId = _folderName = _filename = "";

            // An input with exactly one id marker is read as id plus file name, even if it also
            // holds a name marker. With a marker repeated, or no marker at all, all three fields
            // stay empty.
            if (sectionsId.Length == 2)
            {
                _folderId = sectionsId[0];
                _filename = sectionsId[1];
            }
            else if (sections.Length == 2)
            {
                // Leading backslashes are trimmed from the folder name only; for example "\A"
                // becomes "A".
                _folderName = sections[0].TrimStart(new char[] { '\\' });
                _filename = sections[1];
            }
        }

        public string Get()
        {
            if (!string.IsNullOrEmpty(_folderId))
            {
                _logFunction("Calling file exists:  " + string.Format("{0}\\{1}", _folderId, _filename));
                return string.Format("{0}{1}{2}", _folderId, folderIdDelimiter, _filename);
            }
            else if (!string.IsNullOrEmpty(_folderName))
            {
                _logFunction("Calling file exists:  " + string.Format("{0}\\{1}", _folderName, _filename));
                return string.Format("{0}{1}{2}", _folderName, folderNameDelimiter, _filename);
            }
            else
            {
                // With neither folder set, the bare file name is returned with no marker.
                _logFunction("Calling file exists with no folder:  " + _filename);
                return _filename;
            }
        }
    }
}
