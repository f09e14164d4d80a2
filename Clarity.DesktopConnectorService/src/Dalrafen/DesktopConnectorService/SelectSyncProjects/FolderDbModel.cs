/*
 * Defines the LiteDB document for a stored folder: its identity, parent link, names, drive type, a
 * subscription marker and an opaque serialized property string, all filled through one
 * constructor.
 */
using LiteDB;

namespace Dalrafen.DesktopConnectorService.SelectSyncProjects
{
    class FolderDbModel
    {
        /// <summary>
        /// BsonId makes DbId the LiteDB document key, so each stored folder is found and replaced
        /// by this value.
        /// </summary>
        [BsonId]
        public ObjectId DbId { get; set; }
        public string FolderUniqueId { get; set; }
        public string FolderUniqueMetaData { get; set; }
        public string ParentUniqueId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string DriveType { get; set; }
        public bool IsSubscriptionFolder { get; set; }
        /// <summary>
        /// This property is get-only, so only the constructor can set it; LiteDB fills it through
        /// the BsonCtor constructor when reading a document.
        /// </summary>
        public string SerializedProperties { get; }
        

        /// <summary>
        /// BsonCtor tells LiteDB to build instances through this constructor when it reads them, as
        /// the class has no parameterless constructor; parentUniqueId is null when a caller leaves
        /// it out.
        /// </summary>
        [BsonCtor]
        public FolderDbModel( ObjectId dbId, string driveType, string folderUniqueId, string folderUniqueMetaData, string name, string displayName, bool isSubscriptionFolder, string serializedProperties, string parentUniqueId = null)
        {
            this.DbId = dbId;
            this.DriveType = driveType;
            this.FolderUniqueId = folderUniqueId;
            this.FolderUniqueMetaData = folderUniqueMetaData;
            this.Name = name;
            this.DisplayName = displayName;
            this.IsSubscriptionFolder = isSubscriptionFolder;
            this.ParentUniqueId = parentUniqueId;
            this.SerializedProperties = serializedProperties;
        }
    }
}
