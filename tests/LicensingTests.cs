using System;
using System.IO;
using Rendario.DeployTools.DeployMaps.InstallScripts;
using Xunit;

namespace Rendario.DeployTools.DeployMaps.Tests
{
    public class LicensingTests : MachineTest
    {
        [Fact]
        public void TryGetLicenseStateReportsTheRefusedLicense()
        {
            // The call succeeds while every license flag is false.
            Assert.True(MapsInstall_Configure.TryGetLicenseState(LogPath, out var isTrialLicense, out var isExpired, out var isRegistered, out var isActivated, out var success));

            Assert.True(success);
            Assert.False(isTrialLicense || isExpired || isRegistered || isActivated);
            Assert.Contains("Successfully retrieved licensing detail", ReadLog("_MapsInstall_LicenseState"));
        }

        [Fact]
        public void ActivateTrialLicenseThrowsAndLogsTheRefusal()
        {
            // The refusal is logged even though the call throws.
            Assert.Throws<InvalidOperationException>(() => MapsInstall_Configure.ActivateTrialLicense(LogPath));

            Assert.Contains("Trial license refused", ReadLog("_MapsInstall_License"));
        }

        [Fact]
        public void RegisterLicenseFailsWithoutTheLicensingTool()
        {
            // Folder holds no PKLicensing tool.
            Assert.False(MapsInstall_Configure.RegisterLicense(LogPath, Folder));

            var log = ReadLog("_MapsInstall_License");
            Assert.Contains("PKLicensing tool not found", log);
            Assert.Contains("License registration failed.", log);
        }

        [Fact]
        public void ActivateLicenseFailsWhenTheLicensingToolRefuses()
        {
            // The code's Windows path is a file name relative to the working folder here.
            const string toolPath = @"C:\Program Files\RENDARIO\Licensing\PKLicensing.exe";
            var stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PKLicensing.exe");
            Directory.CreateDirectory(Path.Combine(Folder, "C:/Program Files/RENDARIO/Licensing"));
            File.Copy(stub, Path.Combine(Folder, toolPath));
            // Copied under both the one-name backslash path and the nested slash path, so either
            // way of resolving it finds the tool.
            File.Copy(stub, Path.Combine(Folder, toolPath.Replace('\\', '/')));
            var workingFolder = Environment.CurrentDirectory;
            // The working folder is process-wide, so it is restored in finally.
            Environment.CurrentDirectory = Folder;
            try
            {
                Assert.False(MapsInstall_Configure.ActivateLicense(LogPath, Folder));
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
            }

            var log = ReadLog("_MapsInstall_License");
            // The tool receives the activation arguments "/CA /I".
            Assert.Contains("PKLicensing stand-in received: /CA /I", log);
            Assert.Contains("License activation failed.", log);
        }
    }
}
