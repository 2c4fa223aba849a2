/*
 * Exercises SetupAnalytics against the temp folder and a test registry: the startup record's JSON
 * line, deleting the file on decline, saving and clearing consent, and handing the file to a
 * collector. Each test gets a new SessionId, so files of different tests do not mix, and Dispose
 * deletes the JSON and undoes the registry changes.
 */
using System;
using System.IO;
using GALRALIX.CADCAM.Setup.Analytics;
using GALRALIX.CADCAM.Setup.Analytics.Data;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SetupLauncher.Tests
{
    public class SetupAnalyticsTests : IDisposable
    {
        private readonly TestRegistry registry = new TestRegistry();
        private readonly SetupAnalytics analytics = new SetupAnalytics { SessionId = Guid.NewGuid() };

        /// <summary>
        /// Built the same way as in SetupAnalytics: SetupAnalytics_ plus the upper-case session
        /// GUID.
        /// </summary>
        private string jsonPath
        {
            get { return Path.Combine(Path.GetTempPath(), "SetupAnalytics_" + analytics.SessionId.ToString().ToUpper() + ".json"); }
        }

        public void Dispose()
        {
            analytics.TryDeleteAnalyticsJson();
            registry.Dispose();
        }

        [Fact]
        public void StartupRecordIsOneJsonLine()
        {
            analytics.TryOpenStream();
            Assert.True(analytics.AnalyticsLogging);
            // ProductInfoData is serialised as the nested Data object.
            analytics.Log("unknown", "SetupLauncher", "Startup", new ProductInfoData(@"C:\Setup\SetupLauncher.exe", "1.0.0", "Setup", "2.0", "\"/passive\""));

            string[] lines = File.ReadAllLines(jsonPath);
            Assert.Single(lines);
            JObject record = JObject.Parse(lines[0]);
            // SessionId, Product, Stage and Action are top-level properties of the single line.
            Assert.Equal(analytics.SessionId, (Guid)record["SessionId"]);
            Assert.Equal("unknown", (string)record["Product"]);
            Assert.Equal("SetupLauncher", (string)record["Stage"]);
            Assert.Equal("Startup", (string)record["Action"]);
            Assert.Equal(@"C:\Setup\SetupLauncher.exe", (string)record["Data"]["LauncherLocation"]);
            Assert.Equal("\"/passive\"", (string)record["Data"]["CommandLine"]);
        }

        [Fact]
        public void DeclineDeletesTheJson()
        {
            analytics.TryOpenStream();

            analytics.TryDeleteAnalyticsJson();

            Assert.False(File.Exists(jsonPath));
            // AnalyticsLogging turns false even though the stream had been opened.
            Assert.False(analytics.AnalyticsLogging);
        }

        [Fact]
        public void ParticipationIsSavedAndCleared()
        {
            registry.DeleteAfter(Registry.LocalMachine, TestRegistry.SetupKey, "SetupAnalyticsParticipation");
            // Consent counts only when the value reads as "1"; SetAnalyticsParticipation stores
            // DWORD 1 and the clear call deletes the value.
            Assert.False(analytics.ParticipateAnalytics);

            analytics.SetAnalyticsParticipation();
            Assert.True(analytics.ParticipateAnalytics);

            analytics.ClearSetupAnalyticsParticipation();
            Assert.False(analytics.ParticipateAnalytics);
        }

        [Fact]
        public void LogCollectorGetsTheSessionJson()
        {
            // 0.9 is below the 1.0 minimum collector version; 1.0 meets it.
            registry.SetValue(Registry.LocalMachine, TestRegistry.SetupKey, "SetupAnalyticsCollectorVersion", "0.9");
            Assert.False(analytics.LfsServiceAvailable);
            registry.SetValue(Registry.LocalMachine, TestRegistry.SetupKey, "SetupAnalyticsCollectorVersion", "1.0");
            Assert.True(analytics.LfsServiceAvailable);

            string collector = Path.Combine(Checks.LauncherDirectory, "LogCollector.exe");
            registry.SetValue(Registry.LocalMachine, TestRegistry.SetupKey, "SetupAnalyticsCollectorPath", collector);
            analytics.TryOpenStream();
            // Null data is written as a null Data property.
            analytics.Log("unknown", "SetupLauncher", "Startup", null);

            // Waiting for exit ensures the collector has copied the file before it is compared.
            analytics.RunLogCollector(true);

            // The collector's copy is expected under collected\SESSIONID next to the launcher,
            // which the test removes afterwards.
            string collected = Path.Combine(Checks.LauncherDirectory, "collected", analytics.SessionId.ToString().ToUpper());
            Assert.Equal(File.ReadAllText(jsonPath), File.ReadAllText(Path.Combine(collected, Path.GetFileName(jsonPath))));
            Directory.Delete(collected, true);
        }
    }
}
