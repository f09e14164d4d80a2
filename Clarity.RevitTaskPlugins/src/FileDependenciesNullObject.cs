using Clarity.FileAccessor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsavia.RevitTaskPlugins
{
    public class FileDependenciesNullObject : IFileDependencies
    {
        /// <summary>
        /// Gets a list of all dependencies (xrefs/imports) related to the given file
        /// </summary>
        /// <param name="fn">filename whose dependencies we're seeking</param>
        /// <param name="baseFolder">Folder where the fn will be downloaded</param>
        public string[] getAllDependencies(string fn, string baseFolder)
        {
            return new string[] { };
        }

        /// <summary>
        /// Do a find & replace of links from what's in the file to some other value and save
        /// to the original file
        /// </summary>
        /// <param name="fullPath">This is a local file downloaded by the IPEXProcessor that is in the working folder</param>
        /// <param name="lmInstructions">Instructions of how to map links to their correct location</param>
        public int RemapLinks(string fullPath, List<LinkRemapInstruction> lmInstructions)
        {
            throw new NotImplementedException();
        }
    }
}
