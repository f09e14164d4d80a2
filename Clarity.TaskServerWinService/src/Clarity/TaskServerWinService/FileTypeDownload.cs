using Clarity.TaskServerCommon;
using Clarity.SysUtils;
using log4net;
using System;
using System.IO;
using System.Reflection;


namespace Clarity.TaskServerWinService
{
    class FileTypeDownload : IDownloadAccess
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public FileTypeDownload()
        {
            // constructor - do nothing
        }

        public string Retrieve(Clarity.DistributedTasks.Task t)
        {
            if (String.IsNullOrEmpty(t.AbsoluteTarget)) 
                return t.AbsoluteTarget;

            if (!File.Exists(t.AbsoluteTarget))
            {
                // mapped drive won't be in this static path location
                if (t.AbsoluteTarget.StartsWith(Path.DirectorySeparatorChar + Path.DirectorySeparatorChar.ToString()))
                    throw new FileRetrievalException("The file did not appear to exist. Are the path and permissions correct for server: " + Environment.MachineName + " - File: " + t.AbsoluteTarget);

                if (!t.AbsoluteTarget.IsUnc())   // not a file - but could be a mapped drive...then it will get found later...
                    throw new FileRetrievalException("Did not find target file: " + t.AbsoluteTarget + " should it be a UNC path to access from " + Environment.MachineName + "?");

                log.Info("Target file is most likely a mapped drive : " + t.AbsoluteTarget + ". Opening directly");
            }

            return t.AbsoluteTarget.Replace("/", "\\"); // arx files might show with forward slashes ...
        }
    }
}
