/*
 * Loads post-task-action assemblies, preferring a dedicated directory found once at construction.
 * initializePTADirectory walks upward from the executing assembly's folder, looking for a child
 * named by AssemblyResolverUtils.PTADirectory. Resolve then tries "<name>.dll" there and, failing
 * that, beside the executing assembly.
 */
#region

using System;
using System.IO;
using System.Reflection;
using Clarity.TaskServerCommon;

#endregion

namespace DalviVia
{
	internal class AssemblyResolverPostTaskAction : IResolver
	{
		#region Public Properties and Methods

		public string Name => "AssemblyResolverPostTaskAction";
		private Action<string> _logF;
		/// <summary>
		/// Stays null when no ancestor contains the directory, and Resolve then uses the executing
		/// assembly's folder in its place.
		/// </summary>
		private string _ptaDir;

		public AssemblyResolverPostTaskAction(Action<string> logF)
		{
			_logF = logF;
			initializePTADirectory();
		}

		public Assembly Resolve(string asmName, Assembly reqAssembly)
		{
			var exe = Assembly.GetExecutingAssembly();

			var isPta = AssemblyResolverUtils.IsPostTaskAction(asmName.ToLower());
			if (!isPta)
				return null;

			var ptaFile = Path.Combine(_ptaDir ?? Path.GetDirectoryName(exe.Location), asmName + ".dll");
			log("Handling Post Task Action Loading   => " + ptaFile);
			if (!File.Exists(ptaFile))
			{
				ptaFile = Path.Combine(Path.GetDirectoryName(exe.Location), asmName + ".dll");
				log("Handling Post Task Action Loading 2   => " + ptaFile);
			}

			if (File.Exists(ptaFile))
			{
				log("Assembly Resolve Post Task Action: " + asmName + " from " + ptaFile);
				return Assembly.LoadFrom(ptaFile);
			}

			return null;
		}

		#endregion

		#region Private Methods

		private void initializePTADirectory()
		{
			var currentDir = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			var foundDir = false;

			// The nearest match wins: a hit sets foundDir and ends the loop, while reaching the
			// root without a match returns with _ptaDir unset. Example: starting from C:\A\bin, it
			// checks C:\A\bin, then C:\A, then C:\.
			do
			{
				var val = Path.Combine(currentDir.FullName, AssemblyResolverUtils.PTADirectory);
				if (Directory.Exists(val))
				{
					_ptaDir = val;
					foundDir = true;
				}

				if (currentDir.Parent != null)
					currentDir = currentDir.Parent;
				else
					return;
			} while (!foundDir);
		}

		private void log(string m)
		{
			_logF?.Invoke(m);
		}

		#endregion
	}
}
