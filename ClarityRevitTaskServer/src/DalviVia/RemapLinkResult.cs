/*
 * Plain record of one external file reference being remapped: its id, reference type, old and new
 * paths and path types, the link status it had before, and whether it should be set to load.
 */
using Autodesk.Revit.DB;

namespace DalviVia
{
    /// <summary>
    /// Props required for a batch task params hash for ExtRefRemapClose
    /// </summary>
    public class RemapLinkResult
    {
        internal ElementId Id { get; set; }
        internal string OldPath { get; set; }
        internal string NewPath { get; set; }
        internal ExternalFileReferenceType RefType { get; set; }

        internal PathType OldPathType { get; set; }

        internal PathType NewPathType { get; set; }
        internal LinkedFileStatus OriginalStatus { get; set; }
        internal bool SetShouldLoad { get; set; }

        public RemapLinkResult()
        {

        }
    }
}
