/*
 * Runs the password step of a sign-in dialog once. It finds the first descendant marked as a
 * password field, focuses it, and enters the stored text followed by Enter through DialogDoAction.
 * The outcome is stored, so a later call returns it without acting again. A missing field or any
 * exception counts as false.
 */
using System;
using System.Windows.Automation;

namespace ClarityTaskService.DialogResolution
{
    /// <summary>The last sign-in stage: enters the password in the dialog's password box and signs in (Enter).</summary>
    class PasswordPhase : LoginBase, IAutomationPhase
    {
        public PasswordPhase(string password, string product) : base(password, product)
        {
        }

        public bool Success() { return GetResults(); }

        public bool DoAction(AutomationElement dialogWindow)
        {
            // Once an outcome exists, whether true or false, later calls return it, so the
            // password is never sent twice.
            if (_testResults != null)
            {
                return _testResults.Value;
            }
            try
            {
                var passwordBox = dialogWindow.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.IsPasswordProperty, true));
                if (passwordBox == null)
                {
                    log(_productName + " : unable to locate the PASSWORD control");
                    _testResults = false;
                    return false;
                }
                passwordBox.SetFocus();
                log(_productName + " : Sending PASSWORD to control window named : " + dialogWindow.Current.Name);
                _testResults = new DialogDoAction(passwordBox, _textInput, true).DoAction();
                return _testResults.Value;
            }
            catch (Exception x)
            {
                logWarn(_productName + " : entering the password failed " + x.Message);
            }
            _testResults = false;
            return false;
        }
    }
}
