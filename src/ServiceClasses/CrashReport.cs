/*
 * Gathers environment details for a crash report while a CrashReport is constructed. These are
 * version numbers read from registry subkeys, the executing assembly's version, the current
 * culture name, an OS description and the machine key from RegistrationInfo. The Error chain
 * starts empty and is filled in by the caller. Registry key and value names pass through
 * DiagnosticsHelper.Decrypt before use.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Globalization;
using System.Diagnostics;
using UsabilityStudio.Classes;
using System.Reflection;
using System.Management;

namespace UsabilityStudio.ServiceClasses
{
    /// <summary>
    /// One link in an exception chain: InnerError points to the next inner level, and null ends the
    /// chain; both strings default to empty rather than null.
    /// </summary>
    public class ErrorDetail
    {
        public string StackTrace = "";
        public string Message = "";
        public ErrorDetail InnerError = null;
    }

    /// <summary>
    /// All data is gathered once in the constructor, and the public fields are then read when the
    /// report is sent.
    /// </summary>
    public class CrashReport //get information for crashreport
    {
        public CrashReport()
        {                
            // Each Version is stored as its string form, in the order the registry enumeration
            // returned it.
            Collection<Version> versions = InstalledDotNetVersions();

            foreach (Version version in versions)
            {
                InstalledVersions.Add(version.ToString());
            }      
            
            AppVersion = AssemblyName.GetAssemblyName(Assembly.GetExecutingAssembly().Location).Version.ToString();

            CultureName = CultureInfo.CurrentCulture.Name;

            OperatingSystem os = Environment.OSVersion;
            // The OS version string and the platform enum name are joined around a value returned
            // by DiagnosticsHelper.Decrypt.
            OsDescription = os.VersionString + DiagnosticsHelper.Decrypt("kJS36gZiyWnKBimqP8YwcQ==") + os.Platform;

            
            RegistrationInfo registration = new RegistrationInfo();
            MachineId = registration.MachineKey;
        }

        /// <summary>
        /// Returns an empty collection when the root key cannot be opened; otherwise it walks every
        /// direct subkey and collects distinct versions.
        /// </summary>
        private static Collection<Version> InstalledDotNetVersions()
        {            
            Collection<Version> versions = new Collection<Version>();
                                   
            RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(DiagnosticsHelper.Decrypt("+iLCUIWq5hN52qAWvQADS/I2hZTz2xq7favBv3qon23HNBgQip08LpNfyU4DbRzZ"));
            if (ndpKey != null)
            {
                string[] subKeyNames = ndpKey.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames)
                {
                    // Each subkey is checked on its own and through two child keys, and one
                    // version can be found at several levels. A missing child key yields null,
                    // which AddInstalledVersion ignores. Every key opened here is closed again.
                    using (RegistryKey subKey = ndpKey.OpenSubKey(subKeyName))
                    using (RegistryKey clientKey = subKey.OpenSubKey(DiagnosticsHelper.Decrypt("LYR2Rpt28p8=")))
                    using (RegistryKey fullKey = subKey.OpenSubKey(DiagnosticsHelper.Decrypt("ToyaeoqH09Y=")))
                    {
                        AddInstalledVersion(subKey, subKeyName, versions);
                        AddInstalledVersion(clientKey, subKeyName, versions);
                        AddInstalledVersion(fullKey, subKeyName, versions);
                    }
                }
                ndpKey.Close();
            }
            return versions;
        }

        private static void AddInstalledVersion(RegistryKey parentKey, string subVersionName, Collection<Version> versions)
        {
            if (parentKey != null)
            {
                // Convert.ToString turns a missing value (null) into an empty string, so a key
                // without this value fails the "1" check and adds nothing.
                string install = Convert.ToString(parentKey.GetValue(DiagnosticsHelper.Decrypt("DliSoKLvN78=")));
                if (install == "1")
                {
                    string versionText = Convert.ToString(parentKey.GetValue(DiagnosticsHelper.Decrypt("ZRx+kE9w7Qs=")));

                    // When no version text is stored, the subkey name from the root key is used
                    // with a leading "v" removed, even for the child keys; for example,
                    // "v2.0.50727" becomes "2.0.50727".
                    if (string.IsNullOrEmpty(versionText))
                    {
                        if (subVersionName.StartsWith("v"))
                            versionText = subVersionName.Substring(1);
                        else
                            versionText = subVersionName;
                    }
                    // The Version constructor throws when the text is not numeric or has fewer
                    // than two parts, such as a bare "4", and that exception is not caught in this
                    // class.
                    Version version = new Version(versionText);

                    // Version compares by its components, so a number found under a subkey and
                    // again under its child keys is added only once.
                    if (!versions.Contains(version))
                        versions.Add(version);
                }
            }
        }

        public string OsDescription = "";
        public string AppVersion = "";
        public ObservableCollection<string> InstalledVersions = new ObservableCollection<string>();
        public string MachineId = "";
        public string CultureName = "";
        /// <summary>
        /// Starts as an empty detail, and the App exception handler replaces it with the filled
        /// chain.
        /// </summary>
        public ErrorDetail Error = new ErrorDetail();
    }
}
