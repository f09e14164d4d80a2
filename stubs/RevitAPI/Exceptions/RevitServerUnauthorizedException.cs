// Stand-in for the BIM modeller's API: the exception thrown when a server or cloud model may not be reached.
using System;

namespace Autodesk.Revit.Exceptions
{
    public partial class RevitServerUnauthorizedException : ApplicationException
    {
        public RevitServerUnauthorizedException(string message) : base(message) { }
    }
}
