/*
 * Builds a BCF-style zip archive on disk. The constructor creates the file and an archive in
 * create mode straight away. Callers then add project-level entries or entries under a topic
 * folder. Write appends project.bcfp, an optional extensions.xsd and bcf.version, and then closes
 * the archive and the file. Every Add call and AddExtensionSchema must come before Write, because
 * Write builds project.bcfp and extensions.xsd from the stored schema text and closes the streams.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Clarity.Integrations
{
    public class BCFXMLFile
    {
        string _filename;
        string _version;
        string _projectGuid;
        string _projectName;
        /// <summary>
        /// Set only by AddExtensionSchema; null or empty means no extensions.xsd entry and an empty
        /// ExtensionSchema element in project.bcfp.
        /// </summary>
        string _extensionSchemaContent;

        FileStream _file;
        ZipArchive _zip;

        public BCFXMLFile(string filename, string version, string projectGuid, string projectName)
        {
            _filename = filename;
            _version = version;
            _projectGuid = projectGuid;
            _projectName = projectName;

            // FileMode.Create replaces any existing file of that name, so an earlier archive at
            // the path is lost as soon as the object is constructed.
            _file = new FileStream(filename, FileMode.Create);
            _zip = new ZipArchive(_file, ZipArchiveMode.Create);
        }

        public void AddExtensionSchema(string extensionContent)
        {
            _extensionSchemaContent = extensionContent;
        }

        public void AddContent(string contentName, string content)
        {
            // In create mode the archive allows only one open entry at a time; the using blocks
            // close each entry stream before the next Add call opens another.
            var entry = _zip.CreateEntry(contentName);
            using (Stream entryStream = entry.Open())
            {
                using (StreamWriter writer = new StreamWriter(entryStream))
                {
                    writer.Write(content);
                }
            }
        }

        public void AddContentToTopic(string topicGuid, string contentName, string content)
        {
            // The topic GUID becomes a folder in the archive: topic "abc" with name "markup.bcf"
            // gives the entry "abc/markup.bcf".
            var entry = _zip.CreateEntry(topicGuid + "/" + contentName);
            using (Stream entryStream = entry.Open())
            {
                using (StreamWriter writer = new StreamWriter(entryStream))
                {
                    writer.Write(content);
                }
            }
        }

        public void AddFileToTopic(string topicGuid, string filename, string filePath)
        {
            var entry = _zip.CreateEntry(topicGuid + "/" + filename);
            using (Stream entryStream = entry.Open())
            {
                // FileMode.Open needs the source file to exist, otherwise FileNotFoundException is
                // thrown after the entry has already been created.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
                {
                    fileStream.CopyTo(entryStream);
                }
            }
        }

        public void Write()
        {
            // add in the required files
            AddContent("project.bcfp", getProjectContent());

            if (!string.IsNullOrEmpty(_extensionSchemaContent))
            {
                AddContent("extensions.xsd", _extensionSchemaContent);
            }
            AddContent("bcf.version", getVersion());

            // The archive is disposed before the file stream because disposing it writes the zip
            // central directory into the still-open stream. The fields are then nulled, so any
            // later Add or Write call fails with NullReferenceException.
            _zip.Dispose();
            _file.Dispose();

            _zip = null;
            _file = null;
        }

        private string getVersion()
        {
            // The same version string is written both as the VersionId attribute and as the
            // DetailedVersion text.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine
                   + "<Version xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" VersionId=\"" + this._version + "\">" + Environment.NewLine
                   + "<DetailedVersion>" + _version + "</DetailedVersion>" + Environment.NewLine
                   + "</Version>";
        }

        private string getProjectContent()
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine
                   + "<ProjectExtension xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" + Environment.NewLine
                   + "<Project ProjectId=\"" + _projectGuid + "\">" + Environment.NewLine
                   + "<Name>" + cleanForXml(_projectName) + "</Name>" + Environment.NewLine
                   + "</Project>" + Environment.NewLine
                   + "<ExtensionSchema>" + (string.IsNullOrEmpty(_extensionSchemaContent) ? "" : "extensions.xsd") + "</ExtensionSchema>" + Environment.NewLine
                   + "</ProjectExtension>";
        }

        private string cleanForXml(string input)
        {
            // Ampersand is replaced first so the entities added by later replacements are not
            // escaped again: "A&B<C" becomes "A&amp;B&lt;C", whereas replacing "&" last would turn
            // "&lt;" into "&amp;lt;".
            return input.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;");
        }
    }
}
