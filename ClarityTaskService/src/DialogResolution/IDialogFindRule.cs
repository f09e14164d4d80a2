using System.Windows.Automation;

namespace ClarityTaskService.DialogResolution
{
    /// <summary>Finds one control of a dialog; Details describes what it looks for.</summary>
    interface IDialogFindRule
    {
        AutomationElement Find();
        string Details();
    }
}
