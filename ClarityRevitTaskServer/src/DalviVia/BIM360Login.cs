/*
 * Checks and performs Autodesk sign-in for BIM360 tasks. CheckC4RLoggedIn decides from the Revit
 * login user whether a task may proceed. Login drives the sign-in by reflection: it takes
 * DBManagedServices from the loaded assemblies or the base directory, creates its ManageSSO type
 * and calls LogIntoA360. Any failure in Login is logged and reported as false.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Clarity.DistributedTasks;
using Clarity.SysUtils;

#endregion

namespace DalviVia
{
	internal static class BIM360Login
	{
		private static Assembly getAssemblyByFilename(string filename)
		{
			if (!File.Exists(filename)) return null;

			return Assembly.LoadFrom(filename);
		}

		internal static bool CheckC4RLoggedIn(RevitApplication app, Task t, bool validateBIM360Login, Action<string> log)
		{
			// Targets that are not BIM360, and calls with no application, are never blocked.
			if (!t.TargetType.StartsWith("BIM360"))
				return true;

			if (app != null)
				if (string.IsNullOrEmpty(app.LoginUserId))
				{
					var message = "Unable to process Collaboration for Revit tasks, because there is no logged in user.";
					log.Invoke(message);
					// With no logged-in user, the result follows the flag: validateBIM360Login
					// true gives false, and false lets the task proceed with only a log entry.
					return !validateBIM360Login;
				}

			
			return true;
		}

		public static bool Login(Action<string> log)
		{
			try
			{
				var assemblyName = "DBManagedServices.dll";
				var assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName);

				// The lookup uses the uppercased file name without its extension, and the file is
				// loaded from disk only when no loaded assembly matches.
				var assembly = AssemblyHelper.GetLoadedAssemblyByName(Path.GetFileNameWithoutExtension(assemblyName).ToUpper());
				if (assembly == null)
					assembly = getAssemblyByFilename(assemblyPath);

				if (assembly == null)
					throw new ApplicationException("Unable to get db managed services assembly from name!");

				var manageSSOType =
					assembly.GetTypes().FirstOrDefault(x => x.Name.ToLower() == "managesso");

				// If no type matched, CreateInstance receives null and throws, which ends in the
				// catch and returns false.
				var manageSSO = Activator.CreateInstance(manageSSOType);
				if (manageSSO == null)
					throw new ApplicationException("Unable to create managed SSO instance!");

				log.Invoke("Using Manage SSO instance to launch login");
				var universalId = "";
				var loginResult = "";

				var method = manageSSOType.GetMethods().FirstOrDefault(x => x.Name.ToLower() == "logintoa360");

				if (method == null)
					throw new ApplicationException("Unable find LogIntoA360 method!");

				object[] loginArgs = { universalId, loginResult, null };
				// The method is called with three arguments and must return a bool; a false
				// result, or a non-bool result that fails the cast, is reported as failure.
				if (!(bool)method.Invoke(manageSSO, loginArgs))
					throw new ApplicationException("Unable to invoke the Login To A360 method!");

				log.Invoke("Logged in to BIM360 successfully!");
			}
			catch (Exception ex)
			{
				log.Invoke("Unable to use AdSSO login. Details: " + ex.Message);

				return false;
			}

			return true;
		}
	}
}
