namespace Clarity.ScriptExtPlugins {
    /// <summary>
    /// Members take default values in declared order: Network 0, AdskAcc 1, Projectwise 2.
    /// </summary>
    public enum IOTypes {
        Network,

        AdskAcc,

        Projectwise
    }
}
