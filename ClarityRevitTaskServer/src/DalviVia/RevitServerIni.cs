using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalviVia
{
    /// <summary>
    /// Makes a model server known to the modeller: RSN.ini (in the modeller's Revit Server folder of the release)
    /// lists the model servers, one host a line. The host is added when missing; when asked, it is taken out
    /// again on Dispose.
    /// </summary>
    public class RevitServerIni : IDisposable
    {
        private readonly string _host;
        private readonly bool _removeWhenDone;
        private readonly bool _added;

        public RevitServerIni(string host, string revitVersion, bool removeWhenDone = true)
        {
            _host = host;
            _removeWhenDone = removeWhenDone;
            IniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit Server " + revitVersion, "Config", "RSN.ini");

            var hosts = readHosts();
            if (string.IsNullOrEmpty(host) || hosts.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(IniFile));
            File.AppendAllLines(IniFile, new[] { host });
            _added = true;
        }

        public string IniFile { get; }

        public void Dispose()
        {
            if (_added && _removeWhenDone && File.Exists(IniFile))
            {
                File.WriteAllLines(IniFile, readHosts().Where(h => !string.Equals(h, _host, StringComparison.OrdinalIgnoreCase)));
            }
        }

        private List<string> readHosts()
        {
            return File.Exists(IniFile)
                ? File.ReadAllLines(IniFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
                : new List<string>();
        }
    }
}
