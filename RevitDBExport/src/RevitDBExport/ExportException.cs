using System;

namespace RevitDBExport
{
    /// <summary>
    /// An export that failed in a table, naming the table and the element being exported.
    /// </summary>
    public class ExportException : Exception
    {
        public ExportException(string message) : base(message)
        {
        }

        public string TableInfo { get; set; }

        public string ElementInfo { get; set; }
    }
}
