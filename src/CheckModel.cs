/*
 * Runs the launcher's checks in a fixed order and then starts cba.exe, stopping at the first check
 * that fails. RunChecks reads the Windows version, administrator rights, free disk space, the
 * Windows 7 update state and the prerequisites bundle, and before each group it pushes a status
 * text to the StatusViewModel through the service locator. Outcomes are reported only by raising
 * events, so the caller learns the result from which handlers ran and from RebootNeeded.
 * Prerequisites.exe and the Windows 7 update run synchronously, and waitForCba blocks until
 * cba.exe closes, shows a window or times out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using Enums = GALRALIX.CADCAM.Setup.Launcher.Enums;
using Viewmodels = GALRALIX.CADCAM.Setup.Launcher.Viewmodels;

namespace GALRALIX.CADCAM.Setup.Launcher
{
    /// <summary>
    /// Runs the setup checks one after another on App's check thread. Each step shows its text on
    /// the StatusViewModel; a failed check raises its event and ends RunChecks, and App's handler
    /// ends the run. When every check passes, cba.exe is started.
    /// </summary>
    public class CheckModel
    {
        private static Logger logger = LogManager.GetLogger("CheckModel");

        private const string WINDOWSVERSIONKEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // Windows Update Agent update that Windows 7 SP1 needs before the prerequisites install.
        private const string WUAKBNUMBER = "3138612";
        /// <summary>
        /// Results of WusaService.InstallWindowsUpdate; 0xBC2 is 3010, the Windows "reboot
        /// required" code, the same value the prerequisites bundle returns.
        /// </summary>
        private const uint WUSA_SUCCESS = 0x0;
        private const uint WUSA_NOTAPPLICABLE = 0x80240017;
        private const uint WUSA_REBOOTREQUIRED = 0xBC2;
        private const int PREREQUISITES_REBOOTREQUIRED = 3010;
        /// <summary>
        /// Free-space minimums in MB: 8192 on the install drive and 4096 on the system drive,
        /// compared with the whole MB that freeSpaceMB returns.
        /// </summary>
        internal const long INSTALLSPACE_MB = 8192;
        internal const long CACHESPACE_MB = 4096;
        /// <summary>
        /// cba.exe gets 120000 ms to show a window, checked every 500 ms, so about 240 polls before
        /// CbaTimeout.
        /// </summary>
        private const int CBATIMEOUT_MS = 120000;
        private const int CBAPOLLINTERVAL_MS = 500;

        private readonly Enums.Product product;
        private readonly Enums.Displaymode displaymode;
        private readonly Guid prereqGuid;
        private readonly string cmdLine;
        /// <summary>
        /// Set by handleCloseMessage; waitForCba stops polling as soon as it is set.
        /// </summary>
        private readonly ManualResetEvent cbaExited = new ManualResetEvent(false);

        /// <summary>
        /// True only after RestartRequired from the Windows 7 update or from the prerequisites; the
        /// caller reads it once RunChecks has returned.
        /// </summary>
        public bool RebootNeeded { get; private set; }

        /// <summary>
        /// A failure event ends RunChecks. PrerequisitesInstall and PrerequisitesInstallSuccess are
        /// progress events that can precede a failure or restart event in the same run, and
        /// CbaVisible or CbaTimeout end the final wait. An event without a handler is skipped.
        /// </summary>
        public event EventHandler StartedFromUNCPath;
        public event EventHandler InsufficientRights;
        public event EventHandler MissingWin10;
        public event EventHandler UnsupportedOSVersion;
        public event EventHandler Windows7RTM;
        public event EventHandler X86_OS;
        public event EventHandler PrerequisitesInstall;
        public event EventHandler PrerequisitesInstallSuccess;
        public event EventHandler PrerequisitesInstallFailed;
        public event EventHandler RestartRequired;
        public event EventHandler VerifyError;
        public event EventHandler InstallspaceMissing;
        public event EventHandler CachespaceMissing;
        public event EventHandler CbaVisible;
        public event EventHandler CbaTimeout;

        public CheckModel(Enums.Product product, Enums.Displaymode displaymode, Guid prereqGuid, string cmdLine)
        {
            this.product = product;
            this.displaymode = displaymode;
            this.prereqGuid = prereqGuid;
            this.cmdLine = cmdLine;
        }

        /// <summary>
        /// Order: start path, 64-bit OS, Windows version, administrator rights, free space, the
        /// Windows 7 update, prerequisites, then cba.exe. The first failing check raises its event
        /// and returns, so later status texts never appear.
        /// </summary>
        public void RunChecks()
        {
            logger.Trace("Begin RunChecks()");
            logger.Info("Running checks for product {0}", product);

            setStatus(Resources.Launcher.STATUS_WINDOW_COLLECTOSINFO_TEXT);
            // CodeBase is the launcher's file URI; IsUnc is true when the launcher was started
            // from a \\server\share path.
            if (new Uri(Assembly.GetExecutingAssembly().CodeBase).IsUnc)
            {
                logger.Error("Started from UNC path!");
                StartedFromUNCPath?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (!Environment.Is64BitOperatingSystem)
            {
                logger.Error("32-bit operating system is not supported!");
                X86_OS?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Only Windows 10 and later have CurrentMajorVersionNumber; before it CurrentVersion
            // holds "6.1" or "6.3".
            string majorVersion = RegistryService.GetHKLMRegistryString(WINDOWSVERSIONKEY, "CurrentMajorVersionNumber");
            // For example CurrentMajorVersionNumber 10 gives "10.0", version 10.0; without it,
            // CurrentVersion "6.1" gives version 6.1.
            Version osVersion = majorVersion != null ? new Version(majorVersion + ".0")
                                                     : new Version(RegistryService.GetHKLMRegistryString(WINDOWSVERSIONKEY, "CurrentVersion"));
            string servicePack = RegistryService.GetHKLMRegistryString(WINDOWSVERSIONKEY, "CSDVersion");
            logger.Info("Windows version {0} {1}", osVersion, servicePack);
            // Anything below 6.1 stops here, even with a service pack, as the 6.0 test case shows.
            if (osVersion < new Version(6, 1))
            {
                UnsupportedOSVersion?.Invoke(this, EventArgs.Empty);
                return;
            }
            bool windows7 = osVersion == new Version(6, 1);
            // Windows 7 without a CSDVersion value has no service pack, which the update step
            // below requires.
            if (windows7 && string.IsNullOrEmpty(servicePack))
            {
                Windows7RTM?.Invoke(this, EventArgs.Empty);
                return;
            }
            // 6.2 and 6.3 come before Windows 10; 10.0 passes on.
            if (osVersion == new Version(6, 2) || osVersion == new Version(6, 3))
            {
                MissingWin10?.Invoke(this, EventArgs.Empty);
                return;
            }

            setStatus(Resources.Launcher.STATUS_WINDOW_PERMISSONCHECK_TEXT);
            // With UAC this is true only for an elevated process, not merely for a member of the
            // Administrators group.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                logger.Error("Started without administrator rights!");
                InsufficientRights?.Invoke(this, EventArgs.Empty);
                return;
            }

            setStatus(Resources.Launcher.STATUS_WINDOW_CHECKSPACE_TEXT);
            // The package cache lives on the system drive; the product goes to the data drive when
            // one is saved.
            string systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            string installDrive = RegistryService.GetDataDriveLetter();
            // Without a saved data drive both space checks measure the system drive.
            if (string.IsNullOrEmpty(installDrive))
            {
                installDrive = systemDrive;
            }
            // Install space is checked first, so a drive short of both raises only
            // InstallspaceMissing.
            if (freeSpaceMB(installDrive) < INSTALLSPACE_MB)
            {
                InstallspaceMissing?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (freeSpaceMB(systemDrive) < CACHESPACE_MB)
            {
                CachespaceMissing?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Only Windows 7 with a service pack reaches this step.
            if (windows7)
            {
                setStatus(Resources.Launcher.STATUS_WINDOW_WUAVERSIONCHECK_TEXT);
                // A missing .msu returns uint.MaxValue (see ServiceTests), which is neither
                // success nor not applicable and so raises PrerequisitesInstallFailed.
                uint wusaResult = WusaService.InstallWindowsUpdate(WUAKBNUMBER);
                if (wusaResult == WUSA_REBOOTREQUIRED)
                {
                    // RunChecks stops here; the prerequisites and cba.exe are not reached in this
                    // run.
                    RebootNeeded = true;
                    RestartRequired?.Invoke(this, EventArgs.Empty);
                    return;
                }
                // Not applicable means the update is already there.
                if (wusaResult != WUSA_SUCCESS && wusaResult != WUSA_NOTAPPLICABLE)
                {
                    PrerequisitesInstallFailed?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }

            setStatus(Resources.Launcher.STATUS_WINDOW_PREREQCHECK_TEXT);
            // "B" formats the GUID in braces, the form of the key name looked up among the
            // Uninstall keys (see ServiceTests).
            string bundleId = prereqGuid.ToString("B");
            if (!RegistryService.CheckPrerequisitesBundle(bundleId))
            {
                PrerequisitesInstall?.Invoke(this, EventArgs.Empty);
                // Exit code 0 goes on to verification, 3010 raises success and then
                // RestartRequired, and anything else, including -1 for a missing exe, raises
                // PrerequisitesInstallFailed.
                int prereqResult = runPrerequisites();
                if (prereqResult != 0 && prereqResult != PREREQUISITES_REBOOTREQUIRED)
                {
                    PrerequisitesInstallFailed?.Invoke(this, EventArgs.Empty);
                    return;
                }
                PrerequisitesInstallSuccess?.Invoke(this, EventArgs.Empty);
                // On 3010 the bundle is not re-verified; the restart comes first.
                if (prereqResult == PREREQUISITES_REBOOTREQUIRED)
                {
                    RebootNeeded = true;
                    RestartRequired?.Invoke(this, EventArgs.Empty);
                    return;
                }

                setStatus(Resources.Launcher.STATUS_WINDOW_VERIFY_TEXT);
                // Exit code 0 alone is not enough: the bundle must now be registered, else
                // VerifyError, as the tests with a stub that exits 0 show.
                if (!RegistryService.CheckPrerequisitesBundle(bundleId))
                {
                    logger.Error("Prerequisites bundle {0} is not registered after the install!", bundleId);
                    VerifyError?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }

            setStatus(Resources.Launcher.STATUS_WINDOW_WAITCBA_TEXT);
            // Blocks until cba.exe closes, shows a window or times out; RunChecks ends after that.
            waitForCba();

            logger.Trace("End RunChecks()");
        }

        private void setStatus(string text)
        {
            logger.Info(text);
            // Needs a StatusViewModel registered with the ServiceLocator.
            ServiceLocator.Current.GetInstance<Viewmodels.StatusViewModel>().StatusText = text;
        }

        private static long freeSpaceMB(string drive)
        {
            // Bytes become MB by integer division, so 8191.9 MB free counts as 8191 and fails the
            // 8192 MB check. AvailableFreeSpace takes the user's disk quota into account.
            long freeMB = new DriveInfo(drive).AvailableFreeSpace / (1024 * 1024);
            logger.Info("Free space on {0} = {1} MB", drive, freeMB);
            return freeMB;
        }

        /// <summary>
        /// Returns the exit code of Prerequisites.exe, or -1 when the file is missing.
        /// </summary>
        private int runPrerequisites()
        {
            logger.Trace("Begin runPrerequisites()");
            // CodeBase is an escaped file URI; unescaping turns for example %20 back into spaces
            // so FileInfo gets a real path.
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            FileInfo file = new FileInfo(Uri.UnescapeDataString(uri.Path));
            string exec = Path.Combine(file.DirectoryName, "Prerequisites", "Prerequisites.exe");
            if (!File.Exists(exec))
            {
                logger.Error("{0} does not exist!", exec);
                return -1;
            }

            // /norestart is always passed; a 3010 is handled by RunChecks. Display mode adds one
            // switch in front: quiet gives "/quiet /norestart", passive "/passive /norestart",
            // normal only "/norestart".
            string arguments = "/norestart";
            if (displaymode == Enums.Displaymode.passive)
            {
                arguments = "/passive " + arguments;
            }
            if (displaymode == Enums.Displaymode.quiet)
            {
                arguments = "/quiet " + arguments;
            }
            logger.Info("Launching {0} {1}", exec, arguments);
            // Runs synchronously, blocking the check thread until the bundle exits.
            using (Process prerequisites = Process.Start(new ProcessStartInfo(exec, arguments)))
            {
                prerequisites.WaitForExit();
                logger.Info("Prerequisites.exe exitcode = {0}", prerequisites.ExitCode);
                logger.Trace("End runPrerequisites()");
                return prerequisites.ExitCode;
            }
        }

        /// <summary>
        /// cba.exe's exit arrives as the same "close" message that App listens to; its window is
        /// looked for by process name, because the process is started elevated by the service.
        /// </summary>
        private void waitForCba()
        {
            logger.Trace("Begin waitForCba()");
            // Registered before cba.exe is started, so a close message sent right after launch is
            // not missed.
            Messenger.Default.Register<NotificationMessage<int>>(this, handleCloseMessage);
            StartApplicationsService.RunCbaExeAsync(cmdLine);

            Stopwatch waited = Stopwatch.StartNew();
            // WaitOne returns true once the close message has set the event, ending the loop with
            // neither CbaVisible nor CbaTimeout; otherwise it returns false after 500 ms and the
            // checks below run.
            while (!cbaExited.WaitOne(CBAPOLLINTERVAL_MS))
            {
                // Any process named cba with a main window counts.
                if (Process.GetProcessesByName("cba").Any(p => p.MainWindowHandle != IntPtr.Zero))
                {
                    logger.Info("cba.exe window is visible");
                    CbaVisible?.Invoke(this, EventArgs.Empty);
                    break;
                }
                // Measured from just before the first wait, so the last poll can land up to one
                // interval past 120 s.
                if (waited.ElapsedMilliseconds >= CBATIMEOUT_MS)
                {
                    logger.Error("cba.exe showed no window within {0} ms!", CBATIMEOUT_MS);
                    CbaTimeout?.Invoke(this, EventArgs.Empty);
                    break;
                }
            }
            // Later close messages no longer reach this instance.
            Messenger.Default.Unregister<NotificationMessage<int>>(this, handleCloseMessage);
            logger.Trace("End waitForCba()");
        }

        private void handleCloseMessage(NotificationMessage<int> message)
        {
            // Only the notification text is compared, ignoring case; the exit code in Content is
            // not used here.
            if (string.Equals("close", message.Notification, StringComparison.OrdinalIgnoreCase))
            {
                cbaExited.Set();
            }
        }
    }
}
