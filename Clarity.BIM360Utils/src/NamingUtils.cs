namespace Clarity.BIM360Utils
{
    /// <summary>
    /// Names of the cloud document stores for the task log.
    /// </summary>
    public static class NamingUtils
    {
        /// <summary>
        /// The store a task's target type names (BIM360, BIM360DOCS...): the BIM 360 / ACC store, else the type itself.
        /// </summary>
        public static string BIM360Type(string targetType)
        {
            if (string.IsNullOrEmpty(targetType))
                return "Unknown";
            return targetType.ToUpper().StartsWith("BIM360") ? "BIM360/ACC" : targetType;
        }
    }
}
