using System;
using Microsoft.Win32;

namespace Rendario.DeployTools.DeployMaps.Helpers
{
    /// <summary>
    /// All reads and deletes go against HKEY_LOCAL_MACHINE in the requested 32-bit or 64-bit view.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Adds the key under a null path.
        /// Creates any subkeys needed to create new entries.
        /// Adds a value to the key name by creating a new value.
        /// </summary>
        /// <param name="rootRegKey"></param>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="writeLog"></param>
        public static void CreateRegistryKeyValueIfNeeded(RegistryKey rootRegKey, string key, string name, string value, Action<string> writeLog)
        {
            // Opened writable, so this needs write access to the key; it is created if absent.
            RegistryKey registryKey = rootRegKey.OpenSubKey(key, true);
            if (registryKey == null)
            {
                registryKey = rootRegKey.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }

            // Always stored as ExpandString, so environment variables in the value expand when it
            // is read.
            registryKey.SetValue(name, value, RegistryValueKind.ExpandString);
            writeLog($"Update in {rootRegKey.Name} the key: {key}\\{name} to {value}");
            registryKey.Close();
        }

        /// <summary>Returns true if specified key exists.</summary>
        /// <param name="key">Path of registry key.</param>
        /// <param name="registryView"></param>
        /// <returns>True if specified key exists.</returns>
        public static bool RegistryKeyExist(string key, RegistryView registryView)
        {
            // The base key handle is never disposed; only the subkey is.
            RegistryKey regKeyAppRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);

            using (RegistryKey subKeyFolder = regKeyAppRoot.OpenSubKey(key))
            {
                return (subKeyFolder != null);
            }
        }

        /// <summary>Returns true if specified key + name exists.</summary>
        /// <param name="key">Path of registry key.</param>
        /// <param name="name">Value of registry key.</param>
        /// <param name="registryView"></param>
        /// <returns>True if specified key + name exists.</returns>
        public static bool IsRegistryKeyValueFound(string key, string name, RegistryView registryView, Action<string> writeLog, out string value)
        {
            // Value stays null on every not-found path.
            value = null;

            RegistryKey regKeyAppRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);

            using (RegistryKey subKeyFolder = regKeyAppRoot.OpenSubKey(key))
            {
                if (subKeyFolder != null)
                {
                    // A value that is not a string, such as a DWORD, or is empty counts as not
                    // found.
                    value = subKeyFolder.GetValue(name) as string;
                    if (!String.IsNullOrEmpty(value))
                    {
                        writeLog("Found key " + key + @"\" + name);
                        return true;
                    }
                }
            }
            writeLog("Not found key " + key + @"\" + name);
            return false;
        }

        /// <summary>Deletes specific subkey and returns true if successful</summary>
        /// <param name="key">subkey to delete</param>
        /// <param name="registryView"></param>
        /// <param name="writeLog"></param>
        /// <returns>True if successful</returns>
        public static bool DeleteSubKey(string key, RegistryView registryView, Action<string> writeLog)
        {
            RegistryKey regKeyAppRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);

            try
            {
                // DeleteSubKey fails on keys that have children, and a missing key throws too;
                // both return false.
                regKeyAppRoot.DeleteSubKey(key);
                writeLog("Deleted key " + key);
                return true;
            }
            catch (Exception)
            {
                writeLog("Cannot delete key " + key);
                return false;
            }
        }
    }
}
