/*
 * Installs the main product's prerequisites from files unpacked in a temporary folder and logs to
 * a file derived from the caller's log path. InstallPrerequisites opens the shared LogHelper and
 * installs four C++ runtimes whose uninstall entries are missing. Unless a viewer is being
 * installed, it then installs licensing and the reader, stopping at the first that fails. The log
 * is closed in finally, and the private methods write to it while it is open. Each step asks
 * RegistryHelper whether work is needed, runs installers through ProgramHelper and, for licensing
 * and the reader, checks the registry again afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Rendario.DeployTools.DeployMaps.Helpers;
using Microsoft.Win32;

namespace Rendario.DeployTools.DeployMaps.InstallScripts
{
    public class MapsInstall_Prerequisites
    {
        /// <summary>
        /// Uninstall entries are keyed by product GUID under this path; each GUID below is appended
        /// to it to look up an installed product's DisplayVersion.
        /// </summary>
        private const string registryUninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string vcRuntime10_0_40219x86Guid = "{F0C3E5D1-1ADE-321E-8167-68EF0DE699A5}";
        private const string vcRuntime10_0_40219x64Guid = "{1D8E6291-B0D5-35EC-8441-6616F567A0F7}"; //same as version 40219, but guid has x64 suffix.
        private const string vcRuntime12_0_21005x64Guid = "{A749D8E6-B613-3BE3-8F5F-045C84EBA29B}";
        private const string vcRuntime14_11_25325x64Guid = "{B0037450-526D-3448-A370-CACBD87769A0}";

        /// <summary>
        /// Used as the product name in log messages and installer headings.
        /// </summary>
        private const string tfsLicensingFullName = "Brimerel Scientific Licensing";
        private const string tfsLicensingGuid = "{8981933D-4EE3-4C7B-AC7F-54751BF1CF17}";
        private const string tfsLicensingVersion = "1.5";

        /// <summary>
        /// For the full version of Maps we need to install: Visual C++ Runtimes, Licensing, and Adobe reader.
        /// The viewer does not need licensing or Adobe reader.
        /// </summary>
        public static bool InstallPrerequisites(
            [MarshalAs(UnmanagedType.LPTStr)] string logPath,
            bool isRunning64Bits,
            [MarshalAs(UnmanagedType.LPTStr)] string tempDir,
            [MarshalAs(UnmanagedType.LPTStr)] string programFilesDir,
            [MarshalAs(UnmanagedType.LPTStr)] string desktopDir,
            bool isViewer)
        {
            // For example, C:\Logs\Setup.log becomes C:\Logs\Setup_InstallPrerequisites.log. Every
            // occurrence of .log in the path is replaced, not only the extension.
            LogHelper.Instance.Initialize(logPath.Replace(".log", $"_{nameof(InstallPrerequisites)}.log"));
            try
            {
                LogHelper.Instance.Write("Installing Prerequisites...");

                //All installs: 
                InstallVCRuntime(tempDir, 10, vcRuntime10_0_40219x86Guid, "vcredist_10_x86.exe", "/passive /norestart", RegistryView.Registry32);
                // Each runtime is looked up only in the view matching its architecture, whatever
                // isRunning64Bits says. Their install results are not checked, so a failed runtime
                // install does not stop the sequence.
                InstallVCRuntime(tempDir, 10, vcRuntime10_0_40219x64Guid, "vcredist_10_x64.exe", "/passive /norestart", RegistryView.Registry64);
                InstallVCRuntime(tempDir, 12, vcRuntime12_0_21005x64Guid, "vcredist_12_x64.exe", "/passive /norestart", RegistryView.Registry64);
                InstallVCRuntime(tempDir, 14, vcRuntime14_11_25325x64Guid, "vcredist_14_x64.exe", "/passive /norestart", RegistryView.Registry64);

                // Licensing and Adobe not needed for viewer
                if (!isViewer)
                {
                    //---------------------------------------------------------------
                    //Full Version ONLY:
                    if (!InstallLicensing(isRunning64Bits, tempDir, programFilesDir, Path.GetDirectoryName(logPath)))
                    {
                        // abort the rest of installation and exit safely and cleanly
                        return false;
                    }

                    // The reader is only attempted after licensing has succeeded.
                    if (!InstallAdobe91(isRunning64Bits, tempDir, desktopDir))
                    {
                        // abort the rest of installation and exit safely and cleanly
                        return false;
                    }
                    //---------------------------------------------------------------
                }
                LogHelper.Instance.Write("Installation prerequisites finished.");
                return true;
            }
            catch (Exception e)
            {
                // Any exception from the steps, such as an unparsable version string or a failed
                // file move, ends here, and the method logs it and reports false.
                LogHelper.Instance.Write(e.Message);
                LogHelper.Instance.Write(e.StackTrace);
                LogHelper.Instance.Write("Installation prerequisites aborted.");
                return false;
            }
            finally
            {
                // Closing in finally covers every return path, including the early false returns
                // inside try.
                LogHelper.Instance.Close();
            }
        }

        /// <summary>
        ///Maps 3.3 requires Licensing version 1.5 
        /// Returns true if prerequisite successfully installed.
        /// </summary>
        private static bool InstallLicensing(bool isRunning64Bits, string tempDir, string programFilesDir, string logDir)
        {
            LogHelper.Instance.Write($"{nameof(isRunning64Bits)}:{isRunning64Bits} ; {nameof(tempDir)}:{tempDir} ; {nameof(programFilesDir)}:{programFilesDir} ; {nameof(logDir)}:{logDir}");

            const string tfsLicensingSetup = "setup.exe";
            // setup.exe is expected in a Licensing subfolder of tempDir, and that folder is also
            // the installer's working directory.
            string tfsLicensingTempDir = Path.Combine(tempDir, "Licensing");
            string tfsLicensingSetupPath = Path.Combine(tfsLicensingTempDir, tfsLicensingSetup);
            string tfsLicensingRegistryUninstallPath = registryUninstallPath + tfsLicensingGuid;

            // An existing licensing entry is searched in the 32-bit view first and in the 64-bit
            // view only when isRunning64Bits is true.
            if (RegistryHelper.IsRegistryKeyValueFound(tfsLicensingRegistryUninstallPath, "DisplayVersion", RegistryView.Registry32, LogHelper.Instance.Write, out string existingLicensingVersion)
                || (isRunning64Bits && RegistryHelper.IsRegistryKeyValueFound(tfsLicensingRegistryUninstallPath, "DisplayVersion", RegistryView.Registry64, LogHelper.Instance.Write, out existingLicensingVersion)))
            {
                // Version throws for a value such as 1 or 1.5a, which aborts the whole
                // prerequisite install through the outer catch.
                var tfsLicensingVersionCurrent = new Version(existingLicensingVersion);

                if (tfsLicensingVersionCurrent != null)
                {
                    // For 1.5 or newer no install is needed, but ServiceHelper.Start both probes
                    // for the licensing service and starts it. Only a NotFound result triggers a
                    // reinstall; a service that fails to start is left as it is.
                    if (tfsLicensingVersionCurrent.CompareTo(new Version(tfsLicensingVersion)) >= 0)
                    {
                        // for tfs licensing version 1.5 (or higher), force a reinstall if licensing service is not installed
                        var status = ServiceHelper.Start("LicenceManagementService", LogHelper.Instance.Write);
                        if (status == ServiceHelper.ServiceStatus.NotFound)
                        {
                            // service is not installed. reinstall
                            LogHelper.Instance.Write($"{tfsLicensingFullName} already present but License Management Service is not installed. Reinstalling it.");
                            // Its result is ignored; success is judged by the registry check
                            // that follows.
                            ProgramHelper.RunInstall(tfsLicensingSetupPath, "/zSilent", $"{tfsLicensingFullName} {tfsLicensingVersion}", LogHelper.Instance.Write, true, false, tfsLicensingTempDir);

                            // make sure version is in registry after install.
                            if (!RegistryHelper.IsRegistryKeyValueFound(tfsLicensingRegistryUninstallPath, "DisplayVersion", RegistryView.Registry32, LogHelper.Instance.Write, out existingLicensingVersion) &&
                                !RegistryHelper.IsRegistryKeyValueFound(tfsLicensingRegistryUninstallPath, "DisplayVersion", RegistryView.Registry64, LogHelper.Instance.Write, out existingLicensingVersion))
                            {
                                // The second setup run happens only when neither view holds
                                // DisplayVersion after the first; this recheck reads the 64-bit
                                // view even when isRunning64Bits is false, and nothing verifies
                                // the second run.
                                ProgramHelper.RunInstall(tfsLicensingSetupPath, "/zSilent", $"{tfsLicensingFullName} {tfsLicensingVersion}", LogHelper.Instance.Write, true, false, tfsLicensingTempDir);
                            }
                        }
                        else
                        {
                            LogHelper.Instance.Write($"{tfsLicensingFullName} already present. Skipping install.");
                        }

                        // This branch returns true whatever the reinstall runs produced; their
                        // outcome is visible only in the log.
                        return true;
                    }
                    else
                    {
                        // For an older version, the licensing executable in each of the two
                        // folders is renamed before the uninstall runs, and a fresh install
                        // follows below.
                        LogHelper.Instance.Write($"An older version of {tfsLicensingFullName} is already installed. Uninstalling it...");
                        string dir32 = @"C:\Program Files\RENDARIO\Licensing";
                        string dir64 = @"C:\Program Files (x86)\RENDARIO\Licensing";

                        string exeName = @"Rendario.NBLicensing.exe";
                        string renamedExeName = @"Rendario.NBLicensing1.exe";

                        if (File.Exists(Path.Combine(dir32, exeName)))
                        {
                            // File.Move throws if the renamed file already exists, and that
                            // exception aborts the prerequisites through the outer catch.
                            File.Move(Path.Combine(dir32, exeName), Path.Combine(dir32, renamedExeName));
                        }

                        if (File.Exists(Path.Combine(dir64, exeName)))
                        {
                            File.Move(Path.Combine(dir64, exeName), Path.Combine(dir64, renamedExeName));
                        }
                        LogHelper.Instance.Write($"Removing {tfsLicensingFullName}");
                        // The uninstall result is ignored, and control always falls through to the
                        // fresh install. The response-file path is used only when the product's
                        // uninstall command points to a driver.
                        ProgramHelper.Uninstall(tfsLicensingFullName, tfsLicensingGuid, isRunning64Bits, programFilesDir, Path.Combine(tempDir, "Uninstall_Licensing.iss"), LogHelper.Instance.Write);
                    }
                }
            }

            LogHelper.Instance.Write($"Installing {tfsLicensingFullName}. Please wait...");
            // Reached when no licensing entry exists or after an older one has been removed.
            // RunInstall checks that setup.exe exists and treats only exit code 0 as success.
            if (!ProgramHelper.RunInstall(tfsLicensingSetupPath, "/zSilent", tfsLicensingFullName, LogHelper.Instance.Write, isUninstalling: false, workingDir: tfsLicensingTempDir))
            {
                LogHelper.Instance.Write($"Unable to launch install for {tfsLicensingFullName}.");
                return false;
            }
            else if (RegistryHelper.IsRegistryKeyValueFound(tfsLicensingRegistryUninstallPath, "DisplayVersion", RegistryView.Registry32, LogHelper.Instance.Write, out existingLicensingVersion) ||
                (isRunning64Bits && RegistryHelper.IsRegistryKeyValueFound(tfsLicensingRegistryUninstallPath, "DisplayVersion", RegistryView.Registry64, LogHelper.Instance.Write, out existingLicensingVersion)))
            {
                // The recorded version is compared again, so a setup that leaves a DisplayVersion
                // below 1.5 still counts as failed.
                var tfsLicensingVersionCurrent = new Version(existingLicensingVersion);
                if (tfsLicensingVersionCurrent.CompareTo(new Version(tfsLicensingVersion)) >= 0)
                {
                    LogHelper.Instance.Write($"Successfully installed {tfsLicensingFullName}.");
                    // The service start result is ignored; licensing counts as installed once the
                    // registry shows the version.
                    ServiceHelper.Start("LicenceManagementService", LogHelper.Instance.Write);
                    return true;
                }
                else
                {
                    LogHelper.Instance.Write($"Failed to install {tfsLicensingFullName}. You will not be able to activate some Brimerel Scientific software.");
                    return false;
                }
            }
            else
            {
                // Setup exited with 0 but left no DisplayVersion in the views searched.
                LogHelper.Instance.Write($"Failed to install {tfsLicensingFullName}. You will not be able to activate some Brimerel Scientific software.");
                return false;
            }
        }

        /// <summary>
        /// Install Adobe Reader 9.1 if needed.
        /// Returns true if prerequisite successfully installed.
        /// </summary>
        private static bool InstallAdobe91(bool isRunning64Bits, string tempDir, string desktopDir)
        {
            // The unnamed default value of this App Paths entry holds the reader's executable
            // path, and passing an empty value name reads that default.
            const string registryAppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe";
            string adobeReaderFileName = "";
            // The reader counts as present only when the registered path also exists as a file.
            // When the 32-bit check fails, the 64-bit lookup overwrites adobeReaderFileName with
            // its own result.
            if ((RegistryHelper.IsRegistryKeyValueFound(registryAppPaths, "", RegistryView.Registry32, LogHelper.Instance.Write, out adobeReaderFileName) && File.Exists(adobeReaderFileName))
                || (isRunning64Bits && RegistryHelper.IsRegistryKeyValueFound(registryAppPaths, "", RegistryView.Registry64, LogHelper.Instance.Write, out adobeReaderFileName) && File.Exists(adobeReaderFileName)))
            {
                FileVersionInfo versionInfoOld = FileVersionInfo.GetVersionInfo(adobeReaderFileName);
                LogHelper.Instance.Write(string.Format("Adobe Reader {0} is present. Skipping install.", versionInfoOld.ProductVersion));
            }
            else
            {
                string setupFileName = "AdbeRdr910_en_US.exe";
                string setupFilePath = Path.Combine(tempDir, setupFileName);

                // A missing setup file makes this return false before any verification.
                if (!ProgramHelper.RunInstall(setupFilePath, "/sPB", "Adobe Reader", LogHelper.Instance.Write))
                {
                    LogHelper.Instance.Write("Unable to launch install for Adobe Reader.");
                    return false;
                }

                // Verification uses the same registry-plus-file test as the presence check above.
                if ((RegistryHelper.IsRegistryKeyValueFound(registryAppPaths, "", RegistryView.Registry32, LogHelper.Instance.Write, out adobeReaderFileName) && File.Exists(adobeReaderFileName))
                    || (isRunning64Bits && RegistryHelper.IsRegistryKeyValueFound(registryAppPaths, "", RegistryView.Registry64, LogHelper.Instance.Write, out adobeReaderFileName) && File.Exists(adobeReaderFileName)))
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(adobeReaderFileName);
                    LogHelper.Instance.Write(string.Format("Successfully installed Adobe Reader {0}.", versionInfo.ProductVersion));

                    //Adobe creates a desktop icon for all machines
                    string adobeReaderShortcutName = "Adobe Reader*.lnk";
                    // Directory.GetFiles throws if desktopDir does not exist. Only the first
                    // shortcut matching the wildcard is deleted.
                    string adobeReaderShortcutFile = Directory.GetFiles(desktopDir, adobeReaderShortcutName).FirstOrDefault();
                    if (adobeReaderShortcutFile != null)
                    {
                        File.Delete(adobeReaderShortcutFile);
                    }

                    LogHelper.Instance.Write("Adobe reader shortcut deleted from desktop.");
                    return true;
                }
                else
                {
                    LogHelper.Instance.Write("Failed to install Adobe Reader.");
                    return false;
                }
            }

            // Reached only when the reader was already present.
            return true;
        }

        /// <summary>
        /// versionNumber only labels the log text; the GUID and the registry view decide whether
        /// the runtime counts as installed.
        /// </summary>
        private static void InstallVCRuntime(string supportDir, int versionNumber, string runtimeGuid, string vcFileName, string args, RegistryView registryView)
        {
            string registryVCKey = registryUninstallPath + runtimeGuid;
            var arch = registryView == RegistryView.Registry64 ? "x64" : "x86"; 
            // Any non-empty DisplayVersion string counts as installed, and its value is never
            // compared.
            if (!RegistryHelper.IsRegistryKeyValueFound(registryVCKey, "DisplayVersion", registryView, LogHelper.Instance.Write, out string ignoreVCVersion))
            {
                // The RunInstall result is discarded, so a missing or failing runtime installer
                // leaves only log lines.
                ProgramHelper.RunInstall(Path.Combine(supportDir, vcFileName), args, $"Microsoft VC Runtime {versionNumber} {arch}", LogHelper.Instance.Write);
            }
            else
            {
                LogHelper.Instance.Write($"Skipping {arch} install for Microsoft VC Runtime {versionNumber}");
            }
        }
    }
}
