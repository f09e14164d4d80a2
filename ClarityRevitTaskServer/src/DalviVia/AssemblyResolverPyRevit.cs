/*
 * Resolves pyRevit assemblies by returning ones Revit already has loaded, rather than loading from
 * disk. For names in AssemblyResolverUtils.FindInPyRevit, Resolve scans the external applications
 * held by the current RevitApplication. It returns the assembly whose simple name matches,
 * ignoring case. UpdateApp swaps the application reference, and any exception is logged and turned
 * into null.
 */
#region

using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Clarity.TaskServerCommon;

#endregion

namespace DalviVia
{
	internal class AssemblyResolverPyRevit : IResolver
	{
		private bool IsPyRevit(string assemblyNameLC)
		{
			return AssemblyResolverUtils.FindInPyRevit.Contains(assemblyNameLC);
		}

		#region Public Properties and Methods

		public string Name => "AssemblyResolverPyRevit";
		private readonly Action<string> _logF;
		/// <summary>
		/// With no application set, Resolve cannot search and returns null.
		/// </summary>
		private RevitApplication _app;

		public AssemblyResolverPyRevit(Action<string> logF, RevitApplication app)
		{
			_logF = logF;
			_app = app;
		}

		public void UpdateApp(RevitApplication app)
		{
			_app = app;
		}

		public Assembly Resolve(string asmName, Assembly reqAssembly)
		{
			try
			{
				var isPyRevit = IsPyRevit(asmName.ToLower());
				if (!isPyRevit)
					return null;

				if (_app == null)
				{
					log("Unable to look at PyRevit addin for DLLs because app is not set?");
					return null;
				}

				log("Looking at PyRevit addin for: " + asmName + " in " + _app.AppArray.Size + " in-memory addins...");

				foreach (IExternalApplication addin in _app.AppArray)
				{
					AssemblyName en = addin.GetType().Assembly.GetName();
					// Only the simple name is compared, so the version of the loaded add-in
					// assembly is not checked.
					if (en.Name.ToLower() == asmName.ToLower())
					{
						log("Found loaded PyRevit addin assembly: " + en);
						return addin.GetType().Assembly;
					}
				}

				log("Did not find PyRevit addin in memory. Not installed?");
			}
			catch (Exception ex)
			{
				log("Exception while attempting to resolve load a pyRevit DLL: " + ex.GetType().Name + ": " +
				    ex.Message);
			}

			return null;
		}

		#endregion

		#region Private Methods

		private void log(string m)
		{
			_logF?.Invoke(m);
		}

		#endregion
	}
}
