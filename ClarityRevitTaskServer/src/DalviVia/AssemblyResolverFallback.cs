/*
 * Last-resort resolver that looks for "<name>.dll" in three places in turn: next to the assembly
 * that made the request, beside the executing assembly, then in that assembly's parent directory.
 * The first file that exists is loaded with Assembly.LoadFrom. Load exceptions are not caught here
 * and reach the caller.
 */
#region

using System;
using System.IO;
using System.Reflection;
using Clarity.TaskServerCommon;

#endregion

namespace DalviVia
{
	internal class AssemblyResolverFallback : IResolver
	{
		#region Public Properties and Methods

		public string Name => "AssemblyResolverFallback";
		private readonly Action<string> _logF;

		public AssemblyResolverFallback(Action<string> logF)
		{
			_logF = logF;
		}

		public Assembly Resolve(string asmName, Assembly reqAssembly)
		{
			// Requests for this serializer assembly are declined at once, so no disk probing is
			// done for it.
			if (asmName.ToUpper() == "CLARITY.DISTRIBUTEDTASKS.XMLSERIALIZERS")
				return null;

			//Ok, we didn't have any of the technical reasons to solve the dependency. We can fall back to this if nothing else worked.
			var exe = Assembly.GetExecutingAssembly();
			var reqAssemblyPath = string.Empty;
			var referencingAssemblyName = string.Empty;

			if (reqAssembly != null)
			{
				referencingAssemblyName = reqAssembly.GetName().ToString().ToLower();
				// A requester with an empty Location, such as an assembly loaded from bytes, skips
				// this step.
				if (!string.IsNullOrEmpty(reqAssembly.Location))
				{
					var reqAssemblyFile = Path.Combine(Path.GetDirectoryName(reqAssembly.Location), asmName + ".dll");
					log("Handling DLL Loading Fallback  => " + reqAssemblyFile);
					if (File.Exists(reqAssemblyFile))
						return Assembly.LoadFrom(reqAssemblyFile);
				}
			}

			var fileName = Path.Combine(Path.GetDirectoryName(exe.Location), asmName + ".dll");
			log("Handling DLL Loading Fallback 2 => " + fileName);
			if (!File.Exists(fileName))
			{
				// Example: with the executing assembly in C:\A\bin, a request for Foo tries
				// C:\A\bin\Foo.dll and then C:\A\Foo.dll.
				fileName = Path.Combine(Directory.GetParent(Path.GetDirectoryName(exe.Location)).FullName,
					asmName + ".dll");
				log("Handling DLL Loading Fallback 3  => " + fileName);
			}

			if (File.Exists(fileName))
			{
				log("Assembly Resolve Loading: " + asmName + " from " + fileName);
				return Assembly.LoadFrom(fileName);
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
