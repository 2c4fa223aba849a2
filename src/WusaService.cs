using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NLog;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    /// <summary>
    /// Returns wusa.exe's exit code as uint, or uint.MaxValue when wusa.exe was never run.
    /// </summary>
    public static class WusaService
    {
        #region private members

        private static Logger logger { get; } = LogManager.GetLogger(nameof(WusaService));

        #endregion

        #region public members

        /// <summary>
        /// Installs a Windows update dependent on the kb number
        /// </summary>
        /// <param name="kbNumber"></param>
        public static uint InstallWindowsUpdate(string kbNumber)
        {
            // An empty kbNumber would name the file "windows6.1-kb-x64.msu", so it is rejected up
            // front.
            if (string.IsNullOrEmpty(kbNumber))
            {
                logger.Error("Parameter kbNumber is null or empty!");
                throw new ArgumentException("Parameter is null or empty!", nameof(kbNumber));
            }

            //keep -1 as error code
            var returnCode = uint.MaxValue;

            logger.Info("Installing Windows Update KB{0}", kbNumber);
            // retrieve current directory
            var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            // CodeBase is a file URI with escaped characters, so the path is unescaped; a folder
            // name with a space would otherwise read as %20 and the msu would not be found.
            var executingFile = new FileInfo(Uri.UnescapeDataString(uriBuilder.Path));
            var fileLocation = executingFile.DirectoryName;

            //make update installation path
            var updateInstallationFile = $@"WindowsUpdates\windows6.1-kb{kbNumber}-x64.msu";
            var updateInstallationPath = Path.Combine(fileLocation, updateInstallationFile);

            var updateInstallerFileInfo = new FileInfo(updateInstallationPath);
            // A missing update file is logged as a warning and reported through the return value,
            // not by throwing.
            if (updateInstallerFileInfo.Exists == false)
            {
                logger.Warn("The msu to be installed could not be found!");
                return returnCode;
            }

            //start msu process and install update in the process
            var processStartInfo = new ProcessStartInfo
            {
                Verb = "runas",
                FileName = "wusa.exe",
                Arguments = $"\"{updateInstallationPath}\" /quiet /norestart"
            };

            try
            {
                // With Verb "runas", UseShellExecute keeps its .NET Framework default of true,
                // which the verb needs to raise the elevation prompt.
                using (var setupProcess = Process.Start(processStartInfo))
                {
                    setupProcess.WaitForExit();
                    // ExitCode is an int; the cast keeps its bits, so HRESULTs such as 0x80240017 stay
                    // readable as uint, and a plain -1 would become uint.MaxValue, the same value as
                    // the not-run result.
                    returnCode = (uint)setupProcess.ExitCode;
                }

                /*https://support.microsoft.com/en-us/help/934307/description-of-the-windows-update-standalone-installer-in-windows-vist
                 * 0x0 - The update installed successfully.
                 * 0x00000BC2 (ERROR_SUCCESS_REBOOT_REQUIRED) The update installed successfully, but a restart is required before it takes effect. 
                 * 0x80240017 (SEC_E_TARGET_UNKNOWN) The update might not be applicable to the user's operating system. 
                 * 0x8024402F (WININET_E_INTERNET_TIMEOUT) The installation of the update timed out. 
                 * 0x80242015 (WU_E_UH_INSTALLERHUNG) Windows Update Agent (KB949104) is required. 
                 * 0x80070005 (ERROR_ACCESS_DENIED) Administrative credentials are required.  
                 * 0x80004005 (E_FAIL) The installation of the update failed. This could also indicate a shortage of disk space. */

                logger.Info("wusa.exe returned {0} (0x{0:x8})", returnCode);

            }
            catch (System.ComponentModel.Win32Exception)
            {
                //if admin privileges are denied no process can be started
                logger.Error("Process could not be elevated!");
                // Declining the elevation prompt lands here, so the caller sees uint.MaxValue, the
                // same as a missing msu.
                return returnCode;
            }

            return returnCode;
        }

        #endregion
    }
}
