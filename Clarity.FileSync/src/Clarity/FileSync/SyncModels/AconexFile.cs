/*
 * Builds a sync item from either a RegisterDocument or a RegisterSearchSearchResultsDocument by
 * copying the number, id, file name, size, date and version into the BaseSyncItem fields. Both
 * constructors key the item by document number, which becomes the id and both relative paths, so
 * two records with the same number get the same path. The whole source record is also serialized
 * to XML and kept in AttachedMetadata.
 */
using Clarity.FileAccessor;
using Clarity.FileSync.Engine.CheckSumHashing;
using ClarityAconexApi.Models;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Clarity.FileSync.SyncModels
{
    internal class AconexFile : BaseSyncItem
    {
        public RegisterSearchSearchResultsDocument SearchResultsDoc { get; internal set; }
        public long DocumentId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public AconexFile(RegisterDocument rd, long version = 1)
        {
            // A null DocumentNumber gives an empty id, but DocumentNumber and both paths are built
            // from the raw value.
            this.id = rd.DocumentNumber ?? "";
            this.DocumentNumber = rd.DocumentNumber;
            this.DocumentId = rd.DocumentId;
            this.name = rd.Filename;
            this.size = rd.FileSize;
            this.modified_at = rd.DateModified;
            this.version = version;
            // versionId is the version as decimal text, so version 3 gives "3". Without a version
            // argument, both are 1.
            this.versionId = string.Format("{0}", version);
            this.fileRelativePath = new FileSyncRelativeFilePath(rd.DocumentNumber);
            this.fileRelativePathCompare = new FileSyncRelativeFilePath(rd.DocumentNumber);
            // XmlSerializer is built for the runtime type, so a subclass of RegisterDocument is
            // serialized with its own fields.
            XmlSerializer serializer = new XmlSerializer(rd.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, rd);
                AttachedMetadata = writer.ToString();
            }
        }

        public AconexFile(RegisterSearchSearchResultsDocument sr)
        {
            DocumentNumber = sr.DocumentNumber;
            DocumentId = sr.DocumentId;
            this.id = sr.DocumentNumber ?? "";
            name = sr.Filename;
            size = sr.FileSize;
            // When the search result has no date, modified_at becomes one day before the current
            // UTC time rather than a fixed value.
            this.modified_at = sr.DateModified.HasValue ? (DateTime)sr.DateModified : DateTime.UtcNow - TimeSpan.FromDays(1);
            this.version = sr.VersionNumber;
            this.versionId = String.Format("{0}", sr.VersionNumber);
            this.fileRelativePath = new FileSyncRelativeFilePath(sr.DocumentNumber);
            this.fileRelativePathCompare = new FileSyncRelativeFilePath(sr.DocumentNumber);
            XmlSerializer serializer = new XmlSerializer(sr.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, sr);
                AttachedMetadata = writer.ToString();
            }

            // Only this constructor keeps the search result. SearchResultsDoc stays null for items
            // built from a RegisterDocument.
            this.SearchResultsDoc = sr;
        }
    }
}
