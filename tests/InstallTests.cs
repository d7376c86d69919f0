using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Rendario.DeployTools.DeployMaps.Helpers;
using Rendario.DeployTools.DeployMaps.InstallScripts;
using Xunit;

namespace Rendario.DeployTools.DeployMaps.Tests
{
    public class InstallTests : MachineTest
    {
        /// <summary>
        /// The trailing backslash lets product keys be appended directly.
        /// </summary>
        private const string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string servicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const string licensingGuid = "{8981933D-4EE3-4C7B-AC7F-54751BF1CF17}";

        private void RegisterVCRuntimes()
        {
            // Only this entry is written to the 32-bit registry view.
            SetMachineValue(uninstallKey + "{F0C3E5D1-1ADE-321E-8167-68EF0DE699A5}", "DisplayVersion", "10.0.40219", RegistryView.Registry32);
            foreach (var guid in new[] { "{1D8E6291-B0D5-35EC-8441-6616F567A0F7}", "{A749D8E6-B613-3BE3-8F5F-045C84EBA29B}", "{B0037450-526D-3448-A370-CACBD87769A0}" })
            {
                SetMachineValue(uninstallKey + guid, "DisplayVersion", "14.11.25325");
            }
        }

        private void RegisterLicensingAndAdobeReader()
        {
            SetMachineValue(uninstallKey + licensingGuid, "DisplayVersion", "1.5", RegistryView.Registry32);
            var adobeReader = Path.Combine(Folder, "AcroRd32.exe");
            // An empty file is enough; its path becomes the default ("") value of the App Paths
            // key.
            File.WriteAllText(adobeReader, "");
            SetMachineValue(@"Software\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe", "", adobeReader, RegistryView.Registry32);
        }

        private bool InstallPrerequisites(bool isViewer)
        {
            return MapsInstall_Prerequisites.InstallPrerequisites(LogPath, true, Folder, Folder, Folder, isViewer);
        }

        [Fact]
        public void RemoveServicesStopsTheDispatcherAndKillsItsProcess()
        {
            // The service's state is held as a value under the services key.
            SetMachineValue(servicesKey, "Rendario.Perseus.DispatcherService 2.1", "Running");
            var dispatcher = Path.Combine(Folder, "Rendario.Applications.Perseus.DispatcherService");
            // A copy of sleep gives a process with the dispatcher's file name that runs for 60 s.
            File.Copy("/bin/sleep", dispatcher);
            var process = Process.Start(dispatcher, "60");

            Assert.True(MapsUninstall.RemoveServices(LogPath));

            // Within 5 s, far below the 60 s sleep, so RemoveServices must have ended the process.
            Assert.True(process.WaitForExit(5000));
            Assert.Equal("Stopped", GetMachineValue(servicesKey, "Rendario.Perseus.DispatcherService 2.1"));
        }

        [Fact]
        public void ViewerWithTheRuntimesRegisteredRunsNoInstaller()
        {
            RegisterVCRuntimes();

            Assert.True(InstallPrerequisites(true));

            Assert.DoesNotContain("Installing Microsoft VC Runtime", ReadLog("_InstallPrerequisites"));
        }

        [Fact]
        public void FullInstallWithLicensingPresentStartsItsService()
        {
            RegisterVCRuntimes();
            RegisterLicensingAndAdobeReader();
            // Registered as Stopped; InstallPrerequisites is expected to leave it Running.
            SetMachineValue(servicesKey, "LicenceManagementService", "Stopped");

            Assert.True(InstallPrerequisites(false));

            Assert.Equal("Running", GetMachineValue(servicesKey, "LicenceManagementService"));
        }

        [Fact]
        public void FullInstallReinstallsLicensingWhenItsServiceIsMissing()
        {
            RegisterVCRuntimes();
            RegisterLicensingAndAdobeReader();
            // The licensing service is not registered, so its setup is expected to run and exit 0,
            // with no uninstall first.
            WriteScript(Path.Combine(Folder, "Licensing", "setup.exe"), "exit 0");

            Assert.True(InstallPrerequisites(false));

            var log = ReadLog("_InstallPrerequisites");
            Assert.Contains("Installing Brimerel Scientific Licensing 1.5.", log);
            Assert.DoesNotContain("Uninstalling", log);
        }

