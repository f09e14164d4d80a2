using System;
using Clarity.BIM360Utils;
using Clarity.BIM360Utils.Models;
using Newtonsoft.Json.Linq;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// A file of the document store with its tip (latest) version.
    /// </summary>
    public class SkyScraperApiModel
    {
        public static class MetaDataReferences
        {
        }

        public string ProjectId { get; set; }

        /// <summary>
        /// Item id as the store or the caller gave it.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Item (lineage) urn.
        /// </summary>
        public string Urn { get; set; }

        public string Name { get; set; }

        public string FolderId { get; set; }

        /// <summary>
        /// Folder path, '\' between the folder names.
        /// </summary>
        public string FolderPath { get; set; }

        public string FullName
        {
            get { return string.IsNullOrEmpty(FolderPath) ? Name : FolderPath.TrimEnd('\\') + "\\" + Name; }
        }

        public string Description { get; set; }

        public string Version { get; set; }

        public long VersionL
        {
            get { return long.TryParse(Version, out var v) ? v : 0; }
        }

        public DateTime LastUpdated { get; set; }

        public string Size { get; set; }

        public long SizeL
        {
            get { return long.TryParse(Size, out var s) ? s : 0; }
        }

        /// <summary>
        /// Storage object urn of the tip version's contents.
        /// </summary>
        public string StorageLocation { get; set; }

        public string Guid { get; set; }

        public string ProjectGuid { get; set; }

        public bool IsCloudModel { get; set; }

        /// <summary>
        /// A Revit model file (.rvt), cloud model or not.
        /// </summary>
        public bool IsRevitModel => (Name ?? "").EndsWith(".rvt", StringComparison.OrdinalIgnoreCase);

        public bool HasSize()
        {
            return SizeL > 0;
        }

        public static string FormatUrn(string modelId, string region)
        {
            return new IdtoUrnValidator(BIM360ProjectLookup.Get(null, region)).ValidateModelUrn(modelId, false);
        }

        public override string ToString()
        {
            return FullName;
        }

        /// <summary>
        /// The model of an item and its tip version; null for a deleted or hidden one.
        /// </summary>
        internal static SkyScraperApiModel FromJson(string projectId, JObject item, JObject tip, string folderId, string folderPath)
        {
            var itemAttributes = item["attributes"];
            var attributes = tip?["attributes"];
            string tipType = (string)attributes?["extension"]?["type"] ?? "";
            if ((bool?)itemAttributes?["hidden"] == true || tipType.EndsWith(":Deleted"))
                return null;

            var data = attributes?["extension"]?["data"];
            return new SkyScraperApiModel
            {
                ProjectId = projectId,
                Id = (string)item["id"],
                Urn = (string)item["id"],
                Name = (string)attributes?["name"] ?? (string)itemAttributes?["displayName"],
                FolderId = folderId,
                FolderPath = folderPath,
                Description = (string)data?["description"],
                Version = (string)attributes?["versionNumber"],
                LastUpdated = (DateTime?)attributes?["lastModifiedTime"] ?? (DateTime?)itemAttributes?["lastModifiedTime"] ?? DateTime.MinValue,
                Size = (string)attributes?["storageSize"],
                StorageLocation = (string)tip?["relationships"]?["storage"]?["data"]?["id"],
                Guid = (string)data?["modelGuid"],
                ProjectGuid = (string)data?["projectGuid"],
                IsCloudModel = ((string)itemAttributes?["extension"]?["type"] ?? tipType).EndsWith(":C4RModel")
            };
        }
    }

    public class BIM360ModelBuilder
    {
        private BIM360ModelBuilder()
        {
        }

        internal string ProjectId { get; private set; }

        internal string ModelId { get; private set; }

        internal string Urn { get; private set; }

        internal string Name { get; private set; }

        internal string Region { get; private set; }

        public static BIM360ModelBuilder GetBuilder(string projectId, string modelId, string urn, string name, string region)
        {
            return new BIM360ModelBuilder { ProjectId = projectId, ModelId = modelId, Urn = urn, Name = name, Region = region };
        }
    }

    /// <summary>
    /// A model known by its ids alone, without asking the store.
    /// </summary>
    public class BIM360ModelCreator
    {
        private readonly BIM360ModelBuilder _builder;

        public BIM360ModelCreator(BIM360ModelBuilder builder)
        {
            _builder = builder;
        }

        public SkyScraperApiModel GetModel()
        {
            return new SkyScraperApiModel
            {
                ProjectId = _builder.ProjectId,
                Id = _builder.ModelId,
                Urn = string.IsNullOrEmpty(_builder.Urn) ? SkyScraperApiModel.FormatUrn(_builder.ModelId, _builder.Region) : _builder.Urn,
                Name = _builder.Name,
                // Only a Revit model can be a cloud model; a listing from the store tells for sure.
                IsCloudModel = (_builder.Name ?? "").EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)
            };
        }
    }
}
