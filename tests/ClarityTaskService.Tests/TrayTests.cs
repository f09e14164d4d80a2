using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Clarity.DistributedTasks;
using Clarity.Tests.Shared;
using ClarityClient.UI;
using ClarityTaskService.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClarityTaskService.Tests
{
    // Below Program.Main's licence check: the forms and the controller are created directly.
    [Collection("Display")]
    public class TrayTests
    {
        [Fact]
        public void ConfigurationSavedByOkIsReadBackByTheController()
        {
            using (new ProgramDataScope())
            {
                var revitTemp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TrayTest" + Guid.NewGuid().ToString("N"))).FullName;
                try
                {
                    // `showConfigurationForm` has already pumped pending messages, so the form's
                    // controls are filled in before the test overwrites them.
                    var form = showConfigurationForm();
                    field<TextBox>(form, "tbRevitFiles").Text = revitTemp;
                    field<TextBox>(form, "tbPollingInterval").Text = "7";
                    // Any message box or dialog that `btnOK_Click` opens is answered OK by the
                    // timer; without it the click would never return.
                    using (answerModalForms(f => f.DialogResult = DialogResult.OK))
                    {
                        click(form, "btnOK_Click");
                    }
                    // The form's controller stays reachable through its private field after
                    // `Close`, so the saved configuration can still be read.
                    form.Close();

                    // no modeller product here: every release is saved as "(None)", which this session launches none of
                    var saved = field<Controller>(form, "_controller").GetConfiguration();
                    Assert.Equal("", saved.WhichRevit["2022"]);
                    Assert.False(saved.IsRevitVersionConfigured("2022"));
                    Assert.Equal(0, saved.GetHighestRevitConfigured());

                    // A new `Controller`, not the form's, so the values checked here are the ones
                    // `btnOK_Click` persisted, not the form's in-memory configuration.
                    var read = new Controller(null).GetConfiguration();
                    Assert.Equal(7, read.PollingInterval);
                    Assert.Equal(revitTemp, read.TempFileLocation);
                }
                finally
                {
                    // Removed in `finally`, so a failed assertion does not leave the folder
                    // behind.
                    Directory.Delete(revitTemp, true);
                }
            }
        }

        [Fact]
        public void HostIsAddedEditedAndDeletedThroughTheHostDialog()
        {
            using (new ProgramDataScope())
            {
                var form = showConfigurationForm();
                var controller = field<Controller>(form, "_controller");
                // The lambda captures `user` itself, not its value, so reassigning it later makes
                // the edit dialog enter a different user name.
                var user = "tasks";
                // Host dialogs are filled in and confirmed by their own OK handler; any other
                // modal window is taken to be the delete confirmation.
                Action<Form> answer = f =>
                {
                    if (f is HostAddEditForm host)
                    {
                        field<TextBox>(host, "tbCentralServer").Text = "localhost:1";
                        field<TextBox>(host, "tbUser").Text = user;
                        field<TextBox>(host, "tbPassword").Text = "secret";
                        click(host, "btnOK_Click");
                    }
                    else
                    {
                        f.DialogResult = DialogResult.Yes; // the confirmation of the deletion
                    }
                };
                using (answerModalForms(answer))
                {
                    // This handler opens the host dialog in add mode; the answer above fills it
                    // in.
                    click(form, "button1_Click");
                    var added = Assert.Single(field<TaskConfiguration>(form, "_config").HostConfigs);
                    Assert.Equal("localhost:1", added.HostName);
                    Assert.Equal("tasks", added.UserName);
                    // The controller creates the new host's host controller as soon as the dialog
                    // closes, with nothing saved yet.
                    Assert.NotNull(controller.GetHostController("localhost:1"));

                    user = "builder";
                    // Edit and delete both act on the selected list item, so item 0 is selected
                    // again before each of them.
                    field<ListView>(form, "lvHosts").Items[0].Selected = true;
                    click(form, "btnEdit_Click");
                    Assert.Equal("builder", Assert.Single(field<TaskConfiguration>(form, "_config").HostConfigs).UserName);

                    field<ListView>(form, "lvHosts").Items[0].Selected = true;
                    click(form, "btnHostDelete_Click");
                    Assert.Empty(field<TaskConfiguration>(form, "_config").HostConfigs);
                    Assert.Null(controller.GetHostController("localhost:1"));
                }
                form.Close();
            }
        }

        // The host dialog's Connect button tries an on-premise host: the central server (its stand-in) answers the sign-in,
        // and the dialog says so.
        [Fact]
        public void TheHostDialogSaysTheOnPremiseHostAnswers()
        {
            var server = OnPremServers.Central.Host; // (its host entry is put aside with the configuration, below)
            using (new ProgramDataScope())
            {
                // The dialog is built directly, with a fresh controller and an empty `HostConfig`,
                // instead of being opened from the configuration form.
                var host = new HostAddEditForm(new Controller(null), new HostConfig(), new ConfigFormStatusUpdate(false, null, null, new TaskConfiguration()), false);
                host.Show();
                field<TextBox>(host, "tbCentralServer").Text = server;
                field<TextBox>(host, "tbUser").Text = "tasks";
                field<TextBox>(host, "tbPassword").Text = "secret";
                string said = null;
                // The message box's text is read from its private field before it is answered;
                // `said` stays null if no box opened.
                using (answerModalForms(m => { said = field<string>(m, "msgbox_text"); m.DialogResult = DialogResult.OK; })) // Mono's message box's text
                {
                    click(host, "btnConnect_Click");
                }
                host.Close();

                Assert.Equal("Connection Success: True", said);
            }
        }

        // The Tasks tab lists the plug-ins that the task servers registered on the on-premise host, asked on the UI thread at
        // each refresh; neither its calls nor a run of calls one after another leave their replies to the thread's
        // synchronization context, which runs nothing while the thread waits for them (under Mono, the SOAP clients without
        // their base's behaviour leave one in a few hundred there: it ended only at the binding's send timeout).
        [Fact]
        public void TheHostDialogsTasksTabListsThePluginsRegisteredOnTheOnPremiseHost()
        {
            var config = new HostConfig { HostName = OnPremServers.Central.Host, UserName = "tasks", Password = "secret" };
            using (new ProgramDataScope())
            {
                // Registers two plug-ins under the task server name that the Tasks tab reads, so
                // the tab has a node to show: "Revit (2)" below.
                TaskManager.GetTaskManager(config, "ClarityRevitTaskServer").Register(new Clarity.DistributedTasks.Proxies.TaskServerRegistrationSpecifications(), new TaskConfiguration(),
                    new List<Plugin> { new Plugin { Type = "DWG" }, new Plugin { Type = "ModelMetrics" } });
                var host = new HostAddEditForm(new Controller(null), config, new ConfigFormStatusUpdate(false, null, null, new TaskConfiguration()), false);
                host.Show();
                // The UI thread's context is saved so it can be restored; `PostsCounted` replaces
                // it for the length of the calls.
                var ui = System.Threading.SynchronizationContext.Current;
                var waiting = new PostsCounted();
                System.Threading.SynchronizationContext.SetSynchronizationContext(waiting);
                try
                {
                    using (answerModalForms(f => f.DialogResult = DialogResult.OK))
                    {
                        // Ten refreshes through the dialog, then 300 direct lookups on the same
                        // task manager, give a rare post to the context many chances to appear.
                        for (var refresh = 0; refresh < 10; refresh++)
                            click(host, "btnRefresh_Click");
                    }
                    var registered = TaskManager.GetTaskManager(config, "ClarityRevitTaskServer");
                    for (var call = 0; call < 300; call++)
                    {
                        registered.LookupRegistration();
                    }
                }
                finally
                {
                    // Restored in `finally`, so later tests on this thread do not run with the
                    // counting context.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(ui);
                }
                // The tree view is taken before `Close`; its nodes are still readable afterwards.
                var tasks = field<TreeView>(host, "tvTaskTypes");
                host.Close();

                Assert.Equal("Revit (2)", tasks.Nodes["Revit"].Text);
                // Zero means no call handed its reply to the thread's synchronization context.
                Assert.Equal(0, waiting.Posts);
            }
        }

        // The Projects tab lists the on-premise host's projects, the one that the host entry prefers checked.
        [Fact]
        public void TheHostDialogsProjectsTabListsTheOnPremiseHostsProjects()
        {
            // `tower` is the preferred project, so it is the only node that is expected to be
            // checked.
            var config = new HostConfig { HostName = OnPremServers.Central.Host, UserName = "tasks", Password = "secret", PreferredProjects = { "tower" } };
            foreach (var project in new[] { "tower", "annex" })
                Directory.CreateDirectory(Path.Combine(OnPremServers.Central.DataFolder, "projects", project));
            using (new ProgramDataScope())
            {
                var host = new HostAddEditForm(new Controller(null), config, new ConfigFormStatusUpdate(false, null, null, new TaskConfiguration()), false);
                host.Show();
                using (answerModalForms(f => f.DialogResult = DialogResult.OK))
                {
                    // Selecting the third tab makes the dialog load the projects; any window this
                    // opens is answered OK.
                    field<TabControl>(host, "tabControl1").SelectedIndex = 2;
                }
                var projects = field<TreeView>(host, "tvProjects").Nodes["Projects"];
                host.Close();

                // Alphabetical order is expected, not the order in which the folders were created.
                Assert.Equal(new[] { "annex", "tower" }, projects.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { false, true }, projects.Nodes.Cast<TreeNode>().Select(n => n.Checked));
            }
        }

        /// <summary>
        /// Counts posts but still passes them on. The base `Post` queues the callback to the thread
        /// pool, so the posted work still runs and nothing waits on it.
        /// </summary>
        private sealed class PostsCounted : System.Threading.SynchronizationContext
        {
            public int Posts;

            public override void Post(System.Threading.SendOrPostCallback d, object state)
            {
                // `Interlocked` because `Post` can be called from threads other than the test's.
                System.Threading.Interlocked.Increment(ref Posts);
                base.Post(d, state);
            }
        }

        // Deleting a host that takes the central server's settings reads the file's settings again: the hosts stay those held.
        [Fact]
        public void DeletingAHostWithGlobalSettingsLeavesTheOtherHostOnce()
        {
            using (var programData = new ProgramDataScope())
            {
                // Written before the form opens, so the form loads these two hosts from the file.
                new TaskConfiguration
                {
                    // Only the first host takes the centralized settings; deleting it makes the
                    // form re-read the file's settings.
                    HostConfigs = { new HostConfig { HostName = "localhost:1", UseCentralizedSettings = true }, new HostConfig { HostName = "ClarityCloud", IsClarityCloud = true } },
                    TempFileLocation = programData.Folder,
                    ArtifactFileLocation = Path.GetTempPath(),
                }.Serialize(programData.ConfigFile);
                var form = showConfigurationForm();
                using (answerModalForms(f => f.DialogResult = DialogResult.Yes))
                {
                    // Item 0 is taken to be the first host in the file, the one with centralized
                    // settings.
                    field<ListView>(form, "lvHosts").Items[0].Selected = true;
                    click(form, "btnHostDelete_Click");
                    // OK saves the configuration back to the file that the assertion reads.
                    click(form, "btnOK_Click");
                }
                form.Close();

                // Exactly one host remains, with no duplicate of the cloud host from re-reading
                // the settings.
                Assert.Equal("ClarityCloud", Assert.Single(TaskConfiguration.Deserialize(programData.ConfigFile).HostConfigs).HostName);
            }
        }

        // A cloud host added in the host dialog gets its host controller at once, before the configuration is saved.
        [Fact]
        public void CloudHostAddedInTheHostDialogIsWorkedOnBeforeItIsSaved()
        {
            using (new ProgramDataScope())
            {
                var form = showConfigurationForm();
                Action<Form> answer = f =>
                {
                    if (f is HostAddEditForm host)
                    {
                        // The cloud option switches the dialog to API key and secret; no server
                        // name or user is filled in.
                        field<RadioButton>(host, "rbClarityCloud").Checked = true;
                        field<TextBox>(host, "tbAPIKey").Text = "office-key";
                        field<TextBox>(host, "tbCloudAPISecret").Text = "office-secret";
                        click(host, "btnOK_Click");
                    }
                    else
                    {
                        f.DialogResult = DialogResult.OK;
                    }
                };
                using (answerModalForms(answer))
                {
                    click(form, "button1_Click");
                }
                form.Close();

                // The form was closed without OK, so this host controller exists only in the
                // controller's memory.
                var hostController = field<Controller>(form, "_controller").GetHostController("ClarityCloud");
                Assert.True(hostController?.Config.IsClarityCloud);
                Assert.NotNull(hostController.GetTaskManager());
            }
        }

        [Fact]
        public void DiagnosticsArchiveHoldsTheReportAndTheTrayLogs()
        {
            using (var programData = new ProgramDataScope())
            {
                // A unique name in the temp folder, so parallel or repeated runs do not share an
                // archive.
                var zip = Path.Combine(Path.GetTempPath(), "TrayDiagnostics" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    // the tray's log as this test's controller writes it, not as an earlier run left it
                    var trayLog = Path.Combine(programData.Folder, "Logs", "ClarityTaskService.log");
                    // Deleting the old log means the entry checked below can only hold what this
                    // test's controller wrote.
                    if (File.Exists(trayLog))
                        File.Delete(trayLog);
                    // Constructing the controller writes the tray log's startup line;
                    // `SaveArchive` then zips the report and the logs.
                    new DiagnosticsForm(new Controller(null)).SaveArchive(zip);

                    using (var archive = ZipFile.OpenRead(zip))
                    {
                        // Opens an archive entry by name and reads it whole; a missing entry makes
                        // `GetEntry` return null and the read fail.
                        string read(string name) => new StreamReader(archive.GetEntry(name).Open()).ReadToEnd();
                        var report = read(DiagnosticsForm.DetailsEntry);
                        // `ProgramDataScope` removed any configuration file first, so these values
                        // come from a controller that started without one.
                        Assert.Contains("PollingInterval: 1", report);
                        Assert.Contains("This HostName: " + Environment.MachineName, report);
                        Assert.Contains("Starting Up...ClarityTaskService", read("ClarityTaskService.log")); // the tray's own log
                    }
                }
                finally
                {
                    File.Delete(zip);
                }
            }
        }

        // The diagnostics' Send button: the report, with the tray's logs zipped, lands in the error report service's stand-in.
        [Fact]
        public void DiagnosticsSentLandInTheErrorReportService()
        {
            using (new ProgramDataScope())
            {
                // The form is never shown; its Send handler is invoked directly.
                var form = new DiagnosticsForm(new Controller(null));
                field<TextBox>(form, "tbDescription").Text = "the tray stopped";
                using (answerModalForms(f => f.DialogResult = DialogResult.OK))
                {
                    click(form, "btnSend_Click");
                }

                var report = Assert.Single(Directory.GetFiles(CloudStores.Folder("cer"), "report.json", SearchOption.AllDirectories));
                Assert.Equal("the tray stopped", (string)JObject.Parse(File.ReadAllText(report))["ProblemDescription"]);
                // The zipped logs are stored in the same folder as the report.
                using (var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(report), "*.zip"))))
                {
                    Assert.NotNull(zip.GetEntry("ClarityTaskService.log"));
                }
            }
        }

        // The periodic cleanup with only the modeller's CEF cache chosen empties that cache (of a configured release).
        [Fact]
        public void PeriodicCleanupWithOnlyTheCefCacheChosenEmptiesIt()
        {
            var localData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TrayTest" + Guid.NewGuid().ToString("N"))).FullName;
            // Saved so it can be restored; changing it moves Mono's local application data into
            // the temp folder.
            var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME"); // Mono's local application data
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", localData);
            using (new ProgramDataScope())
            {
                try
                {
                    // This path is resolved after `XDG_DATA_HOME` changed, so the cache file lands
                    // inside `localData`.
                    var cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "Revit", "Autodesk Revit 2026", "CefCache", "cache.bin");
                    Directory.CreateDirectory(Path.GetDirectoryName(cached));
                    File.WriteAllText(cached, "cached");
                    var controller = new Controller(null);
                    var config = controller.GetConfiguration();
                    config.PeriodicCleanupCEFCache = true;
                    // A configured 2026 release puts that release's CEF cache folder in the
                    // cleanup's scope.
                    config.WhichRevit["2026"] = "Autodesk Revit 2026";

                    // The private `cleanupFiles` is called by reflection with `true`, instead of
                    // waiting for the periodic run.
                    typeof(Controller).GetMethod("cleanupFiles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, new object[] { true });

                    Assert.False(File.Exists(cached));
                }
                finally
                {
                    // Restored in `finally`, so later tests see the original local application
                    // data.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdgDataHome);
                    Directory.Delete(localData, true);
                }
            }
        }

        // An upgrade handed to the updater service reports a failure when the service can't take it (here: there is none).
        [Fact]
        public void UpgradeThroughAMissingUpdaterServiceFails()
        {
            // `throwOnError` set to true, so a missing type fails here with an exception instead
            // of returning null.
            var launchUpgrade = Type.GetType("ClarityTaskService.LaunchUpgrade, Clarity.TaskServerWinService", true); // the tray's, compiled in the service
            var updater = Path.Combine(Path.GetDirectoryName(launchUpgrade.Assembly.Location), "VelbeDor.Updater.exe");
            // An empty file, so the updater is found next to the assembly while no updater service
            // is there to take the upgrade.
            File.WriteAllText(updater, "");
            try
            {
                // The constructor's `true` argument selects the service path.
                var upgrade = Activator.CreateInstance(launchUpgrade, new object[] { true }); // as a service
                Assert.False((bool)launchUpgrade.GetMethod("Upgrade", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(upgrade, null));
            }
            finally
            {
                // Removed in `finally`, so no empty updater is left beside the assembly.
                File.Delete(updater);
            }
        }

        private static ConfigurationForm showConfigurationForm()
        {
            // `Show` is not modal, so the test keeps control; `DoEvents` runs the pending load
            // messages before the form is returned.
            var form = new ConfigurationForm(true);
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T field<T>(object owner, string name)
        {
            // Only fields declared on the runtime type are found; a wrong or inherited private
            // name makes `GetField` return null and the call throw.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void click(object owner, string handler)
        {
            // Runs the handler synchronously on the test thread, with the owner as sender and
            // empty event args, just as a button click would.
            owner.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { owner, EventArgs.Empty });
        }

        // Answers the modal windows (dialogs, message boxes) that open while the code runs.
        private static IDisposable answerModalForms(Action<Form> answer)
        {
            // A Windows Forms timer ticks on the thread's message loop, so its ticks run inside
            // the modal loop of any dialog opened meanwhile, every 200 ms.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // A snapshot is taken because answering a form closes it and changes `OpenForms`;
                // a form still open at the next tick is answered again.
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    answer(f);
                }
            };
            timer.Start();
            // The timer is returned as the `IDisposable`, so leaving the `using` block stops the
            // answering.
            return timer;
        }
    }
}
