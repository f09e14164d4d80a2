/*
 * Plain data classes for records exchanged with Procore: companies, users, file versions, upload
 * responses, and request bodies for creating files, folders and file versions. Property names are
 * lowercase with underscores, so a serializer that maps by name will use exactly those keys. Each
 * request wrapper builds its nested info object in its constructor, so callers can set fields
 * straight away without a null check.
 */
using System;
using System.Collections.Generic;

namespace Dalrafen.FileSync
{
    public class ProcoreCompany
    {
        public long id { get; set; }
        public bool is_active { get; set; }
        public string name { get; set; }
    }

    public class ProcoreFileVersion
    {
        public long id { get; set; }
        /// <summary>
        /// Typed as object, so notes of any shape can be held without conversion.
        /// </summary>
        public object notes { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public DateTime created_at { get; set; }
        public int number { get; set; }
        /// <summary>
        /// Nested user record; it stays null when no creator was given.
        /// </summary>
        public ProcoreUser created_by { get; set; }
        public long file_id { get; set; }
        public ProcoreFileStorage prostore_file { get; set; }
    }

    public class ProcoreUser
    {
        public int id { get; set; }
        public string login { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Holds what an upload request returns: the uuid later goes into an upload_uuid field, along
    /// with a url and a name-to-value map of extra fields.
    /// </summary>
    internal class ProcoreUploadRespose
    {
        public string uuid { get; set; }
        public string url { get; set; }
        public Dictionary<string, string> fields { get; set; }
    }

    /// <summary>
    /// The body nests all version data under a single file_version key.
    /// </summary>
    internal class ProcoreFileVersionCreate
    {
        public ProcoreFileVersionCreateInfo file_version { get; set;}

        public ProcoreFileVersionCreate()
        {
            file_version = new ProcoreFileVersionCreateInfo();
        }
    }

    internal class ProcoreFileVersionCreateInfo
    {
        public string name { get; set; }
        public string notes { get; set; }
        public string data { get; set; }
        /// <summary>
        /// Filled from an upload response's uuid to tie the new version to uploaded content.
        /// </summary>
        public string upload_uuid { get; set; }
    }

    internal class ProcoreFolderCreate
    {
        /// <summary>
        /// The body nests folder data under a single folder key.
        /// </summary>
        public ProcoreFolderCreateInfo folder { get; set; }
        public ProcoreFolderCreate()
        {
            folder = new ProcoreFolderCreateInfo();
        }
    }
    internal class ProcoreFolderCreateInfo
    {
        /// <summary>
        /// A long, matching the long id type of other records.
        /// </summary>
        public long parent_id { get; set; }
        public string name { get; set; }        
    }

    /// <summary>
    /// The body nests all file data under a single file key.
    /// </summary>
    internal class ProcoreFileCreateRequest
    {
        public ProcoreFileCreateInfo file { get; set; }

        public ProcoreFileCreateRequest()
        {
            file = new ProcoreFileCreateInfo();
        }
    }

    internal class ProcoreFileCreateInfo
    {
        public long parent_id { get; set; }
        public string name { get; set; }
        public bool is_tracked { get; set; }
        public bool explicit_permissions { get; set; }
        public string description { get; set; }
        public string data { get; set; }
        public string upload_uuid { get; set; }
    }

    internal class NameAndId
    {
        public string name { get; set; }
        /// <summary>
        /// A string, unlike the numeric ids of the other records.
        /// </summary>
        public string id { get; set; }
    }
}
