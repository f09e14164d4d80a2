/*
 * Holds a model id and name, set through the constructor and changeable afterwards only from
 * inside this assembly.
 */
namespace Clarity.BIM360Utils.Models
{
    public class BIM360ModelDetails
    {
        public BIM360ModelDetails(string modelId, string name)
        {
            ModelId = modelId;
            Name = name;
        }

        public string ModelId { get; internal set; }

        public string Name { get; internal set; }
    }
}
