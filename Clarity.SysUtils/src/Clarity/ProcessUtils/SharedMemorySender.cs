using System;
using System.IO;

namespace Clarity.ProcessUtils
{
    /// <summary>
    ///     Hands data to another process through a file in a folder that both know: Send(data, name) writes
    ///     folder\name.json, which the receiving process reads.
    /// </summary>
    public class SharedMemorySender
    {
        private readonly string _folder;
        private readonly Action<string> _log;

        public SharedMemorySender(string folder, Action<string> log)
        {
            _folder = folder;
            _log = log;
        }

        public void Send(string data, string name)
        {
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, name + ".json");
            // written beside and moved in, so the receiver never reads half a file
            var partFile = file + ".part";
            File.WriteAllText(partFile, data);
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            File.Move(partFile, file);
            _log?.Invoke($"Sent {name} to {file}");
        }
    }
}
