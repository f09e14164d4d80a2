/*
 * Resolves assemblies that AssemblyResolverUtils classes as libraries by finding a matching DLL on
 * disk and loading it with Assembly.LoadFrom. The constructor locates a Libs folder, and a
 * Libs\net8.0 folder, by walking up from the executing assembly's folder. Resolve then tries, in
 * order: the Libs folder, the executing assembly's folder, any subfolder of Libs and, under a
 * debugger, a Plugins folder. It returns null when none of them holds the file. A folder that was
 * not found is looked up again on each later call.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Clarity.TaskServerCommon;

#endregion

namespace DalviVia
{
	internal class AssemblyResolverLibs : IResolver
	{
		#region Public Properties and Methods

		public string Name => "AssemblyResolverLibs";

		private readonly Action<string> _logF;
		private string _libsDir;
		private string _libsDirFramework;
		private List<string> _libsFiles;

		public AssemblyResolverLibs(Action<string> logF)
		{
			_logF = logF;
			log("AssemblyResolverLibs: initialization");
			initializeLibsDirectory();
			initializeFrameworkLibsDirectory();
		}

		public Assembly Resolve(string asmName, Assembly reqAssembly)
		{
			var exe = Assembly.GetExecutingAssembly();

			// Any name the helper does not class as a library returns null, so this resolver
			// leaves it alone.
			var isLib = AssemblyResolverUtils.IsLib(asmName.ToLower());
			if (!isLib)
				return null;

			var libsDir = getLibsDir();
			// When no Libs folder exists, the first candidate is already the executing assembly's
			// folder.
			var libsFile = Path.Combine(libsDir ?? Path.GetDirectoryName(exe.Location), asmName + ".dll");
			log("Handling Lib Loading   => " + libsFile);
			if (!File.Exists(libsFile))
			{
				libsFile = Path.Combine(Path.GetDirectoryName(exe.Location), asmName + ".dll");
				log("Handling Lib Loading Fallback 2   => " + libsFile);
			}

			var libsDirFramework = getLibsFrameworkDir();
			if (!string.IsNullOrEmpty(getLibsFrameworkDir()))
			{
				log("Handling Framework Lib Loading   => " + asmName);
				var libsFileNet80 = Path.Combine(libsDirFramework, asmName + ".dll");
				log("Handling Framework Lib Loading   => " + libsFileNet80);
				if (!File.Exists(libsFileNet80))
				{
					libsFileNet80 = Path.Combine(Path.GetDirectoryName(exe.Location), asmName + ".dll");
					log("Handling Framework Lib Loading Fallback 3   => " + libsFileNet80);
				}
			}
			else
				log("No framework libs?");

			if (!File.Exists(libsFile)){
				
				// The recursive listing of Libs is built on the first miss and then kept, so DLLs
				// added later are not seen. Matching is by file name, ignoring case, and the first
				// hit wins.
				if(_libsFiles == null && libsDir != null)
					_libsFiles = Directory.GetFiles(libsDir, "*.dll", SearchOption.AllDirectories).ToList();

				if (_libsFiles != null && _libsFiles.Count > 0)
				{
					var libsSearchFile = _libsFiles.Where(f => string.Equals(Path.GetFileName(f), asmName + ".dll", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

					if (libsSearchFile != null)
					{
						log("Handling Lib Loading Fallback All SubDirectories 4   => " + libsFile);
						libsFile = libsSearchFile;
					}
					else
					{
						log("Handling Lib Loading Fallback All SubDirectories 4   => Not Found");
					}
				}
			}
			

			// Only with a debugger attached is the Plugins folder beside the executing assembly
			// tried, as the last place.
			if (Debugger.IsAttached && (!File.Exists(libsFile)))
			{
				libsFile = Path.Combine(Path.GetDirectoryName(exe.Location) + "\\Plugins", asmName + ".dll");
				log("Handling Lib Loading Fallback Plugins 5   => " + libsFile);
			}

			if (File.Exists(libsFile))
			{
				log("Assembly Resolve Lib: " + asmName + " from " + libsFile);
				// Loading is by full path, so the file found above is the one used.
				return Assembly.LoadFrom(libsFile);
			}

			return null;
		}

		#endregion

		#region Private Methods

		private string getLibsFrameworkDir()
		{
			if (string.IsNullOrEmpty(_libsDirFramework))
			{
				log("AssemblyResolverLibs: No Framework Libs Directory found");
				initializeFrameworkLibsDirectory();
			}

			return _libsDirFramework;
		}

		private string getLibsDir()
		{
			if (string.IsNullOrEmpty(_libsDir))
			{
				log("AssemblyResolverLibs: No Libs Directory found");
				initializeLibsDirectory();
			}

			return _libsDir;
		}

		private void initializeFrameworkLibsDirectory()
		{
			var currentDir = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			var foundDir = false;

			log("Initialize libs net8.0 dir");
			do
			{
				var val = Path.Combine(currentDir.FullName, "Libs", "net8.0");
				if (Directory.Exists(val))
				{
					_libsDirFramework = val;
					log("Libs Dir (NET80) = " + _libsDirFramework);
					foundDir = true;
				}

				if (currentDir.Parent != null)
					currentDir = currentDir.Parent;
				else
					return;
			} while (!foundDir);
		}

		/// <summary>
		/// Walks upward one folder at a time. From C:\A\bin it checks C:\A\bin\Libs, then
		/// C:\A\Libs, then C:\Libs, stopping at the first that exists or at the root. If none
		/// exists, _libsDir stays null.
		/// </summary>
		private void initializeLibsDirectory()
		{
			var currentDir = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			var foundDir = false;

			do
			{
				var val = Path.Combine(currentDir.FullName, "Libs");
				if (Directory.Exists(val))
				{
					_libsDir = val;
					log("Libs Dir = " + _libsDir);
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
