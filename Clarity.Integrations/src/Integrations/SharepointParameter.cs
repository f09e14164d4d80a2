/*
 * A name and string value pair; the parameterless constructor leaves both null.
 */
namespace Clarity.Integrations
{
    public class SharepointParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public SharepointParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public SharepointParameter()
        {
        }
    }
}
