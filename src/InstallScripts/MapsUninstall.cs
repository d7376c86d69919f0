using Rendario.DeployTools.DeployMaps.Helpers;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Rendario.DeployTools.DeployMaps.InstallScripts
{
    /// <summary>
    /// Offers methods to uninstall services.
    /// </summary>
    public static class MapsUninstall
    {
        /// <summary>
        /// Stops remove MAPS service and kills service process.
        /// </summary>
        /// <param name="logPath">Path to create the log file.</param>
        /// <returns>True if successful, otherwise false.</returns>
        public static bool RemoveServices([MarshalAs(UnmanagedType.LPTStr)] string logPath)
        {
            // Logging is initialized before the try block so that the catch and finally blocks can
            // always write to and close the log.
            LogHelper.Instance.Initialize(logPath);

            try
            {
                // The service is stopped before any process is killed, so the service controller
                // does not see the process end unexpectedly.
                ServiceHelper.Stop("Rendario.Perseus.DispatcherService 2.1", LogHelper.Instance.Write);                

                // This looks for any process still running under the executable name after the
                // stop, since stopping the service may not end it.
                var processes = Process.GetProcessesByName("Rendario.Applications.Perseus.DispatcherService");
                foreach (var process in processes)
                {
                    process.Kill();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including from Kill, is logged and reported as false instead of
                // being thrown to the caller.
                LogHelper.Instance.Write(ex.ToString());
                LogHelper.Instance.Write("Removing services aborted.");
                return false;
            }
            finally
            {
                LogHelper.Instance.Close();
            }
        }
    }
}
