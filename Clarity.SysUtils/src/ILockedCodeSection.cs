namespace Clarity.SysUtils
{
    /// <summary>
    ///     Work that runs while a lock is held; Execute returns its result.
    /// </summary>
    public interface ILockedCodeSection
    {
        object Execute();
    }
}
