/*
 * Loads assemblies listed in AssemblyResolverUtils.FindInModelChecker from a Model Checker install
 * folder. The folder path is built on each call from the 32-bit Program Files folder and the
 * running Revit version. The file is loaded only if both the folder and "<name>.dll" exist. Any
 * other name, a missing folder or file, or an exception gives null.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Clarity.TaskServerCommon;

#endregion

namespace DalviVia
{
	internal class AssemblyResolverModelChecker : IResolver
	{
		#region Public Properties and Methods

		public string Name => "AssemblyResolverModelChecker";
		private readonly Action<string> _logF;

		#endregion

		#region Private Methods

		/// <summary>
		/// Membership test on an already lowercased name; callers must lowercase first, as Resolve
		/// does.
		/// </summary>
		private bool IsModelChecker(string assemblyNameLC)
		{
			return AssemblyResolverUtils.FindInModelChecker.Contains(assemblyNameLC);
		}

		#endregion

		public AssemblyResolverModelChecker(Action<string> logF)
		{
			_logF = logF;
		}

		public Assembly Resolve(string asmName, Assembly reqAssembly)
		{
			var isModelChecker = IsModelChecker(asmName.ToLower());

			if (!isModelChecker)
				return null;

			log("Considering the ModelChecker folder...");
			try
			{
				// For example, a Revit version of "2021" gives Autodesk\BIT\2021\Model Checker
				// under Program Files (x86).
				var modelChecker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
					"Autodesk", "BIT", RevitApplication.GetRevitVersion(), "Model Checker");
				var modelCheckerExists = Directory.Exists(modelChecker);
				log("ModelChecker folder would be " + modelChecker + " Exists: " + modelCheckerExists);

				if (!modelCheckerExists)
					return null;

				var assemblyFile = Path.Combine(modelChecker, asmName + ".dll");
				if (File.Exists(assemblyFile))
				{
					log("Attempting to load: " + assemblyFile);
					return Assembly.LoadFrom(assemblyFile);
				}

				log("File does not actually exist: " + assemblyFile);
			}
			catch (Exception ex)
			{
				log("Exception while attempting to resolve load a model checker DLL: " + ex.GetType().Name + ": " +
				    ex.Message);
			}

			return null;
		}

		private void log(string m)
		{
			_logF?.Invoke(m);
		}
	}
}
