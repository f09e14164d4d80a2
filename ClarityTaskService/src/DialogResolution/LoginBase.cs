using log4net;

namespace ClarityTaskService.DialogResolution
{
    /// <summary>
    /// The common part of a sign-in stage: the text it enters, the product whose dialog it answers, and its result
    /// (null until the stage has acted).
    /// </summary>
    abstract class LoginBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(LoginBase));
        protected readonly string _textInput;
        protected readonly string _productName;
        protected bool? _testResults;

        protected LoginBase(string textInput, string productName)
        {
            _textInput = textInput;
            _productName = productName;
        }

        protected bool GetResults()
        {
            return _testResults == true;
        }

        protected void log(string msg)
        {
            _log.Info(msg);
        }

        protected void logWarn(string msg)
        {
            _log.Warn(msg);
        }
    }
}
