/*
 * Installer routines for post-install configuration and licensing. TryGetLicenseState,
 * RegisterLicense, ActivateLicense and ActivateTrialLicense carry DllExport. Each public routine
 * opens the shared LogHelper on a file derived from the caller's log path and closes it in
 * finally. ConfigureMaps imports registry parameters, deploys configuration files, clears file
 * attributes, deletes stale config files, grants Authenticated Users full control on install and
 * log folders, and adds an entry to the licensing tool's registration log. The licensing routines
 * act only when RuntimePolicyHelper.LegacyV2RuntimeEnabledSuccessfully is true; otherwise they
 * leave their results false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Rendario.Applications.Perseus.Licensing;
using Rendario.Applications.Perseus.Licensing.Logging;
using Rendario.DeployTools.DeployMaps.Helpers;
using Rendario.DeployTools.DeployMaps.Services;

namespace Rendario.DeployTools.DeployMaps.InstallScripts
{
    public class MapsInstall_Configure
    {
        const string serverIp = "192.168.0.1";
        private const string RENDARIO_LICENSE_SERVER = "http://licensing.vendor.example/software/licensing";
        private const string BERGSON_LICENSE_SERVER = "http://activation.example";

        public static bool ConfigureMaps([MarshalAs(UnmanagedType.LPTStr)] string installDir, bool temPresent, bool laPresent, bool is64bitApp, int xtVersion, bool semInstall, bool isRunning64Bits, [MarshalAs(UnmanagedType.LPTStr)] string logPath, bool isViewer, bool iqmConfigure)
        {
            // Replace changes every ".log" in the path, so "C:\Temp\setup.log" becomes
            // "C:\Temp\setup_MapsInstall_Configure.log".
            LogHelper.Instance.Initialize(logPath.Replace(".log", "_MapsInstall_Configure.log"));

            try
            {
                LogHelper.Instance.Write("Configuring Maps ...");

                // The steps run in order, and an exception from any step skips the remaining steps
                // and returns false. Health monitoring import and the registration log catch their
                // own errors, so those two never abort the sequence.
                SetUpHealthMonitoringParameters(installDir);
                SetupMicroscopeConfigFiles(installDir, temPresent, laPresent, isViewer, semInstall, iqmConfigure);
                SetupMicroscopeSettings(installDir);
                SetupInstallationDirectory(installDir, is64bitApp, isRunning64Bits, temPresent);
                WriteToRegistrationLog();

                LogHelper.Instance.Write("Maps configuration finished.");
                return true;
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged as separate lines, at Error and Warning
                // severity respectively.
                LogHelper.Instance.Write(ex.Message, LogSeverity.Error, Category.InternalError);
                LogHelper.Instance.Write(ex.StackTrace, LogSeverity.Warning, Category.InternalError);
                LogHelper.Instance.Write("Maps configuration aborted.", LogSeverity.Error, Category.InternalError);
                return false;
            }
            finally
            {
                // Runs on success and failure alike, so the log file handle is released before
                // control returns to the caller.
                LogHelper.Instance.Close();
            }
        }

        private static void SetUpHealthMonitoringParameters(string installDir)
        {
            // The .reg file is taken from the HealthMonitoring subfolder of the install directory.
            var pathToRegFile = Path.Combine(installDir, @"HealthMonitoring\parameterSet.Install.reg");
            var externalProcess = new Process();

            try
            {
                externalProcess.StartInfo.FileName = "reg.exe";
                externalProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                externalProcess.StartInfo.CreateNoWindow = true;
                // UseShellExecute must be false for CreateNoWindow to take effect.
                externalProcess.StartInfo.UseShellExecute = false;
                // The path is quoted so spaces in installDir survive. /reg:64 makes reg.exe write
                // to the 64-bit registry view even when called from a 32-bit process.
                externalProcess.StartInfo.Arguments = $@"import ""{pathToRegFile}"" /reg:64";
                externalProcess.Start();

                // Wait for exit so that the registry importation is finished before making use of it.
                externalProcess.WaitForExit();
            }
            catch (Exception ex)
            {
                // Only exceptions from starting or waiting on the process reach this point;
                // reg.exe's exit code is not read.
                LogHelper.Instance.WriteException("Could not import the health monitoring parameters.", Category.Configuration, "MapsInstall_Configure.SetUpHealthMonitoringParameters", ex);
                // Logging and returning, rather than rethrowing, lets ConfigureMaps continue with
                // its remaining steps.
                return;
            }
            finally
            {
                externalProcess.Dispose();
            }
        }

        [DllExport]
        public static bool TryGetLicenseState(
            [MarshalAs(UnmanagedType.LPTStr)]string logPath,
            out bool isTrialLicense,
            out bool isExpired,
            out bool isRegistered,
            out bool isActivated,
            out bool success)
        {
            // Out parameters are assigned before the try because C# requires them to be set on
            // every path, including the exception path.
            LogHelper.Instance.Initialize(logPath.Replace(".log", "_MapsInstall_LicenseState.log"));

            success = false;
            isTrialLicense = isExpired = isRegistered = isActivated = false;

            try
            {
                // A return of true means no exception occurred, while success tells whether the
                // license values were actually read. If the legacy runtime is not enabled, the
                // method returns true with every output false.
                LogHelper.Instance.Write($"Trying to retrieve licensing details...");

                if (RuntimePolicyHelper.LegacyV2RuntimeEnabledSuccessfully)
                {
                    var pkLicensing = new LicenseService(LogHelper.Instance);
                    isTrialLicense = pkLicensing.IsTrialLicense;
                    isExpired = pkLicensing.IsExpired;
                    isRegistered = pkLicensing.IsRegistered;
                    isActivated = pkLicensing.IsValid;

                    success = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Instance.WriteException("An exception occurred while checking the license status", Category.InternalError, "MapsInstall_Configure", ex);
                return false;
            }
            finally
            {
                // Reached on every path. On an exception, success is still false here, because it
                // is set only as the last step of the read.
                LogHelper.Instance.Write(success ? "Successfully retrieved licensing detail" : "Could not retrieve licensing details.");
                LogHelper.Instance.Close();
            }
        }

        [DllExport]
        public static bool RegisterLicense(
            [MarshalAs(UnmanagedType.LPTStr)]string logPath,
            [MarshalAs(UnmanagedType.LPTStr)]string tempDir)
        {
            var success = false;

            // RegisterLicense and ActivateLicense use the same log name, and Initialize deletes
            // the existing file, so each call replaces the log of the previous one.
            LogHelper.Instance.Initialize(logPath.Replace(".log", "_MapsInstall_License.log"));

            try
            {
                if (RuntimePolicyHelper.LegacyV2RuntimeEnabledSuccessfully)
                {
                    var path = GetLicenseActivationAppPath();

                    var key = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";
                    var licenseDisplayName = "Maps 3.0";

                    // The licence management service is started before the tool is run.
                    ServiceHelper.Start("LicenceManagementService", LogHelper.Instance.Write);

                    // Every value is wrapped in escaped quotes so that values with spaces reach
                    // the tool as single arguments.
                    var activationInfo = $"/CP /I \"{key}\" /N \"{licenseDisplayName}\" /M \"{RENDARIO_LICENSE_SERVER}\" /A \"{BERGSON_LICENSE_SERVER}\"";
                    success = ProgramHelper.RunInstall(path, activationInfo, "PK Licensing registration", LogHelper.Instance.Write, true);
                }

                // The result is the tool run's outcome, and it is false when the legacy runtime is
                // not enabled.
                return success;
            }
            catch (Exception ex)
            {
                LogHelper.Instance.WriteException("An exception occurred while registering license.", Category.InternalError, "MapsInstall_RegisterLicense", ex);
                // Returns whatever success held when the exception was thrown, which is false
                // unless RunInstall had already returned true.
                return success;
            }
            finally
            {
                LogHelper.Instance.Write(success ? "License registration succeeded" : "License registration failed.");
                LogHelper.Instance.Close();
            }
        }

        [DllExport]
        public static bool ActivateLicense(
            [MarshalAs(UnmanagedType.LPTStr)]string logPath,
            [MarshalAs(UnmanagedType.LPTStr)]string tempDir)
        {
            var success = false;

            LogHelper.Instance.Initialize(logPath.Replace(".log", "_MapsInstall_License.log"));

            try
            {
                if (RuntimePolicyHelper.LegacyV2RuntimeEnabledSuccessfully)
                {
                    var path = GetLicenseActivationAppPath();

                    var key = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";

                    ServiceHelper.Start("LicenceManagementService", LogHelper.Instance.Write);

                    // Runs the same tool as RegisterLicense, passing /CA and the key instead of
                    // /CP and the server details.
                    success = ProgramHelper.RunInstall(
                        path,
                        $"/CA /I \"{key}\" ",
                        "PK Licensing activation",
                        LogHelper.Instance.Write,
                        true);
                }

                return success;
            }
            catch (Exception ex)
            {
                LogHelper.Instance.WriteException("An exception occurred while activating license.", Category.InternalError, "MapsInstall_ActivateLicense", ex);
                return success;
            }
            finally
            {
                LogHelper.Instance.Write(success ? "License activation succeeded" : "License activation failed.");
                LogHelper.Instance.Close();
            }
        }

        [DllExport]
        public static bool ActivateTrialLicense([MarshalAs(UnmanagedType.LPTStr)]string logPath)
        {
            LogHelper.Instance.Initialize(logPath.Replace(".log", "_MapsInstall_License.log"));
            var success = false;
            // There is no catch here, so an exception from the licensing service propagates to the
            // caller after the log is closed. Unlike the other licensing routines, no final
            // success line is logged.
            try
            {
                if (RuntimePolicyHelper.LegacyV2RuntimeEnabledSuccessfully)
                {
                    var pkLicensing = new LicenseService(LogHelper.Instance);
                    pkLicensing.StartTrialLicense();
                    success = true;
                }
            }
            finally
            {
                LogHelper.Instance.Close();
            }

            return success;
        }

        private static string GetLicenseActivationAppPath()
        {
            // The Program Files (x86) location is checked first, then Program Files; an empty
            // string is returned when neither holds the tool.
            var path = $@"C:\Program Files (x86)\RENDARIO\Licensing\PKLicensing.exe";
            if (!File.Exists(path))
            {
                path = $@"C:\Program Files\RENDARIO\Licensing\PKLicensing.exe";
            }

            if (!File.Exists(path))
            {
                LogHelper.Instance.Write($"PKLicensing tool not found. Skipping registration.");
                return string.Empty;
            }

            return path;
        }

        private static string GetPkLicensingDir()
        {
            // The directory is located in the same order as the executable, and the returned path
            // keeps its trailing backslash.
            var path = $@"C:\Program Files (x86)\RENDARIO\Licensing\";
            if (!Directory.Exists(path))
            {
                path = $@"C:\Program Files\RENDARIO\Licensing\";
            }

            if (!Directory.Exists(path))
            {
                LogHelper.Instance.Write($"PKLicensing directory not found.");
                return string.Empty;
            }

            return path;
        }

        private static void WriteToRegistrationLog()
        {
            // Nothing is read or written unless the legacy runtime is enabled.
            if (RuntimePolicyHelper.LegacyV2RuntimeEnabledSuccessfully)
            {
                LogHelper.Instance.Write($"Checking Registration.log");
                var license = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";
                var name = "Maps 3.0";

                // If GetPkLicensingDir returned empty, Path.Combine yields just
                // "Registration.log", which resolves against the current working directory.
                var registrationFile = Path.Combine(GetPkLicensingDir(), "Registration.log");

                try
                {
                    string line;
                    var dict = new Dictionary<string, string>();

                    if (File.Exists(registrationFile))
                    {
                        using (StreamReader file = new StreamReader(registrationFile))
                        {
                            while ((line = file.ReadLine()) != null)
                            {
                                // Split on '=': "A=B" is accepted, "A=" is accepted with an empty
                                // value, and "A=B=C" gives three parts and is logged as a bad
                                // line.
                                var parts = line.Split('=');
                                if (parts.Length == 2)
                                {

                                    // Dictionary.Add throws ArgumentException when a name repeats,
                                    // which jumps to the catch below, so nothing is appended in
                                    // that case.
                                    dict.Add(parts[0], parts[1]);
                                }
                                else
                                {
                                    LogHelper.Instance.Write("Bad line in Registration.log: " + line, LogSeverity.Error);
                                }
                            }

                            file.Close();
                        }
                    }

                    // The lookup uses the dictionary's default, case-sensitive comparer on
                    // untrimmed text, so " Maps 3.0" with a leading space would not match.
                    if (!dict.Keys.Contains(name))
                    {
                        LogHelper.Instance.Write($"Adding to Registration.log: {name}");
                        // Opening in append mode creates the file if it is missing, and it keeps
                        // existing entries.
                        using (StreamWriter streamWriter = new StreamWriter(registrationFile, true))
                        {
                            streamWriter.WriteLine($"{name}={license}");
                            streamWriter.Close();
                        }
                    }
                    else
                    {
                        LogHelper.Instance.Write("Entry already exists in Registration.log");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.WriteException("Error updating the Registration.log", Category.InternalError,
                        "MapsInstall_Configure.WriteToRegistrationLog", ex);
                }
            }
        }


        private static void SetupMicroscopeSettings(string installDir)
        {
            var microscopeSettingsFile = Path.Combine(installDir, "Common.SAL.MicroscopeSettings.config");
            // An absent file is only logged.
            RemoveFileReadOnly(microscopeSettingsFile);
        }

        private static void SetupInstallationDirectory(string installDir, bool is64bitApp, bool isRunning64Bits, bool temPresent)
        {
            // The ProgramData folder is named after the last segment of installDir, so
            // "D:\Apps\Maps" gives "<CommonApplicationData>\Maps\Configuration\Omp.config".
            var applicationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.GetFileName(installDir));
            var ompConfigFile = Path.Combine(applicationPath, @"Configuration\Omp.config");
            DeleteFileIfExists(ompConfigFile);


            var appConfigFile = Path.Combine(installDir, "App.config");
            // A locked or protected file makes File.Delete throw, which aborts ConfigureMaps.
            DeleteFileIfExists(appConfigFile);

            CreateAndSetFolderFullPermission(installDir);

            var systemLogging = @"C:\Program Files\RENDARIO\Log\Maps";
            CreateAndSetFolderFullPermission(systemLogging);

            if (temPresent)
            {
                var temConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel Scientific Maps", "Configuration");
                CreateAndSetFolderFullPermission(temConfigDir);
            }

            // Both operands are evaluated, and the condition holds only for a 32-bit application
            // on a 64-bit system, which also needs the x86 log folder.
            if (!is64bitApp & isRunning64Bits)
            {
                CreateAndSetFolderFullPermission("C:\\Program Files (x86)\\RENDARIO\\Log\\Maps");
            }
        }

        private static void CreateAndSetFolderFullPermission(string folderPath)
        {

            LogHelper.Instance.Write($"Setting permission on {folderPath}");
            DirectoryInfo folderInfo;

            if (Directory.Exists(folderPath))
            {
                LogHelper.Instance.Write($"Directory {folderPath} already exists.");
                folderInfo = new DirectoryInfo(folderPath);
            }
            else
            {
                LogHelper.Instance.Write($"Creating directory {folderPath}.");
                folderInfo = Directory.CreateDirectory(folderPath);
            }

            // Built from a well-known SID rather than a group name, so it resolves the same way on
            // localized Windows installs.
            var grantedSecurityId = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            var folderSecurity = folderInfo.GetAccessControl(AccessControlSections.Access);

            // AddAccessRule throws InvalidOperationException on a non-canonical ACL, so the access
            // rules are reordered first.
            CanonicalizeDacl(folderPath, folderSecurity);

            folderSecurity.AddAccessRule(new FileSystemAccessRule(
                grantedSecurityId,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.NoPropagateInherit,
                AccessControlType.Allow));

            // Only this call persists the change; a failure here propagates and aborts
            // ConfigureMaps.
            folderInfo.SetAccessControl(folderSecurity);

            LogHelper.Instance.Write("Permissions successfully set for Authenticated Users.");
        }

        // When setting the permission we need to ensure the parent dir canonical is canonical
        // See https://support.microsoft.com/en-us/help/319004/how-to-convert-dacls-to-the-canonical-form-in-windows-server-2003
        private static void CanonicalizeDacl(string folderPath, NativeObjectSecurity objectSecurity)
        {
            // Called by CreateAndSetFolderFullPermission before it adds a rule. It returns at once
            // when the rules are already canonical.
            if (objectSecurity == null) { throw new ArgumentNullException("objectSecurity"); }
            if (objectSecurity.AreAccessRulesCanonical) { return; }

            LogHelper.Instance.Write($"{folderPath} is a directory with a non-canonical ACL.");
            var rawSd = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
            var denyObj = new List<CommonAce>();
            var deny = new List<CommonAce>();
            var allowObj = new List<CommonAce>();
            var allow = new List<CommonAce>();
            var inherited = new List<CommonAce>();
            // Inherited entries are set aside first, keeping their relative order; the rest are
            // grouped by type, and types the switch does not list are skipped.
            foreach (CommonAce ace in rawSd.DiscretionaryAcl)
            {
                if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                {
                    inherited.Add(ace);
                    continue;
                }

                switch (ace.AceType)
                {
                    case AceType.AccessAllowed:
                        allow.Add(ace);
                        break;
                    case AceType.AccessDenied:
                        deny.Add(ace);
                        break;
                    case AceType.AccessAllowedObject:
                        allowObj.Add(ace); break;
                    case AceType.AccessDeniedObject:
                        denyObj.Add(ace); break;
                    default:
                        continue;
                }
            }

            int aceIndex = 0;
            var newDacl = new RawAcl(rawSd.DiscretionaryAcl.Revision, rawSd.DiscretionaryAcl.Count);
            // The new order is explicit deny, deny-object, allow, allow-object, and finally
            // inherited entries.
            deny.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            denyObj.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            allow.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            allowObj.ForEach(x => newDacl.InsertAce(aceIndex++, x));
            inherited.ForEach(x => newDacl.InsertAce(aceIndex++, x));

            // Any skipped entry leaves the count short; for example, five entries with one
            // unlisted type give aceIndex 4, so the method throws rather than drop a permission.
            if (aceIndex != rawSd.DiscretionaryAcl.Count)
            {
                throw new InvalidOperationException($"The DACL cannot be canonicalized for {folderPath} since it would potentially result in a loss of information.");
            }
            rawSd.DiscretionaryAcl = newDacl;
            // Only the in-memory security object changes here; the caller's SetAccessControl
            // writes it to disk.
            objectSecurity.SetSecurityDescriptorSddlForm(rawSd.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);

            // A second check confirms that the reordering actually produced a canonical ACL before
            // the caller modifies it.
            if (!objectSecurity.AreAccessRulesCanonical)
            {
                throw new InvalidOperationException($"Failed to reorder permission for {folderPath}. Its access control list is not in canonical form and therefore cannot be modified.");
            }

            LogHelper.Instance.Write($"Permission has been correctly reordered for {folderPath}.");
        }


        private static void SetupMicroscopeConfigFiles(string installDir, bool temPresent, bool laPresent, bool isViewer, bool semInstall, bool iqmConfigure)
        {
            var deploySvc = new DeployService();
            // DeployService receives LogHelper's Write as its logging callback before DeployMaps
            // runs. Its output therefore shares this log and needs it open.
            deploySvc.Init(LogHelper.Instance.Write);

            // The positional flags pass isViewer negated in two places and fix three further
            // arguments to false, false and true.
            deploySvc.DeployMaps(installDir, null, laPresent, temPresent, isViewer, false, !isViewer, semInstall, !isViewer, iqmConfigure, false, true);
        }

        private static void RemoveFileReadOnly(string filePath)
        {
            if (!File.Exists(filePath))
            {
                LogHelper.Instance.Write($"Could not find {filePath}. Did no change the attribute.");
                return;
            }
            try
            {
                // Setting Normal clears every attribute on the file, not only read-only.
                File.SetAttributes(filePath, FileAttributes.Normal);
                LogHelper.Instance.Write($"Successfully reset file attribute for {filePath}.");
            }
            catch (Exception)
            {
                // Failures are logged but not rethrown, so configuration carries on.
                LogHelper.Instance.Write($"Failed to clear read only attribute for {filePath}.");
            }
        }

        private static void ReplaceLineInFile(string filePath, string searchText, string replacementLineText)
        {
            bool hasUpdatedContent = false;

            if (!File.Exists(filePath))
            {
                LogHelper.Instance.Write($"Could not find {filePath}.");
                return;
            }

            // Every line that contains searchText is replaced in full. hasUpdatedContent is set
            // inside the lambda, which works because ToList runs the query before the check below.
            var lines = File.ReadAllLines(filePath).Select(x =>
            {
                if (x.Contains(searchText))
                {
                    hasUpdatedContent = true;
                    return replacementLineText;
                }

                return x;
            }).ToList();

            if (hasUpdatedContent)
            {
                File.WriteAllLines(filePath, lines);
                LogHelper.Instance.Write($"Successfully updated content of {filePath}.");
            }
            else
            {
                LogHelper.Instance.Write($"Content of {filePath} has not been updated because {searchText} has not be found.");
            }
        }

        private static void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                // Exceptions from File.Delete are not caught here and propagate to ConfigureMaps.
                File.Delete(path);
                LogHelper.Instance.Write($"Successfully deleted {path}.");
            }
            else
            {
                LogHelper.Instance.Write("No need to delete " + path + " because it is not present.");
            }
        }
    }
}
