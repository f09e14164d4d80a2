/*
 * Defines the data passed into sync operations: a JSON converter that turns Int64 values into
 * strings, search parameters built through chained constructors, and upload descriptions. An
 * upload carries either a local file path or an in-memory byte array, plus an optional
 * modification date. Its subclasses tell a brand-new upload apart from one that replaces an
 * existing synced item.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Clarity.FileSync.SyncModels
{
    class StringToLongIdConverter : JsonConverter
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanConvert(Type objectType)
        {
            // Claims only Int64 target types when the converter is registered with a serializer.
            return objectType == typeof(Int64);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The raw token value comes back in its string form, so the number 42 becomes "42",
            // and a null token gives an empty string.
            return String.Format("{0}", reader.Value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // For 42L the JSON string "42" is written; a value that is not Int64 produces no write
            // call at all.
            if (value is Int64)
            {
                long val = (Int64)value;
                var strVal = Convert.ToString(value);
                writer.WriteValue(strVal);
            }
        }
    }

    class SyncSearchParameters : IFileSyncSearchParameters
    {
        public string FolderOrId { get; }
        public string SearchPattern { get; }
        public bool Recurse { get; }
        public bool IncludeMetadata { get; }

        /// <summary>
        /// Every other overload chains back here, so any option not given stays at its default:
        /// empty pattern, no recursion, no metadata.
        /// </summary>
        public SyncSearchParameters(string folderOrId)
        {
            SearchPattern = String.Empty;
            FolderOrId = folderOrId;
            Recurse = false;
            IncludeMetadata = false;
        }

        public SyncSearchParameters(string folderOrId, bool recurse) : this(folderOrId)
        {
            Recurse = recurse;
        }

        public SyncSearchParameters(string folderOrId, bool recurse, bool includeMetadata) : this(folderOrId, recurse)
        {
            IncludeMetadata = includeMetadata;
        }

        /// <summary>
        /// Chains through the (folderOrId, recurse) overload, so IncludeMetadata stays false.
        /// </summary>
        public SyncSearchParameters(string folderOrId, string searchPattern, bool recurse) : this(folderOrId, recurse)
        {
            SearchPattern = searchPattern;
        }

        public SyncSearchParameters(string folderOrId, string searchPattern, bool recurse, bool includeMetadata) : this(folderOrId, recurse, includeMetadata)
        {
            SearchPattern = searchPattern;
        }
    }

    public class UploadFileDetails
    {
        internal bool HasBytes
        {
            get => FileInBytes != null;
        }
        internal Byte[] FileInBytes { get; private set; }

        internal DateTime? ModificationDate { get; private set; }

        internal String FullFilenameToUpload { get; set; } = null;

        internal string FileName
        {
            get
            {
                // Instances built from bytes have no path unless a subclass sets one, so this
                // throws for them.
                if (!string.IsNullOrEmpty(FullFilenameToUpload))
                {
                    return Path.GetFileName(FullFilenameToUpload);
                }
                throw new ArgumentOutOfRangeException("No full filename!");
            }
        }

        public UploadFileDetails(String fileToUpload, DateTime? modificationDate = null)
        {
            this.ModificationDate = modificationDate;
            FullFilenameToUpload = fileToUpload;
        }

        public UploadFileDetails(Byte[] fileBytes, DateTime? modificationDate = null)
        {
            this.ModificationDate = modificationDate;
            FileInBytes = fileBytes;
        }

        public long Length
        {
            get
            {
                // A 10-byte array gives 10 without touching disk; otherwise FileInfo reads the
                // path, which throws if the path is null or the file is missing.
                if (HasBytes)
                    return FileInBytes.Length;

                var info = new FileInfo(FullFilenameToUpload);
                return info.Length;
            }
        }
    }

    public class UploadExistingFileDetails : UploadFileDetails
    {
        /// <summary>
        /// Takes the path from the new file but the date from the original item's modified_at.
        /// </summary>
        public UploadExistingFileDetails(IFileSync originalFile, IFileSync fileToUpload) : base(fileToUpload.fullPath, originalFile.modified_at)
        {
            ExistingfileSync = originalFile;
            FullFilenameToUpload = fileToUpload.fullPath;
        }

        public UploadExistingFileDetails(String fileToUpload, IFileSync existingfileSync, DateTime? modificationDate = null)
            : base(fileToUpload, modificationDate)
        {
            ExistingfileSync = existingfileSync;
            FullFilenameToUpload = fileToUpload;
        }

        public UploadExistingFileDetails(Byte[] fileBytes, IFileSync existingfileSync, DateTime? modificationDate = null)
            : base(fileBytes, modificationDate)
        {
            ExistingfileSync = existingfileSync;
            // The byte overload borrows the existing item's path so FileName works; a null
            // existingfileSync throws here, so IsValid is always true for objects built this way.
            FullFilenameToUpload = this.ExistingfileSync.fullPath;
        }

        public IFileSync ExistingfileSync { get; private set; }

        public bool IsValid
        {
            get => ExistingfileSync != null;
        }

        internal DateTime GetModificationDate()
        {
            // When no date was supplied, the local time at the moment of the call is used, so
            // repeated calls can differ.
            if (!ModificationDate.HasValue)
                return DateTime.Now;

            return ModificationDate.Value;
        }
    }

    public class UploadNewFileDetails : UploadFileDetails
    {
        public UploadNewFileDetails(String fileToUpload, DateTime? modificationDate = null) : base(fileToUpload, modificationDate)
        {
        }
        public UploadNewFileDetails(String fileName, Byte[] fileBytes, DateTime? modificationDate = null)
            : base(fileBytes, modificationDate)
        {
            // Set after the base constructor so byte uploads still have a name for FileName.
            FullFilenameToUpload = fileName;
        }
    }
}
