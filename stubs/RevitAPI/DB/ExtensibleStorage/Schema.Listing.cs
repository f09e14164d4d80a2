// Stand-in for the BIM modeller's API: the schemas in memory; the stand-in's models keep no extensible storage.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Schema
    {
        public Guid GUID { get; internal set; }

        public string SchemaName { get; internal set; }

        public string VendorId { get; internal set; }

        public bool IsValidObject => true;

        public bool WriteAccessGranted() => true;

        public static IList<Schema> ListSchemas() => new List<Schema>();
    }
}
