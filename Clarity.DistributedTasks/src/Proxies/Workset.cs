/*
 * Settable record for one workset: its id, element guid, name, kind and owner, plus flags for
 * default, editable, open and visible-by-default.
 */
namespace Clarity.DistributedTasks.Proxies
{
    public class Workset
    {
        public int Id { get; set; }

        public string ElementGuid { get; set; }

        public string Name { get; set; }

        public string Kind { get; set; }

        public string Owner { get; set; }

        public bool IsDefault { get; set; }

        public bool IsEditable { get; set; }

        public bool IsOpen { get; set; }

        public bool IsVisibleByDefault { get; set; }
    }
}
