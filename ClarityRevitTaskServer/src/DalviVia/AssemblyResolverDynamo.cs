/*
 * Finds Dynamo assemblies in a list of candidate folders built at construction. initializeDynamo
 * fills the list in priority order. It first tries an Addins\DynamoForRevit folder under the
 * application base directory. Otherwise it tries a per-machine install under Program Files\Dynamo,
 * probing Dynamo Core 2, then 1.3, then 1.2. Resolve asks AssemblyResolverUtils whether the
 * request concerns Dynamo, then walks the folders in list order and loads the first "<name>.dll"
 * that exists. Exceptions in either stage are logged, not thrown.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Clarity.TaskServerCommon;

#endregion

namespace DalviVia
{
	internal class AssemblyResolverDynamo : IResolver
	{
		#region Public Properties and Methods

		public string Name => "AssemblyResolverDynamo";

		private readonly Action<string> _logF;
		/// <summary>
		/// Ordered search list; earlier entries win because Resolve returns on the first file it
		/// finds.
		/// </summary>
		private List<string> _dynamoDirs;

		public AssemblyResolverDynamo(Action<string> logF)
		{
			_logF = logF;
			initializeDynamo();
		}

		public Assembly Resolve(string asmName, Assembly reqAssembly)
		{
			var refAssemblyName = string.Empty;

			// The requester's full name, lowercased, lets IsDynamo also consider who made the
			// reference; with no requester it stays an empty string.
			if (reqAssembly != null)
				refAssemblyName = reqAssembly.GetName().ToString().ToLower();

			var isDynamo = AssemblyResolverUtils.IsDynamo(asmName.ToLower(), refAssemblyName);
			if (!isDynamo)
				return null;

			foreach (var dynamoDir in getDynamoDirs())
				try
				{
					var assemblyFile = Path.Combine(dynamoDir, asmName + ".dll");
					if (File.Exists(assemblyFile))
					{
						log("Dynamo AssemblyResolve Loading **: " + assemblyFile);
						return Assembly.LoadFrom(assemblyFile);
					}
				}
				catch (Exception ex)
				{
					// A failure for one folder is logged, and the loop moves on to the next
					// folder.
					log("Unable to load Dynamo assembly from expected location: " + dynamoDir + ".Details: " + ex.Message);
				}

			//It was a Dynamo reference, but we could not find the DLL in question for some reason...
			if (AssemblyResolverUtils.FindinDynamoDirectoryFirst.Contains(asmName.ToLower()))
			{
				log("Did not successfully resolve the Dynamo DLL in question. Not falling back further.");
				return null;
			}

			return null;
		}

		#endregion

		#region Private Methods

		private void initializeDynamo()
		{
			try
			{
				var BaseDir = AppDomain.CurrentDomain.BaseDirectory;
				if (_dynamoDirs == null)
					_dynamoDirs = new List<string>();

				var baseDynamo = Path.Combine(BaseDir, "Addins", "DynamoForRevit");
				var revitDynamo = Path.Combine(baseDynamo, "Revit");
				// Both the base folder and its Revit subfolder must exist; the early return then
				// skips all the per-machine probes.
				if (Directory.Exists(baseDynamo) && Directory.Exists(revitDynamo))
				{
					_dynamoDirs.Add(baseDynamo);
					_dynamoDirs.Add(revitDynamo);
					return;
				}
				else
				{
					//It's a per-machine Dynamo
					var dynamoDir = @"C:\Program Files\Dynamo";
					if (Directory.Exists(Path.Combine(dynamoDir, "Dynamo Core")))
					{
						// Only the first Core version found is used; 1.3 and 1.2 are probed only
						// when the Core 2 folder is missing.
						baseDynamo = Path.Combine(dynamoDir, "Dynamo Core", "2");
						if (Directory.Exists(baseDynamo))
						{
							_dynamoDirs.Add(baseDynamo);

							var nodesGraph = Path.Combine(baseDynamo, "nodes");

							if (Directory.Exists(nodesGraph))
								_dynamoDirs.Add(nodesGraph);
							
							// The Revit-specific folder pairs the Dynamo version with the running
							// Revit version. For example, a version of "2020" gives Dynamo
							// Revit\2\Revit_2020, and the folder is added only if it exists.
							revitDynamo = Path.Combine(dynamoDir, "Dynamo Revit", "2", "Revit_" + RevitApplication.GetRevitVersion());

							if (Directory.Exists(revitDynamo))
								_dynamoDirs.Add(revitDynamo);
						}
						else
						{
							baseDynamo = Path.Combine(dynamoDir, "Dynamo Core", "1.3");
							if (Directory.Exists(baseDynamo))
							{
								_dynamoDirs.Add(baseDynamo);

								revitDynamo = Path.Combine(dynamoDir, "Dynamo Revit", "1.3",
									"Revit_" + RevitApplication.GetRevitVersion());
								if (Directory.Exists(revitDynamo))
									_dynamoDirs.Add(revitDynamo);
							}
							else // Support for Dynamo 1.2
							{
								baseDynamo = Path.Combine(dynamoDir, "Dynamo Core", "1.2");
								if (Directory.Exists(baseDynamo))
								{
									_dynamoDirs.Add(baseDynamo);

									revitDynamo = Path.Combine(dynamoDir, "Dynamo Revit", "1.2",
										"Revit_" + RevitApplication.GetRevitVersion());
									if (Directory.Exists(revitDynamo))
										_dynamoDirs.Add(revitDynamo);
								}
							}
						}
					}
				}

				// The chosen list is logged once, so the folders the search will use can be seen
				// in the log.
				if (_dynamoDirs.Count > 0)
				{
					log("Using these Dynamo Program Folders: ");
					foreach (var s in _dynamoDirs)
						log(" - " + s);
				}
				else
				{
					log("NOTE: Did not find any Dynamo Program Directories in expected locations...");
				}
			}
			catch (Exception ex)
			{
				log("An error occurred while attempting to figure out Dynamo Paths: " + ex.GetType().Name + ": " +
				    ex.Message);
			}
		}

		private void log(string m)
		{
			_logF?.Invoke(m);
		}

		protected List<string> getDynamoDirs()
		{
			// Creates and fills the list on first use if it is still null; initializeDynamo
			// appends to the list, so it runs here only when the list is absent.
			if (_dynamoDirs == null)
			{
				_dynamoDirs = new List<string>();
				initializeDynamo();
			}

			return _dynamoDirs;
		}

		#endregion
	}
}
