using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Rendario.DeployTools.DeployMaps.Helpers;
using Rendario.DeployTools.DeployMaps.Models;
using Rendario.DeployTools.DeployMaps.ServicesInterfaces;

namespace Rendario.DeployTools.DeployMaps.Services
{
    /// <summary>
    /// Deploys the microscope plugins and the settings of Maps into its folder, and starts it;
    /// every step is reported through the callback given to Init.
    /// </summary>
    public class DeployService : IDeployService
    {
        private const string mapsExeName = "Maps.exe";
        /// <summary>
        /// Opened under HKLM in the 64-bit registry view by ActivateDebugSupport.
        /// </summary>
        private const string localDumpsKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\" + mapsExeName;

        private Action<string> displayText;

        /// <summary>
        /// Must be called before any other member, since every step reports through displayText.
        /// </summary>
        public void Init(Action<string> displayText)
        {
            this.displayText = displayText;
        }

        public List<string> GetAvailableSal()
        {
            displayText("Listing the available microscope plugins.");
            // Names come in declaration order: Offline, Tem, Sem, LA, Viewer.
            return Enum.GetNames(typeof(MicroscopePluginEnum)).ToList();
        }

        public void DeployMicroscopeDlls(string deployPath, string microscopeDllPath, string type)
        {
            // Throws ArgumentException for a name that is not a MicroscopePluginEnum kind.
            var kind = (MicroscopePluginEnum)Enum.Parse(typeof(MicroscopePluginEnum), type, true);
            // The folder uses the parsed name, so a type of "tem" still reads from the Tem folder.
            var sourceDir = Path.Combine(microscopeDllPath, kind.ToString());
            displayText($"Deploying the {kind} microscope dlls from {sourceDir} to {deployPath}.");

            // Only *.dll files at the top of the folder are copied, overwriting same-named files.
            // A missing folder throws DirectoryNotFoundException.
            foreach (var dll in Directory.GetFiles(sourceDir, "*.dll"))
            {
                var target = Path.Combine(deployPath, Path.GetFileName(dll));
                File.Copy(dll, target, true);
                displayText($"Copied {dll} to {target}.");
            }
        }

        public void ActivateEdsSimulation(string deployPath, bool activate)
        {
            SetMapsSetting(deployPath, "EdsSimulation", activate.ToString());
        }

        public void ActivateAvizoBridge(string deployPath, bool activate)
        {
            SetMapsSetting(deployPath, "AvizoBridge", activate.ToString());
        }

        public void ActivateDebugSupport()
        {
            // Windows keeps crash dumps of Maps in this folder.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                RegistryHelper.CreateRegistryKeyValueIfNeeded(localMachine, localDumpsKey, "DumpFolder", @"%LOCALAPPDATA%\CrashDumps", displayText);
            }
        }

        public void DeployMaps(DeploySettings options)
        {
            displayText($"Deploying Maps to {options.DeployPath}.");
            // This order, not the order of the options, sets the MicroscopePlugins list: Tem and
            // LA give "Tem,LA".
            var kinds = new List<MicroscopePluginEnum>();
            if (options.OfflinePresent) kinds.Add(MicroscopePluginEnum.Offline);
            if (options.TemPresent) kinds.Add(MicroscopePluginEnum.Tem);
            if (options.SemInstall) kinds.Add(MicroscopePluginEnum.Sem);
            if (options.LaPresent) kinds.Add(MicroscopePluginEnum.LA);
            if (options.IsViewer) kinds.Add(MicroscopePluginEnum.Viewer);

            // Without a dll path no files are copied, but the kinds still reach MicroscopePlugins
            // below.
            if (options.MicroscopeDllPath != null)
            {
                kinds.ForEach(kind => DeployMicroscopeDlls(options.DeployPath, options.MicroscopeDllPath, kind.ToString()));
            }

            if (options.SalConfigure)
            {
                // With no kinds chosen this writes an empty value.
                SetMapsSetting(options.DeployPath, "MicroscopePlugins", string.Join(",", kinds));
            }

            // These three settings are written whatever the flags, with false stored as "False".
            SetMapsSetting(options.DeployPath, "Iqm", options.IqmConfigure.ToString());
            ActivateEdsSimulation(options.DeployPath, options.EdsSimulation);
            ActivateAvizoBridge(options.DeployPath, options.AvizoBridge);

            if (options.DebugSupport)
            {
                ActivateDebugSupport();
            }
        }

        /// <summary>
        /// The arguments come in the order in which MapsInstall_Configure passes them.
        /// </summary>
        public void DeployMaps(string deployPath, string microscopeDllPath, bool laPresent, bool temPresent, bool isViewer, bool debugSupport,
            bool offlinePresent, bool semInstall, bool avizoBridge, bool iqmConfigure, bool edsSimulation, bool salConfigure)
        {
            DeployMaps(new DeploySettings
            {
                DeployPath = deployPath,
                MicroscopeDllPath = microscopeDllPath,
                LaPresent = laPresent,
                TemPresent = temPresent,
                IsViewer = isViewer,
                DebugSupport = debugSupport,
                OfflinePresent = offlinePresent,
                SemInstall = semInstall,
                AvizoBridge = avizoBridge,
                IqmConfigure = iqmConfigure,
                EdsSimulation = edsSimulation,
                SalConfigure = salConfigure
            });
        }

        public void StartMaps(string deployPath)
        {
            var mapsPath = Path.Combine(deployPath, mapsExeName);
            displayText($"Starting {mapsPath}.");
            // Maps is not waited for; it runs with the deploy folder as its working folder.
            Process.Start(new ProcessStartInfo(mapsPath) { WorkingDirectory = deployPath, UseShellExecute = false });
        }

        /// <summary>
        /// Writes one appSettings entry of Maps.exe.config in the deploy folder, creating the file
        /// when it is missing.
        /// </summary>
        private void SetMapsSetting(string deployPath, string key, string value)
        {
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(deployPath, mapsExeName + ".config") };
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            // Adding an existing key appends to its value, so the key is removed first.
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
            // Each call opens and saves the file on its own, so the settings are saved one by one.
            configuration.Save(ConfigurationSaveMode.Modified);
            displayText($"Set {key} to {value} in {fileMap.ExeConfigFilename}.");
        }
    }
}
