/*
 * Core accessor contract: it takes setup from a settings dictionary and from project data through
 * separate calls, checks readiness, exposes the last error and a replaceable log callback, and
 * downloads files.
 */
using System;
using System.Collections.Generic;

namespace Clarity.FileAccessor
{
    public interface IProjectFileAccessor
    {
        string ProductName { get; }
        String Name { get; }
        bool Initialize(IDictionary<string, string> settings);
        bool InitializeProjectData(FileAccessorProjectData pData);
        bool TestReady();
        bool HasServerSettings { get; }
        String LastErrorMsg { get; }
        Action<String, bool> DefaultLogFunction { get; set; }
        FilesDownloaded Download(DownloadData downloadData);
    }
}
