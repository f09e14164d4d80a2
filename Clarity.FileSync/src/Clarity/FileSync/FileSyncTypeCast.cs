namespace Clarity.FileSync
{
    public static class FileSyncTypeCast
    {
        /// <summary>The file as the given kind of sync item when it is one; default otherwise.</summary>
        public static T getFileSync<T>(IFileSync file)
        {
            if (file is T typed)
            {
                return typed;
            }

            return default(T);
        }
    }
}
