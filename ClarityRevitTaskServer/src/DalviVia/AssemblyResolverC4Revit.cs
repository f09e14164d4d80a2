/*
 * Loads Collaboration for Revit assemblies from a single directory found once, at construction.
 * The constructor asks BIM360Utils for the directory and keeps it only if it exists on disk;
 * otherwise it stores an empty string. Resolve accepts only names that AssemblyResolverUtils
 * recognises, then looks for "<name>.dll" in that directory.
 */
#region

using System;
using System.IO;
using System.Reflection;
using Clarity.TaskServerCommon;

#endregion

namespace DalviVia
{
	internal class AssemblyResolverC4Revit : IResolver
	{
		#region Public Properties and Methods

		public string Name => "AssemblyResolverC4Revit";
		private readonly Action<string> _logF;
		/// <summary>
		/// Empty means no usable directory was found, and Resolve checks for this before it builds
		/// any path.
		/// </summary>
		private string _c4RDirectory = string.Empty;

		public AssemblyResolverC4Revit(Action<string> logF)
		{
			_logF = logF;
			initializeCollaborationForRevit();
		}

		public Assembly Resolve(string asmName, Assembly reqAssembly)
		{
			if (string.IsNullOrEmpty(asmName))
				return null;

			// The check receives the lowercased name, so a match does not depend on the casing of
			// the request.
			var isC4R = AssemblyResolverUtils.IsCollaborationForRevit(asmName.ToLower());
			if (!isC4R)
				return null;

			if (string.IsNullOrEmpty(_c4RDirectory))
				log("C4R AssemblyResolve doesn't have a directory set!");
			else
				try
				{
					var assemblyFile = Path.Combine(_c4RDirectory, asmName + ".dll");
					log("C4R AssemblyResolve loading **: " + assemblyFile);
					if (File.Exists(assemblyFile))
						return Assembly.LoadFrom(assemblyFile);
				}
				catch
				{
					// Load failures are logged and swallowed, and control then reaches the final
					// return null.
					log("ignore load error " + asmName);
				}
			return null;
		}

		#endregion

		#region Private Methods

		private void initializeCollaborationForRevit()
		{
			var c4RDirectory = BIM360Utils.GetCollaborationForRevitDirectory();
			if (!Directory.Exists(c4RDirectory))
			{
				log("Collaboration For Revit directory doesn't exist " + c4RDirectory);
				_c4RDirectory = string.Empty;
				return;
			}

			log("Found C4R Folder: " + c4RDirectory);
			_c4RDirectory = c4RDirectory;
		}

		private void log(string m)
		{
			_logF?.Invoke(m);
		}

		#endregion
	}
}
