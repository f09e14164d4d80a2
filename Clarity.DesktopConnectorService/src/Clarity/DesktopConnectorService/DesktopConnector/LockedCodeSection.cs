/*
 * Captures the arguments for one call to the wrapper's EnsureFolderIsSyncedInt and runs that call
 * later through ILockedCodeSection.Execute. The constructor only stores them, and Execute logs
 * them, delegates, and returns the outcome.
 */
using Clarity.SysUtils;
using System;
using System.Collections.Generic;

namespace Clarity.DesktopConnectorService.DesktopConnector
{
    class LockedCodeSection : ILockedCodeSection
    {
        private DesktopConnectorWrapper.DriveType drive;
        private string hub;
        private string project;
        private string relativePath;
        private bool recursive;
        private string endsWithExtension;
        private readonly DesktopConnectorWrapper _desktopConnectorWrapper;
        private readonly Action<string> _logFunc;

        /// <summary>
        /// Arguments are stored unchanged; a null wrapper is accepted here and handled later by
        /// Execute.
        /// </summary>
        public LockedCodeSection(
            Clarity.DesktopConnectorService.DesktopConnector.DesktopConnectorWrapper desktopConnectorWrapper, 
            DesktopConnectorWrapper.DriveType drive, 
            string hub, 
            string project, 
            string relativePath, 
            bool recursive, 
            string endsWithExtension,
            Action<string> logF)
        {
            this.drive = drive;
            this.hub = hub;
            this.project = project;
            this.relativePath = relativePath;
            this.recursive = recursive;
            this.endsWithExtension = endsWithExtension;
            this._desktopConnectorWrapper = desktopConnectorWrapper;
            _logFunc = logF;
        }

        public object Execute()
        {
            // A missing wrapper yields an empty list rather than an exception, so Execute never
            // returns null.
            if ( _desktopConnectorWrapper == null )
            {
                return new List<String>();
            }

            // The log line records every captured argument before the call; a null log delegate
            // silently skips logging.
            _logFunc?.Invoke($"EnsureFolderIsSyncedInt in Locked Execute: {drive}, {hub}, {project}, {relativePath}, {recursive}, {endsWithExtension}");
            var result = _desktopConnectorWrapper.EnsureFolderIsSyncedInt(drive, hub, project, relativePath, recursive, endsWithExtension);

            // A null result from the wrapper is replaced with an empty list.
            return result ?? new List<String>();
        }
    }
}
