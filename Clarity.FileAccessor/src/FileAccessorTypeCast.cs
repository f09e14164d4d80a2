/*
 * Casts a plug-in accessor to a wanted interface or class by checking its runtime type. On a
 * mismatch the first helper returns default(T), which is null for reference types, and the second
 * throws ApplicationException.
 */
namespace Clarity.FileAccessor
{
    public class FileAccessorTypeCast
    {
        public static T getFileAccessor<T>(IProjectFileAccessor fa)
        {
            if (typeof(T).IsAssignableFrom(fa.GetType()))
            {
                return (T)fa;
            }

            return default(T);
        }

        public static T getFileAccessorAndThrow<T>(IProjectFileAccessor fa)
        {
            if (typeof(T).IsAssignableFrom(fa.GetType()))
            {
                return (T)fa;
            }

            throw new System.ApplicationException($"Unable to find file accessor for {typeof(T)}");
        }
    }
}
