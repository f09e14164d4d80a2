/*
 * Holds the state shared by file accessors: a name, an optional log callback, the last error
 * message and the project data set through InitializeProjectData. Helpers read the server and the
 * Revit-models-only flag from that project data, with fallbacks when it is absent, and send
 * messages to the log callback.
 */
using Autodesk.Revit.DB;
using Clarity.FileAccessor;
using Telsavia.PluginAPI;
using System;

namespace File_Accessors
{
    public class FileAccessorBase
    {
        protected Action<String, Boolean> _logFunction;  //if we want to temporarily log somewhere other than the task output path
        protected String _lastError;
        protected FileAccessorProjectData _projectData;
        public String LastErrorMsg { get { return _lastError; } }

        public String ProductName
        {
            get
            {
                // An empty product name falls back to _name, which defaults to "NONE".
                if (!String.IsNullOrEmpty(_productName))
                {
                    return _productName;
                }
                return _name;
            }
        }
        public String Name
        {
            get
            {
                return _name;
            }
        }
        public Boolean HasServerSettings
        {
            //Only local files do not need server settings
            get
            {
                return false;
            }
        }

        public Boolean InitializeProjectData(FileAccessorProjectData d)
        {
            _projectData = d;
            return true;
        }

        public Action<String, Boolean> DefaultLogFunction { get { return _logFunction; } set { _logFunction = value; } }


        #region panel helpers
        //*************************
        protected void log(String msg, Boolean toScreen, Boolean error = false)
        {
            // An error is always shown on screen because of the OR, and it is kept as the last
            // error even when no log function is set.
            if (_logFunction != null) { _logFunction.Invoke(msg, toScreen | error); }
            if (error) { _lastError = msg; }
        }
        protected void log(String msg)
        {
            if (_logFunction != null) { _logFunction.Invoke(msg, false); }
        }
        protected Boolean getServer(ref String server)
        {
            // Without project data the caller's server value is left as is, so that value alone
            // decides the result.
            if (_projectData != null) { server = _projectData.Server; }
            return !String.IsNullOrEmpty(server);
        }

        protected Boolean getRevitModelsOnly()
        {
            // Having no project data is treated the same as limiting the work to Revit models
            // only.
            if (_projectData == null || _projectData.RevitModelsOnly) { return true; }
            return false;
        }
        //*************************
        #endregion

        protected String _name = "NONE";
        protected String _productName = "";
    }
}
