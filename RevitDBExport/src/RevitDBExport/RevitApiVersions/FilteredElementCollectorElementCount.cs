/*
 * Wraps a FilteredElementCollector and forwards each call to it, so callers filter and count
 * elements through one object. OfClass, OfCategory and WherePasses all narrow the same wrapped
 * collector, so each later call sees the earlier filters. GetElementCountOfClass also adds its
 * class filter to that collector permanently before it counts.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace RevitDBExport.RevitApiVersions
{
    class FilteredElementCollectorElementCount
    {
        private FilteredElementCollector _coll = null;

        public FilteredElementCollectorElementCount( FilteredElementCollector collIn)
        {
            _coll = collIn;
        }

        internal void OfClass(Type type)
        {
            _coll.OfClass(type);
        }

        internal int GetElementCount()
        {
            return _coll.GetElementCount();
        }

        internal object OfCategory(BuiltInCategory bic)
        {
            // Returns the narrowed collector typed as object, so a caller must cast it before
            // chaining further calls.
            return _coll.OfCategory(bic);
        }

        internal IList<Element> ToElements()
        {
            return _coll.ToElements();
        }

        internal FilteredElementCollector WhereElementIsNotElementType()
        {
            return _coll.WhereElementIsNotElementType();
        }

        internal void WherePasses(ElementWorksetFilter elementWorksetFilter)
        {
            _coll.WherePasses(elementWorksetFilter);
        }

        internal float GetElementCountOfClass(Type type)
        {
            return _coll.OfClass(type).GetElementCount();
        }
    }
}
