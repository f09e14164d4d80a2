/*
 * Holds the state the Windows task consumer keeps for one running task: the task and its
 * processor, a cancellation source, downloaded paths, the security manifest, and a cleanup
 * callback. The login helpers decide whose credentials run the task, and a manifest that requires
 * a security context takes precedence over the task's own user credentials.
 */
using Telsavia.PluginAPI;
using Clarity.DistributedTasks;
using Clarity.ProcessUtils;
using Clarity.SysUtils;
using Clarity.TaskServerCommon;
using log4net;
using System;
using System.Diagnostics;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Process = System.Diagnostics.Process;


namespace Clarity.TaskServerWinService {
	internal class WindowsTaskConsumerData {
		public WindowsTaskConsumerData() {
			TaskId = 0;
			Parent = null;
			TokenSource = new CancellationTokenSource();
			ArtifactPath = "";
			SecurityApi = null;
		}

		public ITaskProcessor TaskProcessor { get; internal set; }

		public Clarity.DistributedTasks.Task Task { get; internal set; }
		public CancellationTokenSource TokenSource { get; internal set; }
		public string ArtifactPath { get; internal set; }

		public SecurityManifest SecurityApi { get; internal set; }

		/// <summary>
		/// Both outputs are cleared first, so a false result always leaves User "" and p null. The
		/// manifest is used only when it has a name and requires a context; otherwise Task must be
		/// set, because its SpecificUserCredentials is read.
		/// </summary>
		public bool NeedsLogin(ref string User, ref SecureString p) {
			User = "";
			p = null;
			if (null != SecurityApi && !string.IsNullOrEmpty(SecurityApi.Name) && SecurityApi.RequiresSecurityContext) {
				User = SecurityApi.UserName;
				p = SecurityApi.Password;
				return true;
			} else if (Task.SpecificUserCredentials) {
				User = Task.Username;
				p = Task.Password;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Stricter than NeedsLogin: it also demands a non-empty user name, and it does not look at
		/// the manifest's Name.
		/// </summary>
		public static bool HasLogin(Clarity.DistributedTasks.Task t, SecurityManifest sm) {
			if (null != sm && sm.RequiresSecurityContext) {
				// its possible for a plugin to require a security context, but leave username blank (script would need to include it)
				return !string.IsNullOrEmpty(sm.UserName);
			} else return t.SpecificUserCredentials && !string.IsNullOrEmpty(t.Username);
		}

		public DalviVia.TaskWrapper Parent { get; internal set; }
		public int TaskId { get; internal set; }

		public DataSourceClaimedCheck DataSourceChecker { get; internal set; }
		public string DownloadedActiveDocument { get; internal set; }
		public Action DisposeOfResources { get; internal set; }

		/// <summary>
		/// Does nothing until a checker has been assigned.
		/// </summary>
		internal void RemoveFromDSCheck() {
			if (null == DataSourceChecker)
				return;
			// this will remove any of my current DS's
			DataSourceChecker.ClearDataSource(this.Task);
		}

		/// <summary>
		/// Does nothing when no cleanup action was set.
		/// </summary>
		internal void FreeResources() {
			DisposeOfResources?.Invoke();
		}
	}
}
