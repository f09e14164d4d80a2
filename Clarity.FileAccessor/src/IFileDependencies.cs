/*
 * Contract for listing a file's dependencies under a base folder and remapping its links.
 */
using System.Collections.Generic;

namespace Clarity.FileAccessor
{
    public interface IFileDependencies
    {
        string[] getAllDependencies(string fn, string baseFolder);
        int RemapLinks(string fullPath, List<LinkRemapInstruction> lmInstructions);
    }
}
