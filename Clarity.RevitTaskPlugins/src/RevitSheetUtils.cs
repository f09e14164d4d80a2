using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Telsavia.RevitTaskPlugins
{
    internal static class RevitSheetUtils
    {
        /// <summary>
        ///     Checks to see if all parameter values are numbers
        /// </summary>
        /// <returns>Indicates if all sheet order values are numbers</returns>
        internal static bool AreAllParametersNumeric(this IList<View> views, string parmName, System.Action<string> log)
        {
            bool retVal = true;

            foreach (View v in views)
            {
                if (!isANumberValueForSheetOrder(v, parmName))
                {
                    retVal = false;
                    log("NOTE: The Sheet order parameter: " + parmName + " is not a number for sheet: " + v.Name);
                    break;
                }
            }
            return retVal;
        }

        internal static bool isANumberValueForSheetOrder(View v, string parmName)
        {
            // first check to see if this is a number
            Parameter parm = v.LookupParameter(parmName);
            if (parm == null)
            {
                return false;
            }

            if (parm.StorageType == StorageType.Integer || parm.StorageType == StorageType.Double)
            {
                return true;
            }

            double d = 0;

            return double.TryParse(parm.AsString(), out d);
        }
    }
}
