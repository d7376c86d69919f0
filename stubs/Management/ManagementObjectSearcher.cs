// Stand-in for WMI, used where the build is not on Windows. It serves the class Win32_Process
// from the live process list: ProcessId and ExecutablePath of each running process.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            if (query.IndexOf("FROM Win32_Process", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new NotSupportedException("Only Win32_Process is served: " + query);
            }

            return new ManagementObjectCollection(Process.GetProcesses().Select(process => new ManagementObject(new Dictionary<string, object>
            {
                { "ProcessId", (uint)process.Id },
                { "ExecutablePath", ExecutablePath(process) }
            })).ToList());
        }

        public void Dispose()
        {
        }

        private static string ExecutablePath(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch (Exception)
            {
                // Exited or not readable by this user, as WMI gives null there.
                return null;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }
}
