using System;
using System.Linq;
using System.ServiceProcess;

namespace Rendario.DeployTools.DeployMaps.Helpers
{
    /// <summary>
    /// Wraps Windows service start and stop, reporting the result as one of three states; all
    /// progress goes to the supplied log action.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// How long Start and Stop wait for the service to reach its new state.
        /// </summary>
        private static readonly TimeSpan serviceTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Service status.
        /// </summary>
        public enum ServiceStatus
        {
            NotFound,
            Stopped,
            Started
        }

        /// <summary>
        /// Start a Windows service
        /// </summary>
        /// <param name="serviceName">The name of the service to start.</param>
        /// <param name="writeLog">Log method</param>
        /// <returns>ServiceStatus. NotFound, if service was not found, Started if the service is now started, Stopped otherwise.</returns>
        public static ServiceStatus Start(string serviceName, Action<string> writeLog)
        {
            // Set by every path that reaches the final return; the two early returns bypass it.
            ServiceStatus returnStatus;
            if (TryGetServiceByName(serviceName, out ServiceController serviceController))
            {
                // Any state other than Stopped, including StartPending or Paused, counts as
                // already started, so a paused service is reported Started without being resumed.
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    writeLog(serviceName + " already running.");

                    return ServiceStatus.Started;
                }
                writeLog("Starting " + serviceName);

                try
                {
                    serviceController.Start();
                    // A service that does not reach Running in time, such as one that falls back to
                    // Stopped, ends the wait with a timeout and is reported Stopped.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, serviceTimeout);
                    writeLog(string.Format("{0} service status is now set to {1}.", serviceName, serviceController.Status.ToString()));
                    returnStatus = ServiceStatus.Started;
                }
                catch (Exception)
                {
                    writeLog(string.Format("Failed to start {0}.", serviceName));
                    returnStatus = ServiceStatus.Stopped;
                }

            }
            else
            {
                writeLog(serviceName + " does not exist on the system.");
                return ServiceStatus.NotFound;
            }

            return returnStatus;
        }

        /// <summary>
        /// Get service by name
        /// </summary>
        /// <param name="serviceName">The name of the service to find.</param>
        /// <param name="serviceController">Output ServiceController</param>
        /// <returns>True if found.</returns>
        public static bool TryGetServiceByName(string serviceName, out ServiceController serviceController)
        {
            // Every call lists all installed services and matches the exact, case-sensitive
            // ServiceName; a display name will not match.
            ServiceController[] services = ServiceController.GetServices();
            serviceController = services.FirstOrDefault(s => s.ServiceName == serviceName);

            return serviceController != null;
        }

        /// <summary>
        /// Stop a Windows service
        /// </summary>
        /// <param name="serviceName">The name of the service to stop.</param>
        /// <param name="writeLog">Log method</param>
        /// <returns>ServiceStatus. NotFound if not found, Stopped if the service ends up stopped, Started otherwise.</returns>
        public static ServiceStatus Stop(string serviceName, Action<string> writeLog)
        {
            ServiceStatus returnStatus;
            if (TryGetServiceByName(serviceName, out ServiceController serviceController))
            {
                // Only the exact Stopped state is short-circuited; StopPending still goes through
                // Stop and the wait.
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    writeLog(serviceName + " already stopped.");
                    return ServiceStatus.Stopped;
                }

                writeLog("Stopping " + serviceName);
                try
                {
                    serviceController.Stop();
                    // A service that does not reach Stopped in time ends the wait with a timeout.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, serviceTimeout);

                    writeLog(string.Format("{0} service status is now set to {1}.", serviceName, serviceController.Status.ToString()));
                    returnStatus = ServiceStatus.Stopped;
                }
                catch (Exception)
                {
                    writeLog(string.Format("Failed to stop {0}.", serviceName));

                    // The status read here is the cached value from lookup time because Refresh is
                    // not called, so it reflects the state before the stop attempt.
                    returnStatus = (serviceController.Status == ServiceControllerStatus.Running //if we can't stop it and is running then it's running
                                    || serviceController.Status == ServiceControllerStatus.StartPending) ? //or start pending then said it is running
                        ServiceStatus.Started : ServiceStatus.Stopped;
                }
            }
            else
            {
                writeLog(serviceName + " does not exist on the system.");
                return ServiceStatus.NotFound;
            }

            return returnStatus;
        }
    }
}
