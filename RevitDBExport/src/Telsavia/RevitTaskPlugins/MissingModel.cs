/*
 * Holds a model's name and path type, and shows them as "PathType: Name" text.
 */
namespace Telsavia.RevitTaskPlugins
{
    public class MissingModel
    {
        public string Name { get; set; }
        public string PathType { get; set; }

        public override string ToString()
        {
            return $"{PathType}: {Name}";
        }
    }
}
