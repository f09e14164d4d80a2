using System.Collections.Generic;

namespace Clarity.CadCommon
{
    /// <summary>
    /// What a CAD script run needs: the script, where its output goes and the extra launch arguments.
    /// </summary>
    public class ScriptDetails
    {
        public string ScriptName { get; set; }
        public bool NeedsModifiedEnvVars { get; set; }
        public string OutputFolder { get; set; }
        public List<string> ExtraArgs { get; set; }
    }
}
