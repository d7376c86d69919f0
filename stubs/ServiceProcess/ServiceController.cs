// Stand-in for the Windows service control manager, used where the build is not on Windows.
// Its store is the registry: each string value of HKLM\SYSTEM\CurrentControlSet\Services is an
// installed service, the value's name the service name and its data the service's state.
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private const string servicesKey = @"SYSTEM\CurrentControlSet\Services";

        private ServiceController(string serviceName, ServiceControllerStatus status)
        {
            ServiceName = serviceName;
            Status = status;
        }

        public string ServiceName { get; }

        /// <summary>
        /// The state read when the controller was made, or when WaitForStatus last returned.
        /// </summary>
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            string[] names;
            using (var services = Registry.LocalMachine.OpenSubKey(servicesKey))
            {
                if (services == null)
                {
                    return new ServiceController[0];
                }

                names = services.GetValueNames().Where(name => services.GetValue(name) is string).ToArray();
            }

            // Read once the key above is closed: Mono shares one handle for a key's path.
            return names.Select(name => new ServiceController(name, ReadStatus(name))).ToArray();
        }

        public void Start()
        {
            WriteStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            WriteStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var stopwatch = Diagnostics.Stopwatch.StartNew();
            while (ReadStatus(ServiceName) != desiredStatus)
            {
                if (stopwatch.Elapsed > timeout)
                {
                    throw new TimeoutException($"{ServiceName} did not reach {desiredStatus} in {timeout}.");
                }

                Thread.Sleep(250);
            }

            Status = desiredStatus;
        }

        private static ServiceControllerStatus ReadStatus(string serviceName)
        {
            using (var services = Registry.LocalMachine.OpenSubKey(servicesKey))
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)services.GetValue(serviceName));
            }
        }

        private void WriteStatus(ServiceControllerStatus status)
        {
            using (var services = Registry.LocalMachine.CreateSubKey(servicesKey))
            {
                services.SetValue(ServiceName, status.ToString());
            }
        }
    }
}
