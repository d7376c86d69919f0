/*
 * Runs external installers and uninstallers as child processes and reads the machine's uninstall
 * registry entries to decide whether a product is present, how it compares with a wanted version
 * and which uninstall command applies. RunInstall logs a heading and delegates to Execute, which
 * starts the process, streams its output lines to the caller's log callback and returns the exit
 * code. Uninstall picks an msiexec or IDriver command through RegistryHelper, runs it through
 * RunInstall, then re-reads the registry to judge success. Several registry lookups log through
 * the shared LogHelper instance rather than writeLog; IsRunning opens and closes that instance
 * itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Rendario.DeployTools.DeployMaps.Helpers
{
    public static class ProgramHelper
    {
        /// <summary>
        /// Paths, relative to programFilesDir, of the driver executable for each engine version
        /// that Uninstall recognises in an uninstall command; a programFilesDir of C:\Program Files
        /// (x86) yields C:\Program Files (x86)\Common Files\InstallShield\Driver\7\Intel
        /// 32\IDriver.exe for the first.
        /// </summary>
        private const string iDriver7 = @"Common Files\InstallShield\Driver\7\Intel 32\IDriver.exe";
        private const string iDriver8 = @"Common Files\InstallShield\Driver\8\Intel 32\IDriver.exe";
        private const string iDriver1050 = @"Common Files\InstallShield\Driver\1050\Intel 32\IDriver.exe";

        /// <summary>
        /// Runs an install or un-install. Logs output.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="args"></param>
        /// <param name="productName"></param>
        /// <param name="writeLog"></param>
        /// <param name="isFilePath">True if fileName is a full file path.</param>
        /// <param name="isUninstalling"></param>
        /// <param name="shellExecute"></param>
        /// <returns>True if the install was successful</returns>
        public static bool RunInstall(string fileName, string args, string productName, Action<string> writeLog, bool isFilePath = true, bool isUninstalling = false, string workingDir = null, bool shellExecute = false)
        {
            string preText = isUninstalling ? "Uninstalling " : "Installing ";
            writeLog(preText + productName + ".");

            // Only exit code 0 counts as success, so Execute's -1 for a missing file and any
            // non-zero code from the installer itself both give false.
            int result = Execute(fileName, args, productName, writeLog, isFilePath, workingDir, shellExecute);

            return result == 0;
        }

        /// <summary>
        /// Runs the specific program from command line. Log info.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="args"></param>
        /// <param name="productName"></param>
        /// <param name="writeLog"></param>
        /// <param name="isFilePath">True if fileName is a full file path.</param>
        /// <param name="workingDir">Optional: working directory</param>
        /// <param name="shellExecute">Use shell execute (No need to redirect processInfo)</param>
        /// <returns>The exit code.</returns>
        public static int Execute(string fileName, string args, string productName, Action<string> writeLog, bool isFilePath = true, string workingDir = null, bool shellExecute = false)
        {
            // When isFilePath is false the name goes to the process start unchanged, so a bare
            // name such as msiexec.exe is found by the system search instead of being tested by
            // File.Exists, which resolves relative names against the current directory only.
            if (!isFilePath || File.Exists(fileName))
            {
                using (Process p = new Process())
                {
                    // Redirection is the inverse of shellExecute because the shell launch mode
                    // does not allow redirected streams; with shell execution the output is not
                    // captured and the handlers below never fire.
                    var processInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = false,
                        UseShellExecute = shellExecute,
                        FileName = fileName,
                        Arguments = args,
                        RedirectStandardInput = !shellExecute,
                        RedirectStandardOutput = !shellExecute,
                        RedirectStandardError = !shellExecute,
                    };

                    if(workingDir != null)
                    {
                        processInfo.WorkingDirectory = workingDir;
                    }

                    p.StartInfo = processInfo;

                    // Lines from stdout and stderr arrive on background threads, so writeLog may
                    // be called from both streams at once; when a stream ends the event fires once
                    // more with null Data, and that null is passed on too.
                    p.OutputDataReceived += (_, e) => { writeLog(e.Data); };
                    p.ErrorDataReceived += (_, e) => { writeLog(e.Data); };

                    writeLog(string.Format("Executing: {0} {1}", fileName, args));
                    // Start throws when the program cannot be launched, for example an unknown
                    // bare name; the exception is not caught here and reaches the caller.
                    p.Start();
                    if (!shellExecute)
                    {
                        // Reading must begin after Start and before the wait; without draining
                        // both pipes, a process writing a lot of output could block on a full
                        // buffer and never exit.
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();
                    }
                    // The parameterless wait also waits for the redirected streams to reach their
                    // end, so every output line has been logged before the exit code is returned.
                    p.WaitForExit();

                    return p.ExitCode;
                }
            }
            else
            {
                // -1 marks a missing file; an installer that itself exits with -1 cannot be told
                // apart from this case by the return value.
                writeLog(string.Format("{0} executable not found: {1}.", productName, fileName));
                return -1;
            }
        }

        /// <summary>
        ///<param name="productName">Uinstallable product name. Use to set dll parameter</param>
        /// <param name="productGuid">Guid of the uninstallable product for which to remove registry entries.</param>
        /// <param name="productVersion">The intended version - this function will compare the intended to the on in the registry for comparison if the product is installed.</param>
        /// <param name="isRunning64Bits">True if the deploy process is running 64 bits.</param>
        /// <param name="writeLog"></param>
        /// <returns>-1 If the product installed shows less than intended version(uninstall), 0 if product shows intended version (good), 1 if the uninstalled product is greater than the intended version(install and see if system allows downgrade)</returns>
        /// </summary>
        public static int? IsProductInstalled(string productName, string productGuid, string productVersion, bool isRunning64Bits, Action<string> writeLog)
        {
            string registryUninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            string registryUninstallValueProduct = "DisplayVersion";
            writeLog(string.Format("Checking if {0} is installed.", productName));
            // DisplayVersion under the GUID key is searched in the 32-bit view first and in the
            // 64-bit view only when isRunning64Bits is true; short-circuiting leaves foundVersion
            // holding the value from whichever view answered first.
            if (RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + productGuid, registryUninstallValueProduct, RegistryView.Registry32, LogHelper.Instance.Write, out string foundVersion)
                || (isRunning64Bits && RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + productGuid, registryUninstallValueProduct, RegistryView.Registry64, LogHelper.Instance.Write, out foundVersion)))
            {
                // Version parsing throws for a value with a single part or non-numeric parts, and
                // nothing here catches it. Example: found 1.4.2 against intended 1.5 gives a
                // negative result, 1.5 against 1.5 gives 0, and 2.0 against 1.5 gives a positive
                // one.
                Version version = new Version(foundVersion);
                Version intendedVersion = new Version(productVersion);
                int versionComparison = version.CompareTo(intendedVersion);
                writeLog(string.Format("{0} is installed. It is version {1}.", productName, foundVersion));
                return versionComparison;
            }
            writeLog(string.Format("{0} is not installed.", productName));
            // null, rather than a comparison value, means neither view holds a non-empty
            // DisplayVersion string.
            return null;
        }

        /// <summary>
        /// For an installshield2013+ installer, uninstall it.
        /// Returns true on success, otherwise returns false.
        /// </summary>
        public static bool Uninstall(string productName, string productGuid, bool isRunning64Bits, string programFilesDir,
            string issFilePath, Action<string> writeLog)
        {
            string registryUninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
            string registryUninstallValueProduct = "DisplayVersion";


            writeLog(string.Format("Checking if {0} is installed.", productName));
            // regView records which view held the entry, so the UninstallString lookups and the
            // key deletion below use that same view; every path that continues overwrites Default.
            RegistryView regView = RegistryView.Default;
            if (RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + productGuid, registryUninstallValueProduct, RegistryView.Registry32, LogHelper.Instance.Write, out string foundVersion))
            {
                regView = RegistryView.Registry32;
            }
            else if (isRunning64Bits && RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + productGuid, registryUninstallValueProduct, RegistryView.Registry64, LogHelper.Instance.Write, out foundVersion))
            {
                regView = RegistryView.Registry64;
            }
            else
            {
                writeLog(string.Format("{0} is not installed.", productName));
                // A product that is already absent counts as successfully uninstalled.
                return true;
            }
            writeLog(string.Format("{0} is installed.", productName));
            writeLog(string.Format("Removing previous version of {0}.", productName));

            string fileName = "";
            string args = "";
            // runAsDriver is handed to RunInstall as isFilePath: false for msiexec, so the bare
            // name skips File.Exists, and true for a driver path, so a missing driver gives the -1
            // failure instead of a launch exception.
            bool runAsDriver = false;

            // The substring test is case-sensitive, so an UninstallString naming the tool in other
            // casing is handled by the second branch instead.
            if (RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + productGuid, "UninstallString", regView, writeLog, out string uninstallString) && uninstallString.Contains("MsiExec.exe"))
            {
                fileName = "msiexec.exe";
                // msiexec's /x removes the product by its GUID and /qb shows a basic progress
                // window without prompts.
                args = "/x " + productGuid + " /qb";

                // Any non-zero msiexec exit code, including those asking for a restart, returns
                // false here before the registry recheck runs.
                if (!RunInstall(fileName, args, productName, writeLog, runAsDriver, true))
                {
                    writeLog(string.Format("Failed to launch uninstall for {0}.", productName));
                    return false;
                }

                // An MSI product can also carry an InstallShield_ prefixed uninstall key; it is
                // deleted so that no entry for the removed product stays behind.
                if (RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + "InstallShield_" + productGuid, "UninstallString", regView, writeLog, out string installShield))
                {
                    RegistryHelper.DeleteSubKey(registryUninstallPath + "InstallShield_" + productGuid, regView, writeLog);
                }
            }
            else if (RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + "InstallShield_" + productGuid, "UninstallString", regView, writeLog, out uninstallString))
            {
                // The driver version is read from the recorded uninstall command. All three cases
                // use the same arguments: /M with the GUID, /s for silent, and /f1 with the quoted
                // response-file path.
                if (uninstallString.Contains(@"Driver\7"))
                {
                    fileName = Path.Combine(programFilesDir, iDriver7);
                    args = "/M" + productGuid + " /s /f1\"" + issFilePath + "\"";
                    runAsDriver = true;
                }
                else if (uninstallString.Contains(@"Driver\8"))
                {
                    fileName = Path.Combine(programFilesDir, iDriver8);
                    args = "/M" + productGuid + " /s /f1\"" + issFilePath + "\"";
                    runAsDriver = true;
                }
                else if (uninstallString.Contains(@"Driver\1050"))
                {
                    fileName = Path.Combine(programFilesDir, iDriver1050);
                    args = "/M" + productGuid + " /s /f1\"" + issFilePath + "\"";
                    runAsDriver = true;
                }
                else
                {
                    // A key whose command names none of the known drivers falls back to msiexec,
                    // with runAsDriver still false.
                    fileName = "msiexec.exe";
                    args = " /x " + productGuid + " /qb";
                }

                if (!RunInstall(fileName, args, productName, writeLog, runAsDriver, true))
                {
                    writeLog(string.Format("Failed to launch uninstall for {0}.", productName));
                    return false;
                }
            }
            // Success is judged only by the registry: DisplayVersion must be gone from the 32-bit
            // view and, when isRunning64Bits, from the 64-bit view. If neither key had an
            // UninstallString, nothing ran, the entry remains and this reports failure.
            if (RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + productGuid, registryUninstallValueProduct, RegistryView.Registry32, LogHelper.Instance.Write, out foundVersion) || (isRunning64Bits && RegistryHelper.IsRegistryKeyValueFound(registryUninstallPath + productGuid, registryUninstallValueProduct, RegistryView.Registry64, LogHelper.Instance.Write, out foundVersion)))
            {
                writeLog(string.Format("Failed to uninstall {0}.", productName));
                return false;
            }
            else
            {
                writeLog(string.Format("Successfully uninstalled {0}.", productName));
                return true;
            }
        }

        /// <summary>
        /// Reports whether any process's executable path equals programExePath exactly, with the
        /// same case and form; any exception is logged and gives false.
        /// </summary>
        public static bool IsRunning([MarshalAs(UnmanagedType.LPTStr)] string programExePath,
                                    [MarshalAs(UnmanagedType.LPTStr)] string logPath)
        {
            // The shared log is pointed at a sibling file, so C:\Logs\deploy.log becomes
            // C:\Logs\deploy_IsRunning.log, and it is closed in finally on every path.
            LogHelper.Instance.Initialize(logPath.Replace(".log", "_IsRunning.log"));
            try
            {
                LogHelper.Instance.Write("Checking if maps is running");
                string selectQuery = "SELECT ProcessId, ExecutablePath FROM Win32_Process";
                using (var searcher = new ManagementObjectSearcher(selectQuery))
                using (var results = searcher.Get())
                {
                    // The join keeps only processes present in both snapshots, matched by id. WMI
                    // returns ProcessId as an unsigned 32-bit value, so it is unboxed as uint
                    // before the int conversion, because unboxing it straight to int would throw.
                    var query = from p in Process.GetProcesses()
                                join mo in results.Cast<ManagementObject>()
                                on p.Id equals (int)(uint)mo["ProcessId"]
                                select new
                                {
                                    Process = p,
                                    Path = (string)mo["ExecutablePath"],
                                };
                    // A process whose path WMI cannot read has a null Path and matches no non-null
                    // programExePath.
                    var running = query.Any(x => x.Path == programExePath);
                    LogHelper.Instance.Write("Running : " + running);
                    return running;
                }
            }
            catch (Exception e)
            {
                LogHelper.Instance.Write(e.ToString());
                LogHelper.Instance.Write("IsRunning aborted.");
                return false;
            }
            finally
            {
                LogHelper.Instance.Close();
            }
        }
    }
}
