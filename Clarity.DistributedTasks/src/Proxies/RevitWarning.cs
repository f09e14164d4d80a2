using System;
using System.Xml.Serialization;

namespace Clarity.DistributedTasks.Proxies
{
    /// <summary>
    /// This class provides access to Health Warning object
    /// </summary>
    public class RevitWarning
    {
        private HealthServices.RevitWarning _warning;

        #region Constructors
        internal RevitWarning(HealthServices.RevitWarning w)
        {
            _warning = w;

        }

        public RevitWarning(string guid, string failureShortName, string desc, string type, string revitSeverity)
        {
            _warning = new HealthServices.RevitWarning { Guid = guid, Name = failureShortName, Description = desc, Type = type, RevitSeverity = revitSeverity, ClaritySeverity = "Medium" };
        }

        #endregion
        #region Public Accessors

        /// <summary>
        /// Warning's Guid
        /// </summary>
        public string Guid
        {
            get
            {
                return _warning.Guid;
            }
        }

        /// <summary>
        /// Warning's short name
        /// </summary>
        public string Name
        {
            get
            {
                return _warning.Name;
            }
        }

        /// <summary>
        /// Warning description
        /// </summary>
        public string Description
        {
            get
            {
                return _warning.Description;
            }
        }

        /// <summary>
        /// The Clarity severity - Low, Medium, High
        /// </summary>
        public string ClaritySeverity
        {
            get
            {
                return _warning.ClaritySeverity;
            }
        }

        /// <summary>
        /// The RevitSeverity if known
        /// </summary>
        public string RevitSeverity
        {
            get
            {
                return _warning.RevitSeverity;
            }
        }

        /// <summary>
        /// Extra Health Type information of the warning - useful for filtering warnings based on things they do - full desc, link, etc
        /// </summary>
        public string Type
        {
            get
            {
                return _warning.Type;
            }
        }

        /// <summary>
        /// How many times the warning has been encountered
        /// </summary>
        public int Encountered
        {
            get
            {
                return _warning.Encountered;
            }
        }
        #endregion

        #region Internal Get Method
        internal HealthServices.RevitWarning GetInternalWarning()
        {
            return _warning;
        }
        #endregion
    }
}
