/*
 * Reads and writes a few Windows registry values for the setup launcher, and each method opens its
 * own key and disposes it before returning. The HKLM readers reject null or empty arguments with
 * ArgumentException. When a key or value is missing they return null, false or an empty string
 * instead of throwing. CheckSetupAnalytics and GetDataDriveLetter read values under setupBaseKey,
 * and CheckPrerequisitesBundle scans subkey names under the 32-bit uninstall key. The two
 * SetHKCURunOnceEntry overloads write one RunOnce value for the current user. Calls share no state
 * beyond the constant key paths and the logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using NLog;
using NLog.Config;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    public static class RegistryService
    {
        /// <summary>
        /// Only the two RunOnce writers log through this; the HKLM readers run without logging.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("RegistryService");

        /// <summary>
        /// Relative to HKLM; read by CheckSetupAnalytics and GetDataDriveLetter and never written
        /// in this class.
        /// </summary>
        private static string setupBaseKey = @"SOFTWARE\Valtara Evvovik\CADCAM\Setup";
        /// <summary>
        /// Uninstall entries in the 32-bit view of HKLM; only CheckPrerequisitesBundle reads it,
        /// matching against subkey names rather than values.
        /// </summary>
        private static string msWindowsUninstallWow6432Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Returns the named value under HKLM\path as text via ToString, so a DWORD 1 comes back as
        /// "1"; a missing key and a missing value both yield null rather than an exception.
        /// </summary>
        public static string GetHKLMRegistryString(string path, string key)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException("parameter is null or empty", "path");
            }

            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentException("parameter is null or empty", "key");
            }

            // Opened read-only, so the lookup needs no write access to the key.
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(path, false))
            {
                if (subKey == null)
                {
                    return null;
                }

                if (subKey.GetValue(key, null) == null)
                {
                    return null;
                }

                return subKey.GetValue(key).ToString();
            }
        }

        /// <summary>
        /// Returns true only when a stored SetupAnalyticsCollectorVersion exists and is equal to or
        /// newer than version: with version 2.0, stored "2.1" gives true and stored "1.9" gives
        /// false. A missing key or empty value gives false. Text that Version cannot parse makes
        /// the constructor throw, and a non-string value makes the cast throw.
        /// </summary>
        public static bool CheckSetupAnalytics(Version version)
        {
            if (null == version)
            {
                throw new ArgumentException("parameter is null", "version");
            }

            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(setupBaseKey, false))
            {
                if (regkey != null)
                {
                    string savedVersion = (string)regkey.GetValue("SetupAnalyticsCollectorVersion", string.Empty);
                    if (!string.IsNullOrEmpty(savedVersion))
                    {
                        Version parsedVersion = new Version(savedVersion);
                        if (version.CompareTo(parsedVersion) <= 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether any subkey name under the 32-bit uninstall key contains productGuid as a
        /// case-sensitive substring. For example, "{ABC}" matches subkeys named "{ABC}" or
        /// "{ABC}.bundle" but not "{abc}". A missing uninstall key yields false.
        /// </summary>
        public static bool CheckPrerequisitesBundle(string productGuid)
        {
            if (String.IsNullOrEmpty(productGuid))
            {
                throw new ArgumentException("parameter is null or empty", "productGuid");
            }

            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(msWindowsUninstallWow6432Key,
                                                                            RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (regkey == null)
                {
                    return false;
                }

                string[] subKeys = regkey.GetSubKeyNames();
                foreach (string value in subKeys)
                {
                    if (value.Contains(productGuid))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns the stored DataDriveLetter value into a drive root such as "D:" by keeping only
        /// its first character, so "D:\Data" and "D" both give "D:". The result is empty when the
        /// key or value is missing or when that drive no longer exists, so callers only need to
        /// test for an empty string.
        /// </summary>
        public static string GetDataDriveLetter()
        {
            using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey(setupBaseKey, RegistryKeyPermissionCheck.ReadSubTree))
            {
                //if nothing there return empty drive
                if (regkey == null)
                {
                    return string.Empty;
                }

                string s = regkey.GetValue("DataDriveLetter", string.Empty).ToString();

                if (!string.IsNullOrEmpty(s))
                {
                    s = s[0] + Path.VolumeSeparatorChar.ToString();

                    // Check if drive exists or user changed drive letter
                    if (!new DirectoryInfo(s).Exists)
                    {
                        s = string.Empty;
                    }
                }

                return s;
            }
        }

        /// <summary>
        /// Writes one value named EvvovikSetupLauncher under HKCU RunOnce, so Windows runs appPath
        /// once at this user's next logon. Repeated calls overwrite that value instead of adding
        /// entries.
        /// </summary>
        public static void SetHKCURunOnceEntry(string appPath)
        {
            logger.Trace("Begin SetHKCURunOnceEntry(string appPath)");

            if (String.IsNullOrEmpty(appPath))
            {
                logger.Error("appPath is null or empty!");
                throw new ArgumentException("parameter is null or empty", "appPath");
            }

            // Relative to HKCU, so only the current user's RunOnce list changes.
            string runOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
            logger.Debug("runOnceKey = " + runOnceKey);

            using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(runOnceKey, true))
            {
                // OpenSubKey returns null when the key is absent, so the key is created first and
                // the value is written through the new handle.
                if (regkey == null)
                {
                    logger.Debug("regkey is null creating new key!");
                    using (RegistryKey regkeySub = Registry.CurrentUser.CreateSubKey(runOnceKey))
                    {
                        logger.Debug("setting regkey value = EvvovikSetupLauncher to " + appPath);
                        regkeySub.SetValue("EvvovikSetupLauncher", appPath);
                    }
                }
                else
                {
                    logger.Debug("setting regkey value = EvvovikSetupLauncher to " + appPath);
                    regkey.SetValue("EvvovikSetupLauncher", appPath);
                }
            }

            logger.Trace("End SetHKCURunOnceEntry(string appPath)");
        }

        /// <summary>
        /// Works like the one-argument overload, but stores appPath, one space, then parameters:
        /// "C:\Setup\launcher.exe" with "/resume" gives "C:\Setup\launcher.exe /resume". Both
        /// arguments must be non-empty.
        /// </summary>
        public static void SetHKCURunOnceEntry(string appPath, string parameters)
        {
            logger.Trace("Begin SetHKCURunOnceEntry(string appPath, string parameters)");

            if (String.IsNullOrEmpty(appPath))
            {
                logger.Error("appPath is null or empty!");
                throw new ArgumentException("parameter is null or empty", "appPath");
            }

            if (String.IsNullOrEmpty(parameters))
            {
                logger.Error("parameters is null or empty!");
                throw new ArgumentException("parameter is null or empty", "parameters");
            }

            string runOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
            logger.Debug("runOnceKey = " + runOnceKey);

            using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(runOnceKey, true))
            {
                if (regkey == null)
                {
                    logger.Debug("regkey is null creating new key!");
                    using (RegistryKey regkeySub = Registry.CurrentUser.CreateSubKey(runOnceKey))
                    {
                        string command = appPath + " " + parameters;
                        logger.Debug("setting regkey value = EvvovikSetupLauncher to " + command);
                        regkeySub.SetValue("EvvovikSetupLauncher", command);
                    }
                }
                else
                {
                    string command = appPath + " " + parameters;
                    logger.Debug("setting regkey value = EvvovikSetupLauncher to " + command);
                    regkey.SetValue("EvvovikSetupLauncher", command);
                }
            }

            logger.Trace("End SetHKCURunOnceEntry(string appPath, string parameters)");
        }
    }
}
