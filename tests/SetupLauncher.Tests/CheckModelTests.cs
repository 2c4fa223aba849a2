/*
 * Drives CheckModel through Checks.Run with a test registry and stub executables, asserting on the
 * event names raised, the last status text and the arguments a stub received. Exit codes for the
 * cba, prerequisites and wusa stubs come from environment variables, which Dispose clears together
 * with the registry changes after each test.
 */
using System;
using System.IO;
using GALRALIX.CADCAM.Setup.Launcher;
using GALRALIX.CADCAM.Setup.Launcher.Enums;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using Xunit;
using Launcher = GALRALIX.CADCAM.Setup.Launcher.Resources.Launcher;

namespace SetupLauncher.Tests
{
    public class CheckModelTests : IDisposable
    {
        private readonly TestRegistry registry = new TestRegistry();
        /// <summary>
        /// Filled from the close message's Content, the exit code published for cba.exe.
        /// </summary>
        private int? cbaExitCode;

        public void Dispose()
        {
            registry.Dispose();
            Environment.SetEnvironmentVariable("CBA_EXITCODE", null);
            Environment.SetEnvironmentVariable("PREREQUISITES_EXITCODE", null);
            Environment.SetEnvironmentVariable("WUSA_EXITCODE", null);
        }

        private void onClose(NotificationMessage<int> message)
        {
            cbaExitCode = message.Content;
        }

        private void windows10()
        {
            // Windows 10 through CurrentMajorVersionNumber, so the version checks pass.
            registry.SetValue(Registry.LocalMachine, TestRegistry.WindowsVersionKey, "CurrentMajorVersionNumber", 10);
        }

        private void bundleRegistered()
        {
            // An Uninstall key named after the braced bundle GUID lets CheckPrerequisitesBundle
            // find it, so the prerequisites are skipped.
            registry.CreateKey(Registry.LocalMachine, TestRegistry.UninstallKey + @"\" + Checks.PrereqGuid.ToString("B"));
        }

        [Fact]
        public void ChecksPassStartCbaWithTheCommandLineAndPublishItsExitCode()
        {
            windows10();
            bundleRegistered();
            Environment.SetEnvironmentVariable("CBA_EXITCODE", "7");
            Messenger.Default.Register<NotificationMessage<int>>(this, onClose);
            try
            {
                // No events at all: the stub closes before a window is seen, so waitForCba ends on
                // the close message rather than CbaVisible or CbaTimeout.
                Assert.Empty(Checks.Run(Displaymode.passive, "\"/passive\" /SessionID=0A1B"));
            }
            finally
            {
                Messenger.Default.Unregister(this);
            }

            Assert.Equal(Launcher.STATUS_WINDOW_WAITCBA_TEXT, Checks.StatusText);
            // The quoted "/passive" reaches cba.exe without its quotes.
            Assert.Equal("/passive /SessionID=0A1B", Checks.StubArguments(@"CustomBA/cba.exe"));
            Assert.Equal(7, cbaExitCode);
        }

        [Theory]
        [InlineData("6.0", "Service Pack 2", "UnsupportedOSVersion")]
        [InlineData("6.1", null, "Windows7RTM")]
        [InlineData("6.3", null, "MissingWin10")]
        public void OlderWindowsVersionsStopTheChecks(string version, string servicePack, string expected)
        {
            // No CurrentMajorVersionNumber is set here, so CurrentVersion decides the version.
            registry.SetValue(Registry.LocalMachine, TestRegistry.WindowsVersionKey, "CurrentVersion", version);
            if (servicePack != null)
            {
                registry.SetValue(Registry.LocalMachine, TestRegistry.WindowsVersionKey, "CSDVersion", servicePack);
            }

            // 6.0 fails the 6.1 minimum despite its service pack, 6.1 without CSDVersion is
            // Windows 7 RTM, and 6.3 comes before Windows 10.
            Assert.Equal(new[] { expected }, Checks.Run(Displaymode.normal));
            // The status stays at the first text because the OS checks come before the permission
            // step.
            Assert.Equal(Launcher.STATUS_WINDOW_COLLECTOSINFO_TEXT, Checks.StatusText);
        }

        [Theory]
        [InlineData(Displaymode.quiet, "1", "/quiet /norestart", new[] { "PrerequisitesInstall", "PrerequisitesInstallFailed" })]
        [InlineData(Displaymode.passive, "0", "/passive /norestart", new[] { "PrerequisitesInstall", "PrerequisitesInstallSuccess", "VerifyError" })]
        [InlineData(Displaymode.normal, "0", "/norestart", new[] { "PrerequisitesInstall", "PrerequisitesInstallSuccess", "VerifyError" })]
        public void MissingBundleRunsThePrerequisites(Displaymode displaymode, string exitCode, string switches, string[] expected)
        {
            windows10();
            // Exit 1 fails at once; exit 0 raises success, but the stub registers no bundle, so
            // the re-check gives VerifyError.
            Environment.SetEnvironmentVariable("PREREQUISITES_EXITCODE", exitCode);

            Assert.Equal(expected, Checks.Run(displaymode));
            Assert.Equal(switches, Checks.StubArguments(@"Prerequisites/Prerequisites.exe"));
        }

        [Fact]
        public void Windows7ServicePack1InstallsTheUpdateAgentAndStopsWhenWusaFails()
        {
            registry.SetValue(Registry.LocalMachine, TestRegistry.WindowsVersionKey, "CurrentVersion", "6.1");
            registry.SetValue(Registry.LocalMachine, TestRegistry.WindowsVersionKey, "CSDVersion", "Service Pack 1");
            string updates = Path.Combine(Checks.LauncherDirectory, "WindowsUpdates");
            Directory.CreateDirectory(updates);
            // An empty file with the KB's .msu name is enough for WusaService to call the wusa
            // stub.
            File.WriteAllText(Path.Combine(updates, "windows6.1-kb3138612-x64.msu"), string.Empty);
            // 5 is none of success, not applicable or reboot required, so the update step fails.
            Environment.SetEnvironmentVariable("WUSA_EXITCODE", "5");
            try
            {
                Assert.Equal(new[] { "PrerequisitesInstallFailed" }, Checks.Run(Displaymode.normal));
            }
            finally
            {
                Directory.Delete(updates, true);
            }

            Assert.Equal(Launcher.STATUS_WINDOW_WUAVERSIONCHECK_TEXT, Checks.StatusText);
            Assert.EndsWith("windows6.1-kb3138612-x64.msu /quiet /norestart", Checks.StubArguments("wusa.exe"));
        }
    }
}
