/*
 * Checks file and folder sync entries and throws a typed exception at the first missing field, so
 * callers fail early instead of syncing an incomplete entry. Nothing is modified, so a throw
 * partway through a list leaves earlier items untouched.
 */
using Clarity.FileSync.Engine.Providers.Exceptions;
using System.Collections.Generic;
using Dalrafen.FileSync;

namespace Clarity.FileSync.Engine.Validators
{
    internal static class ValidateSyncItem
    {
        internal static void Validate(IFileSync f)
        {
            // The relative path, the compare path and then the id are checked in that order, so a
            // file missing several fields reports only the first.
            if (f.fileRelativePath.IsEmpty())
                throw new FileSyncRelativePathException("Invalid Relative path for file " + f.name);
            if (f.fileRelativePathCompare.IsEmpty())
                throw new FileSyncRelativePathException("Invalid Relative path compare for file " + f.name);
            if (string.IsNullOrEmpty(f.id))
                throw new FileSyncIdException("Invalid Relative path for file " + f.name);
        }

        internal static void Validate(IFolderSync f)
        {
            if (f.folderRelativePath.IsEmpty())
                throw new FileSyncRelativePathException("Invalid Relative path for file " + f.name);
        }

        internal static void Validate(IList<IFileSync> items)
        {
            // An empty list passes without any check.
            foreach (var item in items)
            {
                if (item.fileRelativePath.IsEmpty())
                    throw new FileSyncRelativePathException("Invalid Relative path for file " + item.name);
                if (item.fileRelativePathCompare.IsEmpty())
                    throw new FileSyncRelativePathException("Invalid Relative compare path for file " + item.name);
                if (string.IsNullOrEmpty(item.id))
                    throw new FileSyncIdException("Invalid Relative path for file " + item.name);
            }
        }

        internal static void Validate(IList<IFolderSync> items)
        {
            foreach (var item in items)
            {
                // A list folder fails only when both its relative path and its name are empty,
                // whereas the single-folder overload rejects any empty path.
                if (item.folderRelativePath.IsEmpty() && string.IsNullOrEmpty(item.name))
                    throw new FileSyncRelativePathException("Invalid Relative path for folder " + item.name);
            }
        }
    }
}
