/*
 * Manages one Windows service identified by name. It starts, stops and restarts the service and
 * reads its status and start type through ServiceController. It changes the start mode through
 * native service control manager calls. No handle is kept between calls: each method finds or
 * opens the service again, and only the name and the restart timeout are stored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ClarityTaskService
{
    class WindowsServiceManager
    {
        /// <summary>
        /// Matched to ServiceName by exact, case-sensitive string equality in every lookup.
        /// </summary>
        private string _windowsTaskServiceName;
        /// <summary>
        /// When passed to ChangeServiceConfig, this value leaves the service type and the error
        /// control setting unchanged.
        /// </summary>
        const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        /// <summary>
        /// Query and change-config rights are the access changeStartMode requests when it opens the
        /// service handle.
        /// </summary>
        const uint SERVICE_QUERY_CONFIG = 0x00000001;
        const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        /// <summary>
        /// Change the config so the service is run as something other than the default
        /// </summary>
        /// <param name="hService"></param>
        /// <returns></returns>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ChangeServiceConfig(
            IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            IntPtr lpdwTagId,
            [In] char[] lpDependencies,
            string lpServiceStartName,
            string lpPassword,
            string lpDisplayName);

        /// <summary>
        /// This call returns IntPtr.Zero on failure and records the last Win32 error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// Null machine and database names select the local machine's active services database.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(
            string machineName,
            string databaseName,
            uint dwAccess);

        [DllImport("advapi32.dll")]
        public static extern int CloseServiceHandle(IntPtr hSCObject);


        /// <summary>
        /// Each of the two waits in Restart can use this full timeout, so a Restart can take up to
        /// about four minutes. A timeout makes WaitForStatus throw, and Restart then returns false.
        /// </summary>
        System.TimeSpan _waitForRestart = System.TimeSpan.FromMinutes(2);

        public WindowsServiceManager(string windowsTaskServiceName)
        {
            _windowsTaskServiceName = windowsTaskServiceName;
        }

        /// <summary>
        /// Start the Task Service Server if not started
        /// </summary>
        /// <returns>true if it starts successfully.</returns>
        internal bool Start()
        {
            ServiceController service = ServiceController.GetServices(Environment.MachineName).FirstOrDefault(s =>s.ServiceName == _windowsTaskServiceName);

            // Unlike the other methods, Start throws when the service is not found instead of
            // returning a failure value.
            if (service == null)
                throw new System.ApplicationException("No updater service found on the machine!");

            // If the service isn't running, Start is requested once and the loop ends. If it is
            // running, the count goes from 1 to 5, so the loop sleeps four times for 500 ms before
            // it ends.
            int startAttemptCount = 1;
            bool serviceStarted = false;
            do
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    // ServiceController.Start only sends the request and does not wait for the
                    // Running state.
                    service.Start();
                    serviceStarted = true;
                }
                else
                {
                    startAttemptCount++;
                    System.Threading.Thread.Sleep(500);
                }
            } while (startAttemptCount < 5 && !serviceStarted);

            // Every path that doesn't throw returns true, including a service that was already
            // running.
            return true;
        }

        /// <summary>
        /// Set the start type the startup to automatic
        /// </summary>
        /// <returns></returns>
        internal bool SetStartTypeAutomatic()
        {
            // Any exception, including a native failure from changeStartMode, becomes false.
            try
            {
                ServiceController service = ServiceController.GetServices(Environment.MachineName).FirstOrDefault(s => s.ServiceName == _windowsTaskServiceName);

                if (service == null)
                    return false;

                changeStartMode(service, ServiceStartMode.Automatic);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The result is the numeric ServiceStartMode value (for example Automatic = 2, Manual =
        /// 3). It is -1 when the service isn't found or its start type can't be read.
        /// </summary>
        internal int GetStartType()
        {
            ServiceController service = findService();

            if (service == null)
                return -1;

            try
            {
                return startTypeOf(service);
            }
            catch
            {
                return -1;
            }
        }

        internal int GetStatus()
        {
            ServiceController service = findService();

            if (service == null)
                return -1;

            try
            {
                // Refresh replaces the controller's cached state so that Status reflects the
                // service now; for example, Stopped gives 1 and Running gives 4.
                service.Refresh();
                return (int) service.Status;
            }
            catch
            {
                return  -1;
            }
        }

        // The service, or null when it is not installed or no service manager answers (Mono has none).
        private ServiceController findService()
        {
            try
            {
                return ServiceController.GetServices(Environment.MachineName).FirstOrDefault(s => s.ServiceName == _windowsTaskServiceName);
            }
            catch (NotImplementedException)
            {
                return null;
            }
        }

        // Apart, so that Mono's JIT, whose ServiceController has no StartType, fails only here at run time (caught
        // by GetStartType), not when it compiles GetStartType.
        private static int startTypeOf(ServiceController service)
        {
            return (int) service.StartType;
        }

        internal bool Restart()
        {
            // The controller is built from the name without checking that the service exists. A
            // missing service throws on the first Status read inside the try, and Restart returns
            // false.
            ServiceController service = new ServiceController(_windowsTaskServiceName);
            try
            {
                // In any other state, Stop is not called, so the wait below must see Stopped
                // within the timeout or Restart returns false.
                if (service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) || service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StartPending))
                {
                    service.Stop();
                }
                // If the service is already stopped, this wait returns at once.
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, _waitForRestart);
                service.Start();
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, _waitForRestart);
            }
            catch {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stop only sends the stop request and doesn't wait; a missing service or a failure to
        /// stop is ignored.
        /// </summary>
        internal void Stop()
        {
            ServiceController service = ServiceController.GetServices(Environment.MachineName).FirstOrDefault(s => s.ServiceName == _windowsTaskServiceName);

            if (service == null)
                return;

            try
            {
                if (service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running) || service.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StartPending))
                {
                    service.Stop();
                }
            }
            catch
            {
                // no biggie - if we can't stop it, we were probably being called on by the service itself to updated - expected run overs - not unexpected :)
            }
        }

        /// <summary>
        /// Set the start type the startup to manual
        /// </summary>
        /// <returns></returns>
        internal bool SetStartTypeManual()
        {
            try
            {
                ServiceController service = ServiceController.GetServices(Environment.MachineName).FirstOrDefault(s => s.ServiceName == _windowsTaskServiceName);

                if (service == null)
                    return false;

                changeStartMode(service, ServiceStartMode.Manual);

                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Change the start mode of the service
        /// </summary>
        /// <param name="svc"></param>
        /// <param name="mode"></param>
        private void changeStartMode(ServiceController svc, ServiceStartMode mode)
        {
            // Opens the service manager, then the service, then changes the start type. Every path
            // closes each handle it opened before returning or throwing.
            IntPtr scManagerHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);

            if (scManagerHandle == IntPtr.Zero)
            {
                throw new ExternalException("Open Service Manager Error");
            }

            IntPtr serviceHandle = OpenService(
                scManagerHandle,
                svc.ServiceName,
                SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);

            if (serviceHandle == IntPtr.Zero)
            {
                CloseServiceHandle(scManagerHandle);
                throw new ExternalException("Open Service Error");
            }

            // Only the start type is changed. SERVICE_NO_CHANGE and the null arguments keep all
            // other settings. The ServiceStartMode values Automatic (2) and Manual (3) match the
            // native auto-start and demand-start codes.
            bool bResult = ChangeServiceConfig(
                serviceHandle,      // handle forservice
                SERVICE_NO_CHANGE,        //isService TypenStart Type
                (uint) mode,//nStart Type
                SERVICE_NO_CHANGE,        //nError control type
                null,   //path to service's binary
                null,                   //load ordering group
                IntPtr.Zero,            //tag idnot wanted
                null,                   //dependenciesnot wanted
                null,                   //account name
                null,                   //account password
                null);                  //display name

            if (!bResult)
            {
                // The last Win32 error is read before the handles are closed, because the close
                // calls could overwrite it.
                System.ComponentModel.Win32Exception win32Exception = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scManagerHandle);
                throw new ExternalException("Could not change service start type: " + win32Exception.Message);
            }

            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(scManagerHandle);
        }
    }
}
