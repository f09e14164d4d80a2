namespace RevitDBExport {
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The resource class's lookup, shared by its pieces (RevitDBExport*.Designer.cs); the strings
    /// are in RevitDBExport.resx.
    /// </summary>
    internal partial class RevitDBExport {

        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new ResourceManager("RevitDBExport.RevitDBExport", typeof(RevitDBExport).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
    }
}
