namespace CADEnum
{
    /// <summary>
    /// Names of the CAD plug-ins' task parameters.
    /// </summary>
    internal static class Consts
    {
        internal const string ParamNameScriptPath = "Script Path";
    }
}
