/*
 * Automates a login dialog through UI Automation as a series of phases. Each phase is a LoginBase
 * subclass that locates one control, acts on it and caches the outcome.
 * ProjectWiseAutomaticLogin.RunStages builds the data source, user name and password phases for
 * the dialog at a given window handle. It runs them in that order, stops at the first failure and
 * sleeps between steps so the dialog can react. Each phase records a result in _testResults, after
 * which DoAction returns the cached value without touching the UI; Success reads it back through
 * GetResults.
 */
using Clarity.ProcessUtils;
using Clarity.ProcessUtils.Native;
using ClarityTaskService.DialogResolution;
using log4net;
using System;
using System.Security;
using System.Windows.Automation;

namespace ClarityTaskService
{
    /// <summary>
    /// Drives one login dialog given by window handle. The automation element is resolved once in
    /// the constructor, so the handle must refer to a live window at that point.
    /// </summary>
    class ProjectWiseAutomaticLogin : IDialogStagesRun
    {
        readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        string _textInputOne;
        /// <summary>
        /// Holds an encrypted value. RunStages turns it into a plain string and decrypts it only
        /// when it builds the password phase.
        /// </summary>
        SecureString _textInputTwo;
        string _textInputServDs;
        AutomationElement _dialogWindow;
        IntPtr _currentWindowHandle;
        DialogFindConsts.LoginStage _currentStage;

        public ProjectWiseAutomaticLogin(string textInput1, SecureString textInput2, string textInputServDs, IntPtr currentWindowHandle)
        {
            _textInputOne = textInput1;
            _textInputTwo = textInput2;
            _textInputServDs = textInputServDs;
            _dialogWindow = AutomationElement.FromHandle(currentWindowHandle);
            _currentWindowHandle = currentWindowHandle;
        }

        /// <summary>
        /// Returns true only when the password phase reports success. A failure in the data source
        /// or user name phase returns false at once. The three fixed 7-second sleeps add at least
        /// 21 seconds to a run, plus the phases' own 3-second and 1-second waits, and a failed
        /// password step adds another 7 seconds.
        /// </summary>
        public bool RunStages()
        {
            log("*** RUN ProjectWise Login Stages 1 : " + (string.IsNullOrEmpty(_dialogWindow.Current.Name) ? "UNKNOWN WINDOW NAME" : _dialogWindow.Current.Name) + " *****");
            log(string.Format(" => Is Offscreen =  {0}", _dialogWindow.Current.IsOffscreen));
            log(string.Format(" => Is KeyboardFocusable =  {0}", _dialogWindow.Current.IsKeyboardFocusable));
            // Both finders look in this dialog for an Edit control whose name starts with the
            // given text.
            DataSourcePhase dataSourcePhase = new DataSourcePhase(_textInputServDs, new DialogFindControlRule("datasource", ControlType.Edit.Id, _dialogWindow, DialogFindConsts.ComparisonTypeEnum.StartsWith), "ProjectWise"); 
            UserNamePhase usernamePhase = new UserNamePhase(_textInputOne, new DialogFindControlRule("user", ControlType.Edit.Id, _dialogWindow, DialogFindConsts.ComparisonTypeEnum.StartsWith), "ProjectWise");
            PasswordPhase passwordPhase = new PasswordPhase(DecryptValue(Clarity.ProcessUtils.Utilities.SecurityUtils.SecureStringToString(_textInputTwo)), "ProjectWise");
            _currentStage = DialogFindConsts.LoginStage.login;
            log(" => ProjectWise DATASOURCE In stage " + _currentStage.ToString() + " 1");
            dataSourcePhase.DoAction(_dialogWindow);
            if (dataSourcePhase.Success() == false)
            {
                log(" => projectWise DATASOURCE In stage " + _currentStage.ToString() + " failed");
                return false;
            }
            
            System.Threading.Thread.Sleep(7000);

            log(" => ProjectWise UserName In stage " + _currentStage.ToString() + " 2");
            // _currentStage only changes the log text; it moves to password once the user name has
            // been entered.
            if (usernamePhase.DoAction(_dialogWindow))
            {
                _currentStage = DialogFindConsts.LoginStage.password;
            }
            if (usernamePhase.Success() == false)
            {
                log(" => projectWise Credentials In stage " + _currentStage.ToString() + " failed");
                return false;
            }
            
            System.Threading.Thread.Sleep(7000);
            log(" => projectWise Credentials In stage " + _currentStage.ToString() + " 3");

            // Puts the dialog in the foreground before the password phase acts on it.
            Windows32API.SetForegroundWindow(_currentWindowHandle);
            passwordPhase.DoAction(_dialogWindow);
            System.Threading.Thread.Sleep(7000);
            if(passwordPhase.Success())
            {
                return true;
            }

            System.Threading.Thread.Sleep(7000);
            return false;
        }

