/*
 * Runs web service calls for derived managers through one retry loop: a delegate and its arguments
 * go to attemptCallWithRetry, which calls it with DynamicInvoke and sorts each failure with the
 * helper checks below. An expired-token fault makes a new token, which is kept in _token and
 * written over the first argument when that argument is a string. A fault for an unknown
 * SOAPAction, or one listed in IgnoreRetryOnExceptions, is thrown at once. Any other failure is
 * logged, counted in _recentExceptions, and retried after a wait until the retries run out.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.Net.Http;
using System.Threading;

using log4net;
using Clarity.Tasks.Helpers;

using System.Collections.Generic;
using System.Linq;

namespace Clarity.DistributedTasks
{
    /// <summary>
    /// The base class for interacting with web services.
    /// </summary>
    public abstract class WebServiceManager
    {
        static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected object attemptCallWithRetry(int numRetries,
                                              int waitBetweenRetries,
                                              Delegate operation,
                                              params object[] arguments)
        {
            if (operation == null)
                throw new ArgumentNullException("operation");

            object ret                 = null;
            int expiredTokenNumRetries = 0;
            int localNumRetries        = numRetries;
            string name                = string.IsNullOrEmpty(operation.Method.Name) ? "AnonymousMethod" : operation.Method.Name;
            log.Debug(string.Format("{0} web service: {1} retries and {2} ms wait between tries.",
                                                name,
                                                numRetries,
                                                waitBetweenRetries));
            // Near the top of the hour (minutes 0, 1 and 59), the token is made again before the
            // call is sent.
            if ( DateTime.Now.Minute <= 1 || DateTime.Now.Minute >= 59 )
            {
                _token = SecurityHelper.GenerateServiceToken();
                log.Debug( "Preemptive Token Regeneration..." + arguments[0].GetType() );
                if (arguments[0] is string && (string)arguments[0] != _token)
                {
                    arguments[0] = _token;
                }
            }              

            do
            {
                try
                {
                    // The try number starts at 0 and goes up as numRetries counts down, so with 2
                    // retries the log shows tries 0, 1 and 2 of 2.
                    log.Debug(string.Format("{0} web service try {1} of {2}.",
                                                name,
                                                localNumRetries - numRetries,
                                                localNumRetries));

                    ret = operation.DynamicInvoke(arguments);
                    // A success clears the failure count, so _recentExceptions counts only
                    // failures since the last successful call on this instance.
                    _recentExceptions = 0;
                    log.Debug(string.Format("Returning from {0} web service.",
                                                name));
                    return ret;
                }
                catch( Exception ex )
                {
                    // Expired-token faults are checked before not-found and no-retry faults, so
                    // they always take the token path and are never counted in _recentExceptions.
                    if (isAnExpiredTokenException(ex))
                    {
                        log.Info("Our token has expired. Regenerating and Retrying...");
                        if (expiredTokenNumRetries ==0 )
                        {
                            _token = SecurityHelper.GenerateServiceToken();
                        }
                        // The second and third expired-token retries each add a retry, so they do
                        // not use up the normal count, and they pass 1 and then -1 to
                        // GenerateServiceToken. After the third, the regular countdown applies.
                        if (expiredTokenNumRetries == 1)
                        {
                            log.Info("Second retry: perhaps the clocks are not synchronized?");
                            numRetries++;
                            _token = SecurityHelper.GenerateServiceToken(1);
                        }
                        if (expiredTokenNumRetries == 2)
                        {
                            log.Info("Third retry: perhaps the clocks are not synchronized still?");
                            numRetries++;
                            _token = SecurityHelper.GenerateServiceToken(-1);
                        }

                        if (arguments[0] is string)
                        {
                            arguments[0] = _token;
                        }
                        expiredTokenNumRetries++;
                    }
                    else
                    {
                        if (isNotFoundException(ex))
                        {
                            log.Debug(string.Format("Api not found.  Does the host need upgrading?",
                                                     ex.Message  ));
                            throw;
                        }
                        else if(!shouldRetry(operation.Method.Name, ex))
                        {
                            log.Info($"Retry is not supported for this method {operation.Method.Name} and exception type {ex.GetType()}");
                            throw;
                        }
                        _recentExceptions++;
                        log.Error("An error occured during: " + operation.Method + " recent exception count: " + _recentExceptions ,ex);
                    }
                    // The loop stops here, not at the while test. For example, with numRetries = 2
                    // the tries run at 2, 1 and 0, and the third failure throws. DynamicInvoke
                    // wraps exceptions thrown by the target in TargetInvocationException, so the
                    // inner exception is thrown to keep the caller's exception type.
                    if (numRetries <=0 )
                    {
                        if (ex is TargetInvocationException && ex.InnerException != null)
                        {
                            throw ex.InnerException;
                        }
                        else
                        {
                            log.Debug(string.Format("Unexpected exception, throwing back to caller.",
                                                     ex));
                            throw;
                        }
                    }
                    else
                    {
                        Thread.Sleep(waitBetweenRetries);
                        log.Info ("Retrying: " + operation.Method);
                    }
                }
            }
            while (numRetries-- > 0);

            return ret;
        }

        /// <summary>
        /// Maps a web method name to the exception types that must not be retried for it. The
        /// dictionary is static, so it is shared by every manager.
        /// </summary>
        protected static IDictionary<string, IList<Type>> IgnoreRetryOnExceptions = new Dictionary<string, IList<Type>>
        {
            { "SetTaskCompleted", new List<Type>{ typeof(TimeoutException) } },
        };
        /// <summary>
        /// Returns false only when the exception, or an exception found by unwrapping
        /// TargetInvocationException, is assignable to a type listed for this method name. A
        /// missing name or null exception allows a retry.
        /// </summary>
        private bool shouldRetry(string name, Exception ex)
        {
            if(string.IsNullOrEmpty(name))
            {
                return true;
            }
            if(ex == null)
            {
                return true;
            }
            if( IgnoreRetryOnExceptions.TryGetValue(name, out IList<Type> types)
                && types != null
                && types.Any(t => t.IsAssignableFrom(ex.GetType())))
            {
                return false;
            }
            if (ex is TargetInvocationException && ex.InnerException != null)
            {
                return shouldRetry(name, ex.InnerException);
            }
            return true;
        }
        /// <summary>
        /// Compares an upper-cased copy of the message so the match ignores case. It searches the
        /// whole InnerException chain and matches only FaultException.
        /// </summary>
        private bool isNotFoundException(Exception ex)
        {
            log.Info("Examining Exception to see if it is an not found (new api):" +
                                     ex.GetType().Name + ":" + ex.Message);
            if( ex is FaultException &&
                ex.Message.ToUpper().Contains("SERVER DID NOT RECOGNIZE THE VALUE OF HTTP HEADER SOAPACTION"))
            {
                return true;
            }

            if (ex.InnerException != null)
            {
                return isNotFoundException(ex.InnerException);
            }

            return false;
        }
        /// <summary>
        /// Works the same way as isNotFoundException, but looks for the invalid-service-token fault
        /// text.
        /// </summary>
        private bool isAnExpiredTokenException(Exception ex)
        {
            log.Info("Examining Exception to see if it is an invalid service token:" + 
                                     ex.GetType().Name + ":" + ex.Message );
            if (ex is FaultException &&
                ex.Message.ToUpper().Contains("INVALID SERVICE TOKEN"))
            {
                return true;
            }

            if (ex.InnerException != null)
            {
                return isAnExpiredTokenException(ex.InnerException);
            }

            return false;
        }
        /// <summary>
        /// Counts failures that were not token failures and is reset by any successful call.
        /// Derived classes can read it.
        /// </summary>
        protected int _recentExceptions = 0;
        /// <summary>
        /// The current service token. The retry logic replaces it, and the new value also replaces
        /// a string first argument.
        /// </summary>
        protected string _token;
        protected static HttpClient _HttpClient = new HttpClient();
    }
}
