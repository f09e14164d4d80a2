using System;
using System.Collections.Generic;

namespace Clarity.FileAccessor
{
    public class DownloadData
    {
        public DownloadData(string fileFrom, string fileTo, IFileDependencies dependencyResolver,
            bool includeLinks, bool includeMetadata, List<LinkRemapInstruction> lmInstructions, Action<string, bool> log)
        {
            FileFrom = fileFrom;
            FileTo = fileTo;
            DependencyResolver = dependencyResolver;
            IncludeLinks = includeLinks;
            IncludeMetadata = includeMetadata;
            LinkRemapInstructions = lmInstructions;
            Log = log;
            ProjectSystem = "";

        }

        public DownloadData(string fileFrom, string fileTo,
           bool includeMetadata, bool includeLinks, Action<string, bool> log, bool forceHasNoExtension = false) :
            this(fileFrom, fileTo, null, false, includeMetadata, null, log)
        {
            IncludeLinks = includeLinks;
            ForcedFileFromHasNoExtension = forceHasNoExtension;
        }


        public DownloadData(string fileFrom, string fileTo, IFileDependencies dependencyResolver, 
            bool includeLinks, bool includeMetadata, string projectSystem, List<LinkRemapInstruction> lmInstructions, Action<string, bool> log) :
            this(fileFrom, fileTo, dependencyResolver, includeLinks, includeMetadata, lmInstructions, log)
        {
            ProjectSystem = projectSystem;
        }

        public bool ForcedFileFromHasNoExtension { get; private set; }

        public string FileFrom { get; private set; }

        public string FileTo { get; private set; }

        /// <summary>
        /// represents an 'anchor' url that the file in FileFrom came from. Unknown right now for re-rooting if needed
        /// </summary>
        public string ProjectSystem { get; private set; }

        /// <summary>
        /// represents the resolver of the file's dependencies
        /// </summary>
        public IFileDependencies DependencyResolver { get; private set; }

        public bool IncludeLinks { get; private set; }

        public bool IncludeMetadata { get; private set; }

        /// <summary>
        /// is used by 'downloadandreroot' This provides a list of remapping instructions to determine what to change
        /// </summary>
        public List<LinkRemapInstruction> LinkRemapInstructions { get; private set; }

        public Action<string, bool> Log { get; set; }
    }
}
