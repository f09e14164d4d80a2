/*
 * Holds a local file chosen for upload to Glue; the constructor requires the file to exist and
 * records its full path, name and UTC last write time, leaving the other properties for other code
 * to set.
 */
using IMAGINiT.GlueAdapter;
using System;
using System.IO;

namespace Clarity.GlueUploader
{
    public class FileToUpload
    {
        public string FullPath { get; private set; }
        public string RelativePath { get; set; }
        public GlueModel Model { get; set; }
        public string TargetPath { get; set; }
        public string Name { get; private set; }
        public DateTime UTCFileDate { get; private set; }

        public FileToUpload(string fullPath)
        {
            // A missing file throws FileNotFoundException, which carries the path.
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("The specified file to upload is not found", fullPath);

            FullPath = fullPath;
            Name = Path.GetFileName(fullPath);

            FileInfo fi = new FileInfo(fullPath);
            UTCFileDate = fi.LastWriteTimeUtc;
        }

    }
}
