/*
 * Carries out one action on one UI Automation control: it either invokes the control through its
 * invoke pattern, or writes a text into it. Text goes in through the value pattern when the
 * control has one; otherwise the control is focused and the text is typed as keystrokes,
 * optionally followed by Enter. The kind of action is fixed when the object is built, and DoAction
 * reports whether it could act.
 */
using System.Windows.Automation;
using System.Windows.Forms;

namespace ClarityTaskService.DialogResolution
{
    /// <summary>Acts on one control of a dialog: enters a text in it, or presses it.</summary>
    class DialogDoAction
    {
        internal enum ActionType
        {
            SetText,
            DefaultInvoke
        }

        private readonly AutomationElement _control;
        private readonly string _text;
        private readonly bool _pressEnter;
        private readonly ActionType _action;

        /// <summary>Enters the text; with pressEnter the Enter key follows it.</summary>
        public DialogDoAction(AutomationElement control, string text, bool pressEnter)
        {
            _control = control;
            _text = text;
            _pressEnter = pressEnter;
            _action = ActionType.SetText;
        }

        /// <summary>
        /// If this constructor is given SetText, the text stays null, so DoAction enters an empty
        /// string and presses no Enter.
        /// </summary>
        public DialogDoAction(AutomationElement control, ActionType action)
        {
            _control = control;
            _action = action;
        }

        public bool DoAction()
        {
            if (_action == ActionType.DefaultInvoke)
            {
                if (!_control.TryGetCurrentPattern(InvokePattern.Pattern, out var invoke)) return false;
                ((InvokePattern)invoke).Invoke();
                return true;
            }

            if (_control.TryGetCurrentPattern(ValuePattern.Pattern, out var value))
            {
                ((ValuePattern)value).SetValue(_text ?? "");
            }
            else
            {
                // Keystrokes go to whatever has the focus, so the control must be focused before
                // typing.
                _control.SetFocus();
                SendKeys.SendWait(_text ?? "");
            }
            if (_pressEnter)
            {
                _control.SetFocus();
                SendKeys.SendWait("{ENTER}");
            }
            return true;
        }
    }
}
