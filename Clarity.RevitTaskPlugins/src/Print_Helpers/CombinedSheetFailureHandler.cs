/*
 * Takes the per-sheet failures recorded while combining sheets into one output and either fails
 * the task with an exception or logs a warning, depending on the action set for each failure type.
 * Sheets are grouped by failure type. Zero-size files are handled before missing files, and the
 * lookup table decides for each group whether to throw or log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.Task;
using Clarity.PluginAPI.TaskErrorCodes;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    internal class CombinedSheetFailureHandler
    {
        public enum SheetFailureType
        {
            None,
            FileNotExist,
            FileSizeZero
        }

        public enum SheetFailureTypeAction
        {
            None,
            LogError,
            Exception
        }

        /// <summary>
        /// Both types map to Exception, so the first non-empty group throws and the log calls below
        /// are not reached. Every type that HandleSheetIssues indexes must have an entry here, or
        /// the lookup throws.
        /// </summary>
        private static Dictionary<SheetFailureType,SheetFailureTypeAction> handleFailures = new Dictionary<SheetFailureType, SheetFailureTypeAction>
        {
            { SheetFailureType.FileNotExist,SheetFailureTypeAction.Exception },
            { SheetFailureType.FileSizeZero,SheetFailureTypeAction.Exception }
        };

        internal static void HandleSheetIssues(ITaskLogger taskLog, IDictionary<string, SheetFailureType> failedSheet)
        {

            var filesNotExistInDisk = failedSheet.Where(x => x.Value == SheetFailureType.FileNotExist)
                .Select(x => x.Key).ToList();

            var filesSizeZero = failedSheet.Where(x => x.Value == SheetFailureType.FileSizeZero)
                .Select(x => x.Key).ToList();

            // For example, {a.pdf: FileSizeZero, b.pdf: FileNotExist} throws here naming only
            // a.pdf, because the missing-file group is never reached. Entries marked None fall
            // into neither group and are ignored.
            if (filesSizeZero.Count > 0)
            {
                var WarningMessage = $@"Sheets found with 0 size when consolidating into one : { string.Join(", ", filesSizeZero) }";

                if (handleFailures[SheetFailureType.FileSizeZero]== SheetFailureTypeAction.Exception)
                {
                    //fail task
                    throw new ClarityException(WarningMessage, ClarityErrorCode.AutosheetCombineSheetFailureException, TargetErrorType.Application);
                }

                taskLog.Log(WarningMessage, false);
            }

            if (filesNotExistInDisk.Count > 0)
            {

                var WarningMessage = $@"Files not found on disk when consolidating into one : { string.Join(", ", filesNotExistInDisk) }";


                if (handleFailures[SheetFailureType.FileNotExist] == SheetFailureTypeAction.Exception) { 
                //fail task
                throw new ClarityException(WarningMessage, ClarityErrorCode.AutosheetCombineSheetFailureException, TargetErrorType.Application);
                }

                taskLog.Log(WarningMessage, false);
            }


        }
    }
}
