// Stand-in for IMAGINiT.GlueAdapter.GlueConnectivityException: the Glue store could not be reached.
using System;

namespace IMAGINiT.GlueAdapter
{
    public class GlueConnectivityException : Exception
    {
        public GlueConnectivityException(string message) : base(message)
        {
        }
    }
}
