#region References
using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Clarity.DistributedTasks;
using Clarity.FileAccessor;
using Clarity.SysUtils;
using File_Accessors;
using Microsoft.Win32;

#endregion

namespace DalviVia
{
	[Regeneration(RegenerationOption.Manual)]
	[Transaction(TransactionMode.ReadOnly)]
	public class AboutCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			var t = new TaskDialog("Clarity Revit Task Server");
			t.MainInstruction = "Clarity Revit Task Server v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

			var status = ExternalApp.GetSingleton().GetStatus();

			t.MainContent = $"Status: {status}";
			t.Show();

			return Result.Succeeded;
		}
	}
}
