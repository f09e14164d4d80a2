/*
 * A dialog for adding or editing one host connection. The constructor copies the given HostConfig
 * into a working copy and fills the controls from it. Before each action (connect, refresh, tab
 * switch, OK), updateConfig pushes the on-screen values into that copy. The Tasks and Projects
 * tabs query the host through HostController with the working copy and show the answers as
 * checkable trees. Only OK writes the working copy, the unchecked task names and the chosen
 * project ids back into the caller's HostConfig, and it raises flags that tell the caller what to
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.ServiceProcess;
using Clarity.DistributedTasks;
using System.Configuration;
using Clarity.DistributedTasks.AdminService;
using Clarity;

namespace ClarityTaskService.UI
{
	public class HostAddEditForm : Form
	{
		/// <summary>
		/// Set only in btnOK_Click, when the centralized-settings flag of the edited config differs
		/// from the original's.
		/// </summary>
		public bool RefreshAllConfig { get; private set; }
		/// <summary>
		/// Set by updateConfig whenever host name, user, password, SSL or the centralized flag
		/// differ from the working copy. Since updateConfig runs on connect, refresh and tab
		/// switches too, this can turn true before OK and nothing resets it.
		/// </summary>
		public bool RefreshOtherTaskServers { get; private set; }

		private Controller _controller;

		/// <summary>
		/// _original is the caller's object and is changed only in btnOK_Click. _config is the
		/// working copy that every handler edits and hands to HostController, so Cancel leaves the
		/// caller's object untouched.
		/// </summary>
		private HostConfig _original, _config;
		/// <summary>
		/// True when the caller already has a cloud connection; btnOK_Click then refuses to save a
		/// new host in cloud mode.
		/// </summary>
		private bool _hasClarityCloud;

		/// <summary>
		/// Supplies the ping status shown at load, plus change tracking, saving and the publish
		/// JSON used by btnPublishSettings_Click.
		/// </summary>
		private ConfigFormStatusUpdate _statusOfConfig;
		/// <summary>
		/// Set once a publish gets past the save step, so later publish clicks skip the save
		/// prompt.
		/// </summary>
		private bool _alreadySaved;

		//Tenant info, updated for clarity cloud client only.
		private string _tenant;

		internal HostAddEditForm( Controller c, HostConfig hc, ConfigFormStatusUpdate statusOfConfig, bool hasClarityCloud )
		{
			_controller = c;
			_original = hc;
			_hasClarityCloud = hasClarityCloud;
			if( hc != null )
			{
				// Edits go to the copy, so nothing reaches hc until OK copies fields back.
				_config = hc.Copy();
			}
			else
			{
				_config = new HostConfig();
			}

			InitializeComponent();

			// When this setting reads false, the form is locked to the on-premise layout. The
			// central-server fields are enabled and shown, the cloud fields are hidden, and the
			// mode radios disappear so the mode cannot be switched.
			if ( ! ConfigUtility.GetBool( "ClarityCloudConnectionUI", true ) )
			{
				updateUIPerClarityCloud( false, true, true );
				rbClarityCloud.Visible = false;
				rbOnPrem.Visible = false;
			} 

			if( _config != null )
			{
				this.tbCentralServer.Text = _config.HostName;
				this.cbSSL.Checked = _config.Secure;
				this.cbUseGlobalSettings.Checked = _config.UseCentralizedSettings;
				// statusOfConfig is dereferenced here, so callers must pass a non-null object.
				this.lbMessagingStatus.Text = "Messaging Status: " + statusOfConfig.PingSuccess;

				// Each radio whose Checked state changes raises onCloudRBChanged, which enables
				// the fields for the loaded mode.
				this.rbClarityCloud.Checked = _config.IsClarityCloud;
				this.rbOnPrem.Checked = ! _config.IsClarityCloud;  // for legacy compatiblity
				// UserName and Password hold either the cloud API key and secret or the web login,
				// depending on IsClarityCloud. Only cloud configs carry a tenant.
				if ( _config.IsClarityCloud ) {
					this.tbAPIKey.Text = _config.UserName;
					this.tbCloudAPISecret.Text = _config.Password;
					this.lblTenantStatus.Text = ( string.IsNullOrEmpty( _config.Tenant ) ) ? "Tenant: Unknown" : "Tenant: " + _config.Tenant;
					this._tenant = _config.Tenant;
				} else {   // for most backward compatiblity
					this.tbUser.Text = _config.UserName;
					this.tbPassword.Text = _config.Password;
				}
			}

			_statusOfConfig = statusOfConfig;

			RefreshAllConfig = false;
			RefreshOtherTaskServers = false;
		}

		private void updateConfig()
		{
			// Update global server refresh if centralized name username password or ssl changes
			if ( _config.HostName != this.tbCentralServer.Text || _config.UserName != this.tbUser.Text || _config.Password != this.tbPassword.Text || _config.Secure != cbSSL.Checked || _config.UseCentralizedSettings != cbUseGlobalSettings.Checked ) {
				RefreshOtherTaskServers = true;
			}

			// In cloud mode the host name becomes a fixed name and the server text box is ignored.
			_config.HostName = rbClarityCloud.Checked ? "ClarityCloud" : this.tbCentralServer.Text;
			_config.Secure = cbSSL.Checked;
			_config.UseCentralizedSettings = cbUseGlobalSettings.Checked;

			_config.IsClarityCloud = rbClarityCloud.Checked;
			if ( rbClarityCloud.Checked ) {
				_config.UserName = this.tbAPIKey.Text;
				_config.Password = this.tbCloudAPISecret.Text;
				// _tenant is the value loaded at construction or the one returned by the last
				// cloud connect.
				_config.Tenant = this._tenant;
			} else {
				_config.UserName = this.tbUser.Text;
				_config.Password = this.tbPassword.Text;
			}
		}

		/// <summary>
		/// Tests the on-premise settings through Controller.Connect and shows the returned value;
		/// any exception is reported by its message, and finally restores the cursor on every path.
		/// </summary>
		private void btnConnect_Click(object sender, EventArgs e)
		{
			try
			{
				updateConfig();
				this.Cursor = Cursors.WaitCursor;
				var s = _controller.Connect( _config );
				MessageBox.Show( "Connection Success: " + s );
			}
			catch( UnauthorizedAccessException ex ){
				MessageBox.Show( ex.Message );
			}
			catch( ApplicationException ex ) {
				MessageBox.Show( ex.Message );
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		private void btnOK_Click( object sender, EventArgs e )
		{
			// A null HostName on the original marks a brand-new host; only then is the
			// one-cloud-connection rule checked.
			if ( _original.HostName == null ) {
				if ( _hasClarityCloud && rbClarityCloud.Checked ) {
					MessageBox.Show( "Only one clarity cloud connection is allowed." );
					return;
				}
			}

			updateConfig();
			// Fields are copied back one by one rather than replacing the object, so the caller's
			// reference sees the changes.
			_original.HostName = _config.HostName;
			_original.UserName = _config.UserName;
			_original.Password = _config.Password;
			_original.Secure = _config.Secure;
			_original.Tenant = _config.Tenant;
			_original.IsClarityCloud = _config.IsClarityCloud;

			// Update centralize server refresh if global
			if ( _original.UseCentralizedSettings != _config.UseCentralizedSettings ) {
				RefreshAllConfig = true;
			}
			_original.UseCentralizedSettings = _config.UseCentralizedSettings;

			// The tree is empty if the Tasks tab was never opened, and then the disabled lists
			// keep their old values. Each top-level node tagged with a TaskServerType yields the
			// names of its unchecked children; text-only placeholder nodes have no such tag and
			// are skipped. Example: a Revit node with A checked and B unchecked stores
			// DisabledTasks = [B].
			if ( tvTaskTypes.Nodes.Count > 0 )
			{
				for ( int i = 0; i < tvTaskTypes.Nodes.Count; ++i )
				{
					List<string> disabledTasks = new List<string>();
					if ( !( tvTaskTypes.Nodes[i].Tag is HostController.TaskServerType ) )
						continue;
					HostController.TaskServerType t = ( HostController.TaskServerType )tvTaskTypes.Nodes[i].Tag;

					for ( int j = 0; j < tvTaskTypes.Nodes[i].Nodes.Count; ++j )
					{
						if ( !tvTaskTypes.Nodes[i].Nodes[j].Checked )
							disabledTasks.Add( tvTaskTypes.Nodes[i].Nodes[j].Text );
					}

					setDisabledTasks( t, disabledTasks );
				}
			}

			// Runs only if the Projects tab was loaded. With filtering enabled, the ids of checked
			// projects become PreferredProjects; with it disabled the list is empty, which
			// onSelectedTabChange reads back as filtering off.
			if ( tvProjects.Nodes.Count > 0 ) {
				for ( int i = 0; i < tvProjects.Nodes.Count; i++ ) {
					List<string> toList = new List<string>();
					if ( radioButtonEnable.Checked ) {
						for ( int j = 0; j < tvProjects.Nodes[i].Nodes.Count; j++ ) {
							if ( tvProjects.Nodes[i].Nodes[j].Checked ) {
								WebProject webProject = tvProjects.Nodes[i].Nodes[j].Tag as WebProject;
								if ( webProject != null )
									toList.Add( webProject.Id );
							}
						}
					}
					_original.PreferredProjects = toList;
				}
			}


			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Switches between the on-premise and cloud control groups. The enabled and visible flags
		/// pick which property is touched: onCloudRBChanged passes (mode, true, false) to grey
		/// fields out without hiding them, and the constructor passes (false, true, true) to hide
		/// the cloud fields. The Projects tab is disabled in cloud mode whatever the flags.
		/// </summary>
		private void updateUIPerClarityCloud( bool isCloud, bool enabled, bool visible ) {
			Control[] ctrsForCentralOnly = new Control[] {  lblUser, lblServer, lblPassword, cbSSL, btnConnect, tbCentralServer, 
													   tbPassword, tbUser, lbMessagingStatus  };
			Control[] ctrsForCloudOnly = new Control[] {  lblAPIKey, tbAPIKey, lblCloudAPISecret, tbCloudAPISecret, lblCloudStatus, btnConnectToCloud  };

			foreach ( var c in ctrsForCentralOnly ) {
				if ( enabled )
					c.Enabled = ! isCloud;

				if ( visible )
					c.Visible = ! isCloud;
			}

			foreach ( var c in ctrsForCloudOnly ) {
				if ( enabled )
					c.Enabled = isCloud;
				if ( visible )
					c.Visible = isCloud;
			}

			if ( enabled )
				this.groupGlobalSettings.Enabled = ! isCloud;
			if ( visible )
				this.groupGlobalSettings.Visible = ! isCloud;

			this.tabProjects.Enabled = ! isCloud;
		}

		/// <summary>
		/// Reloads the Tasks tree with the settings currently on screen.
		/// </summary>
		private void btnRefresh_Click(object sender, EventArgs e)
		{
			try
			{
				this.Cursor = Cursors.WaitCursor;
				updateConfig();
				buildTaskList();
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Problem: " + ex.GetType().Name + ": " + ex.Message );
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Adds one top-level node for a server type, with a checked child per registered plugin,
		/// then unchecks every name in the original's disabled list. A disabled name that is no
		/// longer registered is added as an unchecked child, so OK keeps it disabled. Example:
		/// plugins X and Y with disabled list [Y, Z] give X checked, Y unchecked and Z added
		/// unchecked. With no plugins the node is greyed, and tvTaskTypes_BeforeCheck blocks its
		/// checkbox. Errors are shown so the other type still loads.
		/// </summary>
		private void fillNode( HostController.TaskServerType Parent )
		{
			try
			{
				var controller = new HostController( _config );

				var props = controller.GetRegisteredPlugins( Parent );
				if( props != null && props.Count > 0 )
				{
					TreeNode node = new TreeNode()
					{
						Name = Parent.ToString(),
						Text = string.Format( "{0} ({1})", Parent.ToString(), props.Count ),
						Tag = Parent
					};

					foreach( var prop in props.OrderBy( p => p.Type ) )
					{
						var taskNode = new TreeNode()
						{
							Name = prop.Type,
							Text = prop.Type,
							Tag = prop.Type
						};
						node.Nodes.Add( taskNode );
						taskNode.Checked = true;
					}
					node.Checked = true;

					this.tvTaskTypes.Nodes.Add( node );

					var disabled = getDisabledTasks( Parent );
					if( disabled != null )
					{
						foreach( var type in disabled )
						{
							if( node.Nodes.Find( type, false ) == null
								|| node.Nodes.Find( type, false ).Length == 0 )
								node.Nodes.Add( type ).Checked = false;
							else
							{
								TreeNode[] typesToFind = node.Nodes.Find( type, false );
								if( typesToFind.Length != 0 )
									typesToFind[0].Checked = false;
							}
						}
					}

					// TreeView.Sort orders every level by text, so insertion order does not
					// matter.
					this.tvTaskTypes.Sort();
				}
				else
				{
					TreeNode node = new TreeNode()
					{
						Name = Parent.ToString(),
						Text = string.Format( "{0} ({1})", Parent.ToString(), "No Registered Plugins" ),
						Tag = Parent,
					};
					node.ForeColor = SystemColors.GrayText;

					this.tvTaskTypes.Nodes.Add( node );
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Problem retrieving plugins for: " + Parent.ToString() + "\n Error: " + ex.Message );
			}
		}

		/// <summary>
		/// Windows lists go to DisabledWindowsTasks; every other type, Revit here, shares
		/// DisabledTasks.
		/// </summary>
		private void setDisabledTasks( HostController.TaskServerType type, List<string> toDisable )
		{
			if( type == HostController.TaskServerType.Windows )
				this._original.DisabledWindowsTasks = toDisable;
			else
				this._original.DisabledTasks = toDisable;
		}

		/// <summary>
		/// Reads from _original, so the tree reflects the saved lists rather than unsaved edits.
		/// </summary>
		private List<string> getDisabledTasks( HostController.TaskServerType t )
		{
			if( t == HostController.TaskServerType.Windows )
				return this._original.DisabledWindowsTasks;
			else
				return this._original.DisabledTasks;
		}

		/// <summary>
		/// BeginUpdate and EndUpdate suppress redraw while the tree is cleared and refilled.
		/// Clearing also removes the "Retrieving..." placeholder.
		/// </summary>
		private void buildTaskList()
		{
			this.tvTaskTypes.BeginUpdate();
			this.tvTaskTypes.Nodes.Clear();

			this.fillNode( HostController.TaskServerType.Revit );
			this.fillNode( HostController.TaskServerType.Windows );
			
			this.tvTaskTypes.EndUpdate();
		}

		private void buildProjectList() {
			this.tvProjects.BeginUpdate();
			this.tvProjects.Nodes.Clear();

			fillProjectTreeView();

			this.tvProjects.EndUpdate();
		}

		/// <summary>
		/// Index 1 is Tasks and 2 is Projects, following the tab order in InitializeComponent. Data
		/// is fetched from the server each time one of these tabs is selected. An empty server,
		/// user or password box shows a "No configuration" placeholder and disables refresh.
		/// </summary>
		private void onSelectedTabChange( object sender, EventArgs e )
		{
			try
			{
				if( this.tabControl1.SelectedIndex == 1 ) { //Task
					if( string.IsNullOrEmpty( this.tbCentralServer.Text ) ||
						string.IsNullOrEmpty( this.tbUser.Text ) ||
						string.IsNullOrEmpty( this.tbPassword.Text ) )
					{
						this.tvTaskTypes.Nodes.Clear();
						this.tvTaskTypes.Nodes.Add( "No configuration" );
						this.tvTaskTypes.Enabled = false;
						this.btnRefresh.Enabled = false;
					}
					else
					{
						this.tvTaskTypes.Enabled = true;
						this.btnRefresh.Enabled = true;
						this.tvTaskTypes.Nodes.Add( "Retrieving..." );

						this.Cursor = Cursors.WaitCursor;
						// DoEvents lets the placeholder and the wait cursor paint before the
						// blocking server call.
						Application.DoEvents();
						this.updateConfig();
						this.buildTaskList();
					}
				} else if ( this.tabControl1.SelectedIndex == 2 ) { //Project
					if ( string.IsNullOrEmpty( this.tbCentralServer.Text ) ||
						string.IsNullOrEmpty( this.tbUser.Text ) ||
						string.IsNullOrEmpty( this.tbPassword.Text ) ) {
						this.tvProjects.Nodes.Clear();
						this.tvProjects.Nodes.Add( "No configuration" );
						this.tvProjects.Enabled = false;
						this.btnRefresh.Enabled = false;
						this.radioButtonDisable.Enabled = false;
						this.radioButtonEnable.Enabled = false;
					} else {
						this.radioButtonDisable.Enabled = true;
						this.radioButtonEnable.Enabled = true;
						// The filtering mode comes from saved state: an empty PreferredProjects
						// means filtering off. This runs on every visit, so a radio choice not yet
						// saved with OK is reset.
						radioButtonDisable.Checked = _original.PreferredProjects.Count == 0;
						radioButtonEnable.Checked = !radioButtonDisable.Checked;
						tvProjects.Enabled = !radioButtonDisable.Checked;
						button1.Enabled = !radioButtonDisable.Checked;
						this.tvProjects.Nodes.Add( "Retrieving..." );

						this.Cursor = Cursors.WaitCursor;
						Application.DoEvents();
						this.updateConfig();
						this.buildProjectList();
					}
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( "Problem: " + ex.GetType().Name + ": " + ex.Message );
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		private void HostAddEditForm_Load( object sender, EventArgs e )
		{

		}

		/// <summary>
		/// Sets direct children only, which matches the two-level trees built in this form.
		/// </summary>
		private void CheckChildrens( TreeNode node, bool CheckedStatus )
		{
			foreach ( TreeNode tn in node.Nodes )
			{
				if ( tn != null )
					tn.Checked = CheckedStatus;
			}
		}

		/// <summary>
		/// Only user clicks are handled. Programmatic changes, including those from CheckChildrens
		/// and the parent updates below, arrive with TreeViewAction.Unknown and are ignored, which
		/// stops recursion. Checking a parent sets all its children. Changing a child checks the
		/// parent when all siblings are checked and unchecks it when none are; a mix leaves the
		/// parent as it is. Example: with three children, unchecking the last checked one gives a
		/// count of 0, so the parent is unchecked.
		/// </summary>
		private void tvTaskTypes_AfterCheck( object sender, TreeViewEventArgs e )
		{
			if ( ( sender as TreeView ) != null )
			{
				this.tvTaskTypes.BeginUpdate();
				if ( e.Action != TreeViewAction.Unknown )
				{
					if ( e.Node.Nodes.Count > 0 )
					{
						this.CheckChildrens( e.Node, e.Node.Checked );
					}
					if ( e.Node.Parent != null )
					{
						int checkedcount = 0;
						foreach ( TreeNode node in e.Node.Parent.Nodes )
						{
							if ( node.Checked == true )
								checkedcount++;
						}
						if ( checkedcount == 0 )
						{
							e.Node.Parent.Checked = false;
						}
						if ( checkedcount == e.Node.Parent.Nodes.Count )  //all selected
						{
							e.Node.Parent.Checked = true;
						}
					}
				}
				this.tvTaskTypes.EndUpdate();
			}
		}

		private void tvTaskTypes_BeforeCheck( object sender, TreeViewCancelEventArgs e )
		{
			// Greyed nodes, such as the "No Registered Plugins" entry, cannot change their check
			// state.
			if( SystemColors.GrayText == e.Node.ForeColor )
				e.Cancel = true;
		}

		/// <summary>
		/// Publishing needs a host name. If the status object reports unsaved changes, the user
		/// must save first, and a CanSave or Save failure or any answer other than Yes ends the
		/// publish.
		/// </summary>
		private void btnPublishSettings_Click( object sender, EventArgs e )
		{
			// Validate
			if ( string.IsNullOrEmpty( this.tbCentralServer.Text ) ) {
				MessageBox.Show( "Please set the host name to publish the settings!" );
				return;
			}

			// Saving logic
			if ( _statusOfConfig.HasChanges && !_alreadySaved )
			{
				string errors = "";
				if ( !_statusOfConfig.CanSave( errors ) ) {
					MessageBox.Show( "The settings for the dialog have changed but cannot be saved due to an error : " + ( string.IsNullOrEmpty( errors ) ? "UNKNOWN" : errors ) + ". Please resolve and try again!" );
					return;
				}

				// Needs to save
				var result = MessageBox.Show( "Changes to the Task Service options require a save before a publish to the host.  Save now?", "Task Service Save Confirm?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning );
				if ( result == DialogResult.Yes )
				{
					if ( !_statusOfConfig.Save( errors ) ) {
						MessageBox.Show( "The settings for the dialog have changed but cannot be saved due to an error : " + ( string.IsNullOrEmpty( errors ) ? "UNKNOWN" : errors ) + ". Please resolve and try again!" );
						return;
					}
				}
				else
				{
					// Cancel publish process
					return;
				}
			}

			// Publish
			_alreadySaved = true;
			// Uses the server and SSL boxes directly, not _config. Empty publish JSON ends the
			// click without a message.
			var css = new CentralizedSettingsService( tbCentralServer.Text, cbSSL.Checked );
			string jsonString = _statusOfConfig.GetPublishToHostJSON();
			if ( string.IsNullOrEmpty( jsonString ) )
				return;

			try
			{
				var success = css.PublishSettings( jsonString );

				if ( success )
					MessageBox.Show( "Successfully published settings to : " + tbCentralServer.Text );
				else
					MessageBox.Show( "Failed to publish settings to : " + tbCentralServer.Text );
			}
			catch ( Exception ex )
			{
				MessageBox.Show( "Failed to publish settings to : " + tbCentralServer.Text + ". Details: " + ex.Message );
			}


		}

		/// <summary>
		/// Refresh button on the Projects tab; it mirrors btnRefresh_Click for the project tree.
		/// </summary>
		private void button1_Click( object sender, EventArgs e ) {
			try {
				this.Cursor = Cursors.WaitCursor;
				updateConfig();
				buildProjectList();
			} catch ( Exception ex ) {
				MessageBox.Show( "Problem: " + ex.GetType().Name + ": " + ex.Message );
			} finally {
				this.Cursor = Cursors.Default;
			}
		}
		/// <summary>
		/// Builds one "Projects" root with a child per project, sorted by name and tagged with its
		/// WebProject so btnOK_Click can read the Id. A child is checked when its id is in the
		/// original's PreferredProjects, and the running AND keeps the root checked only if every
		/// child is. Example: saved ids [a, b] with projects a, b and c give a and b checked, c
		/// unchecked, and the root unchecked.
		/// </summary>
		private void fillProjectTreeView()
		{
			HostController controller = new HostController( _config );
			var props = controller.GetProjects();

			String parentNodeName = "Projects";

			if ( props != null && props.Length > 0 ) {
				TreeNode parentNode = new TreeNode() {
					Name = parentNodeName,
					Text = string.Format( "{0} ({1})", parentNodeName, props.Length ),
					Tag = parentNodeName
				};
				parentNode.Checked = true;

				foreach ( WebProject p in props.OrderBy( p => p.Name ) ) {
					TreeNode node = new TreeNode() {
						Name = p.Name,
						Text = p.Name,
						Tag = p
					};
					parentNode.Nodes.Add( node );
					node.Checked = _original.PreferredProjects.Contains(p.Id);
					parentNode.Checked = node.Checked && parentNode.Checked;
				}

				this.tvProjects.Nodes.Add( parentNode );
				this.tvProjects.Sort();
				parentNode.Expand();
				
			} else {
				TreeNode parentNode = new TreeNode() {
					Name = parentNodeName,
					Text = string.Format( "{0} ({1})", parentNodeName, "No Projects found." ),
					Tag = parentNodeName,
				};
				parentNode.ForeColor = SystemColors.GrayText;

				this.tvProjects.Nodes.Add( parentNode );
			}
		}

		/// <summary>
		/// The project tree and its refresh button are usable only while filtering is enabled.
		/// </summary>
		private void radioButtonEnable_CheckedChanged( object sender, EventArgs e ) {
			if ( radioButtonEnable.Checked ) {
				tvProjects.Enabled = true;
				button1.Enabled = true;
			} else {
				tvProjects.Enabled = false;
				button1.Enabled = false;
			}
		}


		/// <summary>
		/// Both mode radios share this handler. It changes only Enabled, so controls hidden by the
		/// constructor stay hidden.
		/// </summary>
		private void onCloudRBChanged( object sender, EventArgs e ) {
			updateUIPerClarityCloud( this.rbClarityCloud.Checked, true, false );
		}

		/// <summary>
		/// _tenant is cleared before ConnectNew, so the label shows Unknown unless the call fills
		/// it through the ref argument. The new tenant reaches _config at the next updateConfig,
		/// for example in OK.
		/// </summary>
		private void btnConnectToCloud_Click( object sender, EventArgs e )
		{
			try
			{
				updateConfig();
				this.Cursor = Cursors.WaitCursor;
				_tenant = "";
				var success = _controller.ConnectNew( _config, true, ref _tenant );
				
				MessageBox.Show( "Connection Success: " + success );
				this.lblCloudStatus.Text = "Cloud Status: " + ( success ? "Good" : "Invalid" );

				this.lblTenantStatus.Text = ( string.IsNullOrEmpty( _tenant ) ) ? "Tenant: Unknown" : "Tenant: " + _tenant;
			}
			catch( UnauthorizedAccessException ex ){
				MessageBox.Show( ex.Message );
			}
			catch( ApplicationException ex ) {
				MessageBox.Show( ex.Message );
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Owns toolTip1 and is disposed in Dispose.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Creates the controls, wires the handlers used above and fixes the tab order (Host Info,
		/// Tasks, Projects) that onSelectedTabChange's indexes rely on. The Projects tree and its
		/// refresh button start disabled, with "Disable Project Filtering" checked.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( HostAddEditForm ) );
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.lblTenantStatus = new System.Windows.Forms.Label();
			this.tbCloudAPISecret = new System.Windows.Forms.TextBox();
			this.lblCloudAPISecret = new System.Windows.Forms.Label();
			this.lblCloudStatus = new System.Windows.Forms.Label();
			this.btnConnectToCloud = new System.Windows.Forms.Button();
			this.tbAPIKey = new System.Windows.Forms.TextBox();
			this.lblAPIKey = new System.Windows.Forms.Label();
			this.rbClarityCloud = new System.Windows.Forms.RadioButton();
			this.rbOnPrem = new System.Windows.Forms.RadioButton();
			this.lbMessagingStatus = new System.Windows.Forms.Label();
			this.groupGlobalSettings = new System.Windows.Forms.GroupBox();
			this.btnPublishSettings = new System.Windows.Forms.Button();
			this.cbUseGlobalSettings = new System.Windows.Forms.CheckBox();
			this.cbSSL = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.btnConnect = new System.Windows.Forms.Button();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.tbUser = new System.Windows.Forms.TextBox();
			this.tbCentralServer = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.lblUser = new System.Windows.Forms.Label();
			this.lblServer = new System.Windows.Forms.Label();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabHost = new System.Windows.Forms.TabPage();
			this.tabTasks = new System.Windows.Forms.TabPage();
			this.tvTaskTypes = new System.Windows.Forms.TreeView();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.tabProjects = new System.Windows.Forms.TabPage();
			this.radioButtonEnable = new System.Windows.Forms.RadioButton();
			this.radioButtonDisable = new System.Windows.Forms.RadioButton();
			this.label6 = new System.Windows.Forms.Label();
			this.tvProjects = new System.Windows.Forms.TreeView();
			this.button1 = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip( this.components );
			this.groupBox2.SuspendLayout();
			this.groupGlobalSettings.SuspendLayout();
			this.tabControl1.SuspendLayout();
			this.tabHost.SuspendLayout();
			this.tabTasks.SuspendLayout();
			this.tabProjects.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
			| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.groupBox2.Controls.Add( this.lblTenantStatus );
			this.groupBox2.Controls.Add( this.tbCloudAPISecret );
			this.groupBox2.Controls.Add( this.lblCloudAPISecret );
			this.groupBox2.Controls.Add( this.lblCloudStatus );
			this.groupBox2.Controls.Add( this.btnConnectToCloud );
			this.groupBox2.Controls.Add( this.tbAPIKey );
			this.groupBox2.Controls.Add( this.lblAPIKey );
			this.groupBox2.Controls.Add( this.rbClarityCloud );
			this.groupBox2.Controls.Add( this.rbOnPrem );
			this.groupBox2.Controls.Add( this.lbMessagingStatus );
			this.groupBox2.Controls.Add( this.groupGlobalSettings );
			this.groupBox2.Controls.Add( this.cbSSL );
			this.groupBox2.Controls.Add( this.label2 );
			this.groupBox2.Controls.Add( this.btnConnect );
			this.groupBox2.Controls.Add( this.tbPassword );
			this.groupBox2.Controls.Add( this.tbUser );
			this.groupBox2.Controls.Add( this.tbCentralServer );
			this.groupBox2.Controls.Add( this.lblPassword );
			this.groupBox2.Controls.Add( this.lblUser );
			this.groupBox2.Controls.Add( this.lblServer );
			this.groupBox2.Location = new System.Drawing.Point( 6, 24 );
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size( 414, 425 );
			this.groupBox2.TabIndex = 9;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Configuration";
			// 
			// lblTenantStatus
			// 
			this.lblTenantStatus.AutoSize = true;
			this.lblTenantStatus.Location = new System.Drawing.Point( 273, 303 );
			this.lblTenantStatus.Name = "lblTenantStatus";
			this.lblTenantStatus.Size = new System.Drawing.Size( 93, 13 );
			this.lblTenantStatus.TabIndex = 18;
			this.lblTenantStatus.Text = "Tenant: Unknown";
			// 
			// tbCloudAPISecret
			// 
			this.tbCloudAPISecret.Location = new System.Drawing.Point( 123, 271 );
			this.tbCloudAPISecret.Name = "tbCloudAPISecret";
			this.tbCloudAPISecret.PasswordChar = '*';
			this.tbCloudAPISecret.Size = new System.Drawing.Size( 192, 20 );
			this.tbCloudAPISecret.TabIndex = 17;
			// 
			// lblCloudAPISecret
			// 
			this.lblCloudAPISecret.AutoSize = true;
			this.lblCloudAPISecret.Location = new System.Drawing.Point( 27, 272 );
			this.lblCloudAPISecret.Name = "lblCloudAPISecret";
			this.lblCloudAPISecret.Size = new System.Drawing.Size( 91, 13 );
			this.lblCloudAPISecret.TabIndex = 16;
			this.lblCloudAPISecret.Text = "Cloud API Secret:";
			// 
			// lblCloudStatus
			// 
			this.lblCloudStatus.AutoSize = true;
			this.lblCloudStatus.Location = new System.Drawing.Point( 121, 303 );
			this.lblCloudStatus.Name = "lblCloudStatus";
			this.lblCloudStatus.Size = new System.Drawing.Size( 119, 13 );
			this.lblCloudStatus.TabIndex = 15;
			this.lblCloudStatus.Text = "Cloud Status: Unknown";
			// 
			// btnConnectToCloud
			// 
			this.btnConnectToCloud.Location = new System.Drawing.Point( 327, 238 );
			this.btnConnectToCloud.Name = "btnConnectToCloud";
			this.btnConnectToCloud.Size = new System.Drawing.Size( 75, 23 );
			this.btnConnectToCloud.TabIndex = 14;
			this.btnConnectToCloud.Text = "&Connect";
			this.btnConnectToCloud.UseVisualStyleBackColor = true;
			this.btnConnectToCloud.Click += new System.EventHandler( this.btnConnectToCloud_Click );
			// 
			// tbAPIKey
			// 
			this.tbAPIKey.Location = new System.Drawing.Point( 124, 241 );
			this.tbAPIKey.Name = "tbAPIKey";
			this.tbAPIKey.Size = new System.Drawing.Size( 192, 20 );
			this.tbAPIKey.TabIndex = 13;
			// 
			// lblAPIKey
			// 
			this.lblAPIKey.AutoSize = true;
			this.lblAPIKey.Location = new System.Drawing.Point( 28, 244 );
			this.lblAPIKey.Name = "lblAPIKey";
			this.lblAPIKey.Size = new System.Drawing.Size( 78, 13 );
			this.lblAPIKey.TabIndex = 12;
			this.lblAPIKey.Text = "Cloud API Key:";
			// 
			// rbClarityCloud
			// 
			this.rbClarityCloud.AutoSize = true;
			this.rbClarityCloud.Location = new System.Drawing.Point( 14, 219 );
			this.rbClarityCloud.Margin = new System.Windows.Forms.Padding( 2, 2, 2, 2 );
			this.rbClarityCloud.Name = "rbClarityCloud";
			this.rbClarityCloud.Size = new System.Drawing.Size( 133, 17 );
			this.rbClarityCloud.TabIndex = 11;
			this.rbClarityCloud.TabStop = true;
			this.rbClarityCloud.Text = "VelbeDor Clarity Cloud";
			this.rbClarityCloud.UseVisualStyleBackColor = true;
			this.rbClarityCloud.CheckedChanged += new System.EventHandler( this.onCloudRBChanged );
			// 
			// rbOnPrem
			// 
			this.rbOnPrem.AutoSize = true;
			this.rbOnPrem.Location = new System.Drawing.Point( 14, 24 );
			this.rbOnPrem.Margin = new System.Windows.Forms.Padding( 2, 2, 2, 2 );
			this.rbOnPrem.Name = "rbOnPrem";
			this.rbOnPrem.Size = new System.Drawing.Size( 192, 17 );
			this.rbOnPrem.TabIndex = 10;
			this.rbOnPrem.TabStop = true;
			this.rbOnPrem.Text = "Clarity On-Premise Host Connection";
			this.rbOnPrem.UseVisualStyleBackColor = true;
			this.rbOnPrem.CheckedChanged += new System.EventHandler( this.onCloudRBChanged );
			// 
			// lbMessagingStatus
			// 
			this.lbMessagingStatus.AutoSize = true;
			this.lbMessagingStatus.Location = new System.Drawing.Point( 121, 197 );
			this.lbMessagingStatus.Name = "lbMessagingStatus";
			this.lbMessagingStatus.Size = new System.Drawing.Size( 143, 13 );
			this.lbMessagingStatus.TabIndex = 9;
			this.lbMessagingStatus.Text = "Messaging Status: Unknown";
			// 
			// groupGlobalSettings
			// 
			this.groupGlobalSettings.Controls.Add( this.btnPublishSettings );
			this.groupGlobalSettings.Controls.Add( this.cbUseGlobalSettings );
			this.groupGlobalSettings.Location = new System.Drawing.Point( 24, 336 );
			this.groupGlobalSettings.Name = "groupGlobalSettings";
			this.groupGlobalSettings.Size = new System.Drawing.Size( 330, 84 );
			this.groupGlobalSettings.TabIndex = 8;
			this.groupGlobalSettings.TabStop = false;
			// 
			// btnPublishSettings
			// 
			this.btnPublishSettings.Location = new System.Drawing.Point( 53, 45 );
			this.btnPublishSettings.Name = "btnPublishSettings";
			this.btnPublishSettings.Size = new System.Drawing.Size( 148, 23 );
			this.btnPublishSettings.TabIndex = 1;
			this.btnPublishSettings.Text = "Publish These Settings";
			this.btnPublishSettings.UseVisualStyleBackColor = true;
			this.btnPublishSettings.Click += new System.EventHandler( this.btnPublishSettings_Click );
			// 
			// cbUseGlobalSettings
			// 
			this.cbUseGlobalSettings.AutoSize = true;
			this.cbUseGlobalSettings.Location = new System.Drawing.Point( 9, 24 );
			this.cbUseGlobalSettings.Name = "cbUseGlobalSettings";
			this.cbUseGlobalSettings.Size = new System.Drawing.Size( 232, 17 );
			this.cbUseGlobalSettings.TabIndex = 0;
			this.cbUseGlobalSettings.Text = "Use the Global Settings for this Task Server";
			this.cbUseGlobalSettings.UseVisualStyleBackColor = true;
			// 
			// cbSSL
			// 
			this.cbSSL.AutoSize = true;
			this.cbSSL.Location = new System.Drawing.Point( 124, 108 );
			this.cbSSL.Name = "cbSSL";
			this.cbSSL.Size = new System.Drawing.Size( 91, 17 );
			this.cbSSL.TabIndex = 4;
			this.cbSSL.Text = "Secure / SSL";
			this.toolTip1.SetToolTip( this.cbSSL, "Choose this option if your Clarity server requires an SSL connection (this is unusual)" );
			this.cbSSL.UseVisualStyleBackColor = true;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
			this.label2.Location = new System.Drawing.Point( 31, 49 );
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size( 286, 13 );
			this.label2.TabIndex = 7;
			this.label2.Text = "Clarity Web Login Credentials to retrieve tasks and settings.";
			// 
			// btnConnect
			// 
			this.btnConnect.Location = new System.Drawing.Point( 327, 78 );
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size( 75, 23 );
			this.btnConnect.TabIndex = 7;
			this.btnConnect.Text = "&Connect";
			this.btnConnect.UseVisualStyleBackColor = true;
			this.btnConnect.Click += new System.EventHandler( this.btnConnect_Click );
			// 
			// tbPassword
			// 
			this.tbPassword.Location = new System.Drawing.Point( 124, 170 );
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Size = new System.Drawing.Size( 192, 20 );
			this.tbPassword.TabIndex = 6;
			// 
			// tbUser
			// 
			this.tbUser.Location = new System.Drawing.Point( 124, 136 );
			this.tbUser.Name = "tbUser";
			this.tbUser.Size = new System.Drawing.Size( 192, 20 );
			this.tbUser.TabIndex = 5;
			// 
			// tbCentralServer
			// 
			this.tbCentralServer.Location = new System.Drawing.Point( 124, 81 );
			this.tbCentralServer.Name = "tbCentralServer";
			this.tbCentralServer.Size = new System.Drawing.Size( 192, 20 );
			this.tbCentralServer.TabIndex = 3;
			// 
			// lblPassword
			// 
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new System.Drawing.Point( 28, 173 );
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size( 56, 13 );
			this.lblPassword.TabIndex = 2;
			this.lblPassword.Text = "Password:";
			// 
			// lblUser
			// 
			this.lblUser.AutoSize = true;
			this.lblUser.Location = new System.Drawing.Point( 28, 139 );
			this.lblUser.Name = "lblUser";
			this.lblUser.Size = new System.Drawing.Size( 63, 13 );
			this.lblUser.TabIndex = 1;
			this.lblUser.Text = "User Name:";
			// 
			// lblServer
			// 
			this.lblServer.AutoSize = true;
			this.lblServer.Location = new System.Drawing.Point( 28, 84 );
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size( 77, 13 );
			this.lblServer.TabIndex = 0;
			this.lblServer.Text = "Central Server:";
			// 
			// tabControl1
			// 
			this.tabControl1.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
			| System.Windows.Forms.AnchorStyles.Left )
			| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.tabControl1.Controls.Add( this.tabHost );
			this.tabControl1.Controls.Add( this.tabTasks );
			this.tabControl1.Controls.Add( this.tabProjects );
			this.tabControl1.Location = new System.Drawing.Point( 15, 15 );
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size( 434, 513 );
			this.tabControl1.TabIndex = 10;
			this.tabControl1.SelectedIndexChanged += new System.EventHandler( this.onSelectedTabChange );
			// 
			// tabHost
			// 
			this.tabHost.Controls.Add( this.groupBox2 );
			this.tabHost.Location = new System.Drawing.Point( 4, 22 );
			this.tabHost.Name = "tabHost";
			this.tabHost.Padding = new System.Windows.Forms.Padding( 3, 3, 3, 3 );
			this.tabHost.Size = new System.Drawing.Size( 426, 487 );
			this.tabHost.TabIndex = 0;
			this.tabHost.Text = "Host Info";
			this.tabHost.UseVisualStyleBackColor = true;
			// 
			// tabTasks
			// 
			this.tabTasks.Controls.Add( this.tvTaskTypes );
			this.tabTasks.Controls.Add( this.btnRefresh );
			this.tabTasks.Controls.Add( this.label1 );
			this.tabTasks.Location = new System.Drawing.Point( 4, 22 );
			this.tabTasks.Name = "tabTasks";
			this.tabTasks.Padding = new System.Windows.Forms.Padding( 3, 3, 3, 3 );
			this.tabTasks.Size = new System.Drawing.Size( 426, 487 );
			this.tabTasks.TabIndex = 1;
			this.tabTasks.Text = "Tasks";
			this.tabTasks.UseVisualStyleBackColor = true;
			// 
			// tvTaskTypes
			// 
			this.tvTaskTypes.CheckBoxes = true;
			this.tvTaskTypes.Location = new System.Drawing.Point( 21, 79 );
			this.tvTaskTypes.Name = "tvTaskTypes";
			this.tvTaskTypes.Size = new System.Drawing.Size( 288, 280 );
			this.tvTaskTypes.TabIndex = 3;
			this.tvTaskTypes.BeforeCheck += new System.Windows.Forms.TreeViewCancelEventHandler( this.tvTaskTypes_BeforeCheck );
			this.tvTaskTypes.AfterCheck += new System.Windows.Forms.TreeViewEventHandler( this.tvTaskTypes_AfterCheck );
			// 
			// btnRefresh
			// 
			this.btnRefresh.Location = new System.Drawing.Point( 328, 79 );
			this.btnRefresh.Name = "btnRefresh";
			this.btnRefresh.Size = new System.Drawing.Size( 75, 23 );
			this.btnRefresh.TabIndex = 2;
			this.btnRefresh.Text = "Refresh";
			this.toolTip1.SetToolTip( this.btnRefresh, "Read the registered tasks from the server." );
			this.btnRefresh.UseVisualStyleBackColor = true;
			this.btnRefresh.Click += new System.EventHandler( this.btnRefresh_Click );
			// 
			// label1
			// 
			this.label1.AutoEllipsis = true;
			this.label1.Location = new System.Drawing.Point( 18, 19 );
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size( 404, 57 );
			this.label1.TabIndex = 0;
			this.label1.Text = resources.GetString( "label1.Text" );
			// 
			// tabProjects
			// 
			this.tabProjects.Controls.Add( this.radioButtonEnable );
			this.tabProjects.Controls.Add( this.radioButtonDisable );
			this.tabProjects.Controls.Add( this.label6 );
			this.tabProjects.Controls.Add( this.tvProjects );
			this.tabProjects.Controls.Add( this.button1 );
			this.tabProjects.Location = new System.Drawing.Point( 4, 22 );
			this.tabProjects.Margin = new System.Windows.Forms.Padding( 2, 2, 2, 2 );
			this.tabProjects.Name = "tabProjects";
			this.tabProjects.Padding = new System.Windows.Forms.Padding( 2, 2, 2, 2 );
			this.tabProjects.Size = new System.Drawing.Size( 424, 469 );
			this.tabProjects.TabIndex = 2;
			this.tabProjects.Text = "Projects";
			this.tabProjects.UseVisualStyleBackColor = true;
			// 
			// radioButtonEnable
			// 
			this.radioButtonEnable.AutoSize = true;
			this.radioButtonEnable.Location = new System.Drawing.Point( 22, 42 );
			this.radioButtonEnable.Margin = new System.Windows.Forms.Padding( 2, 2, 2, 2 );
			this.radioButtonEnable.Name = "radioButtonEnable";
			this.radioButtonEnable.Size = new System.Drawing.Size( 133, 17 );
			this.radioButtonEnable.TabIndex = 8;
			this.radioButtonEnable.Text = "Enable Project Filtering";
			this.radioButtonEnable.UseVisualStyleBackColor = true;
			this.radioButtonEnable.CheckedChanged += new System.EventHandler( this.radioButtonEnable_CheckedChanged );
			// 
			// radioButtonDisable
			// 
			this.radioButtonDisable.AutoSize = true;
			this.radioButtonDisable.Checked = true;
			this.radioButtonDisable.Location = new System.Drawing.Point( 22, 20 );
			this.radioButtonDisable.Margin = new System.Windows.Forms.Padding( 2, 2, 2, 2 );
			this.radioButtonDisable.Name = "radioButtonDisable";
			this.radioButtonDisable.Size = new System.Drawing.Size( 135, 17 );
			this.radioButtonDisable.TabIndex = 7;
			this.radioButtonDisable.TabStop = true;
			this.radioButtonDisable.Text = "Disable Project Filtering";
			this.radioButtonDisable.UseVisualStyleBackColor = true;
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point( 20, 2 );
			this.label6.Margin = new System.Windows.Forms.Padding( 2, 0, 2, 0 );
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size( 390, 13 );
			this.label6.TabIndex = 6;
			this.label6.Text = "Configure that this server can only take tasks from the following selected projects.";
			// 
			// tvProjects
			// 
			this.tvProjects.CheckBoxes = true;
			this.tvProjects.Enabled = false;
			this.tvProjects.Location = new System.Drawing.Point( 22, 65 );
			this.tvProjects.Name = "tvProjects";
			this.tvProjects.Size = new System.Drawing.Size( 288, 266 );
			this.tvProjects.TabIndex = 5;
			// 
			// button1
			// 
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point( 328, 65 );
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size( 75, 23 );
			this.button1.TabIndex = 4;
			this.button1.Text = "Refresh";
			this.toolTip1.SetToolTip( this.button1, "Read the registered tasks from the server." );
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler( this.button1_Click );
			// 
			// btnOK
			// 
			this.btnOK.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right ) ) );
			this.btnOK.Location = new System.Drawing.Point( 302, 550 );
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size( 75, 23 );
			this.btnOK.TabIndex = 11;
			this.btnOK.Text = "&OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler( this.btnOK_Click );
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right ) ) );
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point( 383, 550 );
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size( 75, 23 );
			this.btnCancel.TabIndex = 12;
			this.btnCancel.Text = "&CANCEL";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// HostAddEditForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size( 464, 580 );
			this.ControlBox = false;
			this.Controls.Add( this.btnCancel );
			this.Controls.Add( this.btnOK );
			this.Controls.Add( this.tabControl1 );
			this.Name = "HostAddEditForm";
			this.Padding = new System.Windows.Forms.Padding( 3, 3, 3, 3 );
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add/Edit Host Server";
			this.Load += new System.EventHandler( this.HostAddEditForm_Load );
			this.groupBox2.ResumeLayout( false );
			this.groupBox2.PerformLayout();
			this.groupGlobalSettings.ResumeLayout( false );
			this.groupGlobalSettings.PerformLayout();
			this.tabControl1.ResumeLayout( false );
			this.tabHost.ResumeLayout( false );
			this.tabTasks.ResumeLayout( false );
			this.tabProjects.ResumeLayout( false );
			this.tabProjects.PerformLayout();
			this.ResumeLayout( false );
		}

		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Button btnConnect;
		/// <summary>
		/// tbUser and tbPassword feed HostConfig.UserName and Password only in on-premise mode;
		/// tbAPIKey and tbCloudAPISecret feed the same fields in cloud mode.
		/// </summary>
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.TextBox tbUser;
		private System.Windows.Forms.TextBox tbCentralServer;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.Label lblUser;
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabHost;
		private System.Windows.Forms.TabPage tabTasks;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.CheckBox cbSSL;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TreeView tvTaskTypes;
		private System.Windows.Forms.GroupBox groupGlobalSettings;
		private System.Windows.Forms.Button btnPublishSettings;
		private System.Windows.Forms.CheckBox cbUseGlobalSettings;
		private System.Windows.Forms.TabPage tabProjects;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TreeView tvProjects;
		/// <summary>
		/// Refresh button on the Projects tab, handled by button1_Click.
		/// </summary>
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.RadioButton radioButtonEnable;
		private System.Windows.Forms.RadioButton radioButtonDisable;
		/// <summary>
		/// Set only in the constructor from the ping status passed in.
		/// </summary>
		private System.Windows.Forms.Label lbMessagingStatus;
		private System.Windows.Forms.RadioButton rbClarityCloud;
		private System.Windows.Forms.RadioButton rbOnPrem;
		private System.Windows.Forms.Button btnConnectToCloud;
		private System.Windows.Forms.TextBox tbAPIKey;
		private System.Windows.Forms.Label lblAPIKey;
		private System.Windows.Forms.Label lblCloudStatus;
		private System.Windows.Forms.TextBox tbCloudAPISecret;
		private System.Windows.Forms.Label lblCloudAPISecret;
		private System.Windows.Forms.Label lblTenantStatus;
	}
}