        private string DecryptValue(string v)
        {
            return Clarity.DistributedTasks.TaskConfigHelpers.CryptoSecurityHelper.DecryptValue(v, null);
        }

        void log(string v)
        {
            _log.Info(v);
        }
    }

    /// <summary>
    /// Fills the data-source field. When the field already holds text, DoAction returns true
    /// straight away and records no result.
    /// </summary>
    class DataSourcePhase : LoginBase, IAutomationPhase
    {
        IDialogFindRule _ruleToFind;
        public DataSourcePhase(string textInput, IDialogFindRule ruleToFind, string product) : base(textInput, product)
        {
            log(_productName + " : DataSourcePhase init");
            _ruleToFind = ruleToFind;
        }

        public bool Success() { return GetResults(); }

        /// <summary>
        /// A cached result short-circuits the call. Otherwise it waits 3 seconds, finds the field
        /// through the rule, focuses it and sends the text, recording true only when the send
        /// succeeds.
        /// </summary>
        public bool DoAction(AutomationElement dialogWindow)
        {
            if (_testResults != null)
            {
                log(_productName + " : locating DATASOURCE, test results already have a value");
                return _testResults.Value;
            }
            System.Threading.Thread.Sleep(3000);
            log(_productName + " : locating DATASOURCE child control of type " + _ruleToFind.Details());
            try
            {
                if (_ruleToFind == null) { throw new ApplicationException("No rule specified to find the login!"); }
                AutomationElement editChild = _ruleToFind.Find();
                if (editChild != null)
                {
                    editChild.SetFocus();
                    string text = editChild.GetText();
                    if (!string.IsNullOrEmpty(text))
                    {
                        log(_productName + " : Current DATASOURCE is already filled in with : " + text);
                        return true;
                    }
                    log(_productName + " : Sending DATASOURCE '" + _textInput + "' to control window named : " + dialogWindow.Current.Name);
                    DialogDoAction resolutionAction = new DialogDoAction(editChild, _textInput, false);
                    if (resolutionAction.DoAction())
                    {
                        System.Threading.Thread.Sleep(1000);
                        _testResults = true;
                        return true;
                    }
                }
                else
                {
                    log(_productName + " : unable to locate DATASOURCE child control of type " + _ruleToFind.Details());
                }
            }
            catch (Exception x)
            {
                logWarn(_productName + " : authorizing DATASOURCE by selecting edit UI object failure " + x.Message);
            }
            // Every path that did not succeed caches false: a missing control, a failed send or an
            // exception. Later DoAction calls then return false without retrying.
            _testResults = false;
            return false;
        }
    }

    /// <summary>
    /// Presses a sign-in button found by the supplied rule, using the default invoke action. The
    /// base class receives the fixed text "Sign", not user input.
    /// </summary>
    class LoginButtonPhase : LoginBase, IAutomationPhase
    {
        IDialogFindRule _ruleToFind;
        public LoginButtonPhase(IDialogFindRule findRule) : base("Sign" , "ProjectWise")
        {
            _ruleToFind = findRule;
        }

        public bool Success() { return GetResults(); }

