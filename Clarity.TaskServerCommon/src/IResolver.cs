/*
 * Contract for a named component that resolves an assembly by name.
 */
namespace Clarity.TaskServerCommon
{
    public interface IResolver
    {
        string Name { get; }
        System.Reflection.Assembly Resolve(string asmName, System.Reflection.Assembly requestingAssembly);
    }
}
