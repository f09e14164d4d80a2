// Stand-in for the BIM modeller's API: ribbon panels and their push buttons, each naming the command class it runs.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        // Host side: the buttons of the panel.
        public IList<PushButtonData> Buttons { get; } = new List<PushButtonData>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData is PushButtonData button)
            {
                Buttons.Add(button);
            }
            // Revit returns the created item as its own type, such as PushButton. This stub
            // returns a bare RibbonItem, so that cast fails.
            return new RibbonItem(itemData.Name);
        }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }

        public string Name { get; }
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }

        public string Name { get; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }
    }

    public partial class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; }

        public string AssemblyName { get; }

        public string ClassName { get; }
    }
}