        public bool DoAction(AutomationElement dialogWindow)
        {
            if (_testResults != null)
            {
                return _testResults.Value;
            }
            System.Threading.Thread.Sleep(3000);
            log(_productName + " : Pressing sign-in button");
            try
            {
                if (_ruleToFind == null) { throw new ApplicationException("No rule specified to find the login!"); }
                AutomationElement loginButton = _ruleToFind.Find();
                if (loginButton != null)
                {
                    DialogDoAction resolutionAction = new DialogDoAction(loginButton, DialogDoAction.ActionType.DefaultInvoke);
                    if (resolutionAction.DoAction())
                    {
                        // Waits 3 seconds after a successful press before recording success,
                        // giving the dialog time to respond.
                        System.Threading.Thread.Sleep(3000);
                        _testResults = true;
                        return true;
                    }
                }
            }
            catch (Exception x)
            {
                logWarn(_productName + " :authorizing credentials by selecting edit UI object failure " + x.Message);
            }
            _testResults = false;
            return false;
        }
    }
    /// <summary>
    /// Works like the data-source phase, but it always writes the field, even when it already holds
    /// text.
    /// </summary>
    class UserNamePhase : LoginBase, IAutomationPhase
    {
        IDialogFindRule _ruleToFind;

        public UserNamePhase(string textInput, IDialogFindRule ruleToFind, string product) : base(textInput, product)
        {
            log(_productName + " : UserNamePhase init");
            _ruleToFind = ruleToFind;
        }

        public bool Success() { return GetResults(); }

        public bool DoAction(AutomationElement dialogWindow)
        {
            if (_testResults != null)
            {
                return _testResults.Value;
            }
            System.Threading.Thread.Sleep(3000);
            log(_productName + " : locating USERNAME child control of type " + _ruleToFind.Details());
            try
            {
                if (_ruleToFind == null) { throw new ApplicationException("No rule specified to find the login!"); }
                AutomationElement editChild = _ruleToFind.Find();
                if (editChild != null)
                {
                    editChild.SetFocus();
                    // The user name is written to the log in plain text; the password phase is the
                    // one that handles the decrypted secret.
                    log(_productName + " : Sending USERNAME '" + _textInput + "' to control window named : " + dialogWindow.Current.Name);
                    DialogDoAction resolutionAction = new DialogDoAction(editChild, _textInput, false);
                    if (resolutionAction.DoAction())
                    {
                        System.Threading.Thread.Sleep(1000);
                        _testResults = true;
                        return true;
                    }
                }
            }
            catch (Exception x)
            {
                logWarn(_productName + " : authorizing credentials by selecting edit UI object failure " + x.Message);
            }
            _testResults = false;
            return false;
        }
    }


    /// <summary>
    /// Fills an email field for a single sign-on dialog. It builds its own finder on each call
    /// against the dialogWindow argument, unlike the other phases, which get a rule bound to a
    /// window when they are constructed.
    /// </summary>
    class UserNamePhaseSSO : LoginBase, IAutomationPhase
    {
        public UserNamePhaseSSO(string textInput) : base(textInput, "Autodesk 360 (SSO)") {}

        public bool Success() { return GetResults(); }

        public bool DoAction(AutomationElement dialogWindow)
        {
            if (_testResults != null)
            {
                return _testResults.Value;
            }
            System.Threading.Thread.Sleep(3000);
            log(_productName + " : locating USERNAME child control with text 'enter your email, phone', type " + ControlType.Edit.Id);
            try
            {
                // Looks for an Edit control whose name starts with the email prompt text.
                var ruleToFind = new DialogFindControlRule("enter your email, phone", ControlType.Edit.Id, dialogWindow, DialogFindConsts.ComparisonTypeEnum.StartsWith);
                AutomationElement editChild = ruleToFind.Find();
                if (editChild != null)
                {
                    log(_productName + " : Sending USERNAME '" + _textInput + "' to window named " + dialogWindow.Current.Name);
                    DialogDoAction resolutionAction = new DialogDoAction(editChild, _textInput, false);
                    if (resolutionAction.DoAction())
                    {
                        System.Threading.Thread.Sleep(1000);
                        _testResults = true;
                        return true;
                    }
                }
            }
            catch (Exception x)
            {
                logWarn(_productName + " : authorizing credentials by selecting edit UI object failure " + x.Message);
            }
            // Like the other phases, a missing control, a failed send or an exception caches
            // false, so this phase never retries within the same instance.
            _testResults = false;
            return false;
        }
    }
}
