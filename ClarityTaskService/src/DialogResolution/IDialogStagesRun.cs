namespace ClarityTaskService.DialogResolution
{
    /// <summary>Answers a dialog through its stages (e.g. data source, user, password); true when it got through.</summary>
    interface IDialogStagesRun
    {
        bool RunStages();
    }
}
