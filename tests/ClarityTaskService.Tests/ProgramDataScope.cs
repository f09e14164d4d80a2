using System;
using System.IO;

namespace ClarityTaskService.Tests
{
    /// <summary>
    /// The program-data folder that the tray writes its configuration to (Controller.GetFilename, no way to point
    /// elsewhere): what a test creates there is removed afterwards, and a configuration that was there is put back.
    /// </summary>
    internal sealed class ProgramDataScope : IDisposable
    {
        private readonly string _vendorFolder;
        private readonly bool _vendorExisted;
        private readonly bool _folderExisted;
        private readonly byte[] _savedConfig;

        public ProgramDataScope()
        {
            ConfigFile = Controller.GetFilename("2001");
            Folder = Path.GetDirectoryName(ConfigFile);
            _vendorFolder = Path.GetDirectoryName(Folder);
            _vendorExisted = Directory.Exists(_vendorFolder);
            _folderExisted = Directory.Exists(Folder);
            _savedConfig = File.Exists(ConfigFile) ? File.ReadAllBytes(ConfigFile) : null;
            if (_savedConfig != null) File.Delete(ConfigFile);
        }

        public string ConfigFile { get; }
        public string Folder { get; }

        public void Dispose()
        {
            if (!_vendorExisted) deleteFolder(_vendorFolder);
            else if (!_folderExisted) deleteFolder(Folder);
            else if (_savedConfig != null) File.WriteAllBytes(ConfigFile, _savedConfig);
            else if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        }

        private static void deleteFolder(string folder)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
