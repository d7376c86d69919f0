using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// LogHelper.Instance, the registry and the working folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.DeployTools.DeployMaps.Tests
{
    /// <summary>
    /// Gives each test an empty HKLM in a registry store of its own and a temporary folder.
    /// </summary>
    public abstract class MachineTest : IDisposable
    {
        static MachineTest()
        {
            // Before the first registry use, so the machine's own store is never touched.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "DeployMapsTests", "registry" + Guid.NewGuid()));
        }

        protected MachineTest()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DeployMapsTests", Guid.NewGuid().ToString())).FullName;
            LogPath = Path.Combine(Folder, "logs", "setup.log");
        }

        protected string Folder { get; }

        protected string LogPath { get; }

        protected string ReadLog(string suffix)
        {
            return File.ReadAllText(LogPath.Replace(".log", suffix + ".log"));
        }

        protected static void SetMachineValue(string key, string name, string value, RegistryView view = RegistryView.Registry64)
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (var registryKey = localMachine.CreateSubKey(key))
            {
                registryKey.SetValue(name, value);
            }
        }

        protected static string GetMachineValue(string key, string name)
        {
            using (var registryKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return (string)registryKey?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
        }

        /// <summary>
        /// Writes an executable shell script, at the given path and, for a Windows path, at the
        /// folder path that Mono starts it from.
        /// </summary>
        protected static string WriteScript(string path, string body)
        {
            foreach (var target in new[] { path, path.Replace('\\', '/') })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(target, "#!/bin/sh\n" + body + "\n");
                Process.Start("chmod", $"+x \"{target}\"").WaitForExit();
            }

            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
