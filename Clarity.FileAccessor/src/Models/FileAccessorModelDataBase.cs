namespace Clarity.FileAccessor.Models
{
    public class FileAccessorModelDataBase
    {
        #region The Members

        public FileAccessorModelDataBase(string n, string mId)
        {
            this.n = n;
            this.mId = mId;
        }

        /// <summary>
        /// The name of the model, could refer to names with ".rvt" or Folder Mapping friendly names.
        /// </summary>
        public string Name => n;

        /// <summary>
        /// The full id of the project folder or model
        /// </summary>
        public string Id => mId;

        #endregion

        private string n;
        private string mId;
    }
}
