using System.Collections.Generic;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// The references of a master file to the files it links (by file id and name), for the viewer to load together.
    /// </summary>
    internal class ReferenceData
    {
        public ReferenceData(string masterFileId, string masterName)
        {
            master = masterFileId;
            name = masterName;
        }

        public string master { get; }
        public string name { get; }
        public List<Dependent> dependencies { get; } = new List<Dependent>();

        public void AddDependent(string fileId, string fileName) => dependencies.Add(new Dependent { file = fileId, name = fileName });

        public class Dependent
        {
            public string file { get; set; }
            public string name { get; set; }
        }
    }
}
