namespace Clarity.BIM360Utils
{
    public interface IValidateIds
    {
        /// <summary>
        /// Validates a folder Id.
        /// </summary>
        /// <returns>The folder id.</returns>
        /// <param name="id">Identifier.</param>
        /// <param name="throwOnError">If set to <c>true</c> throw on error.</param>
        string ValidateFolderId(string id, bool throwOnError);

        /// <summary>
        /// Validates a Model Urn
        /// </summary>
        /// <returns>The model urn.</returns>
        /// <param name="id">Identifier.</param>
        /// <param name="throwOnError">If set to <c>true</c> throw on error.</param>
        string ValidateModelUrn(string id, bool throwOnError);
    }
}
