using System;
using System.IO;
using System.Reflection;

namespace Clarity.TaskServerCommon {
    internal static class ServerDetails {



        internal static string? GetUpdateVersion(Action<string> logF = null)
        {

            string path;

            // check with the current behaviour (TaskServer.exe is alongside the dlls and binaries and should copy both UpdateVersion and Version files.
            path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)! + "\\UpdateVersion.txt";
            if (!File.Exists(path))
            {
                path = null;
            }

            if (path == null)
            {
                // this could be running from a folder like: /app/taskserver - however it does copy teh update version file. So lets
                // try that!
                path = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "../")))! + "\\UpdateVersion.txt";
                if (!File.Exists(path))
                {
                    return null;
                }
            }

            if (path != null)
            {
                var sr = new StreamReader(path);
                var v = sr.ReadLine();
                if (v == null)
                {
                    v = string.Empty;
                }
                sr.Close();
                return v;
            }

            return string.Empty;
        }



    }
}
