/*
 * Models a hub and project subscription as a LiteDB document keyed by DbId, and groups such
 * subscriptions into valid and invalid lists. Equality checks hub and project separately. Each
 * side compares ids when both instances have one, and otherwise compares names with one trailing
 * dot ignored. Because of this mixed rule, hashing returns a constant, so hash-based collections
 * still find instances that are equal.
 */
using LiteDB;
using System;
using System.Collections.Generic;

namespace Clarity.DesktopConnectorService.SelectSyncProjects
{
    /// <summary>
    /// Holds subscriptions split into valid and invalid lists, both of which start empty.
    /// </summary>
    public class AutodeskSubscriptionByStatus
    {
        public List<AutodeskProjectSubscriptionModel> ValidSubscriptions = new List<AutodeskProjectSubscriptionModel>();
        public List<AutodeskProjectSubscriptionModel> InvalidSubscriptions = new List<AutodeskProjectSubscriptionModel>();
    }

    public class AutodeskProjectSubscriptionModel
    {
        [BsonId]
        public ObjectId DbId { get; set; }
        public int SortOrder { get; set; } = 0;

        public string HubName { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string HubId { get; set; } = "";
        public string ProjectId { get; set; } = "";

        public bool HasHubId
        {
            get => !String.IsNullOrEmpty(HubId);
        }
        public bool HasProjectId
        {
            get => !String.IsNullOrEmpty(ProjectId);
        }

        public AutodeskProjectSubscriptionModel(ObjectId dbId, string hubName, string projectName, string hubId, string projectId)
        {
            DbId = dbId;
            HubName = hubName;
            ProjectName = projectName;
            HubId = hubId;
            ProjectId = projectId;
        }
        internal AutodeskProjectSubscriptionModel() { }
        /// <summary>
        /// Builds an instance with names only and empty ids, so Equals against it always falls back
        /// to comparing names.
        /// </summary>
        internal AutodeskProjectSubscriptionModel(string hn, string pn)
        {
            HubName = hn;
            ProjectName = pn;
        }
        public override string ToString()
        {
            // Joins the names with a hyphen, so the text is ambiguous when a name itself contains
            // a hyphen.
            return HubName + "-" + ProjectName;
        }
        public override int GetHashCode()
        {
            // Equality may match on ids or on names, so no field is common to all equal instances.
            return 0;
        }
        public override bool Equals(object obj)
        {
            if (obj is AutodeskProjectSubscriptionModel)
            {
                AutodeskProjectSubscriptionModel other = obj as AutodeskProjectSubscriptionModel;

                // A null or a non-model argument fails the type test and yields false; otherwise
                // both hub and project must match.
                return matchesHub(other) && matchesProject(other);
            }
            return false;
        }
        private bool matchesHub(AutodeskProjectSubscriptionModel compareObj)
        {
            // An id on only one side is ignored. For example, HubId "h1" against an empty HubId
            // compares hub names instead.
            if (HasHubId && compareObj.HasHubId)
            {
                return (HubId == compareObj.HubId);
            }
            return matchesWithoutEndingDot(HubName, compareObj.HubName);
        }
        private bool matchesProject(AutodeskProjectSubscriptionModel compareObj)
        {
            if (HasProjectId && compareObj.HasProjectId)
            {
                return (ProjectId == compareObj.ProjectId);
            }
            return matchesWithoutEndingDot(ProjectName, compareObj.ProjectName);
        }
        /// <summary>
        /// Removes at most one trailing dot from each name, so "Site." matches "Site", but "Site.."
        /// becomes "Site." and does not.
        /// </summary>
        private bool matchesWithoutEndingDot(string name1, string name2)
        {
            if (name1 == name2)
            {
                return true;
            }
            if (name1.EndsWith("."))
            {
                name1 = name1.Substring(0, name1.Length - 1);
            }
            if (name2.EndsWith("."))
            {
                name2 = name2.Substring(0, name2.Length - 1);
            }
            return name1 == name2;
        }
    }
}
