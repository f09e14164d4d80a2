/*
 * Maps free-text task error messages to numeric error codes by matching known lowercase message
 * fragments, then falling back to keyword checks. getCodeFromErrorMessage lowercases the message
 * and gathers every dictionary key it contains. It picks the longest of those keys and returns
 * that key's code. If no key matches, it checks the upper-cased message for "BIM360", then
 * "OAUTH", then "FORGE", and otherwise returns the general error code. The dictionary is static
 * and read-only once built, and the method reads it without changing it.
 */
using Clarity.PluginAPI.TaskErrorCodes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telsavia.PluginAPI
{
    /// <summary>
    /// Static lookup holder. It has no instance state, only the shared fragment table and the
    /// method that searches it.
    /// </summary>
    internal static class TaskErrorMsgToCode
    {
        /// <summary>
        /// Keys are message fragments written in lower case and matched as substrings, not whole
        /// messages, so one key can cover many messages that embed it. Several keys are prefixes of
        /// others, such as "task post action:" and its longer variants, or "unable to find bim360
        /// project" and its "with name/id/hubid/hubname" forms. The longest-match rule in
        /// getCodeFromErrorMessage lets a specific key override a broader one. Whitespace inside a
        /// key counts: "no published views or sheets " only matches when a space follows "sheets",
        /// and "failed to publish  " needs two spaces. A duplicate key would make this initializer
        /// throw when the class is first used.
        /// </summary>
        internal static readonly Dictionary<string, ClarityErrorCode> _errorMsgToCode
            = new Dictionary<string, ClarityErrorCode>()
                {
                    { "no published views or sheets ", ClarityErrorCode.ClarityPrintError},
                    { "bluebeam upload encountered issues", ClarityErrorCode.PostTaskActionGeneral},
                    { "adobepdfoutputfolder could not be found", ClarityErrorCode.ClarityPrintError},
                    { "applicationexception: unable to find collaboration for revit classic model", ClarityErrorCode.ClarityGeneralError},
                    { "applicationexception: unable to get c4r file accessor instance!", ClarityErrorCode.BIM360Access},
                    { "applicationexception: unable to find collaboration for revit classic project with name", ClarityErrorCode.BIM360Access},
                    { "accesstokenexception: error accessing bim360 oauth", ClarityErrorCode.OAuthError},
                    { "access token issue: the bim360 oauth token", ClarityErrorCode.OAuthError},
                    { "applicationexception: cannot reach models: the revit session is not logged in to bim360 on task server", ClarityErrorCode.RevitSignInIssue},
                    { "applicationexception: dynamo errors:", ClarityErrorCode.ScriptingGeneralError},
                    { "applicationexception: no revit files are found to back up", ClarityErrorCode.TaskConfiguration},
                    { "an error occurred during post-processing: notsupportedexception: the given path's format is not supported.", ClarityErrorCode.ClarityGeneralError},
                    { "bytes. too big to send from", ClarityErrorCode.TaskConfiguration},
                    { "bim 360 next gen is not supported for this task", ClarityErrorCode.ClarityNotSupported},
                    { "document is a linked file. transactions can only be used", ClarityErrorCode.ClarityGeneralError},
                    { "duplicates in the original file list. check the task pdf filename settings to verify it will", ClarityErrorCode.ClarityPrintError},
                    { "error: one or more dimension references are or have become invalid.", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "error: spot dimension does not lie on its reference", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "error: constraints are not satisfied", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "error: can't form angular dimension.", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "error: cannot form radial dimension.", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "error: the tap must be attached to duct.", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "the duct/pipe has been modified to be in the opposite direction", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "err_too_many_requests", ClarityErrorCode.BIM360ForgeError},
                    { "exception: sqlexception: execution timeout expired. the timeout period", ClarityErrorCode.ClarityDatabaseIssue},
                    { "export error in table:", ClarityErrorCode.ClarityDatabaseIssue},
                    { "encountered issues collecting metrics for:", ClarityErrorCode.RevitGeneralError},
                    { "the specified path, file name, or both are too long", ClarityErrorCode.FilePathTooLong},
                    { "file retrieval issue: the file did not appear to exist. are the path and permissions", ClarityErrorCode.FileRetrievalIssue},
                    { "failed to access print parameters.trace:", ClarityErrorCode.ClarityPrintError},
                    { "files were overwritten because of the same exact path name. consider using the create subfolders", ClarityErrorCode.TaskConfiguration},
                    { "files failed to download.", ClarityErrorCode.ClarityGeneralError},
                    { "no models associated with this project", ClarityErrorCode.ProjectModelsIssue},
                    { "forgeapiexception:", ClarityErrorCode.BIM360ForgeError},
                    { "formatexception: input string was not in a correct format.", ClarityErrorCode.TaskConfiguration},
                    { "invalid filenametrace: at autodesk.revit.db.printmanager.set_printtofilename", ClarityErrorCode.InvalidFilenameFormat},
                    { "invalid regular expression pattern configured in expression", ClarityErrorCode.TaskConfiguration},
                    { "loading errors: there were", ClarityErrorCode.RevitErrorsPreventedOpen},
                    { "model(s) could not update links and publish to bim360", ClarityErrorCode.RevitGeneralError},
                    { "missing model problem. unable to continue task:", ClarityErrorCode.MissingModels},
                    { "node(s) with issues", ClarityErrorCode.ScriptingGeneralError},
                    { "nullreferenceexception: object reference not set to an instance of an object.", ClarityErrorCode.ClarityGeneralError},
                    { "only cloud workshared bim360 revit documents are supported in c4rpublish task!", ClarityErrorCode.ClarityNotSupported},
                    { "pathtoolongexception", ClarityErrorCode.FileSystemGeneralError},
                    { "publish file unable to download", ClarityErrorCode.MissingModels},
                    { "pdf files were actually created! see log", ClarityErrorCode.ClarityPrintError},
                    { "some of the views is not printable(exportable)", ClarityErrorCode.TaskConfiguration},
                    { "some pdf files not being created? see log", ClarityErrorCode.ClarityPrintError},
                    { "some of the tasks in the sequence failed.", ClarityErrorCode.ClarityTaskSequenceErrors},
                    { "synch to central failed! invalidoperationexception: this document does not have a central location", ClarityErrorCode.ClarityGeneralError},
                    { "synch to central failed! centralmodelexception: the central model is missing", ClarityErrorCode.RevitWorksharingIssue},
                    { "task timeout: task sat in a 'new' status for too long, not moving!", ClarityErrorCode.TaskNeverClaimedTimeout},
                    { "task post action: bim360 upload encountered issues. see log", ClarityErrorCode.BIM360GeneralError},
                    { "task post action: move/copy files encountered issues. see log.", ClarityErrorCode.PostTaskActionGeneral},
                    { "task post action:", ClarityErrorCode.PostTaskActionGeneral},
                    { "the files already exist!trace:", ClarityErrorCode.ClarityPrintError},
                    { "the specified stored dwg setting", ClarityErrorCode.TaskConfiguration},
                    { "the specified print setup to use:", ClarityErrorCode.TaskConfiguration},
                    { "the specified print setup to use: clarity did not exist in the model?", ClarityErrorCode.TaskConfiguration},
                    { "the task has apparently died. ", ClarityErrorCode.RevitGeneralError},
                    { "the target folder must be configured as a full file path.", ClarityErrorCode.TaskConfiguration},
                    { "the input view can not be printed.trace", ClarityErrorCode.ClarityPrintError},
                    { "the path is too long, filename=", ClarityErrorCode.ClaritySetupError},
                    { "the request channel timed out while waiting for a reply after", ClarityErrorCode.ClarityCommunicationIssue},
                    { "the specified configuration name:", ClarityErrorCode.TaskConfiguration},
                    { "there are no families to process?", ClarityErrorCode.TaskConfiguration},
                    { "the specified subexpression is invalid:", ClarityErrorCode.TaskConfiguration},
                    { "the glue project must be configured!", ClarityErrorCode.ClaritySetupError},
                    { "there were no valid views specified to export", ClarityErrorCode.TaskConfiguration},
                    { "there were no printable views", ClarityErrorCode.TaskConfiguration},
                    { "there is no saved view/sheet set named", ClarityErrorCode.TaskConfiguration},
                    { "there was no endpoint listening at", ClarityErrorCode.ClarityCommunicationIssue},
                    { "there are no views in model:", ClarityErrorCode.TaskConfiguration},
                    { "failure publishing. details", ClarityErrorCode.BIM360GeneralError},
                    { "failed to publish  ", ClarityErrorCode.BIM360GeneralError},
                    { "oauth token.", ClarityErrorCode.OAuthError},
                    { "oauth token", ClarityErrorCode.OAuthError},
                    { "unable to find bim360 project with name", ClarityErrorCode.BIM360Access},
                    { "unable to find bim360 project with id", ClarityErrorCode.BIM360Access},
                    { "unable to find bim360 project with hubid", ClarityErrorCode.BIM360Access},
                    { "unable to find bim360 project with hubname", ClarityErrorCode.BIM360Access},
                    { "unable to find bim360 project", ClarityErrorCode.BIM360Access},
                    { "no target folder was specified?!", ClarityErrorCode.TaskConfiguration},
                    { "unable to get project from bim360", ClarityErrorCode.BIM360Access},
                    { "urn is not properly formatted", ClarityErrorCode.BIM360ForgeError},
                    { "viewfamilytemplate for 3d", ClarityErrorCode.RevitGeneralError},
                    { "autodesk 360 user", ClarityErrorCode.RevitSignInIssue},
                    { "verify the user has access to the path", ClarityErrorCode.FileSystemPermissions},
                    { "revitserverunauthenticateduserexception: user is not sign in to autodesk 360", ClarityErrorCode.RevitSignInIssue},
                    { "revitserverunauthenticateduserexception: you must sign in to autodesk 360 in order to complete this action", ClarityErrorCode.RevitSignInIssue},
                    { "relinquish failed! centralmodelcontentionexception: the central model is being accessed by another client, and the user dismisses the retry.", ClarityErrorCode.RevitWorksharingIssue},
                    { "relinquish failed! centralmodelexception: revit could not save all of the worksets that have been changed", ClarityErrorCode.RevitWorksharingIssue},
                    { "relinquish failed! centralmodelexception: the local model is incompatible with the central model.", ClarityErrorCode.RevitWorksharingIssue},
                    { "relinquish failed! centralmodelexception: the local model's elements have been relinquished.", ClarityErrorCode.RevitWorksharingIssue},
                    { "relinquish failed! centralmodelincompatiblerollbackexception: the cloud model is restored", ClarityErrorCode.RevitWorksharingIssue},
                    { "relinquish failed! centralmodelmissingexception: the central model is missing.", ClarityErrorCode.RevitWorksharingIssue},
                    { "unable to find c4r project with name", ClarityErrorCode.BIM360Access},
                    { "unable to open the revit model. exception getting cloud path from bim360. you are unauthorized to access this resource", ClarityErrorCode.BIM360Access},
                    { "unable to open the revit model. exception getting cloud path from bim360.", ClarityErrorCode.BIM360Open},
                    { "unable to open the revit model. unable to get cloud path because project guid task parameter is invalid", ClarityErrorCode.ClarityGeneralError },
                    { "unable to open the revit model. exception getting cloud path from bim360. you must sign in to autodesk 360", ClarityErrorCode.RevitSignInIssue},
                    { "unable to find size", ClarityErrorCode.ClarityPrintError},
                    { "unknown issue publishing.", ClarityErrorCode.BIM360GeneralError},
                    { "unauthorizedaccessexception: access to the path", ClarityErrorCode.FileSystemPermissions},
                    { "unable to open the revit model. the filepath to be opened is empty.", ClarityErrorCode.ClarityGeneralError},
                    { "unable to open the revit model. unable to find all specified worksets!", ClarityErrorCode.TaskConfiguration},
                    { "unable to open the revit model. you do not have permission to perform this action", ClarityErrorCode.RevitOpenIssue},
                    { "unable to open the revit model. the central model was saved in a different version of revit", ClarityErrorCode.RevitGeneralError},
                    { "unable to open the revit model. the cloud model is not saved in current release of revit", ClarityErrorCode.WrongVersionOfRevit},
                    { "unable to open the revit model. the document can not be opened", ClarityErrorCode.RevitOpenIssue},
                    { "unable to open the revit model. the model could not be opened: a lock violation", ClarityErrorCode.RevitOpenIssue},
                    { "unable to open the revit model. the model could not be opened: software problem", ClarityErrorCode.RevitOpenIssue},
                    { "unable to open the revit model. the model could not be opened: the docfile has been corrupted", ClarityErrorCode.RevitOpenIssue},
                    { "view(s) to print, but these views had no suitable geometry", ClarityErrorCode.TaskConfiguration}

        };

        /// <summary>
        /// Returns the enum value cast to int, never the enum itself. The message must not be null,
        /// because ToLower is called on it directly and would throw. An empty message contains no
        /// key, fails all three keyword checks, and yields ClarityGeneralError.
        /// </summary>
        public static int getCodeFromErrorMessage(string errMsg)
        {
            // Lowercasing only the message is enough for case-insensitive matching, because the
            // keys are already stored in lower case.
            string lowerMsg = errMsg.ToLower();
            // All matching keys are collected, and the longest one is chosen. For example, "Unable
            // to open the Revit model. Exception getting cloud path from BIM360. You must sign in
            // to Autodesk 360" contains both the BIM360Open key ending at "bim360." and the longer
            // sign-in key, so the longer key wins and RevitSignInIssue is returned.
            // OrderByDescending is a stable sort, so among matches of equal length the one met
            // first in the dictionary's enumeration order is taken. Each key is tested against the
            // message, so cost grows with the number of keys.
            string fragment = _errorMsgToCode.Keys
                .Where(k => lowerMsg.Contains(k))
                .OrderByDescending(k => k.Length)
                .FirstOrDefault();
            // FirstOrDefault yields null when no key is a substring of the message. That null is
            // the signal to use the keyword fallbacks below.
            if (fragment != null)
            {
                // The fragment came from the dictionary's own keys, so this indexer lookup always
                // finds it.
                return ((int)_errorMsgToCode[fragment]);
            }

            // Fallbacks are tried in a fixed order, and the first hit wins. For example, an
            // unmatched message mentioning both "bim360" and "forge" returns BIM360GeneralError,
            // not BIM360ForgeError. Upper-casing makes these checks case-insensitive as well.
            if (errMsg.ToUpper().Contains("BIM360"))
            {
                return ((int)ClarityErrorCode.BIM360GeneralError);
            }
            
            // Only reached when the message has no "BIM360". Most OAuth texts are already caught
            // by the "oauth token" keys, so this catches other OAuth mentions.
            if (errMsg.ToUpper().Contains("OAUTH"))
            {
                return ((int)ClarityErrorCode.OAuthError);
            }

            // Checked last, so "forge" only decides the code when neither "BIM360" nor "OAUTH"
            // appears.
            if (errMsg.ToUpper().Contains("FORGE"))
            {
                return ((int)ClarityErrorCode.BIM360ForgeError);
            }

            else return ((int)ClarityErrorCode.ClarityGeneralError);
        }
    }
}