        [Fact]
        public void FullInstallFailsWithoutTheLicensingSetup()
        {
            // Nothing is registered and no licensing setup exists, so the install must fail.
            Assert.False(InstallPrerequisites(false));

            Assert.Contains("Unable to launch install for Brimerel Scientific Licensing.", ReadLog("_InstallPrerequisites"));
        }

        [Fact]
        public void RunInstallSucceedsOnlyForExitCodeZero()
        {
            Assert.True(ProgramHelper.RunInstall(WriteScript(Path.Combine(Folder, "ok.exe"), "exit 0"), "", "Ok", text => { }));
            // Reuses ok.exe written by the line above, this time through the shell.
            Assert.True(ProgramHelper.RunInstall(Path.Combine(Folder, "ok.exe"), "", "Ok", text => { }, shellExecute: true));
            Assert.False(ProgramHelper.RunInstall(WriteScript(Path.Combine(Folder, "bad.exe"), "exit 3"), "", "Bad", text => { }));
            // A missing file gives false rather than an exception.
            Assert.False(ProgramHelper.RunInstall(Path.Combine(Folder, "missing.exe"), "", "Missing", text => { }));
        }

        [Fact]
        public void IsProductInstalledComparesTheRegisteredVersion()
        {
            LogHelper.Instance.Initialize(LogPath);
            SetMachineValue(uninstallKey + "{Product}", "DisplayVersion", "1.4", RegistryView.Registry32);

            // With 1.4 registered: negative below the required version, 0 when equal, positive
            // above, and null when the product is not registered.
            Assert.True(ProgramHelper.IsProductInstalled("Product", "{Product}", "1.5", false, text => { }) < 0);
            Assert.Equal(0, ProgramHelper.IsProductInstalled("Product", "{Product}", "1.4", false, text => { }));
            Assert.True(ProgramHelper.IsProductInstalled("Product", "{Product}", "1.3", false, text => { }) > 0);
            Assert.Null(ProgramHelper.IsProductInstalled("Other", "{Other}", "1.4", true, text => { }));
            LogHelper.Instance.Close();
        }

        [Fact]
        public void UninstallIsJudgedByTheRegisteredVersion()
        {
            LogHelper.Instance.Initialize(LogPath);
            // Nothing is registered yet, so the uninstall counts as done.
            Assert.True(ProgramHelper.Uninstall("Product", "{Product}", true, Folder, "setup.iss", text => { }));

            // The InstallShield driver runs but leaves the product registered.
            SetMachineValue(uninstallKey + "{Product}", "DisplayVersion", "1.4");
            SetMachineValue(uninstallKey + "InstallShield_{Product}", "UninstallString", @"C:\Program Files\Common Files\InstallShield\Driver\8\Intel 32\IDriver.exe");
            var driverRan = Path.Combine(Folder, "driver.ran");
            // The driver goes under Folder, following the part of the registered path after
            // Program Files.
            WriteScript(Path.Combine(Folder, @"Common Files\InstallShield\Driver\8\Intel 32\IDriver.exe"), $"touch \"{driverRan}\"");

            // The driver ran, but the product is still registered, so the uninstall fails.
            Assert.False(ProgramHelper.Uninstall("Product", "{Product}", true, Folder, "setup.iss", text => { }));
            Assert.True(File.Exists(driverRan));
            LogHelper.Instance.Close();
        }

        [Fact]
        public void ServiceHelperStartReportsMissingAndRunningServices()
        {
            SetMachineValue(servicesKey, "Running.Service", "Running");

            Assert.Equal(ServiceHelper.ServiceStatus.NotFound, ServiceHelper.Start("Missing.Service", text => { }));
            Assert.Equal(ServiceHelper.ServiceStatus.Started, ServiceHelper.Start("Running.Service", text => { }));
        }

        [Fact]
        public void IsRunningFindsTheProgramAtItsPath()
        {
            var maps = Path.Combine(Folder, "Maps.exe");
            File.Copy("/bin/sleep", maps);
            var process = Process.Start(maps, "60");
            try
            {
                Assert.True(ProgramHelper.IsRunning(maps, LogPath));
                // Other.exe is not running; this call writes the "Running : False" line checked
                // below.
                Assert.False(ProgramHelper.IsRunning(Path.Combine(Folder, "Other.exe"), LogPath));
            }
            finally
            {
                process.Kill();
            }

            Assert.Contains("Running : False", ReadLog("_IsRunning"));
        }
    }
}
