/*
 * Entry point of the tray app. It sets the error-report identity, reads the saved configuration to
 * choose the scope of a named mutex, and uses that mutex so only one instance runs. It then checks
 * the licence and runs ConfigurationForm until it closes, in configure mode when a -config
 * argument is given.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Sytatra.Services;
using Clarity.DistributedTasks;

namespace ClarityTaskService
{
  static class Program
  {
    private static Mutex mutex;

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      Clarity.DistributedTasks.TaskConfigHelpers.AppSettings.ReadAsConfigured();
      CustomerErrorReport.ApplicationName = "Clarity Task Server: Tray";
      CustomerErrorReport.ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      // When true, the Global mutex below applies across all sessions on the machine; a
      // configuration with AllowMultipleHostAppSessions set makes it false, and the session-local
      // mutex limits only one instance per session.
      bool allowsMultipleInstances = true;
      try
      {
        var f = Controller.GetFilename(Assembly.GetExecutingAssembly().GetName().Version.Major.ToString());
        // A missing file or any error while reading it leaves the flag true, so the machine-wide
        // mutex is used.
        if (File.Exists(f))
        {
          var config = TaskConfiguration.Deserialize(f, null);
          if (config.AllowMultipleHostAppSessions) allowsMultipleInstances = false;
        }
      }
      catch { }

      //http://blogs.msdn.com/b/dotnetinterop/archive/2008/04/21/single-instance-c-winform-app.aspx

      bool createdNew = true;
      bool isSingleInstance = false;
      //This is the local identifier, get creative.
      MutexAccessRule allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
      MutexSecurity securitySettings = new MutexSecurity();
      securitySettings.AddAccessRule(allowEveryoneRule);

      // createdNew is set only by the Global branch and is not read afterwards.
      if (allowsMultipleInstances)
        mutex = new Mutex(true, @"Global\{0D5F5E73-8B16-4B3F-A2AC-5A9B0D73521C}", out createdNew, securitySettings);
      else
        mutex = new Mutex(true, "{0D5F5E73-8B16-4B3F-A2AC-5A9B0D73521C}");

      try
      {
        try
        {
          // A zero timeout returns at once: true when this thread owns the mutex and false when
          // another process holds it.
          isSingleInstance = mutex.WaitOne(TimeSpan.Zero, true);
        }
        catch (System.Threading.AbandonedMutexException)
        {
          // An abandoned mutex means its last owner exited without releasing it; ownership passes
          // to this thread, so this process counts as the only instance.
          isSingleInstance = true;
        }

        if (isSingleInstance)
        {
          // Returning here still runs the finally block, so the mutex is released.
          if (!checkLicense())
          {
            //licensing will popup an error message
            return;
          }

          var isConfigure = false;
          if (args != null && args.Length > 0)
          {
            for (int i = 0; i < args.Length; i++)
            {
              // Case-insensitive match anywhere in the arguments, so "-config" and "-Config" both
              // work.
              if (args[i].ToUpperInvariant() == "-CONFIG") isConfigure = true;
            }
          }

          Application.Run(new ConfigurationForm(isConfigure));
        }
        else
        {
          MessageBox.Show("Only one instance of the Clarity Task Service App can run at one time...", "There can be only one...",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
      catch (Exception e)
      {
        MessageBox.Show("Error: " + e.GetType().Name + ": " + e.Message, "Unexpected Error with Task Service");
      }
      finally
      {
        // Released only when acquired, because ReleaseMutex throws on a thread that does not own
        // the mutex.
        if (isSingleInstance) mutex.ReleaseMutex();
      }
    }

    private static bool checkLicense()
    {
      return DalviVia.LicenseHelper.CheckLicense();
    }
  }
}
