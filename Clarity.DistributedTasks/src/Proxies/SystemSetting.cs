/*
 * Name and value pair, set only by the constructor, whose ToString gives name=value.
 */
namespace Clarity.DistributedTasks.Proxies
{
    public class SystemSetting
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public SystemSetting(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public override string ToString()
        {
            // Example: "Timeout" and "30" give "Timeout=30"; a null name or value prints as empty.
            return $"{Name}={Value}";
        }
    }
}
