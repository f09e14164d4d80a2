using System.Windows.Automation;

namespace ClarityTaskService.DialogResolution
{
    /// <summary>One stage of answering a dialog: acts on the dialog once, and tells whether that worked.</summary>
    interface IAutomationPhase
    {
        bool DoAction(AutomationElement dialogWindow);
        bool Success();
    }
}
