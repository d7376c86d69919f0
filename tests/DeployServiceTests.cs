using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Rendario.DeployTools.DeployMaps.InstallScripts;
using Rendario.DeployTools.DeployMaps.Models;
using Rendario.DeployTools.DeployMaps.Services;
using Xunit;

namespace Rendario.DeployTools.DeployMaps.Tests
{
    public class DeployServiceTests : MachineTest
    {
        private readonly DeployService deployService = new DeployService();

        public DeployServiceTests()
        {
            // A no-op callback, since every service step reports through it.
            deployService.Init(text => { });
        }

        private string ReadMapsSetting(string deployPath, string key)
        {
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(deployPath, "Maps.exe.config") };
            // Returns null when the key is absent.
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;
        }

        [Fact]
        public void GetAvailableSalListsThePluginKinds()
        {
            Assert.Equal(new[] { "Offline", "Tem", "Sem", "LA", "Viewer" }, deployService.GetAvailableSal());
        }

        [Fact]
        public void DeployMapsCopiesTheChosenKindsAndWritesTheSettings()
        {
            var dllPath = Path.Combine(Folder, "dlls");
            foreach (var kind in new[] { "Tem", "LA", "Sem" })
            {
                Directory.CreateDirectory(Path.Combine(dllPath, kind));
                File.WriteAllText(Path.Combine(dllPath, kind, kind + ".Sal.dll"), kind);
            }

            deployService.DeployMaps(new DeploySettings
            {
                DeployPath = Folder, MicroscopeDllPath = dllPath, TemPresent = true, LaPresent = true,
                SalConfigure = true, IqmConfigure = true, AvizoBridge = true, DebugSupport = true
            });

            Assert.True(File.Exists(Path.Combine(Folder, "Tem.Sal.dll")));
            Assert.True(File.Exists(Path.Combine(Folder, "LA.Sal.dll")));
            // The Sem dll is in place, but SemInstall is not set, so it must not be copied.
            Assert.False(File.Exists(Path.Combine(Folder, "Sem.Sal.dll")));
            // Tem comes before LA by DeployMaps' own order, and Sem is left out.
            Assert.Equal("Tem,LA", ReadMapsSetting(Folder, "MicroscopePlugins"));
            Assert.Equal("True", ReadMapsSetting(Folder, "Iqm"));
            // EdsSimulation was never set, yet it is written as "False".
            Assert.Equal("False", ReadMapsSetting(Folder, "EdsSimulation"));
            Assert.Equal("True", ReadMapsSetting(Folder, "AvizoBridge"));
            Assert.Equal(@"%LOCALAPPDATA%\CrashDumps", GetMachineValue(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\Maps.exe", "DumpFolder"));
        }

        [Fact]
        public void DeployMicroscopeDllsRejectsAnUnknownKind()
        {
            Assert.Throws<ArgumentException>(() => deployService.DeployMicroscopeDlls(Folder, Folder, "Xray"));
        }

        [Fact]
        public void StartMapsStartsMapsInItsFolder()
        {
            // The started Maps.exe writes its process id into its working folder.
            WriteScript(Path.Combine(Folder, "Maps.exe"), "echo $$ > maps.pid\nexec sleep 60");
            var pidFile = Path.Combine(Folder, "maps.pid");

            deployService.StartMaps(Folder);

            // Waits up to 100 × 100 ms = 10 s for a non-empty pid. The file can exist before echo
            // has written to it.
            for (var i = 0; i < 100 && (!File.Exists(pidFile) || File.ReadAllText(pidFile).Trim() == ""); i++)
            {
                Thread.Sleep(100);
            }
            // Killed so that the 60 s sleep does not outlive the test.
            Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill();
        }

        [Fact]
        public void ConfigureMapsWritesThePluginsAndPreparesTheInstallFolder()
        {
            var microscopeSettings = Path.Combine(Folder, "Common.SAL.MicroscopeSettings.config");
            File.WriteAllText(microscopeSettings, "<configuration />");
            // ConfigureMaps is expected to clear this read-only attribute.
            File.SetAttributes(microscopeSettings, FileAttributes.ReadOnly);
            File.WriteAllText(Path.Combine(Folder, "App.config"), "<configuration />");

            // Here it stops at the NTFS permission step, which Mono does not support.
            MapsInstall_Configure.ConfigureMaps(Folder, true, false, true, 3, true, true, LogPath, false, false);

            Assert.Equal("Offline,Tem,Sem", ReadMapsSetting(Folder, "MicroscopePlugins"));
            Assert.False(new FileInfo(microscopeSettings).IsReadOnly);
            // ConfigureMaps is expected to delete App.config.
            Assert.False(File.Exists(Path.Combine(Folder, "App.config")));
        }
    }
}
