// Stand-in for the BIM modeller's API: the regeneration attribute of external commands and applications.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }

        public RegenerationOption Option { get; }
    }
}
