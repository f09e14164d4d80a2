using System.IO;

namespace ClarityTaskService
{
    /// <summary>
    /// One installed Revit product: its name as the installer registered it, its release and its folder.
    /// </summary>
    public class RevitProductClone
    {
        public string Name { get; internal set; }
        public RevitVersion Version { get; internal set; }
        public string InstallLocation { get; internal set; }

        /// <summary>The product's executable in its install folder.</summary>
        public string ExecutablePath => Path.Combine(InstallLocation ?? "", "Revit.exe");

        /// <summary>The release as a year ("2024").</summary>
        public string Year => ((int)Version).ToString();

        public override string ToString() => Name;
    }
}
