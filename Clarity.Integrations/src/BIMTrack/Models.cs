/*
 * Plain data classes shaped like the API's JSON payloads; the typed API methods have RestSharp
 * fill them by property name. The nesting mirrors those payloads: a hub holds a region, projects,
 * revisions and viewpoints hold file records, models and sheets hold a folder, and sheets hold
 * their revisions. The only logic beyond properties is display text through ToString and two
 * helpers that trim or compare file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BIMTrack
{
    /**
    * BIMTrack - Entities Models
    *
    */

    public class BIMTrackHub
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime CreationDate { get; set; }
        public BIMTrackRegion RegionSummary { get; set; }
    }

    public class BIMTrackRegion
    {
        public string Location { get; set; }
        public string ApiRegionalUrl { get; set; }

        /// <summary>
        /// String conversion yields Location, so a region displays as its location name, or as null
        /// if none was set.
        /// </summary>
        public override string ToString()
        {
            return Location;
        }
    }

    public class BIMTrackProject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime CreationDate { get; set; }
        public BIMTrackFile Image { get; set; }

        /// <summary>
        /// String conversion yields the project Name, so lists of projects display their names.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class BIMTrackModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime LastModificationDate { get; set; }
        public int CurrentRevisionNumber { get; set; }
        public BIMTrackFolder Folder { get; set; }
    }
    public class BIMTrackFolder
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class BIMTrackRevision
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        public BIMTrackFile IfcFile { get; set; }
        public BIMTrackFile WexBimFile { get; set; }
        public BIMTrackFile PropertiesFile { get; set; }
    }

    public class BIMTrackSheetRevision
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public DateTime CreationDate { get; set; }
        public BIMTrackFile FileInfo { get; set; }
    }

    public class BIMTrackFile
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime Date { get; set; }
        public string Url { get; set; }
        public DateTime UrlExpiration { get; set; }
        public string ThumbnailUrl { get; set; }

        /// <summary>
        /// GetFileNameWithoutExtension drops any directory part and only the last extension, so
        /// models/tower.v2.ifc gives tower.v2; a null Name returns null before that call.
        /// </summary>
        public string GetFileNameWithoutPrefix()
        {
            if (Name == null)
                return null;

            return Path.GetFileNameWithoutExtension(Name);
        }
    }
    public class BIMTrackSheet
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string UniqueId { get; set; }
        public BIMTrackFolder Folder { get; set; }
        public List<BIMTrackSheetRevision> Revisions { get; set; }

    }
    public class BIMTrackIssue
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int Number { get; set; }
        public string Description { get; set; }
        public List<BIMTrackViewPoint> Viewpoints { get; set; }

        /// <summary>
        /// BIMTrack assigns a guid to each viewpoint but the camera location is obtained from clarity.  To associate the 2 
        /// we use the guid included in both the viewpoint and clarity files
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public BIMTrackViewPoint GetViewpointByGuid(string guid)
        {
            // A missing viewpoint list or a null guid yields null rather than throwing.
            if (Viewpoints == null)
                return null;

            if (guid == null)
                return null;

            // Compares the guid with each viewpoint's image name minus its extension, so guid 1a2b
            // matches image 1a2b.png. The comparison is exact and case-sensitive, and the first
            // match wins. Each viewpoint checked must carry an Image, because its Name is read.
            return Viewpoints.FirstOrDefault(v => Path.GetFileNameWithoutExtension(v.Image.Name) == guid);
        }
    }

    public class BIMTrackViewPoint
    {
        public int Id { get; set; }
        public BIMTrackFile Image { get; set; }
    }
}
