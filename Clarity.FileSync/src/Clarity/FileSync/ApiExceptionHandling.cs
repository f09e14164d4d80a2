/*
 * Writes an exception to a logging callback one line at a time: message, exception type, the
 * message or each flattened inner exception of an AggregateException, then the stack trace.
 * LogExceptionAndSimpleVisible first writes a one-line summary with the flag true, then the full
 * detail lines with the flag false.
 */
using ClarityAconexApi.Models;
using System;
using System.Threading.Tasks;

namespace Clarity.FileSync
{
    internal static class ApiExceptionHandling
    {
        public static void LogException(string message, Exception ex, Action<string> log)
        {
            //strip off the end colon if there:
            if (message.EndsWith(":"))
            {
                // Only one trailing colon is removed, so "Upload failed::" becomes "Upload
                // failed:".
                message = message.Substring(0, message.Length - 1);
            }
            if (ex != null)
            {
                log("EXCEPTION: " + message);
                log("EXCEPTION TYPE: " + ex.GetType().Name);
                //unwrap to the inner aggregate exceptions: which are what happens on Async Task Exceptions via HttpClient
                if (ex is AggregateException)
                {
                    log("AGGREGATE EXCEPTION MESSAGE:  " + ex.Message);
                    int i = 0;
                    // Flatten unwraps nested AggregateExceptions so each real inner exception is
                    // listed, numbered from 1.
                    foreach(var iEx in (ex as AggregateException).Flatten().InnerExceptions)
                    {
                        log(string.Format("Inner Exception #{0}: {1} : {2}", ++i, iEx.GetType().Name, iEx.Message));
                    }
                }
                else
                {
                    log("EXCEPTION MESSAGE: " + ex.Message);
                }
                
                // The stack trace is the outer exception's, also for an AggregateException.
                log("EXCEPTION TRACE: " + ex.StackTrace);
            }

            else //should never happen... but just in case...
            {
                log("EXCEPTION: " + message);
                log("EXCEPTION DETAILS: UNKNOWN");
            }
        }

        internal static void LogExceptionAndSimpleVisible(string message, Exception ex, Action<string, bool> log)
        {
            string mess = message;
            if (mess.EndsWith(":"))
            {
                mess = mess.Substring(0, mess.Length - 1);
                
            }

            // The summary keeps the text from one colon trim, while LogException trims again;
            // "Upload failed::" shows as "Upload failed:" here and "Upload failed" in the details.
            log(String.Format("{0}. Details {1} - {2}", mess, ex.GetType(), RestHelper.RemoveHTML(ex.Message)), true);
            LogException(mess, ex, s => log(s, false));
        }
    }
}
