/*
 * Lets an accessor initialize itself from an untyped host application object.
 */
using System;

namespace Clarity.FileAccessor
{
    public interface IProjectFileAccessorApplication
    {
        bool InitializeApplication(Object applicationObj);
    }
}
