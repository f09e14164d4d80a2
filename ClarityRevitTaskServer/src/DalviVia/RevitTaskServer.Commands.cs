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

	/// <summary>
	/// The "Start Clarity" button: starts the task server the add-in loaded (as its log window's Resume does), so that
	/// it takes tasks on the modeller's next pulses. A task server that stays stopped (no licence) says so.
	/// </summary>
	[Regeneration(RegenerationOption.Manual)]
	[Transaction(TransactionMode.ReadOnly)]
	public class StartServerCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			var controller = Controller.GetLatestController();
			if (controller == null)
			{
				message = "The Clarity Task Server is not loaded.";
				return Result.Failed;
			}

			controller.StartIdling(true);

			var status = ExternalApp.GetSingleton().GetStatus();
			if (controller.IsStopped)
			{
				message = "The Clarity Task Server did not start. Status: " + status;
				return Result.Failed;
			}
			return Result.Succeeded;
		}
	}
}
