// Stand-in for Dynamo's UI nodes for the BIM modeller: the drop-down nodes that list the names of an enumeration.
using System;

namespace DSRevitNodesUI
{
    public abstract class CustomGenericEnumerationDropDown
    {
        protected CustomGenericEnumerationDropDown(Type enumerationType)
        {
            EnumerationType = enumerationType;
        }

        // The enumeration whose names the drop-down lists.
        internal Type EnumerationType { get; }
    }
}
