using System.Collections.Generic;

namespace Autodesk.ADN.Toolkit.ViewData.DataContracts
{
    /// <summary>
    /// One output of a translation job: its type (e.g. "svf") and views ("2d", "3d").
    /// </summary>
    internal class JobFormat
    {
        public string type { get; set; }
        public List<string> views { get; set; }
    }
}
