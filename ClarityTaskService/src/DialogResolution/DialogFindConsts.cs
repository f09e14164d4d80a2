namespace ClarityTaskService.DialogResolution
{
    static class DialogFindConsts
    {
        /// <summary>Where a sign-in dialog is: at its first page (data source, user) or at the password.</summary>
        internal enum LoginStage
        {
            login,
            password
        }

        /// <summary>How a control's name is held against the text looked for (case ignored).</summary>
        internal enum ComparisonTypeEnum
        {
            Equals,
            StartsWith,
            Contains
        }
    }
}
