/*
 * Tests RegistryService and WusaService directly against a test registry: the collector version
 * check, the bundle lookup, the RunOnce entry, argument validation and the result when no .msu
 * exists.
 */
using System;
using GALRALIX.CADCAM.Setup.Launcher;
using Microsoft.Win32;
using Xunit;

namespace SetupLauncher.Tests
{
    public class ServiceTests : IDisposable
    {
        private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        private readonly TestRegistry registry = new TestRegistry();

        public void Dispose()
        {
            registry.Dispose();
        }

        [Fact]
        public void CheckSetupAnalyticsNeedsASavedVersionAtLeastTheGivenOne()
        {
            // Without a saved version the check is false.
            Assert.False(RegistryService.CheckSetupAnalytics(new Version(2, 3)));

            registry.SetValue(Registry.LocalMachine, TestRegistry.SetupKey, "SetupAnalyticsCollectorVersion", "2.3");
            // The saved version must be at least the given one: saved 2.3 passes 2.1 and 2.3 and
            // fails 2.4.
            Assert.True(RegistryService.CheckSetupAnalytics(new Version(2, 1)));
            Assert.True(RegistryService.CheckSetupAnalytics(new Version(2, 3)));
            Assert.False(RegistryService.CheckSetupAnalytics(new Version(2, 4)));
        }

        [Fact]
        public void CheckPrerequisitesBundleFindsTheBundleAmongTheUninstallKeys()
        {
            string bundleId = Checks.PrereqGuid.ToString("B");
            // An unrelated GUID key does not match; only the exact braced bundle id does.
            registry.CreateKey(Registry.LocalMachine, TestRegistry.UninstallKey + @"\{00000000-0000-0000-0000-000000000001}");
            Assert.False(RegistryService.CheckPrerequisitesBundle(bundleId));

            registry.CreateKey(Registry.LocalMachine, TestRegistry.UninstallKey + @"\" + bundleId);
            Assert.True(RegistryService.CheckPrerequisitesBundle(bundleId));
        }

        [Fact]
        public void SetHKCURunOnceEntryStoresTheLauncherWithItsSwitches()
        {
            registry.DeleteAfter(Registry.CurrentUser, RunOnceKey, "EvvovikSetupLauncher");

            // Without arguments the value is the bare path; with them, path and arguments are
            // joined by one space and their quotes are kept.
            RegistryService.SetHKCURunOnceEntry(@"C:\Setup\SetupLauncher.exe");
            Assert.Equal(@"C:\Setup\SetupLauncher.exe", Registry.CurrentUser.OpenSubKey(RunOnceKey).GetValue("EvvovikSetupLauncher"));

            RegistryService.SetHKCURunOnceEntry(@"C:\Setup\SetupLauncher.exe", "\"/passive\" /SessionID=0A1B");
            Assert.Equal("C:\\Setup\\SetupLauncher.exe \"/passive\" /SessionID=0A1B", Registry.CurrentUser.OpenSubKey(RunOnceKey).GetValue("EvvovikSetupLauncher"));
        }

        [Fact]
        public void EmptyArgumentsThrow()
        {
            // Empty strings and a null Version are rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => RegistryService.GetHKLMRegistryString(TestRegistry.SetupKey, ""));
            Assert.Throws<ArgumentException>(() => RegistryService.CheckSetupAnalytics(null));
            Assert.Throws<ArgumentException>(() => RegistryService.CheckPrerequisitesBundle(""));
            Assert.Throws<ArgumentException>(() => RegistryService.SetHKCURunOnceEntry(""));
            Assert.Throws<ArgumentException>(() => RegistryService.SetHKCURunOnceEntry("SetupLauncher.exe", ""));
            Assert.Throws<ArgumentException>(() => WusaService.InstallWindowsUpdate(""));
        }

        [Fact]
        public void InstallWindowsUpdateWithoutTheMsuReportsNotRun()
        {
            // uint.MaxValue means wusa was not run; CheckModel treats it as a failed update.
            Assert.Equal(uint.MaxValue, WusaService.InstallWindowsUpdate("3138612"));
        }
    }
}
