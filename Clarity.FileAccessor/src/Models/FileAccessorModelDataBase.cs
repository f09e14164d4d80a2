namespace Clarity.FileAccessor.Models
{
    public class FileAccessorModelDataBase
    {
        #region The Members

        public FileAccessorModelDataBase(string name, string id)
        {
            this.name = name;
            this.id = id;
        }

        /// <summary>
        /// The name of the model, could refer to names with ".rvt" or Folder Mapping friendly names.
        /// </summary>
        public string Name => name;

        /// <summary>
        /// The full id of the project folder or model
        /// </summary>
        public string Id => id;

        #endregion

        private string name;
        private string id;
    }
}
