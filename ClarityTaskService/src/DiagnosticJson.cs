/*
 * A property bag for one diagnostic report, matching the arguments of the second SendDiagnostics
 * overload, with recipients and keyword pairs held as lists.
 */
using System;
using System.Collections.Generic;

namespace ClarityTaskService
{
    internal class DiagnosticJson
    {
        public String ApplicationName { get; set; }
        public String ApplicationVersion { get; set; }
        public String SenderEmail { get; set; }
        public List<String> DeliverTo { get; set; }
        public String ExistingCase { get; set; }
        public String ProblemDescription { get; set; }
        /// <summary>
        /// OtherKeywords and OtherValues are parallel lists, paired by index.
        /// </summary>
        public List<String> OtherKeywords { get; set; }
        public List<String> OtherValues { get; set; }
        public String DiagnosticInfo { get; set; }
        public String UploadedFilename { get; set; }
        public String UploadedFile { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
    }
}
