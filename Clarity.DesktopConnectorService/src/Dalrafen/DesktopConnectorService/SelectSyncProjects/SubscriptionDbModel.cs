/*
 * Holds one LiteDB record for a subscription, with its folder and drive, sync token, state, job
 * value id and flags, all set through a single constructor.
 */
using System;
using LiteDB;
using Clarity.DesktopConnectorService.SelectSyncProjects;

namespace Dalrafen.DesktopConnectorService.SelectSyncProjects
{
    class SubscriptionDbModel
    {
        /// <summary>
        /// This is the LiteDB document key, kept apart from FolderUniqueId, which is stored as
        /// ordinary data.
        /// </summary>
        [BsonId]
        public ObjectId DbId { get; set; }
        public string DriveType { get; set; }
        public string FolderUniqueId { get; set; }
        public string SyncToken { get; set; }
        public SubscriptionState State { get; set; }   
        public string JobValueId { get; set; }
        public SubscriptionFlags Flags { get; set; }
        /// <summary>
        /// Each property is copied from its parameter without checks, so null strings are stored as
        /// given.
        /// </summary>
        public SubscriptionDbModel(ObjectId dbId ,string driveType, string folderUniqueId, string syncToken, SubscriptionState state, string jobValueId, SubscriptionFlags flags)
        {
            this.DbId = dbId;
            this.DriveType = driveType;
            this.FolderUniqueId = folderUniqueId;
            this.SyncToken = syncToken;
            this.State = state;
            this.JobValueId = jobValueId;
            this.Flags = flags;
        }
    }

}
