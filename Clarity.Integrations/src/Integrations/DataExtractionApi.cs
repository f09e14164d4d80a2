/*
 * Data shapes for a data extraction API: request bodies for creating a one-time job (with a
 * project-scoped variant that adds projectId), records describing requests and jobs, files with
 * signed download URLs, and a paged job list. The property names are lowercase, so a name-based
 * serializer reads and writes them under those exact keys.
 */
using System;
using System.Collections.Generic;

namespace Clarity.Integrations
{
    /// <summary>
    /// Request model for creating a one-time data extraction job.
    /// </summary>
    class DataExtractionOneTimeRequest
    {
        public string description { get; set; }
        public bool isActive { get; set; }
        public string scheduleInterval { get; set; }
        /// <summary>
        /// Typed object here but string in DataExtractionRequestData, so the request can carry
        /// whatever value the serializer produces.
        /// </summary>
        public object reoccuringInterval { get; set; }
        public DateTime effectiveFrom { get; set; }
        public DateTime effectiveTo { get; set; }
        public List<string> serviceGroups { get; set; }
    }

    /// <summary>
    /// Request model for creating a project-level data extraction job.
    /// </summary>
    class DataExtractionOneTimeRequestProject : DataExtractionOneTimeRequest
    {
        /// <summary>
        /// The only addition to the base request; it narrows the job to one project.
        /// </summary>
        public string projectId { get; set; }
    }

    /// <summary>
    /// Represents a file included in a completed data extraction job.
    /// </summary>
    public class DataExtractionJobFile
    {
        public string name { get; set; }
        /// <summary>
        /// Nullable so that a missing or null timestamp can deserialize without failing.
        /// </summary>
        public DateTime? createdAt { get; set; }
        public long size { get; set; }
        /// <summary>
        /// A signed URL that can be downloaded directly, without a separate token.
        /// </summary>
        public string signedUrl { get; set; }
    }

    /// <summary>
    /// Represents a data extraction request record from the API.
    /// </summary>
    public class DataExtractionRequestData
    {
        public string id { get; set; }
        public string description { get; set; }
        public bool isActive { get; set; }
        public string accountId { get; set; }
        public string createdBy { get; set; }
        public string createdByEmail { get; set; }
        public DateTime createdAt { get; set; }
        public string updatedBy { get; set; }
        public DateTime updatedAt { get; set; }
        public string scheduleInterval { get; set; }
        public string reoccuringInterval { get; set; }
        /// <summary>
        /// These three dates are nullable, unlike createdAt and updatedAt, so an open-ended or
        /// never-queued request can be represented.
        /// </summary>
        public DateTime? effectiveFrom { get; set; }
        public DateTime? effectiveTo { get; set; }
        public DateTime? lastQueuedAt { get; set; }
        public List<string> serviceGroups { get; set; }
        public string callbackUrl { get; set; }
        public bool sendEmail { get; set; }
    }

    class DataExtractionPagination
    {
        public int limit { get; set; }
        /// <summary>
        /// With limit 50 and offset 100, the page holds results 101 to 150 of totalResults.
        /// </summary>
        public int offset { get; set; }
        public int totalResults { get; set; }
    }

    /// <summary>
    /// Represents a data extraction job record from the API.
    /// </summary>
    public class DataExtractionJobData
    {
        public string id { get; set; }
        public string requestId { get; set; }
        public string createdBy { get; set; }
        public string createdByEmail { get; set; }
        public DateTime createdAt { get; set; }
        public string status { get; set; }
        public string completionStatus { get; set; }
        public DateTime? startedAt { get; set; }
        public DateTime? completedAt { get; set; }
        public bool sendEmail { get; set; }
        /// <summary>
        /// Job progress as an integer.
        /// </summary>
        public int progress { get; set; }
    }

    class DataExtractionJobsResponse
    {
        public DataExtractionPagination pagination { get; set; }
        /// <summary>
        /// One page of jobs; pagination tells whether more remain.
        /// </summary>
        public List<DataExtractionJobData> results { get; set; }
    }
}
