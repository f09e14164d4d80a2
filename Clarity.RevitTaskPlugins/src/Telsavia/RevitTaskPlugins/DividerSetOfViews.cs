using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Clarity.PluginAPI.DivideTasks;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// The views/sheets of a task split into sub tasks: a sub task gets its chunk as the element ids of its views,
    /// "|"-separated, and finds the views again in the model by those ids.
    /// </summary>
    internal sealed class DividerSetOfViews : TaskDividerSet<View>
    {
        public DividerSetOfViews(int batchSize, View[] items) : base(batchSize, items)
        {
        }

        public override string GetChunkAsSubsetList(int i)
        {
            return string.Join("|", GetChunk(i).Select(v => v.Id.Value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The views of the model with the given element ids, in their order; ids that are no view are skipped.
        /// </summary>
        public static IList<View> GetSubSet(Document doc, IList<string> itemIds)
        {
            var views = new List<View>();
            foreach (var itemId in itemIds ?? new List<string>())
            {
                if (long.TryParse(itemId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && doc.GetElement(new ElementId(id)) is View view)
                {
                    views.Add(view);
                }
            }
            return views;
        }
    }
}
