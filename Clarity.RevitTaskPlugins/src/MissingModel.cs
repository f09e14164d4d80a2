/*
 * Holds a model's name and path type and formats them as "PathType: Name" for display.
 */
namespace Telsavia.RevitTaskPlugins
{
    public class MissingModel
    {
        public string Name { get; set; }
        public string PathType { get; set; }

        public override string ToString()
        {
            return PathType + ": " + Name;
        }
    }
}
