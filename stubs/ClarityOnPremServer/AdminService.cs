// Stand-in for the central server's on-premise services: sign-in (Security.asmx), the server's settings and projects (AdminService.asmx)
// and the projects' offices (TaskService.asmx). A project is a folder projects/<id>/ (its id its name).
// Settings are kept as lines "Name=Value": settings/<category>.txt for the server's, projects/<id>/settings/<category>.txt for a project's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ClarityOnPremServer
{
    public static class AdminService
    {
        // Any user name and password sign in (a plain stand-in): the token names the user and the machine.
        [SoapOperation("Security", "ClaritySignIn")]
        internal static object SignIn(SoapRequest r)
        {
            var user = r.Arg("userName");
            return string.IsNullOrEmpty(user) ? "" : user + "/" + r.Arg("machineName");
        }

        // The server's name (its "Server Public Name", else the host it was reached at) and licence type ("License Type", else Standard).
        [SoapOperation("AdminService", "GetCentralServerManifest")]
        internal static object Manifest(SoapRequest r)
        {
            var system = Settings(r.Local("settings/SYSTEM.txt"));
            return new XElement("Manifest",
                new XElement("ServerName", system.TryGetValue("Server Public Name", out var name) ? name : r.Host),
                new XElement("LicenseType", system.TryGetValue("License Type", out var type) ? type : "Standard"));
        }

        // A server setting of any category (SYSTEM first); null when none has it.
        [SoapOperation("AdminService", "GetSetting")]
        internal static object GetSetting(SoapRequest r)
        {
            var folder = r.Local("settings");
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.txt").OrderBy(f => Path.GetFileNameWithoutExtension(f) == "SYSTEM" ? 0 : 1) : Enumerable.Empty<string>();
            return files.Select(f => Settings(f).TryGetValue(r.Arg("name"), out var v) ? v : null).FirstOrDefault(v => v != null);
        }

        [SoapOperation("AdminService", "GetCategorySettings")]
        internal static object GetCategorySettings(SoapRequest r)
        {
            return Settings(r.Local("settings/" + r.Arg("category") + ".txt")).Select(s => new XElement("WebSystemSetting", new XElement("Name", s.Key), new XElement("Value", s.Value))).ToList();
        }

        // The project's settings of the category named, in the order asked (empty when the project has none); the values are
        // kept as the server keeps them (those that the callers decrypt, encrypted).
        [SoapOperation("AdminService", "GetProjectSettings")]
        internal static object GetProjectSettings(SoapRequest r)
        {
            var settings = Settings(r.Local("projects/" + r.Arg("projectId") + "/settings/" + r.Arg("category") + ".txt"));
            return r.ListArg("names").Select(n => settings.TryGetValue(n.Value, out var v) ? v : "").ToList();
        }

        // The project's own settings: projects/<id>/settings/Clarity.txt.
        [SoapOperation("AdminService", "GetClarityProjectSettings")]
        internal static object GetClarityProjectSettings(SoapRequest r)
        {
            return Settings(r.Local("projects/" + r.Arg("projectId") + "/settings/Clarity.txt")).Select(s => new XElement("WebSystemSetting", new XElement("Name", s.Key), new XElement("Value", s.Value))).ToList();
        }

        // Each folder of projects/ (its name the project's id and name).
        [SoapOperation("AdminService", "GetAllProjects")]
        internal static object GetAllProjects(SoapRequest r)
        {
            return projects(r).Select(p => new XElement("WebProject", new XElement("Id", p), new XElement("Name", p))).ToList();
        }

        // The offices that the projects' own settings name (their "Office" in projects/<id>/settings/Clarity.txt), each once.
        [SoapOperation("TaskService", "GetProjectOffices")]
        internal static object GetProjectOffices(SoapRequest r)
        {
            return projects(r).Select(p => Settings(r.Local("projects/" + p + "/settings/Clarity.txt")).TryGetValue("Office", out var o) ? o : "")
                .Where(o => o.Length > 0).Distinct().OrderBy(o => o, StringComparer.Ordinal).ToList();
        }

        private static IEnumerable<string> projects(SoapRequest r)
        {
            var folder = r.Local("projects");
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        /// <summary>The settings of a file of lines "Name=Value" (none when it is missing).</summary>
        public static Dictionary<string, string> Settings(string file)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file).Where(l => l.Contains("=")))
                    settings[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            return settings;
        }
    }
}
