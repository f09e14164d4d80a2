using System.IO;

namespace DalviVia
{
    /// <summary>
    /// Receives what the task tray handed to the modeller it launched: the tray writes name.json into the
    /// inter-process folder (as Clarity.ProcessUtils.SharedMemorySender does), named after the launched process.
    /// </summary>
    internal class EventListenerFromLaunch
    {
        private readonly string _file;

        public EventListenerFromLaunch(string name, string folder)
        {
            _file = Path.Combine(folder, name + ".json");
        }

        /// <summary>
        /// The data sent, or null while nothing has arrived.
        /// </summary>
        public string GetData()
        {
            try
            {
                return File.Exists(_file) ? File.ReadAllText(_file) : null;
            }
            catch (IOException)
            {
                return null; // still being written
            }
        }
    }
}
